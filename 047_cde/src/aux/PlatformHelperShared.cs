/*
 * Collects platform helpers for the player. Win32 calls find this process's main window and read
 * or change its title. A path rewriter adds the extended-length prefix and shortens over-long
 * folder names. Other members cover graphics-API checks, version and device text, and native
 * callbacks that forward LZMA progress. FindMainWindow must run before MainWindowTitle or
 * MainWindowHandler are useful, because the handle is a static field that only the enumeration
 * callback fills. The process id that callback compares against is read once in the static
 * constructor.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using System.Runtime.InteropServices;
using AOT;
using config;
using UnityEngine.Rendering;
using ralveto;
using vim;

namespace aux
{
    public static class PlatformHelperShared
    {
        private const bool ARE_EXTRA_DELAYS_ALLOWED = false;

        /// <summary>
        /// Always false as built, since the constant is false; a debug build alone never turns it
        /// on.
        /// </summary>
        public static bool AreExtraDelaysAllowed => Debug.isDebugBuild && ARE_EXTRA_DELAYS_ALLOWED;

        public const float MovementMin01 = 0.25f;
        public const float MovementSlowedForSeconds = 0.4f;

        public const float FlyUpDownMin01 = 0.25f;
        public const float FlyUpDownSlowedForSeconds = 0.4f;

        private const string TRIM_SYMBOLS = "[...]";
        /// <summary>
        /// Splits incoming paths on either slash, and its first element is the single separator
        /// used when rejoining, so forward slashes come out as backslashes.
        /// </summary>
        private static readonly char[] windowsFolderSeparators = new[] {Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar};

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)] string path,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath,
            int shortPathLength);

        /// <summary>
        /// Zero until FindMainWindow's enumeration matches a window; every title read or write goes
        /// through this handle.
        /// </summary>
        private static nint _mainWindowHandler;
        /// <summary>
        /// Per-segment limit used when rewriting paths, and the buffer size for short path lookups.
        /// </summary>
        private const int WINDOWS_MAX_PATH = 255;  // https://learn.microsoft.com/en-us/windows/win32/fileio/maximum-file-path-limitation?tabs=registry#enable-long-paths-in-windows-10-version-1607-and-later

        // If LPTStr used, couldn't read window title (returns nothing)
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(nint hWnd, StringBuilder strText, int maxCount);

        // also LPTStr do not work for this method, as MSDN says
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int SetWindowText(nint hWnd, string text);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentProcessId();
        /// <summary>
        /// Set once by the static constructor; WindowProcCallback compares every enumerated
        /// window's owning process id with it.
        /// </summary>
        private static readonly uint currentProcessId;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLength(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc enumProc, nint lParam);

        [DllImport("opengl32.dll")] public static extern void glEnable(uint cap);

        public const uint GL_VERTEX_PROGRAM_POINT_SIZE = 0x8642;
        public const uint GL_POINT_SMOOTH = 0xB10;
        private const string OpenGLModuleName = "opengl32.dll";

        /// <summary>
        /// EnumWindows calls this for each top-level window; returning false ends the enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

        static PlatformHelperShared()
        {
            currentProcessId = GetCurrentProcessId();
        }

        public static bool IsOpenGLEnabled =>
            SystemInfo.graphicsDeviceType is
                GraphicsDeviceType.OpenGLCore or
                GraphicsDeviceType.OpenGLES3 or
                GraphicsDeviceType.OpenGLES2;

        public static bool IsMetalEnabled => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Metal;

        public static string StreamingAssetsPath => Application.streamingAssetsPath;

        /// <summary>
        /// WindowProcCallback matches this title when searching for the main window, and it is the
        /// fallback when reading the title throws. Once the title has been changed through
        /// MainWindowTitle, a later FindMainWindow no longer matches by this text.
        /// </summary>
        private const string standAlongInitialWindowTitle = "Beldelin";

        public static string MainWindowTitle
        {
            get
            {
                try
                {
                    // Uses the handle set by FindMainWindow, so reading before that call goes
                    // through a zero handle.
                    return GetWindowText(MainWindowHandler);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    return standAlongInitialWindowTitle;
                }
            }
            set
            {
                try
                {
                    // Writes through the same handle; failures are logged and not rethrown.
                    SetWindowText(MainWindowHandler, value);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public static string FixWindowsLongFilePath(string filePath)
        {
            // A path that already carries the extended-length prefix is returned unchanged, so
            // calling this twice never adds a second prefix. The prefix is Win32's: off Windows
            // (the viewer under Mono) the path stays as it is.
            if (filePath.StartsWith(@"\\?\") || Path.DirectorySeparatorChar != '\\')
                return filePath;

            using var stringBuilder = new SharedStringBuilder(out var sb);
            // Reserves room for the whole input plus the four-character prefix; trimmed segments
            // only make the result shorter.
            sb.EnsureCapacity(filePath.Length + "\\\\?\\".Length);
            sb.Append(@"\\?\");
            // Split keeps empty segments, such as one before a leading separator or between
            // doubled separators, and each is rejoined with a separator, so their count is
            // preserved.
            var foldersPaths = filePath.Split(windowsFolderSeparators);

            for (int i = 0, len = foldersPaths.Length; i < len; i++)
            {
                ref string folder = ref foldersPaths[i];
                // A positive delta is how many characters this one segment is over the limit; only
                // segments are measured, never the whole path.
                int delta = folder.Length - WINDOWS_MAX_PATH;


                if (delta <= 0)
                {
                    sb.Append(folder);
                }
                else
                {
                    Debug.LogWarning($"Item {folder} in path {filePath} exceed maxPath count {WINDOWS_MAX_PATH} for {delta} symbols");
                    // A trimmed segment always ends up exactly WINDOWS_MAX_PATH long. For a
                    // 300-character folder, delta is 45, trimStart 150, indexFrom 150-45-5=100 and
                    // indexTo 150. That keeps 100 leading characters, the five-character marker
                    // and the last 150 characters, which makes 255.
                    int trimStart = (int)Math.Floor(0.5f * folder.Length);
                    var indexFrom = trimStart - delta - TRIM_SYMBOLS.Length;
                    var indexTo = folder.Length - trimStart;
                    sb.Append(folder, 0, indexFrom);
                    sb.Append(TRIM_SYMBOLS);
                    // The third argument is a count, not an end index: it takes every character
                    // from trimStart to the end of the segment.
                    sb.Append(folder, trimStart, indexTo);
                }

                // A trailing separator in the input still comes back, because Split produced an
                // empty last segment after it.
                if (i != len - 1)
                    sb.Append(windowsFolderSeparators[0]);
            }

            return sb.ToString();
        }

        public static nint MainWindowHandler => _mainWindowHandler;

        public static string GetWindowText(nint hWnd)
        {
            try
            {
                // Zero covers both an empty title and a failed call, and either yields an empty
                // string.
                var size = GetWindowTextLength(hWnd);
                if (size == 0)
                    return string.Empty;

                // One extra slot holds the terminating null the API writes, so passing Capacity
                // lets it copy the full title.
                var builder = new StringBuilder(size + 1);
                GetWindowText(hWnd, builder, builder.Capacity);
                return builder.ToString();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return string.Empty;
            }
        }

        public static string GetShortWindowsPath(string path)
        {
            // The short form is read into a buffer of WINDOWS_MAX_PATH characters and returned as
            // whatever the API wrote there.
            var result = new StringBuilder(WINDOWS_MAX_PATH);
            GetShortPathName(path, result, WINDOWS_MAX_PATH);
            return result.ToString();
        }

        /// <summary>
        /// The attribute lets AOT-compiled builds hand this static method to native code as an
        /// EnumWindowsProc.
        /// </summary>
        [MonoPInvokeCallback(typeof(EnumWindowsProc))]
        private static bool WindowProcCallback(nint wnd, nint param)
        {
            // Windows of other processes are skipped first, so the title is read only for this
            // process's windows.
            GetWindowThreadProcessId(wnd, out uint windowProcessId);

            if (currentProcessId != windowProcessId)
                return true;

            var title = GetWindowText(wnd);
            if (standAlongInitialWindowTitle != title)
                return true;

            // Returning false stops EnumWindows at the first match, so with several matching
            // windows the first one enumerated wins.
            _mainWindowHandler = wnd;
            return false;
        }

        public static void FindMainWindow()
        {
            try
            {
                // Runs synchronously. When it returns, _mainWindowHandler holds the match, or
                // keeps its previous value if nothing matched, and the log line shows which.
                EnumWindows(WindowProcCallback, IntPtr.Zero);
                LogAfterAppStarts.Log($"__________________ found main window '{MainWindowHandler}', process '{currentProcessId}'");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public static float TooltipDelay
        {
            get
            {
                var platform = Application.platform;
                // Phones and tablets get the constant below; every other platform waits half a
                // second.
                if (platform is RuntimePlatform.IPhonePlayer or RuntimePlatform.Android)
                    return 9.77616e+08f;

                return 0.5f;
            }
        }

        public static string GetBaseVersionInfo()
        {
            return $"Version {UserText.versionShort} / build {RevisionHolder.revisionN} / hash {RevisionHolder.revisionHash}";
        }

        public static string GetExtendedVersionInfo()
        {
            string getDeviceInfo()
            {
                return $"family: {SystemInfo.operatingSystemFamily} / name: {SystemInfo.operatingSystem} / device type: {SystemInfo.deviceType}";
            }

            // Each line ends in CRLF, and the first line repeats the fields of GetBaseVersionInfo
            // under a different label.
            return $"Evvirel version {UserText.versionShort} / build {RevisionHolder.revisionN} / hash {RevisionHolder.revisionHash}\r\n"
                   + $"    OS {getDeviceInfo()}\r\n"
                   + $"    Processor: {SystemInfo.processorType} / RAM: {SystemInfo.systemMemorySize}\r\n"
                   + $"    Graphics: {SystemInfo.graphicsDeviceName} / API: {SystemInfo.graphicsDeviceVersion} / memory: {SystemInfo.graphicsMemorySize}\r\n"
                   + $"    Display resolution: {Screen.currentResolution} / window size: {Screen.width}x{Screen.height} (native {UnityHelpersShared.NativeScreenWidth}x{UnityHelpersShared.NativeScreenHeight}) / window mode: {Screen.fullScreenMode} / UI scale: {UnityHelpersShared.ui3Scale}\r\n";
        }

        /// <summary>
        /// IsSystemFooterPresent always returns false here, so only the startup setting decides.
        /// </summary>
        public static bool IsBotomBarExtended =>
            IsSystemFooterPresent() || config.StartupSettings.IsBottomToolbarForciblyExpanded;

        public static event Action<long, string> OnPluginErrorHappened;

        public static void InitializePluginsRedirection()
        {
        }

        private static bool IsSystemFooterPresent()
        {
            return false;
        }

        [MonoPInvokeCallback(typeof(ralveto.LZMA.CompressProgress))]
        public static int LZMAprogressCompress(ulong inSize, ulong outSize)
        {
            // Forwards native progress reports to whichever compression delegate LZMA currently
            // holds, and reports 0 when none is set.
            if (ralveto.LZMA.curProgressCompress != null)
            {
                return ralveto.LZMA.curProgressCompress(inSize, outSize);
            }

            return 0;
        }

        [MonoPInvokeCallback(typeof(ralveto.LZMA.CompressProgress))]
        public static int LZMAprogressUncompress(ulong inSize, ulong outSize)
        {
            // Does the same forwarding for decompression, using its own delegate.
            if (ralveto.LZMA.curProgressUncompress != null)
            {
                return ralveto.LZMA.curProgressUncompress(inSize, outSize);
            }

            return 0;
        }

        public static bool IsSleepModeActive
        {
            get => false;
            set
            {
                // The getter is always false, so only setting true gets past this check; it logs
                // the requested change and stores nothing.
                if (IsSleepModeActive == value) return;
                string oldString = IsSleepModeActive ? "active" : "inactive";
                string newString = value ? "active" : "inactive";
                Debug.Log($"*** sleep mode will changed: {oldString} => {newString}\nstandalong doesn't affected");
            }
        }

        public static HostApp.Runtime Runtime
        {
            get
            {
                try
                {
                    // Windows and any unlisted platform map to STAND_ALONE, macOS to MAC and Linux
                    // to UEFN, for players and editors alike.
                    switch (Application.platform)
                    {
                        case RuntimePlatform.WindowsPlayer:
                        case RuntimePlatform.WindowsEditor:
                            return HostApp.Runtime.STAND_ALONE;

                        case RuntimePlatform.OSXPlayer:
                        case RuntimePlatform.OSXEditor:
                            return HostApp.Runtime.MAC;

                        case RuntimePlatform.LinuxPlayer:
                        case RuntimePlatform.LinuxEditor:
                            return HostApp.Runtime.UEFN;

                        default:
                            return HostApp.Runtime.STAND_ALONE;
                    }
                }
                catch (Exception e)
                {
                    // Any exception is logged and falls back to the same value as the default
                    // case.
                    Debug.LogException(e);
                    return HostApp.Runtime.STAND_ALONE;
                }
            }
        }
    }
}
