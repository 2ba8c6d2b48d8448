/*
 * Describes every column of the clash-test table and keeps the table's layout. A static dictionary
 * maps each header type to one shared column object. Each column object supplies its caption,
 * tooltip, default width and default visibility, fills its cell in a row view from a test wrapper,
 * and compares two tests for sorting. TryInit restores widths, positions and visibility from a
 * JSON string in PlayerPrefs once, falling back to defaults per column, and SaveData writes the
 * current header order back under the same key. SetIsHeaderEnabled and GetData call TryInit first,
 * and SaveData writes nothing until that first load has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ClashDetection;
using ClashDetection.IssueAutomation;
using ClashDetection.ResultsPanel;
using Date;
using services;
using UnityEngine;
using Color = UnityEngine.Color;

namespace ClashDetection.TestPanel
{
    public static class ClashTestsColumnsHelper
    {
        /// <summary>
        /// Base unit for narrow columns. Doubled it gives 80 for the count columns. Icon columns
        /// use 40 with a minimum of 30. Clashes uses 40 + 40/4 = 50, since the division is integer.
        /// </summary>
        private const int BigColumnPrefWidth  = 80;
        private const int SmallColumnPrefWidth= 40;
        /// <summary>
        /// PlayerPrefs key holding the JSON layout. Changing it makes any stored layout
        /// unreachable, so on the next load every column falls back to its defaults.
        /// </summary>
        private const string SaveKey          = "testsetsdfss";
        /// <summary>
        /// Default for MinWidth, and 22 below for PrefWidth, used by ColumnDataBase for any column
        /// that doesn't override them.
        /// </summary>
        private const int defaultMinWidth = 50;
        private const int defaultWidth    = 100;
        
        public static int MainHeaderMinWidth = 150;
        /// <summary>
        /// Width of the main header column. TryInit replaces it with the stored value only when
        /// that value is positive, so an empty store keeps 171. SaveData writes back whatever value
        /// it holds at save time.
        /// </summary>
        public static int MainHeaderWidth    = 171;

        /// <summary>
        /// Set to true at the very start of TryInit, so the stored layout is read at most once
        /// while this static state lives. SaveData refuses to write while it is still false.
        /// </summary>
        private static bool inited;

        /// <summary>
        /// One shared instance per header type, so width, position and visibility set through any
        /// accessor are seen by every caller. TryInit expects a full saved layout to have exactly
        /// as many entries as this dictionary, currently 24.
        /// </summary>
        public static Dictionary<eHeaderType, ClashTestColumnBase> ColumnsData = new Dictionary<eHeaderType, ClashTestColumnBase>()
        {
            {eHeaderType.Access,         new AccessColumnData()},
            {eHeaderType.Clashes,        new ClashesColumnData()},
            {eHeaderType.Groups,         new GroupsColumnData()},
            {eHeaderType.Clashing,       new ClashingColumnData()},
            {eHeaderType.Resolved,       new ResolvedColumnData()},
            {eHeaderType.NotReviewed,    new NotReviewedColumnData()},
            {eHeaderType.Reviewed,       new ReviewedColumnData()},
            {eHeaderType.Approved,       new ApprovedColumnData()},
            {eHeaderType.OnHold,         new OnHoldColumnData()},
            {eHeaderType.New,            new NewColumnData()},
            {eHeaderType.ITSync,         new ITSyncColumnData()},
            {eHeaderType.CDStatus,       new CDStatusColumnData()},
            {eHeaderType.Priority,       new PriorityColumnData()},
            {eHeaderType.Stamp,          new StampColumnData()},
            {eHeaderType.IssueCustomType, new IssueTypeColumnData()},
            {eHeaderType.Assignee,       new AssigneeColumnData()},
            {eHeaderType.Deadline,       new DeadlineColumnData()},
            {eHeaderType.Issues,         new IssuesColumnData()},
            {eHeaderType.CreatedAt,      new CreatedAtColumnData()},
            {eHeaderType.CreatedBy,      new CreatedByColumnData()},
            {eHeaderType.ClashDetectionAt, new ClashDetectionAtColumnData()},
            {eHeaderType.ClashDetectionBy, new ClashDetectionByColumnData()},
            {eHeaderType.SyncWithITAt,   new SyncWithITAtColumnData()},
            {eHeaderType.SyncWithITBy,   new SyncWithITByColumnData()}
        };
        

        /// <summary>
        /// Loads the layout first, so the saved value can't overwrite this change later when
        /// TryInit runs. An unknown type only logs an error and changes nothing.
        /// </summary>
        public static void SetIsHeaderEnabled(eHeaderType type, bool value)
        {
            TryInit();
            if (ColumnsData.TryGetValue(type, out var data))
            {
                data.IsEnabled = value;
            }
            else
            {
                Debug.LogError($"Can't get data about {type} header");
            }
        }
        
        /// <summary>
        /// Loads the layout, then returns the column through the untyped interface. For a type with
        /// no entry, TryGetValue leaves data null, so callers get null rather than an exception.
        /// </summary>
        public static IColumnData GetData(eHeaderType type)
        {
            TryInit();
            ColumnsData.TryGetValue(type, out var data);
            return data;
        }

        /// <summary>
        /// The stored entries are applied only when the saved array holds exactly as many entries
        /// as ColumnsData; any other count discards all of them. Every column not covered is then
        /// reset to its defaults and given a position after the saved ones.
        /// </summary>
        public static void TryInit()
        {
            if (!inited)
            {
                inited = true;
                // holder is a struct. When nothing is stored it comes back with a null array and a
                // MainHeaderWidth of zero.
                var holder = LoadHeadersData();
                int index = 0;
                // A layout saved with a different number of columns is dropped entirely, not
                // merged. Example: 20 stored entries against 24 columns fails this check, so the
                // array is nulled below and all 24 columns are reset.
                if (holder.SaveData != null &&
                    holder.SaveData.Length > 0 &&
                    holder.SaveData.Length == ColumnsData.Count )
                {
                    // Numbering for reset columns continues after the saved entries. Example: 24
                    // stored entries that repeat one type and omit another pass the count check.
                    // The omitted column is then reset in the loop below and gets Position 24.
                    index = holder.SaveData.Length;
                    foreach (var key in holder.SaveData)
                    {
                        // A stored type that has no dictionary entry is skipped without any
                        // message.
                        if (ColumnsData.TryGetValue(key.Type, out var data))
                        {
                            data.Width = key.Width;
                            data.Position = key.Position;
                            data.IsEnabled = key.Enabled;
                        }
                    }
                }
                else
                {
                    // Nulling the array makes the loop below treat every header type as unsaved.
                    holder.SaveData = null;
                }

                if (holder.MainHeaderWidth > 0)
                {
                    MainHeaderWidth = holder.MainHeaderWidth;
                }

                // Casts the numbers 0 to 23 to eHeaderType. Any number with no dictionary entry is
                // skipped by TryGetValue, and a member valued above 23 is never reset here.
                int typesNumber = 24;
                for (int i = 0; i < typesNumber; i++)
                {
                    var type = (eHeaderType)i;
                    // With no usable stored data, every column is reset and numbered 0 to 23 in
                    // enum value order, and that numbering is the initial column order.
                    if (holder.SaveData == null || !holder.SaveData.Any(d => d.Type == type))
                    {
                        if (ColumnsData.TryGetValue(type, out var data))
                        {
                            // ResetToDefault restores width and visibility but leaves Position
                            // alone, so the position is assigned right after it.
                            data.ResetToDefault();
                            data.Position = index++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Doesn't call TryInit, since tooltip text comes from each column's override and not from
        /// saved state. An unknown type logs an error and yields an empty string.
        /// </summary>
        public static string GetTooltipCaption(eHeaderType type)
        {
            if (ColumnsData.TryGetValue(type, out var data))
            {
                return data.TooltipCaption;
            }
            Debug.LogError($"Can't get data about {type} header");
            return string.Empty;
        }
        
        /// <summary>
        /// Works as an extension method, so callers can write type.GetCaption(). An unknown type
        /// logs an error and falls back to the enum member's own name.
        /// </summary>
        public static string GetCaption(this eHeaderType type)
        {
            if (ColumnsData.TryGetValue(type, out var data))
            {
                return data.Name;
            }
            Debug.LogError($"Can't get data about {type} header");
            return type.ToString();
        }
        
        /// <summary>
        /// Saves headers in list order. Each header's index becomes its Position, and its float
        /// width is rounded to an int. Nothing is written before TryInit has run or for a null or
        /// empty list, so an empty list never replaces a stored layout.
        /// </summary>
        public static void SaveData(List<ClashTestHeaderPresenter> headers)
        {
            if (inited && headers != null && headers.Count > 0)
            {
                var holder = new HeadersSaveDataHolder();
                // If the list holds a different number of headers than ColumnsData has entries,
                // TryInit will discard this whole record on the next load.
                holder.SaveData = new HeaderSaveData[headers.Count];
                for (int i = 0; i < headers.Count; i++)
                {
                    var data = new HeaderSaveData()
                    {
                        Type = headers[i].Type,
                        Width = Mathf.RoundToInt(headers[i].Width),
                        Position = i,
                        Enabled = headers[i].IsEnabled
                    };
                    holder.SaveData[i] = data;
                }
                // Stored alongside the columns so TryInit can restore it; a value of zero or less
                // is ignored on load.
                holder.MainHeaderWidth = MainHeaderWidth;
                // JsonUtility writes the Serializable structs' public fields. The Type enum is
                // written as its number, so renumbering eHeaderType makes stored entries map to
                // different columns.
                var json = JsonUtility.ToJson(holder);
                PlayerPrefs.SetString(SaveKey, json);
            }
        }

        /// <summary>
        /// Returns an empty holder when nothing is stored, which gives TryInit a null SaveData
        /// array and a zero MainHeaderWidth.
        /// </summary>
        private static HeadersSaveDataHolder LoadHeadersData()
        {
            var load = PlayerPrefs.GetString(SaveKey, string.Empty);
            if(string.IsNullOrEmpty(load)) return new HeadersSaveDataHolder();
            return JsonUtility.FromJson<HeadersSaveDataHolder>(load);
        }
        
        /// <summary>
        /// Persisted state of one column. Position is the header's index in the list at save time.
        /// </summary>
        [Serializable]
        private struct HeaderSaveData
        {
            public eHeaderType Type;
            public int Width;
            public int Position;
            public bool Enabled;
        }

        /// <summary>
        /// JsonUtility needs an object at the top level, so the column array is stored inside this
        /// wrapper together with the main header width.
        /// </summary>
        [Serializable]
        private struct HeadersSaveDataHolder
        {
            public HeaderSaveData[] SaveData;
            public int MainHeaderWidth;
        }

        /// <summary>
        /// Typed form of the column contract that fills one VIEW from one PRESENTER item.
        /// </summary>
        public interface IColumnData<PRESENTER, VIEW> : IColumnData
        {
            void RefreshView(PRESENTER test, VIEW view);
        }
        
        /// <summary>
        /// Untyped contract returned by GetData. Width, IsEnabled and Position are the mutable
        /// layout fields that TryInit restores and ResetToDefault partly resets.
        /// </summary>
        public interface IColumnData
        {
            string Name { get; }
            string TooltipCaption { get; }
            float Width { get; set; }
            bool IsEnabled { get; set; }
            int Position { get; set; }
            int MinWidth { get; }
            
            void ResetToDefault();
        }

        /// <summary>
        /// Custom issue-type column, hidden by default. Both its display and its ordering resolve
        /// the stored type name through CustomStatusHelper.
        /// </summary>
        public class IssueTypeColumnData : ClashTestColumnBase
        {
            public override string Name => "ClashDetection.Column.IssueTypeDefault".LocalizeString();
            public override string TooltipCaption => "ClashDetection.Column.IssueTypeDefault.Tip".LocalizeString();

            public override bool EnabledByDefault => false;

            /// <summary>
            /// Handles three cases: multiple values show the multiple view, a set name shows the
            /// resolved type, and an empty name shows the empty view. When the name is set but
            /// GetCustomTypeByName returns null, no refresh call is made and the field keeps its
            /// previous content.
            /// </summary>
            public override void RefreshView(ClashTestDataWrapper item, ClashTestRowElement view)
            {
                var field = view.IssueTypeColumn;
                var fieldValue = item.IssueCustomType;
                if (fieldValue.IsMultiple)
                {
                    field.RefreshAsMultipleView();
                }
                else if (!string.IsNullOrEmpty(fieldValue.Value))
                {
                    var type = CustomStatusHelper.GetCustomTypeByName(fieldValue.Value);
                    if (type != null)
                    {
                        field.RefreshAsCommonView(type.Value);
                    }
                }
                else
                {
                    field.RefreshAsEmptyView();
                }
            }

            public override IColumnElement GetColumnField(ClashTestRowElement view)
            {
                return view.IssueTypeColumn;
            }

            /// <summary>
            /// Tests with a type name come before tests without one; for example, a named and b
            /// empty returns -1. Two named tests are ordered by CompareCustomTypes on the resolved
            /// types. Two unnamed tests fall back to CompareByIsMultiple.
            /// </summary>
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                var valueA = a.IssueCustomType;
                var valueB = b.IssueCustomType;
                
                bool AHaveValue = !string.IsNullOrEmpty(valueA.Value);
                bool BHaveValue = !string.IsNullOrEmpty(valueB.Value);
                if (AHaveValue && !BHaveValue)
                {
                    return -1;
                }

                if (!AHaveValue && BHaveValue)
                {
                    return 1;
                }

                if (AHaveValue)
                {
                    return CustomStatusHelper.CompareCustomTypes(CustomStatusHelper.GetCustomTypeByName(valueA.Value),
                        CustomStatusHelper.GetCustomTypeByName(valueB.Value));
                }

                return ColumnSortComparer.CompareByIsMultiple(a.IssueCustomType, b.IssueCustomType);
            }
        }
        
        /// <summary>
        /// Count of approved clashes: hidden by default, 80 wide.
        /// </summary>
        public class ApprovedColumnData : LabelColumnData
        {
            public override string Name => UserText.GetLocalizedString("Approved.Clash");
            public override string TooltipCaption => UserText.ClashDetection_TestsPanel_ApprovedTip;

            public override float PrefWidth => SmallColumnPrefWidth * 2;
            public override bool EnabledByDefault => false;

            /// <summary>
            /// The second tuple item is false for plain counts. In this file only the multiple
            /// cases of Deadline and Assignee pass true.
            /// </summary>
            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return (item.Approved.ToString(), false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.ApprovedColumn;

            /// <summary>
            /// Arguments go in as (b, a), which reverses the order IntComparer gives for (a, b).
            /// Every count column in this file uses the same swap.
            /// </summary>
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.IntComparer(b.Approved, a.Approved);
            }
        }
        
        /// <summary>
        /// Count of on-hold clashes: hidden by default, 80 wide, with the same reversed count
        /// comparison.
        /// </summary>
        public class OnHoldColumnData : LabelColumnData
        {
            public override string Name => UserText.ClashDetection_ResultPanel_OnHold;
            public override string TooltipCaption => UserText.ClashDetection_TestsPanel_OnHoldTip;

            public override float PrefWidth => SmallColumnPrefWidth * 2;
            public override bool EnabledByDefault => false;

            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return (item.OnHold.ToString(), false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.OnHoldColumn;
            
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.IntComparer(b.OnHold, a.OnHold);
            }
        }
        
        /// <summary>
        /// Count of reviewed clashes: hidden by default, 80 wide.
        /// </summary>
        public class ReviewedColumnData : LabelColumnData
        {
            public override string Name => UserText.GetLocalizedString("Reviewed.Clash");
            public override string TooltipCaption => UserText.ClashDetection_TestsPanel_ReviewedTip;

            public override float PrefWidth => SmallColumnPrefWidth * 2;
            public override bool EnabledByDefault => false;

            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return ( item.Reviewed.ToString(), false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.ReviewedColumn;

            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.IntComparer(b.Reviewed, a.Reviewed);
            }
        }

        /// <summary>
        /// Shows the stored name of whoever last synced with the issue tracker and sorts it with
        /// the natural string comparer. Hidden by default.
        /// </summary>
        public class SyncWithITByColumnData : LabelColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_SyncWithITBy;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_SyncWithITBy_Tip;
            public override bool EnabledByDefault => false;

            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return (item.SyncedWithITBy, false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.SyncedWithITByColumn;
            
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.StringNaturalComparer(a.SyncedWithITBy, b.SyncedWithITBy);
            }
        }

        /// <summary>
        /// Shows the SyncedWithITAt text but sorts on the revision's SyncITAt value, so the display
        /// format has no effect on the order.
        /// </summary>
        public class SyncWithITAtColumnData : LabelColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_SyncWithITDate;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_SyncWithITAt_Tip;

            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return (item.SyncedWithITAt, false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.SyncedWithITAtColumn;
            
            /// <summary>
            /// Comparing B to A reverses the values' own CompareTo order, the opposite direction
            /// from CreatedAt.
            /// </summary>
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                var dateA = a.Data.Revision.SyncITAt;
                var dateB = b.Data.Revision.SyncITAt;
                
                return dateB.CompareTo(dateA);
            }
        }
        
        /// <summary>
        /// Shows who ran clash detection as stored text and sorts it naturally. Hidden by default.
        /// </summary>
        public class ClashDetectionByColumnData : LabelColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_DetectedBy;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_DetectedBy_Tip;
            public override bool EnabledByDefault => false;

            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return (item.ClashDetectionBy, false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.ClashDetectionByColumn;
            
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.StringNaturalComparer(a.ClashDetectionBy, b.ClashDetectionBy);
            }
        }

        /// <summary>
        /// Shows the detection time as text but sorts on the revision's ClashDetectionAt value.
        /// </summary>
        public class ClashDetectionAtColumnData : LabelColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_ClashDetectionDate;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_ClashDetectionAt_Tip;

            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return (item.ClashDetectionAt, false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.ClashDetectionAtColumn;
            
            /// <summary>
            /// Compares B to A, so the order is the reverse of ClashDetectionAt's own CompareTo.
            /// </summary>
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                var dateA = a.Data.Revision.ClashDetectionAt;
                var dateB = b.Data.Revision.ClashDetectionAt;
                
                return dateB.CompareTo(dateA);
            }
        }
        
        /// <summary>
        /// Creator name column, visible by default; it sorts with the natural string comparer.
        /// </summary>
        public class CreatedByColumnData : LabelColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_CreatedBy;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_CreatedBy_Tip;

            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return (item.CreatedBy, false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.CreatedByColumn;
            
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.StringNaturalComparer(a.CreatedBy, b.CreatedBy);
            }
        }
        
        /// <summary>
        /// Shows the CreatedAt text, while sorting uses the underlying Data.Created value.
        /// </summary>
        public class CreatedAtColumnData : LabelColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_CreatedAt;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_CreatedAt_Tip;

            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return (item.CreatedAt, false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.CreatedAtColumn;
            
            /// <summary>
            /// Unset (default) dates always go after set ones, and two unset dates count as equal.
            /// Set dates compare A to B in their own ascending order. Example: A unset and B set
            /// returns 1, so A is placed after B.
            /// </summary>
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                var dateA = a.Data.Created;
                var dateB = b.Data.Created;

                if(dateA == default && dateB == default) return 0;
                if(dateA == default) return 1;
                if(dateB == default) return -1;
                
                return dateA.CompareTo(dateB);
            }
        }
        
        /// <summary>
        /// Issue count column with a fixed preferred width of 66.
        /// </summary>
        public class IssuesColumnData : LabelColumnData
        {
            public override string Name => UserText.Issues;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_Issues_Tip;

            public override float PrefWidth => 66;
            
            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return (item.Issues.ToString(), false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.IssuesColumn;
            
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.IntComparer(b.Issues, a.Issues);
            }
        }
        
        public class DeadlineColumnData : LabelColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_DeadlineDefault;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_DeadlineDefault_Tip;

            /// <summary>
            /// A multiple value shows the localized multiple text with the flag set to true.
            /// Otherwise a null deadline and a null caption from DateDataHelper both end up as an
            /// empty string.
            /// </summary>
            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                if(item.Deadline.IsMultiple)
                {
                    return (UserText.multiple, true);
                }
                else
                {
                    var deadline = item.Deadline.Value;
                    return ((deadline != null ? DateDataHelper.GetCaption(deadline) : null) ?? "", false);
                }
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.DeadlineColumn;
            
            /// <summary>
            /// The null-conditional reads make a null wrapper or a null Deadline count as having no
            /// value. Tests with a deadline come before tests without one.
            /// </summary>
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                bool AHaveValue = a?.Deadline?.Value != null;
                bool BHaveValue = b?.Deadline?.Value != null;
                if (AHaveValue && !BHaveValue)
                {
                    return -1;
                }

                if (!AHaveValue && BHaveValue)
                {
                    return 1;
                }

                if (AHaveValue)
                {
                    // The inner Value is the date itself. Equal dates are then ordered by
                    // TimeOffsetUnits.
                    var date1 = a.Deadline.Value.Value;
                    var date2 = b.Deadline.Value.Value;
                    int result = date1.CompareTo(date2);
                    if (result != 0)
                    {
                        return result;
                    }
                    return a.Deadline.Value.TimeOffsetUnits.CompareTo(b.Deadline.Value.TimeOffsetUnits);
                }

                return ColumnSortComparer.CompareByIsMultiple(a.Deadline, b.Deadline);
            }
        }
        
        public class AssigneeColumnData : LabelColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_AssigneeDefault;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_AssigneeDefault_Tip;

            /// <summary>
            /// Resolves the stored assignee through MarkersHelperShared.GetUserName for display. A
            /// multiple value shows the multiple text with the flag true, and an empty value shows
            /// nothing.
            /// </summary>
            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                var assignee = item.Assignee;
                if(assignee.IsMultiple)
                {
                    return (UserText.multiple, true);
                }
                else
                {
                    if (!string.IsNullOrEmpty(assignee.Value))
                    {
                        return (MarkersHelperShared.GetUserName(assignee.Value), false);
                    }
                    return (string.Empty, false);
                }
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.AssigneeColumn;
            
            /// <summary>
            /// Sorts on the resolved display names rather than the stored values, so the order
            /// follows what the user sees. Assigned tests go before unassigned ones, and two
            /// unassigned tests fall back to CompareByIsMultiple.
            /// </summary>
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                bool AHaveValue = !string.IsNullOrEmpty(a.Assignee.Value);
                bool BHaveValue = !string.IsNullOrEmpty(b.Assignee.Value);
                if (AHaveValue && !BHaveValue)
                {
                    return -1;
                }

                if (!AHaveValue && BHaveValue)
                {
                    return 1;
                }

                if (AHaveValue)
                {
                    var valueA = MarkersHelperShared.GetUserName(a.Assignee.Value);
                    var valueB = MarkersHelperShared.GetUserName(b.Assignee.Value);
                    return ColumnSortComparer.StringNaturalComparer(valueA, valueB);
                }

                return ColumnSortComparer.CompareByIsMultiple(a.Assignee, b.Assignee);
            }
        }
        
        /// <summary>
        /// Stamp column. A multiple stamp switches the cell to multiple mode; otherwise the cell
        /// gets the abbreviation, colour and description.
        /// </summary>
        public class StampColumnData : ClashTestColumnBase
        {
            public override string Name => UserText.ClashTestPanel_Headers_StampDefault;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_StampDefault_Tip;

            public override void RefreshView(ClashTestDataWrapper item, ClashTestRowElement view)
            {
                var field = view.StampColumn;
                if (item.StampRef.IsMultiple)
                {
                    field.SetMultipleMode();
                }
                else
                {
                    field.Refresh(item.StampAbr, item.StampColor, item.StampDesc);
                }
            }

            public override IColumnElement GetColumnField(ClashTestRowElement view)
            {
                return view.StampColumn;
            }


            /// <summary>
            /// All stamp ordering, including how multiple values rank, is done in
            /// CompareMultipleStamp, which receives both the references and the abbreviations.
            /// </summary>
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                var stampRefA = a.StampRef;
                var stampRefB = b.StampRef;
                var stampAbrA = a.StampAbr;
                var stampAbrB = b.StampAbr;
                return ColumnSortComparer.CompareMultipleStamp(stampRefA, stampRefB, stampAbrA, stampAbrB);
            }
        }

        /// <summary>
        /// Narrow priority column: preferred width 40, minimum 30.
        /// </summary>
        public class PriorityColumnData : ClashTestColumnBase
        {
            public override string Name => UserText.ClashTestPanel_Headers_PriorityDefault;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_PriorityDefault_Tip;

            public override float PrefWidth => SmallColumnPrefWidth;
            public override int MinWidth => SmallColumnPrefWidth - 10;

            /// <summary>
            /// Multiple mode is set on every refresh, whether true or false, so the mode is cleared
            /// once the item is single-valued again. The priority value is pushed only when the
            /// item isn't multiple.
            /// </summary>
            public override void RefreshView(ClashTestDataWrapper item, ClashTestRowElement view)
            {
                var field = view.PriorityColumn;
                field.SetIsMultipleMode(item.Priority.IsMultiple);
                if (!item.Priority.IsMultiple)
                {
                    field.Refresh(item.Priority.Value, true);
                }
            }

            public override IColumnElement GetColumnField(ClashTestRowElement view)
            {
                return view.PriorityColumn;
            }


            /// <summary>
            /// PriorityEnum.None goes after any set priority. Two set priorities compare B to A,
            /// which reverses the enum's numeric order. Two None values fall back to
            /// CompareByIsMultiple.
            /// </summary>
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                bool AHaveValue = a.Priority.Value != vim.Marker.PriorityEnum.None;
                bool BHaveValue = b.Priority.Value != vim.Marker.PriorityEnum.None;
                if (AHaveValue && !BHaveValue)
                {
                    return -1;
                }

                if (!AHaveValue && BHaveValue)
                {
                    return 1;
                }

                if (AHaveValue)
                {
                    return b.Priority.Value.CompareTo(a.Priority.Value);
                }

                return ColumnSortComparer.CompareByIsMultiple(a.Priority, b.Priority);
            }
        }
        
        /// <summary>
        /// Icon-only cell that reflects isCDStateActual: green with the synced sprite when true,
        /// black with the not-synced sprite otherwise, each with its own tooltip.
        /// </summary>
        public class CDStatusColumnData : IconColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_ClashDetectionStatus;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_ClashDetectionStatus_Tip;
            public override float PrefWidth => SmallColumnPrefWidth;
            public override int MinWidth => SmallColumnPrefWidth - 10;

            protected override RefreshData GetValue(ClashTestDataWrapper item)
            {
                var isActual = item.isCDStateActual;
                return new RefreshData()
                {
                    IconEnabled = true,
                    Frame = SerializedDataHolder.Instance.CDSquareFrameSprite,
                    Icon = isActual ? SerializedDataHolder.Instance.CDITSyncedSprite : SerializedDataHolder.Instance.CDClashDetectionNotSyncedSprite,
                    Color = isActual ? SerializedDataHolder.Instance.CDColorGreen : SerializedDataHolder.Instance.CDColorBlack,
                    Tooltip = isActual ? UserText.ClashTestPanel_Headers_ClashDetectionStatus_Synced_Tip : UserText.ClashTestPanel_Headers_ClashDetectionStatus_NotSynced_Tip,
                };
            }

            protected override IconColumnElement GetFieldView(ClashTestRowElement view) => view.CDStatusColumn;

            /// <summary>
            /// bool.CompareTo puts false before true, so tests whose detection state isn't current
            /// come first in ascending order.
            /// </summary>
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return a.isCDStateActual.CompareTo(b.isCDStateActual);
            }
        }
        
        /// <summary>
        /// Icon-only cell for issue-tracker sync, built the same way as the detection status column
        /// but driven by GetSyncWithITState.
        /// </summary>
        public class ITSyncColumnData : IconColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_IssueTrackerSync;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_IssueTrackerSync_tip;
            public override float PrefWidth => SmallColumnPrefWidth;
            public override int MinWidth => SmallColumnPrefWidth - 10;

            protected override RefreshData GetValue(ClashTestDataWrapper item)
            {
                var isSync = item.GetSyncWithITState();
                return new RefreshData()
                {
                    IconEnabled = true,
                    Frame = SerializedDataHolder.Instance.CDSquareFrameSprite,
                    Icon = isSync ? SerializedDataHolder.Instance.CDITSyncedSprite : SerializedDataHolder.Instance.CDITNotSyncedSprite,
                    Color = isSync ? SerializedDataHolder.Instance.CDColorGreen : SerializedDataHolder.Instance.CDColorBlack,
                    Tooltip = isSync ? UserText.ClashTestPanel_Headers_IssueTrackerSync_Synced_tip : UserText.ClashTestPanel_Headers_IssueTrackerSync_NotSynced_tip,
                };
            }

            protected override IconColumnElement GetFieldView(ClashTestRowElement view) => view.ITSyncColumn;

            /// <summary>
            /// Also false before true, so unsynced tests come first in ascending order.
            /// </summary>
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return a.GetSyncWithITState().CompareTo(b.GetSyncWithITState());
            }
        }

        /// <summary>
        /// Label with an icon that shows the count of new clashes. The frame, icon and green colour
        /// are the same on every row.
        /// </summary>
        public class NewColumnData : LabelIconColumnData
        {
            public override string Name => UserText.New;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_New_Tip;

            public override float PrefWidth => SmallColumnPrefWidth * 2;

            /// <summary>
            /// Only Caption changes per item; every other field is a shared asset taken from
            /// SerializedDataHolder.
            /// </summary>
            protected override RefreshData GetValue(ClashTestDataWrapper item)
            {
                var data = new RefreshData()
                {
                    Caption = item.New.ToString(),
                    IconEnabled = true,
                    Frame = SerializedDataHolder.Instance.CDRoundFrameSprite,
                    Icon = SerializedDataHolder.Instance.CDNewClashSprite,
                    Color = SerializedDataHolder.Instance.CDColorGreen
                };
                return data;
            }

            protected override StandartColumnElement GetFieldView(ClashTestRowElement view) => view.NewColumn;
            
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.IntComparer(b.New, a.New);
            }
        }
        
        /// <summary>
        /// Count of clashes not yet reviewed, visible by default, 80 wide.
        /// </summary>
        public class NotReviewedColumnData : LabelColumnData
        {
            public override string Name => UserText.ClashDetection_ResultPanel_NotReviewed;
            public override string TooltipCaption => UserText.ClashDetection_TestsPanel_NotReviewedTip;

            public override float PrefWidth => SmallColumnPrefWidth * 2;

            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return (item.NotReviewed.ToString(), false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.NotReviewedColumn;
            
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.IntComparer(b.NotReviewed, a.NotReviewed);
            }
        }
        
        /// <summary>
        /// Resolved-clash count with a fixed square-framed icon tinted white.
        /// </summary>
        public class ResolvedColumnData : LabelIconColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_Resolved;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_Resolved_Tip;

            public override float PrefWidth => SmallColumnPrefWidth * 2;

            protected override RefreshData GetValue(ClashTestDataWrapper item)
            {
                var data = new RefreshData()
                {
                    Caption = item.Resolved.ToString(),
                    IconEnabled = true,
                    Frame = SerializedDataHolder.Instance.CDSquareFrameSprite,
                    Icon = SerializedDataHolder.Instance.CDNotClashingSprite,
                    Color = Color.white
                };
                return data;
            }

            protected override StandartColumnElement GetFieldView(ClashTestRowElement view) => view.ResolvedColumn;
            
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.IntComparer(b.Resolved, a.Resolved);
            }
        }
        
        /// <summary>
        /// Active-clash count with a fixed square-framed clashing icon. Its caption comes from a
        /// localization key rather than UserText.
        /// </summary>
        public class ClashingColumnData : LabelIconColumnData
        {
            public override string Name => "ClashTestTable.ActiveClashes".LocalizeString();
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_Clashing_Tip;

            public override float PrefWidth => SmallColumnPrefWidth * 2;

            protected override RefreshData GetValue(ClashTestDataWrapper item)
            {
                var data = new RefreshData()
                {
                    Caption = item.Clashing.ToString(),
                    IconEnabled = true,
                    Frame = SerializedDataHolder.Instance.CDSquareFrameSprite,
                    Icon = SerializedDataHolder.Instance.CDClashingSprite,
                    Color = Color.white
                };
                return data;
            }

            protected override StandartColumnElement GetFieldView(ClashTestRowElement view) => view.ClashingColumn;
            
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.IntComparer(b.Clashing, a.Clashing);
            }
        }
        
        /// <summary>
        /// Access column with a minimum width of 30 and the default width of 100.
        /// </summary>
        public class AccessColumnData : ClashTestColumnBase
        {
            public override string Name => UserText.ClashTestPanel_Headers_Access;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_Access_Tip;
            public override int MinWidth => SmallColumnPrefWidth - 10;

            /// <summary>
            /// The tooltip is looked up only when the caption is non-empty. In the OK state the
            /// caption is empty, so the tooltip is cleared to empty. Both caption and tooltip are
            /// rewritten on every refresh.
            /// </summary>
            public override void RefreshView(ClashTestDataWrapper item, ClashTestRowElement view)
            {
                var accessStateCaption = GetAccessStateCaption(item.AccessState, item.BlockedBy);
            
                string tooltipCaption = string.Empty;
                
                if (!string.IsNullOrEmpty(accessStateCaption))
                {
                    tooltipCaption = ClashDetectionDataHelper.GetAccessStateCheckoutPanelCaption(item);
                }
                
                var accessColumn = view.AccessColumn;
                accessColumn.Refresh(accessStateCaption, item.AccessState);
                accessColumn.SetTooltipCaption(tooltipCaption);
            }

            public override IColumnElement GetColumnField(ClashTestRowElement view)
            {
                return view.AccessColumn;
            }

            /// <summary>
            /// Orders tests by the rank from GetAccessState: edited by the current user, then local
            /// new tests, then tests locked by others, then the rest. Ties inside the
            /// locked-by-others group are broken on the blocker's resolved user name. Example: two
            /// tests locked by different users are ordered naturally by those names.
            /// </summary>
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                var stateA = GetAccessState(a);
                var stateB = GetAccessState(b);

                int result = stateA.CompareTo(stateB);
                if (result == 0 && stateA == eSortAccessState.EditedByOther)
                {
                    var dataA = a.BlockedBy;
                    var dataB = b.BlockedBy;
                    
                    var valueA = MarkersHelperShared.GetUserName(dataA);
                    var valueB = MarkersHelperShared.GetUserName(dataB);
                    
                    result = ColumnSortComparer.StringNaturalComparer(valueA, valueB);
                }
                
                return result;
            }
            
            /// <summary>
            /// The order of the checks matters. A test the current user has locked ranks
            /// EditingByCurrentUser even if it is also local or locked. A local test ranks New
            /// before IsLocked is ever checked.
            /// </summary>
            private eSortAccessState GetAccessState(ClashTestDataWrapper clashTest)
            {
                if (clashTest.Data.IsLockedByMe)
                {
                    return eSortAccessState.EditingByCurrentUser;
                }
                
                if (clashTest.Data.IsLocal)
                {
                    return eSortAccessState.New;
                }
                
                if (clashTest.Data.IsLocked)
                {
                    return eSortAccessState.EditedByOther;
                }

                return eSortAccessState.Other;
            }
            
            /// <summary>
            /// Maps the access state to cell text: empty for OK, the blocker's name from
            /// AccountController for LockedByUser, and localized text for the other listed states.
            /// Any other state logs an error and shows nothing.
            /// </summary>
            private string GetAccessStateCaption(eAccessState accessState, string BlockedBy)
            {
                switch (accessState)
                {
                    case eAccessState.OK:
                    {
                        return string.Empty;
                    }
                    case eAccessState.LockedByUser:
                    {
                        return Singleton<AccountController>.Instance.GetUserName(BlockedBy);
                    }
                    case eAccessState.NoPermission:
                    {
                        return UserText.ClashTestPanel_NoPermission;
                    }
                    case eAccessState.Editing:
                    {
                        return UserText.ClashTestPanel_YouEditingNow;
                    }
                    case eAccessState.LocalTest:
                    {
                        return UserText.ClashTestPanel_NewClashTest;
                    }
                    default:
                    {
                        Debug.LogError("Unhandled access state");
                        return string.Empty;
                    }
                }
            }
            
            /// <summary>
            /// The numeric values are the sort ranks used by Compare; a lower value sorts first.
            /// </summary>
            private enum eSortAccessState
            {
                EditingByCurrentUser = 0,
                New,
                EditedByOther,
                Other
            }
        }
        
        /// <summary>
        /// Group count column with a preferred width of 70, using the reversed count comparison.
        /// </summary>
        public class GroupsColumnData : LabelColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_Groups;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_Groups_Tip;

            public override float PrefWidth => 70;

            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return (item.Groups.ToString(), false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.GroupsColumn;
            
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.IntComparer(b.Groups, a.Groups);
            }
        }
        
        /// <summary>
        /// Total clash count column; its preferred width works out to 50.
        /// </summary>
        public class ClashesColumnData : LabelColumnData
        {
            public override string Name => UserText.ClashTestPanel_Headers_Clashes;
            public override string TooltipCaption => UserText.ClashTestPanel_Headers_Clashes_Tip;

            public override float PrefWidth => SmallColumnPrefWidth + SmallColumnPrefWidth/4;

            protected override (string, bool) GetValue(ClashTestDataWrapper item)
            {
                return (item.Clashes.ToString(), false);
            }

            protected override LabelColumnElement GetFieldView(ClashTestRowElement view) => view.ClashesColumn;
            
            public override int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
            {
                return ColumnSortComparer.IntComparer(b.Clashes, a.Clashes);
            }
        }
        
        /// <summary>
        /// Base for every column in ColumnsData. It adds access to the row's cell element and a
        /// sort comparison on top of ColumnDataBase.
        /// </summary>
        public abstract class ClashTestColumnBase : ColumnDataBase<ClashTestDataWrapper, ClashTestRowElement>
        {
            public abstract IColumnElement GetColumnField(ClashTestRowElement view);
            public abstract int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b);
        }
        

        /// <summary>
        /// Adds a typed GetValue, which the label, label-icon and icon bases turn into cell refresh
        /// calls.
        /// </summary>
        public abstract class ClashTestColumnBase<VALUE> : ClashTestColumnBase
        {
            protected abstract VALUE GetValue(ClashTestDataWrapper item);
        }
        /// <summary>
        /// Layout state lives in plain auto-properties that stay at 0, false and 0 until
        /// ResetToDefault or TryInit assigns them. The name, tooltip and defaults come from
        /// overrides.
        /// </summary>
        public abstract class ColumnDataBase<ITEM, VIEW> : IColumnData<ITEM, VIEW>
        {
            public abstract string Name { get; }
            public abstract string TooltipCaption { get; }
            public abstract void RefreshView(ITEM item, VIEW view);
            public virtual int MinWidth => defaultMinWidth;
            public virtual float PrefWidth => defaultWidth;
            public float Width { get; set; }
            public virtual bool EnabledByDefault => true;
            public bool IsEnabled { get; set; }
            public int Position { get; set; }

            /// <summary>
            /// Restores width and visibility from the overridable defaults. Position is left for
            /// the caller to assign, as TryInit does.
            /// </summary>
            public void ResetToDefault()
            {
                Width = PrefWidth;
                IsEnabled = EnabledByDefault;
            }
        }
        

        /// <summary>
        /// Base for text cells. Subclasses supply the text-and-flag tuple and the target field, and
        /// RefreshView passes both items to the field.
        /// </summary>
        public abstract class LabelColumnData : ClashTestColumnBase<(string, bool)>
        {
            protected abstract LabelColumnElement GetFieldView(ClashTestRowElement view);

            public override void RefreshView(ClashTestDataWrapper item, ClashTestRowElement view)
            {
                var field = GetFieldView(view);
                var value = GetValue(item);
                field.Refresh(value.Item1, value.Item2);
            }

            public override IColumnElement GetColumnField(ClashTestRowElement view)
            {
                return GetFieldView(view);
            } 
        }
        
        /// <summary>
        /// Base for text-plus-icon cells. Subclasses fill RefreshData, and RefreshView forwards
        /// caption, icon flag, frame, icon and colour in that order.
        /// </summary>
        public abstract class LabelIconColumnData : ClashTestColumnBase<LabelIconColumnData.RefreshData>
        {
            /// <summary>
            /// Payload built fresh for each refresh, carrying the values for one cell.
            /// </summary>
            public struct RefreshData
            {
                public string Caption;
                public bool IconEnabled;
                public Sprite Frame;
                public Sprite Icon;
                public Color Color;
            }

            protected abstract StandartColumnElement GetFieldView(ClashTestRowElement view);

            public override void RefreshView(ClashTestDataWrapper item, ClashTestRowElement view)
            {
                var field = GetFieldView(view);
                var value = GetValue(item);
                field.Refresh(value.Caption, value.IconEnabled, value.Frame, value.Icon, value.Color);
            }

            public override IColumnElement GetColumnField(ClashTestRowElement view)
            {
                return GetFieldView(view);
            } 
        }

        /// <summary>
        /// Base for icon-only cells. They carry a tooltip instead of a caption.
        /// </summary>
        public abstract class IconColumnData : ClashTestColumnBase<IconColumnData.RefreshData>
        {
            public struct RefreshData
            {
                public string Tooltip;
                public bool IconEnabled;
                public Sprite Frame;
                public Sprite Icon;
                public Color Color;
            }

            protected abstract IconColumnElement GetFieldView(ClashTestRowElement view);

            /// <summary>
            /// The argument order differs from LabelIconColumnData: the icon flag comes first and
            /// the tooltip is passed last.
            /// </summary>
            public override void RefreshView(ClashTestDataWrapper item, ClashTestRowElement view)
            {
                var field = GetFieldView(view);
                var value = GetValue(item);
                field.Refresh(value.IconEnabled, value.Frame, value.Icon, value.Color, value.Tooltip);
            }

            public override IColumnElement GetColumnField(ClashTestRowElement view)
            {
                return GetFieldView(view);
            } 
        }
    }
}
