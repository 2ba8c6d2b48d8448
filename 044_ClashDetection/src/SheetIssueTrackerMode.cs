/*
 * Runs the sheet viewer while the issue tracker panel is open. The constructor sets the toolbar
 * and gesture flags, opens the tracker with this object as its handler, applies an optional issue
 * view mode, refreshes, and then subscribes to shared properties and markers-list events. Those
 * events and the tracker callbacks, such as selection changes and mode clicks, all lead into the
 * Refresh methods. Those methods decide which markups are drawn over the sheet or over a
 * screenshot texture, which toolbar controls show, and whether compare is allowed. Exit clears
 * isCurrentMode before it refreshes, so every control gated on this mode ends up hidden.
 */
using System;
using System.Collections.Generic;
using aux;
using cde;
using input2;
using List = System.Collections.Generic.List<vim.Marker>;
using UnityEngine;
using vim;
using issue;
using markup;
using UnityEngine.UI;
using ColorTypeEnum = vim.ColorTypeEnum;
using Marker = vim.Marker;
using static ralveto.Project;
using ui.screens;
using ButtonConfig = cde.messageBox.ButtonConfig;
using ralveto;

/// <summary>
/// Implements ITHandler so the issue tracker can call back into the sheet. Pasted textures and the
/// create, stamp and close requests are passed on unchanged through this class's public events.
/// </summary>
public class SheetIssueTrackerMode : SheetModeBase, ITHandler
{
    public event Action OnCloseIssueTracker;
    public event Action OnEditMarkup;
    public event Action<ChatPastedTextureData, issue.ChatData> OnTexturePastedInChat;
    public event Action<ChatPastedTextureData, issue.ChatData> OnTextureEdit;
    public event Action OnCreateIssue;
    public event Action OnCreateStamp;
    public event Action<SheetRevision> OnCompareIssue;

    public override bool CanCreateIssueFromThisMode => true;
    public override bool Persistent => true;
    public IGetEventedProperty<bool> IsExportButtonInteractable => isExportButtonInteractable;
    public IGetEventedProperty<bool> IsStampButtonInteractable => TypeHelperShared.TRUE_PROP;
    public IconButtonConnection ExportToPdfButtonConnection { get; }
    public IconButtonConnection RulerButtonConnection { get; }

    /// <summary>
    /// Cleared by RefreshMarkups while markups over a texture are visible, and exposed read-only
    /// through IsExportButtonInteractable.
    /// </summary>
    private readonly EventedProperty<bool> isExportButtonInteractable = new EventedProperty<bool>();
    /// <summary>
    /// Built once in the constructor, and every GetGestureHandlers call returns this same list
    /// instance.
    /// </summary>
    private readonly List<IGestureHandler2> handlers;
    /// <summary>
    /// True from construction until Exit. RefreshBottomToolBar, RefreshCompareInteractable,
    /// RefreshEditMarkupVisibility and rightViewOffset all test it, so the refreshes that Exit runs
    /// turn their mode-only UI off.
    /// </summary>
    private bool isCurrentMode = true;
    private bool ShowOtherMarkupsInIT => shared.ShowOtherMarkupsInITProp.Value;
    private IToggleConsumer IssueTrackerAsConsumer => issueTracker;
    /// <summary>
    /// The latest compare request. A new compare click replaces it, and Exit or the request's own
    /// reply sets it to null. CurrentVersionRequest_OnDone compares its token against this field to
    /// spot replies to older requests.
    /// </summary>
    private CompareVersionRequest currentVersionRequest;

