/*
 * Carries everything needed to open a sheet: which sheet, in which mode, with optional per-mode
 * data, comparison data, a focus target and a navigation-history flag. Separate small classes hold
 * the issue-tracker and stamp details.
 */
using Chat;
using issue;
using System;
using vim;

public class SheetOpenData
{
    public enum Mode
    {
        NORMAL,
        ISSUE_TRACKER,
        STAMPS
    }
    public string sheetUUID;
    public MarkerComponent issue;
    public Mode mode;
    public bool forceReload = false;
    public Action whenSheetLoadedArg;

    public SheetOpenData_IssueTrackerMode issueTrakerOpenData;
    public SheetOpenData_StampMode stampOpenData;
    public SheetCompare.AllData? compareData;
    public bool forceCompareReAlign;

    public AnySheetPresenter.FocusCommand focusCommand = null;
    public bool animatePositionWithCurrentZoom = true;
    /// <summary>
    /// True for ordinary opens so they are recorded in history; history navigation sets it to false
    /// so stepping back or forward adds no entry.
    /// </summary>
    public bool pushToNavigationHistory = true;

    public SheetOpenData(string sheetUUID, Mode mode = Mode.NORMAL)
    {
        this.sheetUUID = sheetUUID;
        this.mode = mode;
    }
}

public class SheetOpenData_IssueTrackerMode
{
    /// <summary>
    /// Nullable; the parameterless constructor leaves it null.
    /// </summary>
    public eToggleIssueMode? issueTrackerMode;

    public SheetOpenData_IssueTrackerMode() {}

    public SheetOpenData_IssueTrackerMode(eToggleIssueMode mode)
    {
        issueTrackerMode = mode;
    }
}

public class SheetOpenData_StampMode
{
    public MarkerComponent stampIssue { get; private set; }
    public IAttachId attachIdToSelect;
    public ChatData? chatInputData;

    /// <summary>
    /// stampIssue stays null unless the given issue is a 2D stamp, so readers must check it.
    /// </summary>
    public SheetOpenData_StampMode(MarkerComponent stampIssue)
    {
        if (stampIssue != null)
        {
            if (StampsHelperShared.IsStamp2D(stampIssue.selectedData))
            {
                this.stampIssue = stampIssue;
            }
        }
    }
}
