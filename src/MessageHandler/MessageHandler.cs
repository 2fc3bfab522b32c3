/*
 * Declares an internal callback type that takes a single MessageItem argument.
 */
namespace Janus.MessageHandler
{
    internal delegate void MessageTimedOutDelegate(MessageItem msg);

}