    public SheetIssueTrackerMode(SheetFullscreenLogic.SharedData shared, eToggleIssueMode? mode, IconButtonConnection exportToPdfButtonConnection, IconButtonConnection rulerButtonConnection) : base(shared)
    {
        handlers = new List<IGestureHandler2> {
            view.sheetViewportButtons,
            view.issuePins,
            view.sheet2sheetLinks.GestureHandler,
            issueTracker.GetGestureBlocker()
        };

        ExportToPdfButtonConnection = exportToPdfButtonConnection;
        RulerButtonConnection = rulerButtonConnection;

        // The second top toolbar is shown here, so topViewOffset normally evaluates to 129 in this
        // mode.
        isTopToolbarVisible.Value = false;
        isSecondTopToolbarVisible.Value = true;
        isBottomToolbarVisible.Value = true;
        isGesturesActive.Value = true;
        isExportButtonInteractable.Value = true;
        showUserPosition.Value = true;

        // The tracker gets this mode as its handler before the optional mode is applied, and the
        // mode is applied before Refresh, so the first refresh already sees it.
        issueTracker.Open(this);
        if (mode != null)
        {
            issueModes.ToggleOn(mode.Value);
        }

        Refresh();
        // Subscribe runs last, and Exit pairs it with Unsubscribe.
        Subscribe();
    }

    public override List<IGestureHandler2> GetGestureHandlers()
    {
        return handlers;
    }

    public override bool HasModeType(out SheetOpenData.Mode mode)
    {
        mode = SheetOpenData.Mode.ISSUE_TRACKER;
        return true;
    }

    public override void HandlePermissionsChanged()
    {
        base.HandlePermissionsChanged();
        RefreshEditMarkupAccessibility();
    }

    /// <summary>
    /// While this mode is already active, a request to go to the issue tracker only applies the
    /// requested issue mode and refreshes in place. It returns true in every case.
    /// </summary>
    public override bool OverrideGoToIssueTrackerMode(eToggleIssueMode? issueMode)
    {
        if (issueMode != null)
        {
            issueModes.ToggleOn(issueMode.Value);
        }

        Refresh();
        return true;
    }

    public override void Exit()
    {
        // This is set first so the refresh calls at the end of Exit compute false for every flag
        // that depends on this mode.
        isCurrentMode = false;
        // Setting the request to null makes a later reply fail the token check in
        // CurrentVersionRequest_OnDone, so it cannot fire OnCompareIssue after the mode has
        // closed.
        currentVersionRequest = null;
        ToggleCompareProgress(false);
        Unsubscribe();

        SetExtraAction_ShowMarkupScreenshot(null);
        issueTracker.ActualClose(this);
        RefreshEditMarkupVisibility();
        RefreshNotFullScreen();
        RefreshBottomToolBar();
        RefreshCompareInteractable();
    }

    public override void HandleSheetReload()
    {
        base.HandleSheetReload();
        // After a reload the markups are rebuilt with focusOnMarkups set, so the markups over the
        // sheet are asked to take focus.
        Refresh(true);
    }
    
    /// <summary>
    /// 3D mode is not kept on a sheet, so it falls back to Markup and logs an error. Markup mode in
    /// turn falls back to INFO when the selected issue was not created on this sheet. For example,
    /// an issue created on sheet A and opened on sheet B in Markup mode ends up in INFO.
    /// </summary>
    private void Refresh(bool focusOnMarkups = false)
    {
        if (issueModes.current == eToggleIssueMode.Mode3D)
        {
            Debug.LogError("switch 3d to markup mode");
            issueModes.ToggleOn(eToggleIssueMode.Markup);
        }

        if (sheetDocument != null && 
            issueModes.current == eToggleIssueMode.Markup &&
            markersList.selectedIssue != null && !MarkersHelperShared.IsMarkerCreatedOnSheet(markersList.selectedIssue.data, sheetDocument.UUID))
        {
            issueModes.ToggleOn(eToggleIssueMode.INFO);
        }

        RefreshLayout();
        RefreshEditMarkupVisibility();
        RefreshVisibility();
        RefreshMarkups(true, focusOnMarkups);
        RefreshEditMarkupAccessibility();
    }

    protected sealed override void Subscribe()
    {
        // Each handler added here has a matching removal in Unsubscribe. Adding a handler needs
        // both changes, or it will keep firing after Exit.
        base.Subscribe();

        guiMarkers.OnSelectedMarkerPropsChanged += OnSelectedMarkerPropsChanged;
        view.ButtonEditMarkup.onClick.AddListener(HandleOnEditMarkup);
        shared.ShowIssueBubblesIn2DProp.OnChanged += HandleShowAllBubblesChanged;
        shared.ShowOtherMarkupsInITProp.OnChanged += HandleShowOtherMarkupsInITChanged;
        shared.Pyre2dModeProp.OnChanged += HandlePyre2dModeChanged;
        shared.SettingsOverlaysVisibleProp.OnChanged += HandleOverlaysVisibleChanged;
        markersList.OnStateChanged += MarkersList_OnStateChanged;
        issueModes.OnCompareClicked += CompareIssue_clickCallback;
        view.Presenter.HasContent.OnChanged += SheetLoaded;
    }

