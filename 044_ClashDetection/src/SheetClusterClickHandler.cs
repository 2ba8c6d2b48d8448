/*
 * Handles single and double clicks on issue markers grouped into a cluster on the sheet. A single
 * click on a cluster holding several distinct clashes or issues sets a custom filter to just
 * those; if the entries turn out to be one item, the cluster filter is reset instead. The first
 * entry is then selected through MarkersHelper. A double click selects the first entry and opens
 * it in 3D when the selected issue has a camera. The callback given to the constructor is invoked
 * immediately before every marker selection.
 */
using issue;
using issue.filter;
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;

public class SheetClusterClickHandler
{
    /// <summary>
    /// Invoked right before each MarkerClicked call made by this class.
    /// </summary>
    private Action DontMoveSheetOnMarkerSelect;
    private IssueFilteringHost issueFilteringHost => LSingleton<IssueFilteringHost>.Instance;

    public SheetClusterClickHandler(Action DontMoveSheetOnMarkerSelect)
    {
        this.DontMoveSheetOnMarkerSelect = DontMoveSheetOnMarkerSelect;
    }

    public void IssuesSheilds_OnClusterClicked(IssueCluster cluster)
    {
        var infos = cluster.issueClusterInfo.issuesInfo;
        if (infos.Count == 0)
        {
            Debug.LogError("no issues in cluster");
            return;
        }
        var issueInfo = infos[0];
        // Only the first entry decides whether the whole cluster is treated as clashes or as
        // issues.
        var isClash = issueInfo.clashId != null;

        var hasSeveralInClick = false;
        // open filter for only clicked issues group
        if (infos.Count > 1)
        {
            if (isClash)
            {
                // The set removes duplicates: three entries where two share a ClashPair give a
                // count of 2, so the filter applies; three entries with one shared pair give 1.
                var clashGroup = new HashSet<ClashPair>();
                foreach (var info in infos)
                {
                    // Entries without a clash ID are skipped, so they never enter the clash
                    // filter.
                    if (info.clashId != null)
                    {
                        clashGroup.Add(info.clashId.Value);
                    }
                }
                if (clashGroup.Count > 1)
                {
                    issueFilteringHost.SetCustomClashesFilter(clashGroup, true);
                    hasSeveralInClick = true;
                }
            }
            else
            {
                var issuesGroup = new HashSet<Guid>();
                foreach (var info in infos)
                {
                    // Issues are grouped by their marker GUID.
                    issuesGroup.Add(info.marker.data.GUID);
                }
                if (issuesGroup.Count > 1)
                {
                    issueFilteringHost.SetCustomIssuesFilter(issuesGroup, true);
                    hasSeveralInClick = true;
                }
            }

            // Several entries that collapse to one clash or issue clear any earlier cluster filter
            // rather than filtering to that one item.
            if (!hasSeveralInClick)
            {
                issueFilteringHost.ResetCustomClusterFilter(true);
            }
        }

        DontMoveSheetOnMarkerSelect();
        // add marker on clicked issue
        MarkersHelper.MarkerClicked(new IssueClick(issueInfo.marker, false, issueInfo.clashId));
    }

    public void IssuesSheilds_OnClusterDoubleClicked(IssueCluster cluster, Vector2 pos)
    {
        var infos = cluster.issueClusterInfo.issuesInfo;
        if (infos.Count == 0)
        {
            Debug.LogError("no issues in cluster");
            return;
        }

        var issueInfo = infos[0];
        DontMoveSheetOnMarkerSelect();
        MarkersHelper.MarkerClicked(new IssueClick(issueInfo.marker, false, issueInfo.clashId));
        // Reads the selection that MarkerClicked just made; the 3D view opens only when that
        // issue's selected data carries a camera.
        var issue = markersList.selectedIssue;
        if (issue?.selectedData.Camera != null)
        {
            MarkersHelper.OpenIn3D(issue, markersList.selectedClashId);
        }
    }

    /// <summary>
    /// Returns the index within the cluster of the currently selected item, or -1 when the cluster
    /// is empty or nothing in it matches.
    /// </summary>
    private int SelectedItemIndex(IssueCluster cluster)
    {
        var infos = cluster.issueClusterInfo.issuesInfo;
        if (infos.Count == 0)
        {
            Debug.LogError("no issues in cluster");
            return -1;
        }
        var issueInfo = infos[0];
        var isClash = issueInfo.clashId != null;

        var selectedIssue = markersList.selectedIssue;
        if (!isClash)
        {
            if (selectedIssue != null)
            {
                return infos.FindIndex(info => info.marker.GuidString == selectedIssue.GuidString);
            }
        }
        else
        {
            if (selectedIssue != null)
            {
                // A clash index is searched only when a clash ID is selected and the selected
                // issue is the first entry's marker.
                if (markersList.selectedClashId != null &&
                    selectedIssue.GuidString == issueInfo.marker.GuidString)
                {
                    return infos.FindIndex(info => info.clashId.Equals(markersList.selectedClashId));
                }
            }
        }

        return -1;
    }
    Markers2 markers2 => Singleton<Markers2>.Instance;
    GUIMarkersList6 markersList => IssueTrackerScreen.markersList;
}
