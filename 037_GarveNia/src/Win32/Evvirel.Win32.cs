/*
 * Defines CWPRETSTRUCT with sequential layout, so its fields, kept in this order, line up with the
 * native Win32 structure when marshaled.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32
{
    /// <summary>  
    /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms644968(v=vs.85).aspx  
    /// </summary>  
    [StructLayout(LayoutKind.Sequential)]
    public struct CWPRETSTRUCT
    {
        public IntPtr lResult;
        public IntPtr lParam;
        public IntPtr wParam;
        public uint message;
        public IntPtr hwnd;
    }
}
