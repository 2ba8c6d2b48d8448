/*
 * Shows issue and clash pins on a 2D sheet through the inherited clustersView, and handles only
 * clicks and double-clicks on visible pins. Each refresh filters the marker list by visibility,
 * the current Mode and whether the issue tracker is shown, matches the result against the sheet's
 * markers and passes it to the cluster view, then reapplies the selection. Marker-list and tracker
 * events trigger either a full refresh or just a selection update. The Mode set through Refresh is
 * kept and read by later refreshes.
 */
using System.Collections.Generic;
using aux;
using ui.clashgroup;
using UnityEngine;
using vim;
using static ralveto.Project;
using Vector2 = UnityEngine.Vector2;
using ralveto;

public sealed class SheetIssuePins : BaseSheetIssuePins, IGestureHandler2
{
    public enum Mode
    {
        SHOW_ALL,
        SHOW_ONLY_SELECTED,
        ONLY_NON_OVERDAW, // issue bubbles are drawn on the sheet (the 2D setting), so the pins do not show them again
    }

    /// <summary>
    /// Read by RefreshInternal; only SHOW_ALL turns on the bubble setting in the visibility checks.
    /// </summary>
    private Mode currentMode = Mode.SHOW_ALL;

    private static Markers2 markers2 => Singleton<Markers2>.Instance;
    private static GUIMarkersList6 markersList => Singleton<GUIMarkersList6>.Instance;
    private static IssueTrackerScreen issueTrackerScreen => Singleton<IssueTrackerScreen>.Instance;

    /// <summary>
    /// ShowAll gives SHOW_ALL and every other filter value gives SHOW_ONLY_SELECTED;
    /// ONLY_NON_OVERDAW never comes from here.
    /// </summary>
    public static Mode GetIssuesShieldsModeInNormalSheetMode(MarkupsFilterMode pyre2dMode)
    {
        switch (pyre2dMode)
        {
            case MarkupsFilterMode.ShowAll:
                return Mode.SHOW_ALL;
            default:
                return Mode.SHOW_ONLY_SELECTED;
        }
    }

    public void Init(IGetEventedProperty<bool> settingsShowIssueIdProp)
    {
        InitInternal(settingsShowIssueIdProp);
    }

    /// <summary>
    /// Clicks reach the cluster view only while the pins are visible; otherwise false is returned
    /// without asking it.
    /// </summary>
    public bool Click(Vector2 mouse)
    {
        return Visible && clustersView.ClickAction(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return Visible && clustersView.DoubleClickAction(mouse);
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return Wheel(center, value);
    }

    /// <summary>
    /// Wheel and zoom, which forwards here, do nothing and return false, as do hover, mouse-down
    /// blocking and drag start.
    /// </summary>
    public bool Wheel(Vector2 center, float value)
    {
        return false;
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public bool Hover(Vector2 mouse)
    {
        return false;
    }

    public bool DragStart(Vector2 fromMouse, Vector2 delta)
    {
        return false;
    }

    public void Drag(Vector2 mouse, Vector2 delta)
    {
    }

    public void FinishDrag(bool canceled)
    {
    }

    bool IGestureHandler2.RightClick(Vector2 mouse)
    {
        return false;
    }

    bool IGestureHandler2.PressPrimary(Vector2 mouse)
    {
        return false;
    }

    void IGestureHandler2.PressUpPrimary()
    {
    }

    /// <summary>
    /// Pan and secondary drag reuse the inert drag handlers above.
    /// </summary>
    bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
    {
        return DragStart(mouseFrom, delta);
    }

    void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
    {
        Drag(mouseFrom, delta);
    }

    void IGestureHandler2.FinishPan()
    {
        FinishDrag(false);
    }

    bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        return DragStart(mouseFrom, delta);
    }

    void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        Drag(mouseFrom, delta);
    }

    void IGestureHandler2.FinishDragSecondary(bool canceled)
    {
        FinishDrag(canceled);
    }

    /// <summary>
    /// Skips the refresh when the mode is unchanged, even if the sheet differs.
    /// </summary>
    public void RefreshIfModeChange(Mode mode, Sheet sheetDoc, bool forceClear, bool delayClusterisationResults)
    {
        if (currentMode != mode)
        {
            Refresh(sheetDoc, forceClear, delayClusterisationResults, mode);
        }
    }

