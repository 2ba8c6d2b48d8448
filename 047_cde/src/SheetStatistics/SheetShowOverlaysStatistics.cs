/*
 * An overlays toggle event sent under "SheetShowOverlays" with its source and state, plus the
 * string mapping for SheetStatSource.
 */
using System.Collections.Generic;
using vim;

namespace SheetStatistics
{
    public struct SheetShowOverlaysStatisticEvent
    {
        private const string EventName = "SheetShowOverlays";

        public SheetStatSource source;
        public bool isOptionEnabled;

        /// <summary>
        /// Sends on every call; there is no value that suppresses it.
        /// </summary>
        public void Send()
        {
            var (key, list) = Serialize();
            Statistics.AddStat(key, list);
        }

        private (string, Dictionary<string, string>) Serialize()
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>
            {
                { "Source", source.Serialize() },
                { "State", isOptionEnabled ? "True" : "False" }
            };
            return (EventName, dictionary);
        }
    }

    public static class SheetStatSourceExtension
    {
        public static string Serialize(this SheetStatSource sheetStatSource)
        {
            // Any value other than Regular or Split reports "UNSUPPORTED".
            return sheetStatSource switch
            {
                SheetStatSource.Regular => "Regular",
                SheetStatSource.Split => "Split",
                _ => "UNSUPPORTED"
            };
        }
    }
}