    protected override void Unsubscribe()
    {
        base.Unsubscribe();

        guiMarkers.OnSelectedMarkerPropsChanged -= OnSelectedMarkerPropsChanged;
        view.ButtonEditMarkup.onClick.RemoveListener(HandleOnEditMarkup);
        shared.ShowIssueBubblesIn2DProp.OnChanged -= HandleShowAllBubblesChanged;
        shared.ShowOtherMarkupsInITProp.OnChanged -= HandleShowOtherMarkupsInITChanged;
        shared.Pyre2dModeProp.OnChanged -= HandlePyre2dModeChanged;
        shared.SettingsOverlaysVisibleProp.OnChanged -= HandleOverlaysVisibleChanged;
        markersList.OnStateChanged -= MarkersList_OnStateChanged;
        issueModes.OnCompareClicked -= CompareIssue_clickCallback;
        view.Presenter.HasContent.OnChanged -= SheetLoaded;
    }

    private void SheetLoaded(bool obj)
    {
        // The presenter's content changed, so compare availability is checked again, because it
        // depends on the vector data being loaded.
        RefreshCompareInteractable();
    }

    private void MarkersList_OnStateChanged(GUIMarkersList6.ChangeData change)
    {
        if (change.visibleMarkersListChanged || change.selectedIssueChanged)
        {
            // Markups are rebuilt only in the two cases where RefreshMarkups draws markups
            // gathered from the sheet: other markups are shown for a selected issue, or the filter
            // is ONLY_ACTIVE_ISSUE. The transparent ones animate only when the selection itself
            // changed.
            if ((markersList.selectedIssue != null && ShowOtherMarkupsInIT) || shared.Pyre2dModeProp.Value == MarkupsFilterMode.ONLY_ACTIVE_ISSUE)
            {
                RefreshMarkups(change.selectedIssueChanged);
            }
        }
    }

    private void HandlePyre2dModeChanged(MarkupsFilterMode mode)
    {
        RefreshMarkups(false);
        RefreshVisibility();
    }

    private void HandleOverlaysVisibleChanged(bool a)
    {
        RefreshVisibility();
    }

    private void HandleShowOtherMarkupsInITChanged(bool show)
    {
        RefreshMarkups(false);
    }

    private void HandleShowAllBubblesChanged(bool show)
    {
        RefreshVisibility();
        RefreshBottomToolBar();
    }

    /// <summary>
    /// Uses the issue-tracker visibility rules when an issue is selected, and the normal-mode rules
    /// otherwise.
    /// </summary>
    private void RefreshVisibility()
    {
        if (markersList.selectedIssue != null)
        {
            RefreshVisibilityAsIssueTrackerMode();
        }
        else
        {
            RefreshVisibilityAsNormalMode();
        }
    }