    public void Refresh(Sheet sheetDoc, bool forceClear, bool delayClusterisationResults, Mode mode)
    {
        // Stored before refreshing because RefreshInternal reads currentMode.
        currentMode = mode;
        Refresh(sheetDoc, forceClear, delayClusterisationResults);
    }

    public int GetClusterCount()
    {
        return clustersView.GetClusterCount();
    }

    protected override void Subscribe()
    {
        base.Subscribe();

        markersList.OnStateChanged += MarkersList_OnStateChanged;
        issueTrackerScreen.OnVisibilityChanged += OnIssueTrackerVisibilityChanged;
    }

    protected override void Unsubscribe()
    {
        // Detaches in reverse order of Subscribe: own handlers first, then the base ones.
        markersList.OnStateChanged -= MarkersList_OnStateChanged;
        issueTrackerScreen.OnVisibilityChanged -= OnIssueTrackerVisibilityChanged;

        base.Unsubscribe();
    }

    private void MarkersList_OnStateChanged(GUIMarkersList6.ChangeData change)
    {
        // List changes rebuild the pins; a selection change in the same event still updates the
        // selection afterwards.
        if (change.visibleMarkersListChanged || change.visibleClashListChanged)
        {
            base.Refresh(false);
        }

        if (change.SelectedChanged)
        {
            UpdateSelectedMarker(change.issue, change.clashId);
        }
    }

    private void OnIssueTrackerVisibilityChanged(bool vis)
    {
        // Tracker visibility gates selection, so it is reapplied from the list's current
        // selection.
        UpdateSelectedMarker(markersList.selectedIssueElem, markersList.selectedClashId);
    }

    protected override void RefreshInternal(Sheet sheet, in Rect currentRect, bool delayClusterisationResults)
    {
        // No sheet means no pins, and the selection update is skipped too.
        if (sheet == null)
        {
            clustersView.Clear();
            return;
        }

        bool showBubblesSetting = currentMode == Mode.SHOW_ALL;
        bool issueTrackerVisible = issueTrackerScreen.Visible;

        List<IssueSheetCache.MarkerCreateData> currentMarkers;

        // In clash-group mode the selected issue must be set, since its marker component is read
        // without a null check.
        if (markersList.isClashGroupMode)
        {
            MarkerComponent issue = markersList.selectedIssueElem.markerComponent;
            // Copied into a new list, which IntersectLists then receives together with the visible
            // clashes, keyed by the issue and clash id.
            currentMarkers = new List<IssueSheetCache.MarkerCreateData>(markers2.GetSheetClashMarkers(sheet, issue));
            List<ClashModel6> clashList = markersList.ClashesList
                .FindAll(c => markersList.IsSubClashBubbleVisibleIn2d(c, !c.isFiltered, showBubblesSetting,
                    issueTrackerVisible));

            IntersectLists(currentMarkers, clashList, clash => IssueInfo.GetId(issue, clash.id));
        }
        else
        {
            List<MarkerElement6> mainList = markersList.MarkersList
                .FindAll(m => IssueGameObjectVisibilityProp.IsIssueBubbleVisible(!m.isFiltered, showBubblesSetting,
                    m.markerComponent.IsSelectedInMainList.Value & issueTrackerVisible)
                );
            currentMarkers = new List<IssueSheetCache.MarkerCreateData>(markers2.GetSheetMarkers(sheet));

            IntersectLists(currentMarkers, mainList, m2 => IssueInfo.GetId(m2.markerComponent));
        }

        // Selection is reapplied after the clusters are rebuilt from the new markers.
        clustersView.Refresh(currentMarkers, currentRect, delayClusterisationResults);
        UpdateSelectedMarker(markersList.selectedIssueElem, markersList.selectedClashId);
    }

    private void UpdateSelectedMarker(MarkerElement6 issue, ClashPair? clashId)
    {
        // Selection is shown only while an issue is set and the issue tracker is visible;
        // otherwise it is cleared.
        if (issue == null || !issueTrackerScreen.Visible)
        {
            clustersView.ClearSelection();
            return;
        }
            
        clustersView.SelectIssue(issue.markerComponent, clashId);
    }
}
