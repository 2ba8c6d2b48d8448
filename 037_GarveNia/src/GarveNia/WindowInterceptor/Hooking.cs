using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GarveNia.WindowInterceptor.Win32
{
    /// <summary>
    /// The user32 window-hook calls HookManager uses, and the static hook state it shares: the native hook
    /// calls the static callbacks, which forward to the handler HookManager last set.
    /// </summary>
    public static class Hooking
    {
        public delegate IntPtr HookHandlerDelegate(int nCode, IntPtr wParam, IntPtr lParam);

        public enum HookType
        {
            WH_CALLWNDPROC = 4,
            WH_CBT = 5,
            WH_GETMESSAGE = 3,
            WH_CALLWNDPROCRET = 12,
        }

        public enum MessageIdentifiers
        {
            WM_SHOWWINDOW = 0x0018,
            WM_INITDIALOG = 0x0110,
        }

        public static class Messages
        {
            public const uint WM_SETTEXT = 0x000C;
            public const uint WM_LBUTTONDOWN = 0x0201;
            public const uint WM_LBUTTONUP = 0x0202;
        }

        public const uint GW_HWNDNEXT = 2;
        public const uint GW_OWNER = 4;
        public const uint GW_CHILD = 5;

        /// <summary>Handle of the dialog-suppressing hook (zero when none).</summary>
        public static IntPtr hookId = IntPtr.Zero;
        public static IntPtr HookId => hookId;
        /// <summary>Handle of the print-to-file dialog hook (zero when none).</summary>
        public static IntPtr hookId_print = IntPtr.Zero;
        public static IntPtr HookId_print => hookId_print;

        public static HookHandlerDelegate HookFired;
        public static HookHandlerDelegate HookFired_print;

        public static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam) =>
            HookFired != null ? HookFired(nCode, wParam, lParam) : CallNextHookEx(hookId, nCode, wParam, lParam);

        public static IntPtr HookCallback_print(int nCode, IntPtr wParam, IntPtr lParam) =>
            HookFired_print != null ? HookFired_print(nCode, wParam, lParam) : CallNextHookEx(hookId_print, nCode, wParam, lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, HookHandlerDelegate lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern int GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowTitle);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, int wParam, int lParam);
    }
}
