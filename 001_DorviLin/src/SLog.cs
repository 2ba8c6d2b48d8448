/*
 * Forwards log writes to amazon.lib's Log, adding an "Error: " or "Warning: " prefix where asked,
 * and relays each message Log raises through writeLogEvent to the OnMsg callback.
 */
using System.Collections.Generic;
using amazon.lib;
using System;

namespace DorviLin
{
    /// <summary>
    /// Service Log
    /// </summary>
    [Obsolete("Prefer amazon.lib.Log")]
    public static class SLog
    {
        public static List<string> GetLog()
        {
            return Log.GetLog(0);
        }

        public static void Error(string format, params object[] prms)
        {
            write(format, "Error: ", prms);
        }

        public static void Error(string str)
        {
            // Passing the text as the argument to "{0}" keeps any braces in str from being read as
            // format items.
            write("{0}", "Error: ", str);
        }

        public static void Warning(string format, params object[] prms)
        {
            write(format, "Warning: ", prms);
        }

        public static void Warning(string str)
        {
            write("{0}", "Warning: ", str);
        }

        public static void Write(string format, params object[] prms)
        {
            write(format, "", prms);
        }

        public static void Write(string str)
        {
            // Unlike the single-string Error and Warning, this hands str straight to Log.Write, so
            // brace handling is left to Log.
            write(str);
        }

        public static void Flush()
        {
            Log.Flush();
        }

        private static void write(string format, string prefix, params object[] prms)
        {
            Log.Write(prefix + format, prms);
        }

        private static void write(string str)
        {
            Log.Write(str);
        }

        /// <summary>
        /// When null, messages are simply not relayed.
        /// </summary>
        public static Action<string> OnMsg;

        static SLog()
        {
            // Subscribed once, in the static constructor, before any SLog member first runs.
            Log.writeLogEvent += logMsg =>
            {
                try
                {
                    // Exceptions from the handler are swallowed so they never escape into Log's
                    // event.
                    OnMsg?.Invoke(logMsg);
                }
                catch { }
            };
        }
    }
}
