/*
 * Declares a callback type that receives an AsyncTimer as its firedBy argument.
 */
namespace Janus.Timer
{
    public delegate void TimerCallback(AsyncTimer firedBy);
}