    private void RefreshBottomToolBar()
    {
        bool issueSelected = markersList.selectedIssue != null && true;
        bool isInfoMode = isCurrentMode && issueSelected && issueModes.current == eToggleIssueMode.INFO;
        bool isMarkupMode = isCurrentMode && issueSelected && issueModes.current == eToggleIssueMode.Markup;
        // This is false only in Markup mode while markups over a texture are visible. In that case
        // all four 2D toggles below are hidden.
        bool doMarkersFitOnImage = !isMarkupMode || !markupsData.markupsOverTexture.IsVisible;
        
        BottomToolbar.ViewBlock2D viewConf2d = view.toolbarConnection.view2D;
        // Example: in INFO mode with an issue selected, the bubbles and ID toggles show and the
        // two markup controls stay hidden. In Markup mode over the sheet with ShowOtherMarkupsInIT
        // on, the other-markups toggle and the transparency slider show instead.
        viewConf2d.showIssueBubblesToggle2D = doMarkersFitOnImage && isInfoMode;
        viewConf2d.showIssueIdsToggleIT = doMarkersFitOnImage && isInfoMode;
        viewConf2d.showOtherMarkupsIT_Toggle = doMarkersFitOnImage && isMarkupMode;
        viewConf2d.markupsTransparencySliderVisible = doMarkersFitOnImage && isMarkupMode && ShowOtherMarkupsInIT;
        // The edited block is written back to the toolbar connection before
        // CallOnBottomToolbarChanged notifies listeners.
        view.toolbarConnection.view2D = viewConf2d;

        is3WayToggleVisible.Value = !issueSelected;
        // The cluster radius slider shows in INFO mode, or when no issue is selected and the
        // filter is ALL_ISSUES.
        isClusterRadiusSliderVisible.Value = isInfoMode || (!issueSelected && shared.Pyre2dModeProp.Value == MarkupsFilterMode.ALL_ISSUES);
        isHalftoneAllowed.Value = true;

        CallOnBottomToolbarChanged();
    }

    private void CompareIssue_clickCallback()
    {
        // Needs both a selected issue and an open sheet document. The request is built from the
        // sheet and from the issue's creation time converted to UTC.
        if (markersList.selectedIssue != null && shared.SheetData?.sheetDoc != null)
        {
            Statistics.AddStat(StatActionType.SheetCompareClickInITMode);
            DateTime utc = TypeHelperShared.ConvertUnspecifiedUtc_To_Utc(markersList.selectedIssue.data.Created);

            currentVersionRequest = new CompareVersionRequest(shared.SheetData.sheetDoc, utc);
            // The token, the sheet and the issue are captured at click time, so the reply handler
            // can check them against the state when the reply arrives.
            CompareVersionRequest token = currentVersionRequest;
            Sheet doc = shared.SheetData.sheetDoc.nn;
            MarkerComponent issue = markersList.selectedIssue;
            // OnDone is attached before LoadOnce, so a reply raised during LoadOnce is not missed.
            currentVersionRequest.OnDone += data => CurrentVersionRequest_OnDone(token, doc, issue, data);
            ToggleCompareProgress(true);
            currentVersionRequest.LoadOnce();
        }
    }

    private void CurrentVersionRequest_OnDone(CompareVersionRequest token, Sheet doc, MarkerComponent issue, SheetRevision sheetRevision)
    {
        // The result is applied only if this is still the latest request, the same issue is still
        // selected and the same sheet is open. A reply to the latest request always clears it and
        // the progress indicator; an older reply is ignored and leaves the indicator to the newer
        // request or to Exit.
        if (token == currentVersionRequest)
        {
            currentVersionRequest = null;
            ToggleCompareProgress(false);

            if (sheetRevision != null &&
                markersList.selectedIssue == issue &&
                doc.UUID == shared.SheetData?.sheetDoc.nn.UUID)
            {
                OnCompareIssue?.Invoke(sheetRevision);
            }
        }
    }

    private void ToggleCompareProgress(bool loading)
    {
        issueModes.ToggleCompareLoading(loading);
    }

    private void RefreshCompareInteractable()
    {
        bool isLoaded = view?.Presenter.GetCurrentVectorData() != null;
        // Compare is interactable only when all four hold: this mode is current, vector data is
        // loaded, an issue is selected, and no markups over a texture are shown. A null view
        // counts as not loaded.
        issueModes.ToggleCompareInteractable(isCurrentMode && isLoaded && !(markersList.selectedIssue == null) && !markupsData.markupsOverTexture.IsVisible);
    }

    /// <summary>
    /// Adds 256 for each visible tracker panel, so 2 panels give 512. The offset is 0 once Exit has
    /// run or while the tracker is hidden.
    /// </summary>
    public override int rightViewOffset => isCurrentMode && issueTracker.Visible ? guiMarkers.VisiblePanelsCount() * 256 : 0;

    public override int topViewOffset
    {
        get
        {
            // Base offset is 81, plus 48 when the second top toolbar is visible, giving 129.
            var offset = 81;
            if (IsSecondTopToolbarVisible.Value)
            {
                offset += 48;
            }

            return offset;
        }
    }

