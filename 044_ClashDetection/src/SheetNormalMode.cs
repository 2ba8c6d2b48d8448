/*
 * The default sheet view: every toolbar and overlay is on, and issue-pin visibility, sheet markups
 * and bottom-toolbar options follow the markups filter and the overlays setting. The constructor
 * sets the fixed flags, runs one Refresh, pushes the margins to the view and then subscribes; Exit
 * undoes the subscriptions and empties the markups. The compare button opens a sheet-and-revision
 * picker, and a usable pick is turned into a SheetRevision and raised through
 * OnCompareSheetSelected. Requests to go to the issue tracker are not handled here but are
 * forwarded through OnGoToIssueTrackerMode.
 */
using Chat;
using RevisionStory;
using System;
using System.Collections.Generic;
using ralveto;
using ralveto.db;
using static ralveto.Project;
using vim;

public class SheetNormalMode : SheetModeBase
{
    /// <summary>
    /// Built once in the constructor; GetGestureHandlers returns this same list instance rather
    /// than a copy.
    /// </summary>
    private List<IGestureHandler2> handlers;
    public event Action<eToggleIssueMode?> OnGoToIssueTrackerMode;
    public event Action<SheetRevision> OnCompareSheetSelected;

    public override bool CanCreateIssueFromThisMode => true;
    public override bool Persistent => true;
    public override bool CloseIssueTrackerWhenEnteringThisMode => true;

    public override List<IGestureHandler2> GetGestureHandlers()
    {
        return handlers;
    }
    /// <summary>
    /// Returns true even when nothing listens to the event, so callers treat the switch as taken
    /// over by this mode.
    /// </summary>
    public override bool OverrideGoToIssueTrackerMode(eToggleIssueMode? issueMode)
    {
        OnGoToIssueTrackerMode?.Invoke(issueMode);
        return true;
    }

    public SheetNormalMode(SheetFullscreenLogic.SharedData shared) : base(shared)
    {
        handlers = new List<IGestureHandler2>()
        {
            view.sheetViewportButtons,
            view.issuePins,
            view.sheet2sheetLinks.GestureHandler,
            issueTracker.GetGestureBlocker()
        };

        // Refresh below recomputes viewport, link and issue visibility from the filter and overlay
        // setting, so those values are overwritten right away; the toolbar, gesture, compare and
        // user-position flags keep the values set here.
        isTopToolbarVisible.Value = true;
        isSecondTopToolbarVisible.Value = true;
        isBottomToolbarVisible.Value = true;
        isGesturesActive.Value = true;
        isViewportsVisible.Value = true;
        isLinksVisible.Value = true;
        isCompareControlsCouldBeVisible.Value = true;
        showUserPosition.Value = true;
        
        Refresh();
        // Subscribe only reacts to later changes of the top toolbar flags, so the initial margins
        // are pushed here once; the argument is ignored.
        HandleSheetViewportMarginsChanged(false);
        Subscribe();
    }
    void SheetLoaded(bool obj)
    {
        // The compare button is shown only when the presenter holds vector data; the bool argument
        // is ignored.
        bool hasVectorFile = view.Presenter.GetCurrentVectorData() != null;
        view.ButtonCompare.gameObject.SetActive(hasVectorFile);
    }
    /// <summary>
    /// Unsubscribing first means no later filter, overlay or list change reaches this mode; the
    /// flags are then set back to normal-mode values, both markup sets are emptied and
    /// OnMarkupsChanged is raised.
    /// </summary>
    public override void Exit()
    {
        Unsubscribe();
        RefreshVisibilityAsNormalMode();
        RefreshBottomToolBar();
        ClearMarkups();
        view.ButtonCompare.gameObject.SetActive(false);
        CloseComparePickerUI();
    }

    public override bool HasModeType(out SheetOpenData.Mode mode)
    {
        mode = SheetOpenData.Mode.NORMAL;
        return true;
    }

    protected sealed override void Subscribe()
    {
        // The base call runs Unsubscribe, which is virtual and so removes this class's handlers
        // too; calling Subscribe twice therefore never attaches any handler twice.
        base.Subscribe();
        aux.TypeHelperShared.SetHandlerAndCall<bool>(view.Presenter.HasContent, SheetLoaded);
        markersList.OnStateChanged += MarkersList_OnStateChanged;
        shared.Pyre2dModeProp.OnChanged += HandlePyre2dModeChanged;
        shared.SettingsOverlaysVisibleProp.OnChanged += HandleOverlaysVisibleChanged;
        view.ButtonCompare.onClick.AddListener(OpenComparePickerUI);
    }
    protected override void Unsubscribe()
    {
        base.Unsubscribe();
        ((IGetEventedProperty<bool>)view.Presenter.HasContent).OnChanged -= SheetLoaded;
        markersList.OnStateChanged -= MarkersList_OnStateChanged;
        shared.Pyre2dModeProp.OnChanged -= HandlePyre2dModeChanged;
        shared.SettingsOverlaysVisibleProp.OnChanged -= HandleOverlaysVisibleChanged;
        view.ButtonCompare.onClick.RemoveListener(OpenComparePickerUI);
    }

