/*
 * Caches, per sheet UUID, how many issues a sheet holds and whether any has a notification, both
 * overall and for issues assigned to the current user. Refresh rebuilds the whole map from the
 * Markers2 issue list. It skips issues in the done category, issues not created on a sheet and
 * sheets without a UUID. Readers use sheet2IssueCount, which creates an empty map on demand, and
 * FreeMemory drops the map.
 */
using System.Collections.Generic;
using aux;
using ralveto;
using vim;

public static class Sheet2IssuesCountCache
{
    public struct SheetData
    {
        public int issueCount;
        public bool newNotifications;
        public int curUserIssueCount;
        public bool curUserIssueNewNotification;
    }

    static Dictionary<string, SheetData> _sheet2IssueCount;
    public static IReadOnlyDictionary<string, SheetData> sheet2IssueCount
    {
        get
        {
            CreateIfNull();
            return _sheet2IssueCount;
        }
    }

    static void CreateIfNull()
    {
        if (_sheet2IssueCount == null)
        {
            // A capacity of 5000 reserves room for many sheets up front, limiting rehashing during
            // Refresh.
            _sheet2IssueCount = new Dictionary<string, SheetData>(5000);
        }
    }

    public static void Refresh()
    {
        using (Utils.LogStopwatch.New("Sheet2IssuesCountCache Refresh", null, true, false, 10))
        {
            _sheet2IssueCount?.Clear();
            CreateIfNull();

            var issues = Singleton<Markers2>.Instance.issues;
            foreach (var issue in issues)
            {
                var marker = issue.data;
                if (CustomStatusHelper.IsDoneCategoryWithFallBack(marker) || !MarkersHelperShared.IsMarkerCreatedOnSheet(marker) || marker.sheet.UUID == null)
                {
                    continue;
                }

                if (!_sheet2IssueCount.TryGetValue(marker.sheet.UUID, out SheetData data))
                {
                    data = new SheetData();
                }

                data.issueCount++;

                bool hasNotification = false;
                // HasAnyNotification is called only while one of the two flags is still false;
                // once both are set for a sheet, the lookup is skipped.
                if (!data.newNotifications || !data.curUserIssueNewNotification)
                {
                    hasNotification = MarkersHelperShared.HasAnyNotification(marker);
                }
                
                if (!data.newNotifications && hasNotification)
                {
                    data.newNotifications = true;
                }

                if (MarkersHelperShared.UserIsAssignee(marker))
                {
                    data.curUserIssueCount++;
                    if (!data.curUserIssueNewNotification && hasNotification)
                    {
                        data.curUserIssueNewNotification = true;
                    }
                }

                // SheetData is a struct, so the changed copy must be written back or its counts
                // would be lost.
                _sheet2IssueCount[marker.sheet.UUID] = data;
            }
        }
    }

    public static void FreeMemory()
    {
        _sheet2IssueCount?.Clear();
        _sheet2IssueCount = null;
    }
}