    /// <summary>
    /// Pairs with UnsubscribeFromIssueTracker. While subscribed, every change in the opened-panel
    /// count recomputes the layout.
    /// </summary>
    public void SubscribeForIssueTracker()
    {
        guiMarkers.OnOpenedPanelsCountChanged += RefreshLayout;
        RefreshEditMarkupAccessibility();
    }

    public void UnsubscribeFromIssueTracker()
    {
        guiMarkers.OnOpenedPanelsCountChanged -= RefreshLayout;
    }

    public void HandleTexturePastedInChat(ChatPastedTextureData data, issue.ChatData inputData)
    {
        OnTexturePastedInChat?.Invoke(data, inputData);
    }

    public void HandleTextureEdit(ChatPastedTextureData data, issue.ChatData inputData)
    {
        OnTextureEdit?.Invoke(data, inputData);
    }

    private void OnSelectedMarkerPropsChanged(MarkerComponent arg1, Marker.Field arg2)
    {
        RefreshEditMarkupAccessibility();
    }

    public void HandleIssueListSelectionChanged(GUIMarkersList6.ChangeData change)
    {
        // Events that neither change the selection nor repeat a click on the same issue are
        // ignored.
        if (!change.SelectedChanged && !change.sameIssueClicked)
        {
            return;
        }

        // When an issue is selected with nothing selected before, it starts in Markup mode if its
        // selected data was created on this sheet, and in INFO mode otherwise.
        if (change.previousIssueWasNull && change.issue != null)
        {
            if (sheetDocument != null && MarkersHelperShared.IsMarkerCreatedOnSheet(change.issue.markerComponent.selectedData, sheetDocument.UUID))
            {
                issueModes.ToggleOn(eToggleIssueMode.Markup);
            }
            else
            {
                issueModes.ToggleOn(eToggleIssueMode.INFO);
            }
        }

        bool tryOpenIssueOnSheet = false;
        RefreshEditMarkupAccessibility();
        if (change.issue != null && sheetDocument != null)
        {
            var issue = change.issue.markerComponent;
            if (issueModes.current == eToggleIssueMode.INFO)
            {
                // INFO first tries this sheet, using the clash id. Without a clash id it then
                // tries any sheet, and last falls back to opening the markup. If a clash id is set
                // and this sheet fails, nothing is opened and the local refresh below runs.
                tryOpenIssueOnSheet = MarkersHelper.TryOpenIssueOnSheet(sheetDocument.UUID, issue, change.clashId);
                if (!tryOpenIssueOnSheet)
                {
                    if (change.clashId == null)
                    {
                        tryOpenIssueOnSheet = MarkersHelper.TryOpenIssueOnAnySheet(issue, null);
                        if (!tryOpenIssueOnSheet)
                        {
                            MarkersHelper.OpenSelectedIssueMarkup();
                            tryOpenIssueOnSheet = true;
                        }
                    }
                }
            }
            else if (issueModes.current == eToggleIssueMode.Markup)
            {
                MarkersHelper.OpenSelectedIssueMarkup();
                tryOpenIssueOnSheet = true;
            }
        }

        // The local refresh runs only when nothing was opened above. Deselecting the issue also
        // resets the mode to INFO.
        if (!tryOpenIssueOnSheet)
        {
            if (change.issue == null)
            {
                issueModes.ToggleOn(eToggleIssueMode.INFO);
            }

            RefreshMarkups(true);
            RefreshVisibility();
            RefreshBottomToolBar();
        }
    }

