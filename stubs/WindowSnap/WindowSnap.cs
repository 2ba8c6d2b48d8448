// Stand-in for the WindowSnap library (snaps a WPF window to the screen edges, as Windows' Aero Snap does).
// Plain stand-in: holds the settings and the window; no snapping happens here, so a window is never snapped.
using System.Windows;

namespace WindowSnap
{
    public static class SnapSettings
    {
        public static bool SnapSizing { get; set; }
    }

    public class WindowSnap
    {
        public Window Window { get; }
        public bool IsSnapped { get; private set; }

        public WindowSnap(Window window) { Window = window; }
    }
}
