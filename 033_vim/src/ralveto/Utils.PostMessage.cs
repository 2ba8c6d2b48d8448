// Written from its caller: the AutoCAD family's CAD master client (041 AppCadMasterClient.PokeRevit) posts
// an empty message to its host's main window to wake the host's message loop.
using System;
using System.Runtime.InteropServices;

namespace ralveto
{
    public static partial class Utils
    {
        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessageW32(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>Posts msg to the window's queue (Windows only; elsewhere nothing is posted).</summary>
        public static bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (hWnd == IntPtr.Zero || Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;
            return PostMessageW32(hWnd, msg, wParam, lParam);
        }
    }
}