    /// <summary>
    /// With no issue selected, a mode click only refreshes. Switching to 3D or Markup opens the
    /// issue there. Switching to INFO redraws the markups in place. Clicking INFO while already in
    /// INFO opens the marker's sheet.
    /// </summary>
    public void HandleIssueModeClicked(eToggleIssueMode mode)
    {
        bool tryOpenIssueOnSheet = false;
        if (markersList.selectedIssue != null)
        {
            var marker = markersList.selectedIssue;
            if (mode != issueModes.current)
            {
                if (mode == eToggleIssueMode.Mode3D)
                {
                    MarkersHelper.OpenIn3D(marker, markersList.selectedClashId);
                    tryOpenIssueOnSheet = true;
                }
                else if (mode == eToggleIssueMode.INFO)
                {
                    issueModes.ToggleOn(eToggleIssueMode.INFO);
                    RefreshMarkups(true);
                }
                else if (mode == eToggleIssueMode.Markup)
                {
                    issueModes.ToggleOn(eToggleIssueMode.Markup);
                    MarkersHelper.OpenSelectedIssueMarkup();
                    tryOpenIssueOnSheet = true;
                }
            }
            else if (mode == eToggleIssueMode.INFO) // click on info while on info
            {
                MarkersHelper.OpenMarkerSheet(marker, markersList.selectedClashId, true);
                tryOpenIssueOnSheet = true;
            }
        }

        // Skipped whenever the click opened the issue somewhere, the same rule
        // HandleIssueListSelectionChanged uses.
        if (!tryOpenIssueOnSheet)
        {
            RefreshEditMarkupVisibility();
            RefreshVisibility();
            RefreshBottomToolBar();
        }
    }

    public void CloseIssueTracker()
    {
        OnCloseIssueTracker?.Invoke();
    }

    public void HandleCreateNewIssue()
    {
        OnCreateIssue?.Invoke();
    }

    public void HandleEnterStampMode()
    {
        OnCreateStamp?.Invoke();
    }

    private void HandleOnEditMarkup()
    {
        OnEditMarkup?.Invoke();
    }

    private void RefreshNotFullScreen()
    {
        // Called from Exit to leave the second top toolbar shown and the layout recomputed.
        isSecondTopToolbarVisible.Value = true;
        RefreshLayout();
    }

    public override void RefreshMarkupsOnVisibleMarkersChanged()
    {
        base.RefreshMarkupsOnVisibleMarkersChanged();
        RefreshMarkups(false);
    }

    private void RefreshMarkups(bool animateTransparentMarkups, bool focusOnMarkups = false)
    {
        // markupsData is cleared on every call and rebuilt from scratch, so a branch that sets
        // nothing leaves no markups drawn.
        this.markupsData.Clear();
        this.markupsData.markupsOverSheet.focusOnMarkups = focusOnMarkups;

        var markupsOverTexture = this.markupsData.markupsOverTexture;
        var markupsOverSheet = this.markupsData.markupsOverSheet;
        Action showMarkupScreenshot = null;
        // The screenshot button is offered whenever a sheet and a selected issue exist, in any
        // issue mode.
        if (sheetDocument != null && markersList.selectedIssue != null)
        {
            showMarkupScreenshot = ShowMarkupScreenshot;
            var marker = markersList.selectedIssue;
            var packs = marker.selectedMarkups;

            bool createdOnSheet = marker != null && MarkersHelperShared.IsMarkerCreatedOnSheet(marker.data, sheetDocument.UUID);
            // Only Markup mode draws markups for a selected issue. An issue created on this sheet
            // with texture markups is shown over its texture. Otherwise, with ShowOtherMarkupsInIT
            // on, the issue's markups are drawn opaque and the rest of the sheet's markups
            // transparent. Otherwise an issue created on this sheet shows only its own markups.
            if (issueModes.current == eToggleIssueMode.Markup)
            {
                //if marker is opened on sheet
                if (createdOnSheet && MarkersHelperShared.IsOverTexture(marker))
                {
                    markupsOverTexture.IsVisible = true;
                    markupsOverTexture.issue = marker;
                    markupsOverTexture.SetMarkups(packs.markupsOverTexture);
                    markupsOverTexture.comment = marker.selectedComment;
                }
                else if (ShowOtherMarkupsInIT)
                {
                    markupsOverSheet.IsVisible = true;
                    markupsOverSheet.SetOpaqueMarkups(marker, packs.markupsOverSheet);
                    markupsOverSheet.SetTransparentMarkups(SheetsHelper.GetMarkupsOnSheet(sheetDocument, marker.data), animateTransparentMarkups);
                }
                else if (createdOnSheet)
                {
                    if (!MarkersHelperShared.IsOverTexture(marker))
                    {
                        markupsOverSheet.IsVisible = true;
                        markupsOverSheet.SetOpaqueMarkups(marker, packs.markupsOverSheet);
                    }
                    else
                    {
                        markupsOverTexture.IsVisible = true;
                        markupsOverTexture.issue = marker;
                        markupsOverTexture.SetMarkups(packs.markupsOverTexture);
                        markupsOverTexture.comment = marker.selectedComment;
                    }
                }
            }
        }
        else if (sheetDocument != null && shared.Pyre2dModeProp.Value == MarkupsFilterMode.ONLY_ACTIVE_ISSUE)
        {
            // With no issue selected and the ONLY_ACTIVE_ISSUE filter, every markup on the sheet
            // is drawn opaque.
            markupsOverSheet.IsVisible = true;
            markupsOverSheet.SetOpaqueMarkups(SheetsHelper.GetMarkupsOnSheet(sheetDocument));
        }

        // While the texture overlay covers the sheet, sheet gestures and PDF export are disabled.
        // The compare state and the bottom toolbar are then recomputed from the new overlay state.
        isGesturesActive.Value = !markupsOverTexture.IsVisible;
        isExportButtonInteractable.Value = !markupsOverTexture.IsVisible;
        RefreshCompareInteractable();
        CallOnMarkupsChanged();
        RefreshBottomToolBar();
        SetExtraAction_ShowMarkupScreenshot(showMarkupScreenshot);
    }

