/*
 * Keeps one settings record per results-panel column type (width, minimum width, position and
 * visibility) in a static dictionary, and persists these records to PlayerPrefs as JSON. The
 * dictionary accessors call TryInit first. TryInit loads saved records once, raises their widths
 * to per-type minimums, then adds defaults for any enum value with no saved record, placed after
 * the saved ones. Captions and tooltips come from UserText per column type. SaveData writes the
 * order, widths and visibility of a presenter list back under one key, together with the main
 * header width that MainHeader.SetWidth stores in MainHeaderWidth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ClashDetection.ResultsPanel
{
    public static class ClashResultsColumnsHelper
    {
        /// <summary>
        /// Fallback minimum width that GetMinWidth returns for any column type without its own
        /// case.
        /// </summary>
        public const int MinWidth = 26;
        /// <summary>
        /// MainHeaderMinWidth is the floor that MainHeader.SetWidth applies. MainHeaderWidth is
        /// replaced from saved data in TryInit when that value is positive, is also updated by
        /// MainHeader.SetWidth, and is the value SaveData persists.
        /// </summary>
        public static int MainHeaderMinWidth = 150;
        public static int MainHeaderWidth = 171;
        private const int defaultWidth = 70;
        /// <summary>
        /// PlayerPrefs key under which SaveData writes the JSON settings and LoadHeadersData reads
        /// them.
        /// </summary>
        private const string SaveKey = "ClashDetection_ResultPanel_HeaderBuilderData_4";

        /// <summary>
        /// Null until TryInit runs; after that it holds an entry for each enum value from 0 up to,
        /// but not including, eHeaderType._Counter.
        /// </summary>
        private static Dictionary<eHeaderType, HeaderData<eHeaderType>> HeadersData;
        /// <summary>
        /// Set before loading starts, so the dictionary is built only once even though many
        /// accessors call TryInit.
        /// </summary>
        private static bool inited = false;

        /// <summary>
        /// An unknown type gets int.MaxValue after an error is logged, so a caller that orders by
        /// position puts it after every known column.
        /// </summary>
        public static int GetPosition(eHeaderType type)
        {
            TryInit();
            if (HeadersData.ContainsKey(type))
                return HeadersData[type].Position;

            Debug.LogError($"Can't get data about {type} header");
            return int.MaxValue;
        }

        /// <summary>
        /// Changes only the in-memory record; nothing is persisted until SaveData is called.
        /// </summary>
        public static void SetIsHeaderEnabled(eHeaderType type, bool value)
        {
            TryInit();
            if (HeadersData.ContainsKey(type))
            {
                // The record is read, changed and stored back under the same key so that the
                // dictionary holds the new value.
                var data = HeadersData[type];
                data.IsEnabled = value;
                HeadersData[type] = data;
            }
            else
            {
                Debug.LogError($"Can't get data about {type} header");
            }
        }

        /// <summary>
        /// Stores the width as given, without clamping it to the record's MinWidth; an unknown type
        /// is logged and ignored.
        /// </summary>
        public static void SetHeaderWidth(eHeaderType type, int width)
        {
            TryInit();
            if (HeadersData.ContainsKey(type))
            {
                HeaderData<eHeaderType> data = HeadersData[type];
                data.Width = width;
                HeadersData[type] = data;
            }
            else
            {
                Debug.LogError($"Can't get data about {type} header");
            }
        }

        /// <summary>
        /// Fixed per-type minimum widths, independent of TryInit. Example: Status returns 162,
        /// Stamp returns 50, and a type with no case, such as Grid, returns MinWidth, 26.
        /// </summary>
        public static int GetMinWidth(eHeaderType type)
        {
            int min =  MinWidth;

            switch (type) {
                case eHeaderType.Status:
                    min = 162;
                    break;
                case eHeaderType.Number:
                case eHeaderType.Clashes:
                case eHeaderType.ApprovedAt:
                case eHeaderType.ApprovedBy:
                case eHeaderType.FoundAt:
                    min = 36;
                    break;
                case eHeaderType.Clashing:
                case eHeaderType.New:
                    min = 56;
                    break;
                case eHeaderType.Stamp:
                    min = 50;
                    break;
            }

            return min;     
        }

        /// <summary>
        /// Default visibility for a column with no saved record. Zone, Room, Area, Space,
        /// ApprovedBy, ApprovedAt, FoundAt and Deadline start hidden; all other types start shown.
        /// </summary>
        public static bool GetColumnDefaultIsEnabledState(eHeaderType type )
        {
            switch (type) {
                case eHeaderType.Zone:
                case eHeaderType.Room:
                case eHeaderType.Area:
                case eHeaderType.Space:
                case eHeaderType.ApprovedBy:
                case eHeaderType.ApprovedAt:
                case eHeaderType.FoundAt:
                case eHeaderType.Deadline:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Starting width that TryInit gives a column with no saved record; it is raised to
        /// GetMinWidth when smaller. Example: Status falls to the 70 default but ends at its
        /// minimum of 162, while Number keeps 56 because its minimum is 36.
        /// </summary>
        private static int GetPreferredWidth(eHeaderType type)
        {
            return type switch
            {
                eHeaderType.Number => 56,
                eHeaderType.Clashes => 65,
                eHeaderType.Clashing or eHeaderType.New => 74,
                eHeaderType.Group or eHeaderType.Viewpoint or eHeaderType.Priority => 30,
                eHeaderType.Level or eHeaderType.Room or eHeaderType.Area or eHeaderType.Space or eHeaderType.Deadline => 80,
                eHeaderType.Grid => defaultWidth,
                eHeaderType.ApprovedAt or eHeaderType.FoundAt => 172,
                _ => defaultWidth
            };
        }

        /// <summary>
        /// Unlike the other accessors, this returns default(HeaderData) without logging when the
        /// type has no record.
        /// </summary>
        public static HeaderData<eHeaderType> GetData(eHeaderType type)
        {
            HeaderData < eHeaderType > data = default;
            TryInit();
            HeadersData.TryGetValue(type, out data);
            return data;
        }


        /// <summary>
        /// Public, so callers can force loading early; calls after the first return at once.
        /// </summary>
        public static void TryInit()
        {
            if (inited == false) {
                inited = true;
                HeadersData = new Dictionary<eHeaderType, HeaderData<eHeaderType>>();
                // With no saved JSON this is an all-default holder whose SaveData is null and
                // whose MainHeaderWidth is 0, so both checks below skip it.
                var headerBuilderData = LoadHeadersData();


                 if (headerBuilderData.SaveData != null &&  headerBuilderData.SaveData.Length > 0) {

                    foreach (HeaderSaveData saveData in headerBuilderData.SaveData) {
                        // Saved widths are raised to the current per-type minimum; for example, a
                        // Status column saved at 100 loads at 162. If a type appears twice in the
                        // saved data, the later record wins.
                        var min = GetMinWidth(saveData.Type);
                        HeaderData < eHeaderType > data =  new HeaderData < eHeaderType > {
                            MinWidth = min, Width = Mathf.Max(saveData.Width, min), Type = saveData.Type, Position = saveData.Position,
                            IsEnabled = saveData.Enabled
                        };

                        HeadersData[saveData.Type] = data;
                    
                    }
                }


                // Zero, which is what a missing field reads as, leaves the static default of 171
                // in place.
                if (headerBuilderData.MainHeaderWidth > 0)
                    MainHeaderWidth = headerBuilderData.MainHeaderWidth;
                



                // Walks every enum value below the _Counter sentinel, so types absent from the
                // saved data still get a record.
                int totalTypesCount = (int)eHeaderType._Counter;
                for (int i = 0; i < totalTypesCount; ++i) {
                    eHeaderType type = (eHeaderType)i;
                    if (HeadersData.ContainsKey(type) == false) {
                        int min = GetMinWidth(type);
                        GetCaption(type);

                        int preferredWidth = Mathf.Max(min, GetPreferredWidth(type));
                        // Position equals the record count before insertion, so missing types are
                        // appended in enum order after the saved ones. Example: with 5 saved
                        // records, the first missing type gets position 5 and the next one gets 6.
                        HeaderData<eHeaderType> data = new HeaderData<eHeaderType>() {
                            Width = preferredWidth, MinWidth = min, Type = type, IsEnabled = GetColumnDefaultIsEnabledState(type), Position = HeadersData.Count,
                        };

                        HeadersData[type] = data;
                    }
                }
            }
        }

        /// <summary>
        /// An unhandled type logs an error and returns an empty string, which Header.SetTooltip
        /// treats as no tooltip and disables.
        /// </summary>
        public static string GetTooltipCaption(eHeaderType type)
        {
            switch (type) {
                case eHeaderType.Group:
                    return UserText.ClashDetection_ResultPanel_Headers_AutoManualGroup_Tip;
                case eHeaderType.Viewpoint:
                    return UserText.ClashDetection_ResultPanel_Headers_Viewpoint_Tip;
                case eHeaderType.Number:
                    return UserText.ClashDetection_ResultPanel_Headers_Number_Tip;
                case eHeaderType.Clashes:
                    return UserText.ClashDetection_ResultPanel_Headers_Count_Tip;
                case eHeaderType.Clashing:
                    return UserText.ClashDetection_ResultPanel_Headers_Clashing_Tip;
                case eHeaderType.New:
                    return UserText.ClashDetection_ResultPanel_Headers_New_Tip;
                case eHeaderType.Status:
                    return UserText.ClashDetection_ResultPanel_Headers_Status_Tip;
                case eHeaderType.Stamp:
                    return UserText.ClashDetection_ResultPanel_Headers_Stamp_Tip;
                case eHeaderType.Priority:
                    return UserText.ClashDetection_ResultPanel_Headers_Priority_Tip;
                case eHeaderType.Level:
                    return UserText.ClashDetection_ResultPanel_Headers_Level_Tip;
                case eHeaderType.Grid:
                    return UserText.ClashDetection_ResultPanel_Headers_Grid_Tip;
                case eHeaderType.Room:
                    return UserText.ClashDetection_ResultPanel_Headers_Room_Tip;
                case eHeaderType.Area:
                    return UserText.ClashDetection_ResultPanel_Headers_Area_Tip;
                case eHeaderType.Zone:
                    return UserText.ClashDetection_ResultPanel_Headers_Zone_Tip;
                case eHeaderType.Space:
                    return UserText.ClashDetection_ResultPanel_Headers_Space_Tip;
                case eHeaderType.ApprovedBy:
                    return UserText.ClashDetection_ResultPanel_Headers_ApprovedBy_Tip;
                case eHeaderType.ApprovedAt:
                    return UserText.ClashDetection_ResultPanel_Headers_ApprovedAt_Tip;
                case eHeaderType.FoundAt:
                    return UserText.ClashDetection_ResultPanel_Headers_FoundAt_Tip;
                case eHeaderType.Assignee:
                    return UserText.ClashDetection_ResultPanel_Headers_Assignee_Tip;
                case eHeaderType.Deadline:
                    return UserText.ClashDetection_ResultPanel_Headers_Deadline_Tip;

                default:
                    Debug.LogError($"Unhandled column with type {type}");
                    return string.Empty;
            }
        }

        /// <summary>
        /// Extension method. Number uses a literal "#", and any type without a case falls back to
        /// its enum name.
        /// </summary>
        public static string GetCaption(this eHeaderType type)
        {
            switch (type)
            {
                case eHeaderType.Number:
                    return "#";
                case eHeaderType.Clashes:
                    return UserText.CLashDetection_ResultPanel_Headers_Count;
                case eHeaderType.ApprovedAt:
                    return UserText.ClashDetection_ResultPanel_Headers_ApprovedAt;
                case eHeaderType.ApprovedBy:
                    return UserText.ClashDetection_ResultPanel_Headers_ApprovedBy;
                case eHeaderType.FoundAt:
                    return UserText.ClashDetection_ResultPanel_Headers_FoundAt;
                case eHeaderType.Group:
                    return UserText.ClashDetection_ResultPanel_Headers_AutoManualGroup;
                case eHeaderType.Viewpoint:
                    return UserText.ClashDetection_ResultPanel_Headers_Viewpoint;
                case eHeaderType.Assignee:
                    return UserText.Assignee;
                case eHeaderType.Deadline:
                    return UserText.Deadline;
                case eHeaderType.Clashing:
                    return UserText.ClashDetection_ResultPanel_Clashing;
                case eHeaderType.New:
                    return UserText.New;
                case eHeaderType.Status:
                    return UserText.Status;
                case eHeaderType.Stamp:
                    return UserText.ClashDetection_ResultPanel_Headers_Stamp;
                case eHeaderType.Priority:
                    return UserText.Priority;
                case eHeaderType.Level:
                    return UserText.ClashDetection_ResultPanel_Headers_Level;
                case eHeaderType.Grid:
                    return UserText.ClashDetection_ResultPanel_Headers_Grid;
                case eHeaderType.Room:
                    return UserText.ClashDetection_ResultPanel_Headers_Room;
                case eHeaderType.Area:
                    return UserText.ClashDetection_ResultPanel_Headers_Area;
                case eHeaderType.Zone:
                    return UserText.ClashDetection_ResultPanel_Headers_Zone;
                case eHeaderType.Space:
                    return UserText.ClashDetection_ResultPanel_Headers_Space;
            }

            return type.ToString();
        }
        
        /// <summary>
        /// Does nothing before TryInit has run, or for a null or empty list, so an empty panel does
        /// not overwrite saved settings. Each record's Position is its index in the list, so the
        /// list order becomes the saved column order, and widths are rounded to whole pixels.
        /// Example: a third presenter that is 88.6 wide is saved as Position 2, Width 89.
        /// </summary>
        public static void SaveData(List<ResultsPanelHeaderPresenter> headers)
        {
            if(inited && headers != null && headers.Count > 0)
            {
                HeadersSaveDataHolder headerBuilderData =new();
                headerBuilderData.SaveData = new HeaderSaveData[headers.Count];
                for (int i = 0; i < headers.Count; i++) {
                    HeaderSaveData saveData = new HeaderSaveData() {Type = headers[i].Type, Width = Mathf.RoundToInt(headers[i].Width), Position = i, Enabled = headers[i].IsEnabled};
                    headerBuilderData.SaveData[i] = saveData;
                }
                headerBuilderData.MainHeaderWidth = MainHeaderWidth;
                // JsonUtility serializes the public fields of the [Serializable] structs below,
                // storing the enum as its integer value.
                string json = JsonUtility.ToJson(headerBuilderData);
                PlayerPrefs.SetString(SaveKey, json);
            }
        }

        /// <summary>
        /// Persisted record for one column. Its field names are the JSON keys, so renaming a field
        /// stops existing saved values from loading into it.
        /// </summary>
        [Serializable]
        private struct HeaderSaveData
        {
            public eHeaderType Type;
            public int Width;
            public int Position;
            public bool Enabled;
        }

        [Serializable]        
        private struct HeadersSaveDataHolder
        {
            public HeaderSaveData[] SaveData;
            public int MainHeaderWidth;
        }

        /// <summary>
        /// Returns an empty holder when the key is missing or holds an empty string; otherwise it
        /// parses the stored JSON into the holder.
        /// </summary>
        private static HeadersSaveDataHolder LoadHeadersData()
        {
            string json = PlayerPrefs.GetString(SaveKey, string.Empty);
            if (string.IsNullOrEmpty(json))
                return  new HeadersSaveDataHolder();

            var savedData =  JsonUtility.FromJson<HeadersSaveDataHolder>(json);
            return savedData;
        }
    }
}
