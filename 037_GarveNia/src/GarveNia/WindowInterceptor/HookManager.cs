/*
 * Installs Windows WH_CALLWNDPROCRET hooks on the current thread to answer dialogs without a user.
 * The parameterless constructor installs the general dialog hook only when forced suppression is
 * on, a night export is running and no hook exists yet. Its callback matches window titles on
 * WM_SHOWWINDOW against LocalizedData.InterceptorMessages and presses a button. The file-name
 * constructor installs a print hook whose callback, on WM_INITDIALOG, types the stored file into a
 * save dialog and presses Save. Hook ids and the HookFired slots are static members of Hooking,
 * and Dispose removes only the print hook.
 */
#region

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using amazon.lib;
using GarveNia.WindowInterceptor.Win32;
using static GarveNia.WindowInterceptor.Win32.Hooking;
using static GarveNia.WindowInterceptor.Win32.Hooking.Messages;
using CWPRETSTRUCT = global::Win32.CWPRETSTRUCT;

#endregion

namespace GarveNia.WindowInterceptor;

public class HookManager : IDisposable
{
    /// <summary>
    /// Held in fields so the delegates stay referenced while native code calls them; a collected
    /// delegate would leave the hook calling into freed memory.
    /// </summary>
    private readonly Hooking.HookHandlerDelegate activeDelegate;
    private readonly Hooking.HookHandlerDelegate activeDelegate_print;
    private static IntPtr owner_window = IntPtr.Zero;

    /// <summary>
    /// Must be set before the parameterless constructor runs; setting it afterwards has no effect
    /// on an existing instance.
    /// </summary>
    public static bool m_force_suppress_enabled = false;
    /// <summary>
    /// Static, so the most recent print constructor sets the file that every print callback types
    /// in.
    /// </summary>
    private static string m_print_file;

    public HookManager()
    {
        if (m_force_suppress_enabled && CommonUtils.IsNightExport && hookId == IntPtr.Zero)
        {
            using (var currentProcess = Process.GetCurrentProcess())
            {
                UnHook();
                Log.Write("Hook dialog suppressor");
                // Puts this instance's callback in the static HookFired slot and passes
                // Hooking.HookCallback to Windows as the hook procedure.
                HookFired = HookCallback;
                activeDelegate = Hooking.HookCallback;
                owner_window = currentProcess.MainWindowHandle;
                // Module handle zero plus the current thread id limits the hook to messages for
                // windows on the calling thread.
                hookId = SetWindowsHookEx((int)HookType.WH_CALLWNDPROCRET, activeDelegate, IntPtr.Zero,
                    GetCurrentThreadId());
                var rcode = Marshal.GetLastWin32Error();
                if (rcode != 0)
                {
                    var message = new Win32Exception(rcode).Message;
                    if (!string.IsNullOrEmpty(message))
                    {
                        Log.Write("Hook dialog suppressor has message: {0}", message);
                        return;
                    }
                }

                Log.Write("Hook dialog suppressor was setuped");
            }
        }
    }

    /// <summary>
    /// The file name is updated on every call, but a new hook is installed only when none exists.
    /// </summary>
    public HookManager(string print_fileName)
    {
        m_print_file = print_fileName;
        if (hookId_print == IntPtr.Zero)
        {
            using (var currentProcess = Process.GetCurrentProcess())
            {
                UnHookPrint();

                Log.Write("Hook print dialog suppressor {");
                // This indent is popped in UnHookPrint, so the two calls bracket the log lines
                // written while printing.
                Log.PushIndent();
                HookFired_print = HookCallback_Print;
                activeDelegate_print = Hooking.HookCallback_print;
                owner_window = currentProcess.MainWindowHandle;
                hookId_print = SetWindowsHookEx((int)HookType.WH_CALLWNDPROCRET, activeDelegate_print, IntPtr.Zero,
                    GetCurrentThreadId());
                var rcode = Marshal.GetLastWin32Error();
                if (rcode != 0)
                {
                    var message = new Win32Exception(rcode).Message;
                    if (!string.IsNullOrEmpty(message))
                    {
                        Log.Write("Hook dialog  printsuppressor: {0}", message);
                        return;
                    }
                }

                Log.Write("Hook dialog print suppressor was setuped");
            }
        }
    }

