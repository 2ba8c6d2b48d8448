// Written from its callers (EntryPoint, ResolutionFixer, InputSystem, TypeHelper, the chat): what the
// app asks of the desktop it runs on. On this build the desktop is Unity's Screen and the process's
// own command line; there is no native window or clipboard image.
using System;
using System.Globalization;
using UnityEngine;

namespace aux
{
    public static class PlatformHelper
    {
        /// <summary>
        /// The process's command line, the program path first.
        /// </summary>
        public static string[] CommandLineArguments => Environment.GetCommandLineArgs();

        /// <summary>
        /// Calls handler with the name and value of every "name=value" argument after the program
        /// path; a leading "-" or "/" is dropped from the name, arguments without "=" are skipped.
        /// </summary>
        public static void ParseCommandLineArguments(Action<string, string> handler)
        {
            var args = CommandLineArguments;
            for (int i = 1; i < args.Length; i++)
            {
                var arg = args[i].TrimStart('-', '/');
                int eq = arg.IndexOf('=');
                if (eq <= 0)
                    continue;
                handler(arg.Substring(0, eq), arg.Substring(eq + 1));
            }
        }

        /// <summary>
        /// The two-letter language of the input culture, e.g. "fr".
        /// </summary>
        public static string KeyboardLayout => CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

        public static FullScreenMode WindowStateMode => Screen.fullScreenMode;

        /// <summary>
        /// There is one screen here, so the monitor never changes.
        /// </summary>
        public static int MonitorPointer => 0;

        public static Rectangle WindowRect => new Rectangle { left = 0, top = 0, right = Screen.width, bottom = Screen.height };

        public static void MaximizeWindow()
        {
            Screen.fullScreenMode = FullScreenMode.MaximizedWindow;
        }

        /// <summary>
        /// No image can be read from the clipboard here: the callback gets null, as for a clipboard
        /// holding no image.
        /// </summary>
        public static void RequestClipboardGetImage(Action<byte[]> callback)
        {
            callback?.Invoke(null);
        }
    }
}