    /// <summary>
    /// Sheet markups exist only under the All filter, so marker-list changes under any other filter
    /// are ignored.
    /// </summary>
    private void MarkersList_OnStateChanged(GUIMarkersList6.ChangeData change)
    {
        if (change.visibleMarkersListChanged && shared.Pyre2dModeProp.Value == MarkupsFilterMode.All)
        {
            RefreshMarkups();
        }
    }
    /// <summary>
    /// A filter change can alter visibility, sheet markups and the bottom toolbar options, so all
    /// three are recomputed.
    /// </summary>
    private void HandlePyre2dModeChanged(MarkupsFilterMode mode)
    {
        Refresh();
    }
     /// <summary>
     /// The overlays setting only feeds viewport visibility, so markups and the bottom toolbar are
     /// left as they are.
     /// </summary>
     private void HandleOverlaysVisibleChanged(bool value)
    {
        RefreshVisibilityAsNormalMode();
    }
    private void Refresh()
    {
        RefreshVisibilityAsNormalMode();
        RefreshMarkups();
        RefreshBottomToolBar();
    }

    public override void RefreshMarkupsOnVisibleMarkersChanged()
    {
        base.RefreshMarkupsOnVisibleMarkersChanged();
        RefreshMarkups();
    }

    private void RefreshMarkups()
    {
        // Both markup sets are cleared first, so with no sheet document or with any filter but All
        // the result is empty; OnMarkupsChanged is raised in every case.
        markupsData.Clear();

        if (sheetDocument != null)
        {
            if (shared.Pyre2dModeProp.Value == MarkupsFilterMode.All)
            {
                markupsData.markupsOverSheet.IsVisible = true;
                markupsData.markupsOverSheet.SetOpaqueMarkups(SheetsHelper.GetMarkupsOnSheet(sheetDocument, null));
            }
        }

        CallOnMarkupsChanged();
    }
    private void ClearMarkups()
    {
        markupsData.Clear();
        CallOnMarkupsChanged();
    }

    /// <summary>
    /// Only the Issues filter enables the cluster radius slider and the issue-id option; under All,
    /// for example, both are false while the 3-way toggle and halftone stay true.
    /// </summary>
    private void RefreshBottomToolBar()
    {
        is3WayToggleVisible.Value = true;
        isClusterRadiusSliderVisible.Value = shared.Pyre2dModeProp.Value == MarkupsFilterMode.Issues;
        isHalftoneAllowed.Value = true;
        isShowIssueIdsAllowed.Value = shared.Pyre2dModeProp.Value == MarkupsFilterMode.Issues;

        CallOnBottomToolbarChanged();
    }

    private void OpenComparePickerUI()
    {
        // With a comparison already active, the picker opens on the compared revision and keeps
        // the previous search; otherwise it starts from the current sheet and clears the search.
        var firstSelectionNeeded = true;
        SheetRevision revisionToSelect;
        if (shared.ComparingSheetProp.Value != null)
        {
            firstSelectionNeeded = false;
            revisionToSelect = shared.ComparingSheetProp.Value;
        }
        else
        {
            revisionToSelect = shared.SheetData;
        }
        
        
        var currentSheet = revisionToSelect.sheetDoc.nn;
        var revision = GetHistoryId(revisionToSelect);

        view.selectSheetAndRevisionUI.Open(
            current: currentSheet,
            histroyID: revision,
            clearPreviousSearch: firstSelectionNeeded,
            OnRevisionSelected: HandleRevisionCompareSelected,
            OnCancel: HandleRevisionCompareSelectCancel);
    }
    
    /// <summary>
    /// Prefers the CDE id property; when it is null, the id is derived from the database revision
    /// instead.
    /// </summary>
    private static string GetHistoryId(SheetRevision sheetRevision)
    {
        return sheetRevision.cdeIdProp.Value ?? CdeHelper.GetRevisionID(sheetRevision.dbRevision.nn);
    }

    private void HandleRevisionCompareSelectCancel()
    {
        CloseComparePickerUI();
    }
    private void CloseComparePickerUI()
    {
        view.selectSheetAndRevisionUI.Close();
    }

    private void HandleRevisionCompareSelected(NN<IRevision> selectedRevision)
    {
        // The picker closes whatever the outcome; the comparison is raised only when the picked
        // item resolves to both a sheet and a project revision, and otherwise the pick is dropped
        // without notice.
        CloseComparePickerUI();
        
        NN<IRevisionItem> selectedItem = selectedRevision.nn.GetRevisionItem();
        
        var sheetRevPair = selectedItem.nn.GetSheetRevision();
        var selectedSheet = GeneralHelper.CreateNN(sheetRevPair.sheet);
        var selectedRev = GeneralHelper.CreateNN(sheetRevPair.projRev);
        if (selectedSheet.HasValue && selectedRev.HasValue)
        {
            var cdeFile = selectedItem.nn.TryCreateCdeFile();
            var sheetCdeRevision = CdeHelper.TryCreateSheetCdeRevision(cdeFile);
            var sheet = new SheetRevision(
                sheet: selectedSheet.Value, 
                dbRevision: selectedRev.Value,
                cdeRev: sheetCdeRevision);

            OnCompareSheetSelected(sheet);
        }
    }
}
