// Stands in for the game's native bridge to the Mac's Game Controller framework, a plugin that
// is not part of this repository. Nothing native is here: a controller is read through the
// input system alone.
namespace MacPlugins
{
    /// <summary>The bridge's face as the game calls it.</summary>
    public static class MacControllerBridge
    {
        /// <summary>How the controller is being read, said as a sentence without its stop.</summary>
        public static string Status => "No native controller bridge is present; the controller is read through the input system";
    }
}
