/*
 * Shows an issue as it stood at a chosen comment, or at its current state, and keeps track of one
 * selected issue at a time. SelectComment first resets the previously selected issue to its
 * current state when a different issue is picked, then applies the requested comment.
 * SetIssueReplacementView resolves the historical data and hands it to Markers2. A flag decides
 * whether comments arriving for the selected issue snap its view back to the current state.
 */
using System.Linq;
using vim;

public class IssueInHistory
{
    public static IssueInHistory Instance => aux.LSingleton<IssueInHistory>.Instance;

    /// <summary>
    /// Every SetIssueReplacementView call overwrites this, and SelectComment always ends by setting
    /// it to false. After a selection, new comments therefore reset the view only once
    /// PrepareForNewMarkup has set it back to true.
    /// </summary>
    private bool IsChangeMarkupOnNewCommnets = true;
    private MarkerComponent selectedIssue;

    public void ReturnToCurrentState(MarkerComponent issue)
    {
        SelectComment(issue, null); 
    }

    public void SelectComment(MarkerComponent issue, vim.Marker.Comment comment = null)
    {
        if (issue == null)
        {
            return;
        }

        // Only an issue that is showing a past comment needs resetting, and only when the
        // selection moves to an issue with a different GUID.
        if (selectedIssue != null && selectedIssue.selectedComment != null)
        { 
            if ( issue == null || selectedIssue?.GuidString != issue?.GuidString )
            {
                SetIssueReplacementView(selectedIssue, null, changeMarkupOnNewCommnets: true);
            }
        }

        selectedIssue = issue;
        if (selectedIssue != null)
        {
            SetIssueReplacementView(selectedIssue, comment, changeMarkupOnNewCommnets: false);
        }
    }

    public void HandleMarkerCommentsAdded(MarkerComponent marker)
    {
        if (IsChangeMarkupOnNewCommnets)
        {
            if (selectedIssue != null && marker != null && marker.GuidString == selectedIssue.GuidString)
            {
                ReturnToCurrentState(marker);
            }
        }
    }

    /// <summary>
    /// A comment counts as historical only when the state it resolves to is a different object from
    /// the issue's current data. Otherwise selectedComment stays null, which means the current
    /// state.
    /// </summary>
    private void SetIssueReplacementView(MarkerComponent issue, vim.Marker.Comment toCmnt = null, bool changeMarkupOnNewCommnets = true)
    {
        IsChangeMarkupOnNewCommnets = changeMarkupOnNewCommnets;
        vim.Marker.Comment selectedComment = null; 
        vim.Marker dataForThisComment = null;
        vim.Marker.Comment selectedCommentTo = null;

        if (toCmnt != null)
        {
            var dataByComment = GetDataByComment(issue, out var _selectedCommentTo, toCmnt);
            selectedCommentTo = _selectedCommentTo;
            if (selectedCommentTo != null && dataByComment != null && dataByComment != issue.data)
            {
                selectedComment = selectedCommentTo;
                dataForThisComment = dataByComment;
            }
        }

        // Nothing is sent to Markers2 when the requested comment matches the one already shown;
        // two nulls count as the same.
        if (!IsSameComments(issue.selectedComment, selectedComment))
        {
            var changes = GetViewChanges(issue, issue.selectedComment, selectedComment);
            // A markerFixed statistic is recorded only when moving to a historical state that
            // differs from the one shown.
            if (changes != 0 && dataForThisComment != null && issue.data != dataForThisComment)
            {
                Statistics.AddStat(StatActionType.markerFixed);
            }

            Markers2.Instance.SetIssueReplacementView(issue, dataForThisComment, selectedComment, changes);
        }
    }


    private bool IsSameComments(vim.Marker.Comment currentComment, vim.Marker.Comment toCmnt = null)
    {
        if (currentComment != null && toCmnt != null)
        {
            return currentComment.GUID == toCmnt.GUID;
        }
        if (currentComment == null && toCmnt == null)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// A null comment resolves to the latest comment of the current data. If either side resolves
    /// to no comment, for example on an issue without comments, no changes are reported.
    /// </summary>
    private Marker.Field GetViewChanges(MarkerComponent issue, Marker.Comment cmnt1 = null, Marker.Comment cmnt2 = null)
    {
        GetDataByComment(issue, out var cmntData1, cmnt1);
        GetDataByComment(issue, out var cmntData2, cmnt2);

        if (cmntData1 != null && cmntData2 != null)
        {
            return vim.Marker.api.GetChanges(issue.data, cmntData1, cmntData2);
        }

        return 0;
    }

    /// <summary>
    /// With no comment, returns the current data together with its last comment, or null when there
    /// are no comments. Otherwise the marker API reconstructs the state at that comment.
    /// </summary>
    public static vim.Marker GetDataByComment(MarkerComponent issue, out vim.Marker.Comment realComment, vim.Marker.Comment comment = null)
    {
        if (comment == null)
        {
            realComment = null;
            if (issue.data.Comments != null && issue.data.Comments.Count > 0)
            {
                realComment = issue.data.Comments.Last();
            }
            return issue.data;
        }
        
        return vim.Marker.api.GetState(issue.data, comment, out realComment);
    }

    public void PrepareForNewMarkup(MarkerComponent issue)
    {
        if (issue != null && selectedIssue != null && selectedIssue.GuidString == issue.GuidString)
        {
            IsChangeMarkupOnNewCommnets = true;
        }
    }
}
