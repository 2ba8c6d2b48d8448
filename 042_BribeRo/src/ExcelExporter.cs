/*
 * Builds an Excel workbook of clash-detection results through a three-step protocol. StartToExcel
 * picks the target file and deletes any existing one. AppendData may be called any number of times
 * to buffer tests, groups and clashes in memory. FinalizeExport then writes a sheet for each kind,
 * splitting any kind over a million rows into numbered sheets, and saves. Group counts, location
 * lists and approval data are not read from the group records; they are gathered while the clash
 * sheets are written, so clash sheets must be filled before group sheets.
 */
using amazon.lib;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using DorviLin;
using Evvirel.Clashes;
using System;
using static vim.BcfAxesExtensions;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace BribeRo
{
    /// <summary>
    /// Holds the buffered export state across calls. StartToExcel must run first, because
    /// FinalizeExport writes to the file it sets.
    /// </summary>
    class ExcelExporter : IExportSupporter
    {
        /// <summary>
        /// Column 1 holds the test name on every sheet. It gets an outline level, wrapping and a
        /// minimum width of 40.
        /// </summary>
        const int TitleColumn = 1;
        /// <summary>
        /// "@" is Excel's text number format. Cells with it show their content as typed and do not
        /// convert it to a number.
        /// </summary>
        const string ExcelFormat_Text = "@";

        /// <summary>
        /// Set only by StartToExcel and read by FinalizeExport.
        /// </summary>
        FileInfo TargetFile;
        /// <summary>
        /// These three lists only grow through AppendData and are never cleared in this class.
        /// Duplicates are kept as given.
        /// </summary>
        readonly List<SClashesTestWrapper> Tests = new List<SClashesTestWrapper>();
        readonly List<SGroupWrapper> Groups = new List<SGroupWrapper>();
        readonly List<SClashWrapper> Clashes = new List<SClashWrapper>();

        /// <summary>
        /// Rows per sheet, not counting the header. A header plus one million rows stays under
        /// Excel's limit of 1,048,576 rows per sheet.
        /// </summary>
        private const int MaxLinesPerSheet = 1000000;

        public ExportProtocolResponse StartToExcel(StartArgs request)
        {

            try
            {
                // If a file already exists at the path, it is deleted first so the package starts
                // from an empty workbook. A new FileInfo is then made so its cached Exists value
                // is fresh.
                var newFile = new FileInfo(request.Path);
                if (newFile.Exists)
                {
                    newFile.Delete();
                    newFile = new FileInfo(request.Path);
                }

                TargetFile = newFile;

                return new ExportProtocolResponse { Status = ExportProtocolStatus.CREATED };
            }
            catch (Exception e)
            {
                // Failures such as a bad path or a locked file end up here. The caller gets an
                // ERROR status with the full exception text instead of an exception.
                Log.WriteError(nameof(StartToExcel), e);
                return new ExportProtocolResponse { Status = ExportProtocolStatus.ERROR, ErrorMessage = e.ToString() };
            }
        }

        public ExportProtocolResponse AppendData(AppendDataToExportArgs request)
        {
            // A null list in the request is skipped, so a call may carry any subset of the three
            // kinds. Items are appended in order, which is the order their rows will appear in.
            if (request.Tests != null)
                Tests.AddRange(request.Tests);

            if (request.Groups != null)
                Groups.AddRange(request.Groups);

            if (request.Clashes != null)
                Clashes.AddRange(request.Clashes);

            return new ExportProtocolResponse { Status = ExportProtocolStatus.DATA_PROCESSED };
        }

        public SimpleResponse FinalizeExport(amazon.lib.Void request)
        {
            try
            {
                // Everything is written inside one package. If any step throws, Save is never
                // reached and the caller gets an ERROR response with the exception message.
                using (var package = new ExcelPackage(TargetFile))
                {
                    // Clash Tests.

                    if (Tests.Count <= MaxLinesPerSheet)
                    {
                        FillClashTests(Tests, package.Workbook.Worksheets.Add(PellaTia.Resources.Export_WorksheetName_ClashTests));
                    }
                    else
                    {
                        // Ceiling division gives the sheet count. For example, 2,500,000 tests
                        // give (2,500,000 + 999,999) / 1,000,000 = 3 sheets, holding 1,000,000,
                        // 1,000,000 and 500,000 rows, named with suffixes (1) to (3). Exactly
                        // 1,000,000 tests still take the single unsuffixed branch above.
                        var sheetCount = (Tests.Count + MaxLinesPerSheet - 1) / MaxLinesPerSheet;
                        for (var i = 0; i < sheetCount; i++)
                        {
                            // Skip and Take walk the list from its start for each span. Span i
                            // covers items i*1,000,000 up to (i+1)*1,000,000 - 1.
                            var testSpan = Tests.Skip(i * MaxLinesPerSheet).Take(MaxLinesPerSheet);
                            FillClashTests(testSpan, package.Workbook.Worksheets.Add($"{PellaTia.Resources.Export_WorksheetName_ClashTests} ({i + 1})"));
                        }
                    }

                    // Groups and Clashes.
                    var groupStats = new Dictionary<string, GroupStat>();

                    // One stats entry is made per group, keyed by its Guid. A repeated Guid makes
                    // Add throw, so the whole export fails with ERROR.
                    foreach (var group in Groups)
                    {
                        groupStats.Add(group.Guid, new GroupStat(group));
                    }

                    // Group sheets are only created here, so their tabs come before the clash
                    // tabs. They stay empty until the clash sheets have filled groupStats.
                    var groupSheets = new List<ExcelWorksheet>();
                    if (Groups.Count <= MaxLinesPerSheet)
                    {
                        groupSheets.Add(package.Workbook.Worksheets.Add(PellaTia.Resources.Export_WorksheetName_ClashGroups));
                    }
                    else
                    {
                        var sheetCount = (Groups.Count + MaxLinesPerSheet - 1) / MaxLinesPerSheet;
                        for (var i = 0; i < sheetCount; i++)
                        {
                            groupSheets.Add(package.Workbook.Worksheets.Add($"{PellaTia.Resources.Export_WorksheetName_ClashGroups} ({i + 1})"));
                        }
                    }

                    if (Clashes.Count <= MaxLinesPerSheet)
                    {
                        // Besides writing the clash rows, this updates the GroupStat objects held
                        // in groupStats with counts, locations, approval and found dates.
                        FillClashes(Clashes, package.Workbook.Worksheets.Add(PellaTia.Resources.Export_WorksheetName_Clashes), ref groupStats);
                    }
                    else
                    {
                        var sheetCount = (Clashes.Count + MaxLinesPerSheet - 1) / MaxLinesPerSheet;
                        for (var i = 0; i < sheetCount; i++)
                        {
                            var clashSpan = Clashes.Skip(i * MaxLinesPerSheet).Take(MaxLinesPerSheet);
                            FillClashes(clashSpan, package.Workbook.Worksheets.Add($"{PellaTia.Resources.Export_WorksheetName_Clashes} ({i + 1})"), ref groupStats);
                        }
                    }

                    // Each group sheet is filled from the span at the same index, using the same
                    // Skip/Take sizing used when the sheets were counted. The two line up one to
                    // one.
                    for (var i = 0; i < groupSheets.Count; i++)
                    {
                        var groupSpan = Groups.Skip(i * MaxLinesPerSheet).Take(MaxLinesPerSheet);
                        FillClashGroups(groupSpan, groupSheets[i], groupStats);
                    }

                    //Save.
                    package.Save();

                    // Result.OK is returned only after Save succeeds.
                    return new SimpleResponse { Result = Result.OK };
                }
            }
            catch (Exception e)
            {
                // Only the message goes back to the caller, while the full exception text is
                // written to the log.
                SLog.Write(e.ToString());
                return new SimpleResponse { Result = Result.ERROR, ErrorMessage = e.Message };
            }

        }


        /// <summary>
        /// Writes one sheet of clash tests: a bold header in row 1, then one row per test from row
        /// 2.
        /// </summary>
        private void FillClashTests(IEnumerable<SClashesTestWrapper> testsSpan, ExcelWorksheet ws)
        {
            ws.Column(TitleColumn).OutlineLevel = 1;
            ws.Cells[1, 1, 1, 25].Style.Font.Bold = true;
            ws.Cells[1, 1].Value = PellaTia.Resources.Export_ColumnName_TestName;
            ws.Cells[1, 2].Value = PellaTia.Resources.Export_ColumnName_ClashDetectionStatus;
            ws.Cells[1, 3].Value = PellaTia.Resources.Export_ColumnName_IssueTrackerSyncStatus;
            ws.Cells[1, 4].Value = PellaTia.Resources.Export_ColumnName_LockedBy;
            ws.Cells[1, 5].Value = PellaTia.Resources.Export_ColumnName_Clashes;
            ws.Cells[1, 6].Value = PellaTia.Resources.Export_ColumnName_Groups;
            ws.Cells[1, 7].Value = PellaTia.Resources.Export_ColumnName_Clashing;
            ws.Cells[1, 8].Value = PellaTia.Resources.Export_ColumnName_Resolved;
            ws.Cells[1, 9].Value = PellaTia.Resources.Export_ColumnName_New;
            ws.Cells[1, 10].Value = PellaTia.Resources.Export_ColumnName_Issues;
            ws.Cells[1, 11].Value = PellaTia.Resources.Export_ColumnName_StampDefault;
            ws.Cells[1, 12].Value = PellaTia.Resources.Export_ColumnName_AssigneeDefault;
            ws.Cells[1, 13].Value = PellaTia.Resources.Export_ColumnName_PriorityDefault;
            ws.Cells[1, 14].Value = PellaTia.Resources.Export_ColumnName_DeadlineDefault;
            ws.Cells[1, 15].Value = PellaTia.Resources.Export_ColumnName_CreatedDate;
            ws.Cells[1, 16].Value = PellaTia.Resources.Export_ColumnName_CreatedBy;
            ws.Cells[1, 17].Value = PellaTia.Resources.Export_ColumnName_LastClashRunDate;
            ws.Cells[1, 18].Value = PellaTia.Resources.Export_ColumnName_LastClashRunBy;
            ws.Cells[1, 19].Value = PellaTia.Resources.Export_ColumnName_LastIssueSyncDate;
            ws.Cells[1, 20].Value = PellaTia.Resources.Export_ColumnName_LastIssueSyncBy;
            ws.Cells[1, 21].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_NotReviewed;
            ws.Cells[1, 22].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_Reviewed;
            ws.Cells[1, 23].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_OnHold;
            ws.Cells[1, 24].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_Approved;
            ws.Cells[1, 25].Value = PellaTia.Resources.Export_ColumnName_ClashTest_IssueTypeDefault;

            int rowNo = 1;

            // The date format is set on whole columns before any values are written, so every data
            // cell in columns 15, 17 and 19 shows as a date and time.
            ChangeFormatToDateTime(ws.Column(15));
            ChangeFormatToDateTime(ws.Column(17));
            ChangeFormatToDateTime(ws.Column(19));

            foreach (var r in testsSpan)
            {
                rowNo++;

                ws.Cells[rowNo, 1].Value = r.TestName;
                // A status of exactly 1 reads as up to date. Any other value, including 0 or an
                // unexpected code, reads as not up to date.
                ws.Cells[rowNo, 2].Value = r.ClashDetectionStatus == 1 ? PellaTia.Resources.UpToDate : PellaTia.Resources.NotUpToDate;
                ws.Cells[rowNo, 3].Value = r.IssueTrackerSyncStatus == 1 ? PellaTia.Resources.UpToDate : PellaTia.Resources.NotUpToDate;
                ws.Cells[rowNo, 4].Value = r.LockedBy;
                ws.Cells[rowNo, 5].Value = r.ClashesCount;
                ws.Cells[rowNo, 6].Value = r.GroupsCount;
                ws.Cells[rowNo, 7].Value = r.ClashingCount;
                ws.Cells[rowNo, 8].Value = r.ResolvedCount;
                ws.Cells[rowNo, 9].Value = r.NewCount;
                ws.Cells[rowNo, 10].Value = r.IssuesCount;
                ws.Cells[rowNo, 11].Value = r.StampDefault;
                ws.Cells[rowNo, 12].Value = r.AssigneeDefault;
                // The stored integer is cast to the priority enum, so the cell gets an enum value
                // rather than the raw number.
                ws.Cells[rowNo, 13].Value = (vim.Marker.PriorityEnum)r.PriorityDefault;
                ws.Cells[rowNo, 14].Value = r.DeadlineDefault;
                // An unset date (DateTime.MinValue) becomes null and leaves the cell empty. Any
                // other date is shifted to local time.
                ws.Cells[rowNo, 15].Value = GetDateTimeValue(r.CreatedDate);
                ws.Cells[rowNo, 16].Value = r.CreatedBy;
                ws.Cells[rowNo, 17].Value = GetDateTimeValue(r.LastClashRunDate);
                ws.Cells[rowNo, 18].Value = r.LastClashRunBy;
                ws.Cells[rowNo, 19].Value = GetDateTimeValue(r.LastIssueSyncDate);
                ws.Cells[rowNo, 20].Value = r.LastIssueSyncBy;
                ws.Cells[rowNo, 21].Value = r.NotReviewed;
                ws.Cells[rowNo, 22].Value = r.Reviewed;
                ws.Cells[rowNo, 23].Value = r.OnHold;
                ws.Cells[rowNo, 24].Value = r.Approved;
                ws.Cells[rowNo, 25].Value = r.CustomTypeDefault;
            }

            ws.Column(TitleColumn).Style.WrapText = true;
            ws.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Top;

            try
            {
                // Auto-fit runs over all used cells. If it throws, the error is logged and the
                // sheet is still finished and saved.
                ws.Cells.AutoFitColumns();
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
                // some rare exception when trying to fit columns
            }

            // Resizes the title column to its content with a minimum width of 40, on top of the
            // sheet-wide fit, so wrapped test names stay readable.
            ws.Column(TitleColumn).AutoFit(40);
            // Freezes the header row so it stays visible while scrolling.
            ws.View.FreezePanes(2, 1);
        }

        /// <summary>
        /// Writes one sheet of clash groups. Counts, the New marker, location lists and approval
        /// and found dates come from groupStats, which FillClashes must already have filled.
        /// </summary>
        private void FillClashGroups(
            IEnumerable<SGroupWrapper> groupsSpan,
            ExcelWorksheet ws,
            IReadOnlyDictionary<string, GroupStat> groupStats
            )
        {
            ws.Column(TitleColumn).OutlineLevel = 1;
            ws.Cells[1, 1, 1, 20].Style.Font.Bold = true;
            ws.Cells[1, 1].Value = PellaTia.Resources.Export_ColumnName_TestName;
            ws.Cells[1, 2].Value = PellaTia.Resources.Export_ColumnName_GroupName;
            ws.Cells[1, 3].Value = PellaTia.Resources.Export_ColumnName_NumberTitle;
            ws.Cells[1, 4].Value = PellaTia.Resources.Export_ColumnName_ClashCount;
            ws.Cells[1, 5].Value = PellaTia.Resources.Export_ColumnName_Clashing;
            ws.Cells[1, 6].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_NewTitle;
            ws.Cells[1, 7].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_Status;
            ws.Cells[1, 8].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_Stamp;
            ws.Cells[1, 9].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_Priority;
            ws.Cells[1, 10].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_Level;
            ws.Cells[1, 11].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_Grid;
            ws.Cells[1, 12].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_Room;
            ws.Cells[1, 13].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_Area;
            ws.Cells[1, 14].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_Zone;
            ws.Cells[1, 15].Value = PellaTia.Resources.Export_ColumnName_ClashGroup_Space;
            ws.Cells[1, 16].Value = PellaTia.Resources.Export_ColumnName_ApprovedBy;
            ws.Cells[1, 17].Value = PellaTia.Resources.Export_ColumnName_ApprovedAt;
            ws.Cells[1, 18].Value = PellaTia.Resources.Export_ColumnName_FoundAt;
            ws.Cells[1, 19].Value = PellaTia.Resources.Export_ColumnName_Assignee;
            ws.Cells[1, 20].Value = PellaTia.Resources.Export_ColumnName_Deadline;

            int rowNo = 1;

            ChangeFormatToDateTime(ws.Column(17));
            ChangeFormatToDateTime(ws.Column(18));

            foreach (var row in groupsSpan)
            {
                // The indexer does not fail here, because groupStats was built from the same
                // Groups list. Groups with no clashes still have an entry, with zero counts and
                // empty sets.
                var groupStat = groupStats[row.Guid];

                rowNo++;
                ws.Cells[rowNo, 1].Value = row.TestName;
                ws.Cells[rowNo, 2].Value = row.GroupName;
                ws.Cells[rowNo, 3].Value = row.Number;
                ws.Cells[rowNo, 4].Value = groupStat.ClashCount;
                ws.Cells[rowNo, 5].Value = groupStat.ClashingCount;
                // A group is marked New when at least one of its clashes is new. Otherwise the
                // cell gets an empty string.
                ws.Cells[rowNo, 6].Value = groupStat.NewCount > 0 ? PellaTia.Resources.ClashGroup_New : string.Empty;
                PrintStatus(ws.Cells[rowNo, 7], row);
                // Stamp, priority, assignee and deadline are written only for groups linked to an
                // issue, meaning a positive IssueId. Otherwise those cells stay empty.
                if (row.IssueId > 0)
                {
                    ws.Cells[rowNo, 8].Value = row.Stamp;
                    ws.Cells[rowNo, 9].Value = (vim.Marker.PriorityEnum)row.Priority;
                    ws.Cells[rowNo, 19].Value = row.Assignee;
                    ws.Cells[rowNo, 20].Value = row.Deadline;
                }
                // Each location set is joined with ", " in the set's enumeration order. A group
                // whose clashes have no values gets an empty string.
                ws.Cells[rowNo, 10].Value = string.Join(", ", groupStat.Level);
                ws.Cells[rowNo, 11].Value = string.Join(", ", groupStat.Grid);
                ws.Cells[rowNo, 12].Value = string.Join(", ", groupStat.Room);
                ws.Cells[rowNo, 13].Value = string.Join(", ", groupStat.Area);
                ws.Cells[rowNo, 14].Value = string.Join(", ", groupStat.Zone);
                ws.Cells[rowNo, 15].Value = string.Join(", ", groupStat.Space);
                // AllApproved starts true and is only cleared by a clash that is not approved, so
                // a group with no clashes also lands here. Its ApprovedBy is null and its
                // ApprovedAt is unset, which leaves both cells blank.
                if (groupStat.AllApproved)
                {
                    ws.Cells[rowNo, 16].Value = groupStat.ApprovedBy;
                    ws.Cells[rowNo, 17].Value = GetDateTimeValue(groupStat.ApprovedAt);

                }
                // FoundAt stays unset when none of the group's clashes has a found date.
                // GetDateTimeValue then leaves the cell blank.
                ws.Cells[rowNo, 18].Value = GetDateTimeValue(groupStat.FoundAt);
            }

            ws.Column(TitleColumn).Style.WrapText = true;
            // The six location columns may hold long comma-joined lists. They wrap and are later
            // given a minimum width of 30.
            ws.Column(10).Style.WrapText = true;
            ws.Column(11).Style.WrapText = true;
            ws.Column(12).Style.WrapText = true;
            ws.Column(13).Style.WrapText = true;
            ws.Column(14).Style.WrapText = true;
            ws.Column(15).Style.WrapText = true;
            ws.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Top;

            try
            {
                ws.Cells.AutoFitColumns();
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
                // some rare exception when trying to fit columns
            }
            ws.Column(TitleColumn).AutoFit(40);
            ws.Column(10).AutoFit(30);
            ws.Column(11).AutoFit(30);
            ws.Column(12).AutoFit(30);
            ws.Column(13).AutoFit(30);
            ws.Column(14).AutoFit(30);
            ws.Column(15).AutoFit(30);
            ws.View.FreezePanes(2, 1);
        }

        /// <summary>
        /// Per-group figures gathered row by row in FillClashes and read back in FillClashGroups.
        /// The HashSets drop repeated location values, so each one is listed once.
        /// </summary>
        private class GroupStat
        {
            public readonly SGroupWrapper Group;
            public readonly HashSet<string> Level = new HashSet<string>();
            public readonly HashSet<string> Grid = new HashSet<string>();
            public readonly HashSet<string> Room = new HashSet<string>();
            public readonly HashSet<string> Area = new HashSet<string>();
            public readonly HashSet<string> Zone = new HashSet<string>();
            public readonly HashSet<string> Space = new HashSet<string>();
            /// <summary>
            /// Starts true and is ANDed with every clash in the group. It stays true only while
            /// every clash seen so far is approved.
            /// </summary>
            public bool AllApproved = true;
            public int NewCount;
            /// <summary>
            /// An unset value (default DateTime) means no found date has been taken from a clash
            /// yet.
            /// </summary>
            public DateTime FoundAt;
            public ClashStatus Status;
            public int ClashCount;
            public int ClashingCount;
            public string ApprovedBy;
            public DateTime ApprovedAt;

            public GroupStat(SGroupWrapper group)
            {
                Group = group;
            }
        }

        /// <summary>
        /// Colours are applied only when GetStatusString returns them, which happens only for
        /// issue-linked groups. Review-status cells keep the default style.
        /// </summary>
        static void PrintStatus(ExcelRange wsCell, SGroupWrapper group)
        {
            var (text, backgroundColor, textColor) = GetStatusString(group);
            wsCell.Value = text;
            if (backgroundColor != null)
            {
                wsCell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                wsCell.Style.Fill.BackgroundColor.SetColor(backgroundColor.Value);
            }
            if (textColor != null)
            {
                wsCell.Style.Font.Color.SetColor(textColor.Value);
            }
        }

        /// <summary>
        /// A linked issue takes priority over the review status. The text becomes the issue's
        /// custom status followed by its ID, for example "Open (ID 42)".
        /// </summary>
        static (string text, Color? backgroundColor, Color? textColor) GetStatusString(SGroupWrapper group)
        {
            if (group.IssueId > 0)
            {
                // The stored integers are read as 32-bit ARGB values. For example, 0xFFFF0000
                // taken as an int gives opaque red.
                var customStatusBackgroundColor = Color.FromArgb(group.IssueCustomStatusBackgroundColor);
                var customStatusTextColor = Color.FromArgb(group.IssueCustomStatusTextColor);
                return ($"{group.IssueCustomStatus} (ID {group.IssueId})", customStatusBackgroundColor, customStatusTextColor);
            }

            // Status is an integer compared against the ClashReviewStatus values. Any code not
            // listed produces empty text and no colours.
            switch (group.Status)
            {
                case (int)ClashReviewStatus.NOT_REVIEWED:
                    return (PellaTia.Resources.ClashGroup_NotReviewed, null, null);
                case (int)ClashReviewStatus.REVIEWED:
                    return (PellaTia.Resources.ClashGroup_Reviewed, null, null);
                case (int)ClashReviewStatus.APPROVED:
                    return (PellaTia.Resources.ClashGroup_Approved, null, null);
                case (int)ClashReviewStatus.ON_HOLD:
                    return (PellaTia.Resources.ClashGroup_OnHold, null, null);
                default:
                    return (string.Empty, null, null);
            }
        }

        /// <summary>
        /// Writes one sheet of clashes and, for each clash whose parent group is known, folds that
        /// clash into the group's GroupStat. The dictionary is passed by ref, but only the
        /// GroupStat objects inside it are changed.
        /// </summary>
        static void FillClashes(
            IEnumerable<SClashWrapper> clashesSpan,
            ExcelWorksheet ws,
            ref Dictionary<string, GroupStat> groupStats
        )
        {
            ws.Column(TitleColumn).OutlineLevel = 1;
            ws.Cells[1, 1].Value = PellaTia.Resources.Export_ColumnName_TestName;
            ws.Cells[1, 2].Value = PellaTia.Resources.Export_ColumnName_ParentGroupName;
            ws.Cells[1, 3].Value = PellaTia.Resources.Export_ColumnName_ParentGroupNumber;
            ws.Cells[1, 4].Value = PellaTia.Resources.Export_ColumnName_ParentGroupStatus;
            ws.Cells[1, 5].Value = PellaTia.Resources.Export_ColumnName_ClashName;
            ws.Cells[1, 6].Value = PellaTia.Resources.Export_ColumnName_NumberTitle;
            ws.Cells[1, 7].Value = PellaTia.Resources.Export_ColumnName_ClashingStatus;
            ws.Cells[1, 8].Value = PellaTia.Resources.Export_ColumnName_Clashes_NewTitle;
            ws.Cells[1, 9].Value = PellaTia.Resources.Export_ColumnName_Clashes_Level;
            ws.Cells[1, 10].Value = PellaTia.Resources.Export_ColumnName_Clashes_Grid;
            ws.Cells[1, 11].Value = PellaTia.Resources.Export_ColumnName_Clashes_Room;
            ws.Cells[1, 12].Value = PellaTia.Resources.Export_ColumnName_Clashes_Area;
            ws.Cells[1, 13].Value = PellaTia.Resources.Export_ColumnName_Clashes_Zone;
            ws.Cells[1, 14].Value = PellaTia.Resources.Export_ColumnName_Clashes_Space;
            ws.Cells[1, 15].Value = PellaTia.Resources.Export_ColumnName_ApprovedBy;
            ws.Cells[1, 16].Value = PellaTia.Resources.Export_ColumnName_ApprovedAt;
            ws.Cells[1, 17].Value = PellaTia.Resources.Export_ColumnName_FoundAt;
            ws.Cells[1, 18].Value = PellaTia.Resources.Export_ColumnName_AuthoringToolIds;
            ws.Cells[1, 19].Value = PellaTia.Resources.Export_ColumnName_EvvirelIds;
            ws.Cells[1, 20].Value = PellaTia.Resources.Export_ColumnName_CenterCoordinatesByMetre;
            ws.Cells[1, 21].Value = PellaTia.Resources.Export_ColumnName_CenterCoordinatesByFeet;
            // The text format is set only on these two header cells. The ID values below are
            // written as strings.
            ws.Cells[1, 18].Style.Numberformat.Format = ExcelFormat_Text;
            ws.Cells[1, 19].Style.Numberformat.Format = ExcelFormat_Text;
            ws.Cells[1, 1, 1, 21].Style.Font.Bold = true;

            int rowNo = 1;

            ChangeFormatToDateTime(ws.Column(16));
            ChangeFormatToDateTime(ws.Column(17));

            foreach (var row in clashesSpan)
            {
                rowNo++;

                // A clash whose parent Guid is not in groupStats still gets a row. Columns 1 to 4
                // stay empty and no group figures change.
                if (groupStats.ContainsKey(row.ParentGroupGuid))
                {
                    var groupStat = groupStats[row.ParentGroupGuid];
                    ws.Cells[rowNo, 1].Value = groupStat.Group.TestName;
                    ws.Cells[rowNo, 2].Value = groupStat.Group.GroupName;
                    ws.Cells[rowNo, 3].Value = groupStat.Group.Number;
                    PrintStatus(ws.Cells[rowNo, 4], groupStat.Group);
                    groupStat.ClashCount++;
                    if (row.ClashingStatus == ClashStatus.CLASHING)
                    {
                        groupStat.ClashingCount++;
                    }

                    if (row.New)
                    {
                        groupStat.NewCount++;
                    }

                    if (!string.IsNullOrEmpty(row.Area))
                        groupStat.Area.Add(row.Area);
                    if (!string.IsNullOrEmpty(row.Grid))
                        groupStat.Grid.Add(row.Grid);
                    if (!string.IsNullOrEmpty(row.Level))
                        groupStat.Level.Add(row.Level);
                    if (!string.IsNullOrEmpty(row.Room))
                        groupStat.Room.Add(row.Room);
                    if (!string.IsNullOrEmpty(row.Space))
                        groupStat.Space.Add(row.Space);
                    if (!string.IsNullOrEmpty(row.Zone))
                        groupStat.Zone.Add(row.Zone);

                    // Once one clash of the group is not approved, AllApproved stays false for the
                    // rest of the export.
                    groupStat.AllApproved &= row.ClashingStatus == ClashStatus.APPROVED;
                    // While every clash so far is approved, the latest approval wins. For example,
                    // approvals at 10:00 and then 11:00 keep the 11:00 one with its approver. If a
                    // later clash is not approved, AllApproved turns false and FillClashGroups
                    // prints neither value.
                    if (groupStat.AllApproved && row.ApprovedAt > groupStat.ApprovedAt)
                    {
                        groupStat.ApprovedBy = row.ApprovedBy;
                        groupStat.ApprovedAt = row.ApprovedAt;
                    }

                    // The group status moves to APPROVED only from RESOLVED and only on an
                    // approved clash. Any clashing clash sets it to CLASHING, whatever it was
                    // before.
                    if (groupStat.Status == ClashStatus.RESOLVED && row.ClashingStatus == ClashStatus.APPROVED)
                    {
                        groupStat.Status = ClashStatus.APPROVED;
                    }
                    else if (row.ClashingStatus == ClashStatus.CLASHING)
                    {
                        groupStat.Status = ClashStatus.CLASHING;
                    }

                    // Takes the found date of the first clash, in list order, whose found date is
                    // set. Later clashes do not replace it.
                    if (groupStat.FoundAt == default)
                    {
                        groupStat.FoundAt = row.FoundAt;
                    }
                }


                ws.Cells[rowNo, 5].Value = row.ClashName;
                ws.Cells[rowNo, 6].Value = row.ClashNumber;
                // The ClashStatus enum value is stored as is.
                ws.Cells[rowNo, 7].Value = row.ClashingStatus;
                ws.Cells[rowNo, 8].Value = row.New ? PellaTia.Resources.Clashes_New : string.Empty;
                ws.Cells[rowNo, 9].Value = row.Level;
                ws.Cells[rowNo, 10].Value = row.Grid;
                ws.Cells[rowNo, 11].Value = row.Room;
                ws.Cells[rowNo, 12].Value = row.Area;
                ws.Cells[rowNo, 13].Value = row.Zone;
                ws.Cells[rowNo, 14].Value = row.Space;
                ws.Cells[rowNo, 15].Value = row.ApprovedBy;
                ws.Cells[rowNo, 16].Value = GetDateTimeValue(row.ApprovedAt);
                ws.Cells[rowNo, 17].Value = GetDateTimeValue(row.FoundAt);
                // Both ID pairs are written as a single "first:second" string. The second pair is
                // cast to long before formatting.
                ws.Cells[rowNo, 18].Value = row.AuthoringToolId1 + ":" + row.AuthoringToolId2;
                ws.Cells[rowNo, 19].Value = $"{(long)row.EvvirelId1}:{(long)row.EvvirelId2}";
                // 0.3048 is the number of metres in a foot. The BCF vector is treated as feet, so
                // this column scales it to metres, for example 10 ft becomes 3.048 m. Column 21
                // writes the same vector unscaled.
                ws.Cells[rowNo, 20].Value = PrintClashCenter(row.Center.ToBCF() * 0.3048);
                ws.Cells[rowNo, 21].Value = PrintClashCenter(row.Center.ToBCF());
            }
            ws.Column(TitleColumn).Style.WrapText = true;
            ws.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
            try
            {
                ws.Cells.AutoFitColumns();
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
                // some rare exception when trying to fit columns
            }

            ws.Column(TitleColumn).AutoFit(40);
            ws.View.FreezePanes(2, 1);
        }

        /// <summary>
        /// Uses the vector's own ToString, so the text format follows that type.
        /// </summary>
        private static string PrintClashCenter(vim.Vector3 center)
        {
            return center.ToString();
        }

        /// <summary>
        /// Sets the date-and-time display format for the whole column. In Excel number formats,
        /// "mm" after "hh" means minutes, and "hh" without an AM/PM marker shows a 24-hour clock.
        /// </summary>
        public static void ChangeFormatToDateTime(ExcelColumn column)
        {
            column.Style.Numberformat.Format = "dd-MMM-yyyy hh:mm:ss";

        }

        /// <summary>
        /// Same as ChangeFormatToDateTime but shows the date only.
        /// </summary>
        public static void ChangeFormatToShortDateTime(ExcelColumn column)
        {
            column.Style.Numberformat.Format = "dd-MMM-yyyy";
        }

        /// <summary>
        /// DateTime.MinValue is treated as "no date" and returns null, which leaves the Excel cell
        /// empty. Other values go through ToLocalTime, which treats a value of Unspecified kind as
        /// UTC and leaves a Local one unchanged.
        /// </summary>
        public static DateTime? GetDateTimeValue(DateTime value)
        {
            return value == DateTime.MinValue ? null : value.ToLocalTime();

        }

    }
}
