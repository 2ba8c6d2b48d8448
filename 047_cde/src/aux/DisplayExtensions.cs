using UnityEngine;

namespace aux
{
    /// <summary>
    /// Written from ResolutionFixer's log lines: one display as its system and rendering sizes.
    /// </summary>
    public static class DisplayExtensions
    {
        public static string display2string(this Display display)
            => $"system {display.systemWidth}x{display.systemHeight}, rendering {display.renderingWidth}x{display.renderingHeight}";
    }
}