    private void SetExtraAction_ShowMarkupScreenshot(Action showMarkupScreenshot)
    {
        // A null action removes the presenter's extra button. Otherwise the button is labelled
        // from UserText.ShowMarkupScreenshot.
        ButtonConfig buttonConf = null;
        if (showMarkupScreenshot != null)
        {
            buttonConf = new ButtonConfig($"{UserText.ShowMarkupScreenshot}", showMarkupScreenshot);
        }
        shared.view.Presenter.SetExtraAction(buttonConf);
    }

    private void ShowMarkupScreenshot()
    {
        // Switches to Markup mode before the scene screen opens with the tracker.
        issueModes.ToggleOn(eToggleIssueMode.Markup);
        LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
    }

    /// <summary>
    /// Adapter for the OnOpenedPanelsCountChanged signature. The count is ignored.
    /// </summary>
    private void RefreshLayout(int count)
    {
        RefreshLayout();
    }

    private void RefreshLayout()
    {
        var margins = this.GetMargins();
        view.SetRightMargin(margins.right);

        view.SetSheetViewMargins(margins);
        // Compare controls may show only when the width left of the right margin fits them. For
        // example, a screen width of 1920 with a 512 margin leaves 1408 for them.
        isCompareControlsCouldBeVisible.Value = aux.UnityHelpersShared.ui3ScreenWidth - margins.right >= view.sheetCompareControlsUI.SizeFromLeftRequired;
    }

    private void RefreshEditMarkupAccessibility()
    {
        // Only decides whether the edit button can be clicked, based on the selected issue
        // allowing the EditMarkup operation. RefreshEditMarkupVisibility decides separately
        // whether it is shown.
        bool interactable = markersList.selectedIssue != null && MarkersHelperShared.IsEnabled(Marker.OP.EditMarkup, markersList.selectedIssue.data);
        view.ButtonEditMarkup.interactable = interactable;
    }

    private void RefreshEditMarkupVisibility()
    {
        // Shown only when all five hold: this mode is current, the tracker is visible, a list
        // element is selected, the mode is Markup, and markers are enabled.
        bool visible = isCurrentMode && issueTracker.Visible && markersList.selectedIssueElem != null && issueModes.current == eToggleIssueMode.Markup && markers2.IsMarkersEnabled();
        view.ToggleEditMarkupVisibe(visible);
    }

    public override void Consume(IReusableData inputData)
    {
        // Input is passed to the base mode first and then to the issue tracker. Fill below uses
        // the same order.
        base.Consume(inputData);
        IssueTrackerAsConsumer.Consume(inputData);
    }

    public override void Fill(Input2Log log)
    {
        base.Fill(log);
        IssueTrackerAsConsumer.Fill(log);
    }
}
