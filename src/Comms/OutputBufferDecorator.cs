using Crestron.SimplSharp;                          				// For Basic SIMPL# Classes

namespace Janus.Comms
{
    /// <summary>
    /// Carries outgoing text as a SimplSharpString for the comms output path.
    /// </summary>
    internal delegate void StringParamDelegate(SimplSharpString str);

}
