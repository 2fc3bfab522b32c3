namespace Janus.MessageHandler
{
    /// <summary>
    /// One queued message, handed to MessageTimedOutDelegate when it goes unanswered in time.
    /// </summary>
    internal class MessageItem
    {
    }
}