    /// <summary>
    /// Does nothing when no print hook is set; resetting the id lets a later constructor install a
    /// new one.
    /// </summary>
    public void UnHookPrint()
    {
        try
        {
            if (hookId_print != IntPtr.Zero)
            {
                Log.Write("} Unhook print dialog suppressor");
                UnhookWindowsHookEx(hookId_print);
                hookId_print = IntPtr.Zero;
                Log.PopIndent();
            }
        }
        catch (Exception e)
        {
            Log.Write("Unhook print exception: '{0}'", e.ToString());
        }
    }

    public void UnHook()
    {
        try
        {
            if (hookId != IntPtr.Zero)
            {
                Log.Write("Unhook dialog suppressor");
                UnhookWindowsHookEx(hookId);
                hookId = IntPtr.Zero;
            }
        }
        catch (Exception e)
        {
            Log.Write("Unhook exception: '{0}'", e.ToString());
        }
    }

    /// <summary>
    /// Runs after the dialog procedure has handled WM_INITDIALOG. It reacts only to a title equal
    /// to "Save Print Output As" or containing "CutePDF", fills the first Edit control found under
    /// the dialog's first child, and presses &amp;Save only if that fill succeeded.
    /// </summary>
    private IntPtr HookCallback_Print(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var strMsg = (CWPRETSTRUCT)Marshal.PtrToStructure(lParam, typeof(CWPRETSTRUCT));
            if (strMsg.message == (int)MessageIdentifiers.WM_INITDIALOG)
            {
                var ihwnd1 = GetWindow(strMsg.hwnd, GW_OWNER);

                var sb1 = new StringBuilder(255);
                GetWindowText(strMsg.hwnd, sb1, 255);
                if (sb1.ToString() == "Save Print Output As" || sb1.ToString()
                        .Contains("CutePDF"))
                {
                    Log.Write("Hook is checking printer dialog....");
                    var ihwnd = GetWindow(strMsg.hwnd, GW_CHILD);

                    if (EnterPath(ihwnd, m_print_file))
                    {
                        var button = "&Save";
                        PressButton(strMsg.hwnd.ToInt32(), button);
                    }
                }
            }
        }

