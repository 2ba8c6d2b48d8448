/*
 * Builds the SHEET_OPENED statistic from fields the caller sets, mapping each enum and the
 * provider id to fixed report strings. Nothing is sent when the view type is
 * None_DontSendStatistic.
 */
using System.Collections.Generic;
using aux;
using vim;

namespace SheetStatistics
{
    public struct OpenSheetStatisticEvent
    {
        public SheetViewType viewType;

        public MarkupsFilterMode pyre2dMode;

        public bool isHalftone;

        public string cdeProvider;

        public bool isVector;

        public void Send()
        {
            if (viewType != SheetViewType.None_DontSendStatistic)
            {
                var (key, list) = Serialize();
                Statistics.AddStat(key, list);
            }
        }

        private (StatActionType, Dictionary<string, string>) Serialize()
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>
            {
                { "ViewType", SerializeViewType(viewType) },
                { "ContentType", SerializePyre2dMode(pyre2dMode) },
                { "HalfTone", isHalftone.ToString() },
                { "CDE", SerializeCdeProvider(cdeProvider) },
                { "IsVector", isVector.ToString() }
            };
            return (StatActionType.SHEET_OPENED, dictionary);
        }

        /// <summary>
        /// Values outside the listed cases report "UNSUPPORTED", the same text as
        /// None_DontSendStatistic, which Send never passes here anyway.
        /// </summary>
        private string SerializeViewType(SheetViewType vt)
        {
            return vt switch
            {
                SheetViewType.None_DontSendStatistic => "UNSUPPORTED",
                SheetViewType.Regular => "Regular",
                SheetViewType.Split => "Split",
                SheetViewType.IssueTracker => "IssueTracker",
                SheetViewType.Version => "Version",
                SheetViewType.ImportPreview => "ImportPreview",
                SheetViewType.Attachment => "Attachment",
                SheetViewType.CDEViewer => "CDEViewer",
                SheetViewType.StampMode => "StampMode",
                _ => "UNSUPPORTED"
            };
        }

        /// <summary>
        /// Values that are not listed fall back to "None".
        /// </summary>
        private string SerializePyre2dMode(MarkupsFilterMode pyre2dMode)
        {
            return pyre2dMode switch
            {
                MarkupsFilterMode.NONE => "None",
                MarkupsFilterMode.PINS => "Pins",
                MarkupsFilterMode.MARKUPS => "Markups",
                _ => "None"
            };
        }

        /// <summary>
        /// Matches lowercase provider ids exactly, since a string switch is case-sensitive; a null
        /// or unknown id reports "NoCDE".
        /// </summary>
        private string SerializeCdeProvider(string cdeProvider)
        {
            return cdeProvider switch
            {
                "procore" => "Procore",
                "box" => "Box",
                "forge" => "ACC",
                "sharepoint" => "Microsoft SharePoint",
                "asite" => "Asite",
                _ => "NoCDE"
            };
        }
    }
}
