using System;
using System.Runtime.InteropServices;

namespace Evvirel
{
    // Written for the build: the Win32 calls the clash export makes on the host's main window.
    internal static class Interop
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnableWindow(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool bEnable);
    }
}