        // The message is always passed on to the next hook, whether or not anything was pressed.
        return CallNextHookEx(HookId_print, nCode, wParam, lParam);
    }

    //Hook callback function, used for hooking the message box
    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Lowercases the title and tests each InterceptorMessages key by containment in
        // enumeration order; the first key that matches decides, and the loop always stops there.
        // For example, a title holding "revit" matches the first key, whose empty action starts
        // the OK, &Close, &Yes sequence.
        if (nCode >= 0)
        {
            var strMsg = (CWPRETSTRUCT)Marshal.PtrToStructure(lParam, typeof(CWPRETSTRUCT));
            if (strMsg.message == (int)MessageIdentifiers.WM_SHOWWINDOW)
            {
                var ihwnd1 = GetWindow(strMsg.hwnd, GW_OWNER);

                var sb1 = new StringBuilder(255);
                GetWindowText(strMsg.hwnd, sb1, 255);

                foreach (var pair in LocalizedData.InterceptorMessages)
                {
                    if (sb1.ToString().ToLower().Contains(pair.Key))
                    {
                        Log.Write("Hook is checking dialog....");
                        var ihwnd = GetWindow(strMsg.hwnd, GW_CHILD);


                        var sb2 = new StringBuilder(255);
                        GetWindowText(new IntPtr(ihwnd), sb2, 255);

                        // If the dialog's first child has a caption, the dialog is left alone and
                        // no button is pressed.
                        if (sb2.Length > 0)
                        {
                            break;
                        }

                        // From here the search starts at the dialog window itself, not its first
                        // child.
                        ihwnd = strMsg.hwnd.ToInt32();
                        var text = pair.Value;
                        bool result;
                        if (string.IsNullOrEmpty(pair.Value))
                        {
                            text = "OK";
                            // Passing false limits each search to the dialog's descendants. The
                            // next caption is tried only when the previous one was not found, and
                            // the &Yes result is logged but not checked.
                            result = PressButton(ihwnd, text, false);
                            Log.Write("Suppress dialog press button '{0}' , result = {1}", text, result.ToString());
                            if (!result)
                            {
                                text = "&Close";
                                result = PressButton(ihwnd, text, false);
                                Log.Write("Suppress dialog press button '{0}' , result = {1}", text,
                                    result.ToString());
                            }

                            if (result)
                            {
                                break;
                            }

                            text = "&Yes";
                            result = PressButton(ihwnd, text, false);
                            Log.Write("Suppress dialog press button '{0}' , result = {1}", text, result.ToString());
                            break;
                        }

                        // A non-empty action is an exact button caption including its accelerator,
                        // such as "&Continue".
                        var b = PressButton(ihwnd, text, false);
                        Log.Write("Suppress dialog press button '{0}' , result = {1}", text, b.ToString());

                        break;
                    }
                }
            }
        }

        return CallNextHookEx(HookId, nCode, wParam, lParam);
    }

    /// <summary>
    /// Depth-first search for an Edit control: first a direct child of ihwnd, then the children of
    /// ihwnd and of each window after it. WM_SETTEXT puts the path into the first one found.
    /// </summary>
    private bool EnterPath(int ihwnd, string path)
    {
        if (ihwnd != 0)
        {
            var ihwnd2 = FindWindowEx(new IntPtr(ihwnd), IntPtr.Zero, "Edit", "");
            if (ihwnd2 != IntPtr.Zero)
            {
                var sb2 = new StringBuilder(255);
                GetWindowText(new IntPtr(ihwnd), sb2, 255);
                Log.Write("Edit path found");
                SendMessage(ihwnd2, WM_SETTEXT, IntPtr.Zero, path);
                return true;
            }
        }

        while (ihwnd != 0)
        {
            var ihwnd1 = GetWindow(new IntPtr(ihwnd), GW_CHILD);

            if (ihwnd1 != 0 && EnterPath(ihwnd1, path))
            {
                return true;
            }

            ihwnd = GetWindow(new IntPtr(ihwnd), GW_HWNDNEXT);

            // The recursive call on the next sibling already walks the rest of the chain; the loop
            // goes on only when that call finds nothing.
            if (EnterPath(ihwnd, path))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Depth-first search for a button by its exact caption, including any &amp; accelerator.
    /// Without siblings only ihwnd's own descendants are searched, not the windows after it.
    /// </summary>
    private bool PressButton(int ihwnd, string button, bool siblings = true)
    {
        if (ihwnd != 0)
        {
            var ihwnd2 = FindWindowEx(new IntPtr(ihwnd), IntPtr.Zero, "Button", button);
            if (ihwnd2 != IntPtr.Zero)
            {
                Log.Write("Button found: {0}. Pushing.", button);
                // A synchronous button-down followed by button-up acts as a click on the found
                // button.
                SendMessage(ihwnd2, WM_LBUTTONDOWN, 0, 0);
                SendMessage(ihwnd2, WM_LBUTTONUP, 0, 0);
                return true;
            }
        }

        while (ihwnd != 0)
        {
            var id2 = GetWindow(new IntPtr(ihwnd), GW_CHILD);

            // The recursive call uses the default siblings = true, so every level below ihwnd is
            // searched in full.
            if (id2 != 0 && PressButton(id2, button))
            {
                return true;
            }

            if (!siblings)
                break;

            ihwnd = GetWindow(new IntPtr(ihwnd), GW_HWNDNEXT);

            if (PressButton(ihwnd, button))
            {
                return true;
            }
        }

        return false;
    }

    #region IDisposable Support

    /// <summary>
    /// Only the print hook is removed here; the general dialog hook stays until UnHook is called.
    /// </summary>
    public void Dispose()
    {
        UnHookPrint();
    }

    #endregion
}
