/*
 * Declares a callback type that takes one float level argument.
 */
namespace Janus.Components
{
    public delegate void LevelCallback(float level);
}
