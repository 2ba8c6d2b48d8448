/*
 * Runs the sheet mode where the user picks stamp markups, keeps the markup drawer and the right
 * panel in step with the selection, and passes toolbar buttons on as events. The constructor shows
 * the stamp UI and selects the starting issue. It then picks the chat or info panel, subscribes to
 * marker, list, view and viewport changes, and sets up hotkeys. Every change comes through
 * Refresh, which redraws markups and re-applies the selection. Three fields carry state between
 * calls: issueThatShouldBeSelected, forcePassFilterIssue and blockRefreshSelectedIssue. Close must
 * be called to undo the subscriptions and hide the UI.
 */
using System;
using System.Collections.Generic;

using input2;
using input2.tools;

using aux;
using issue;
using vim;
using ralveto;
using static ralveto.Project;
using markup;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;
using markup.create;

public class SelectStampMode : EmptyGestureHandler2, IStampMode2D, IConsumer
{
    public bool IsOfflineCanBeVisible => true;

    /// <summary>
    /// The issue this mode means to show as selected. RefreshSelectedIssue highlights it only when
    /// it is also the tracker's global selection and a stamp on this sheet.
    /// </summary>
    MarkerComponent issueThatShouldBeSelected;

    /// <summary>
    /// Unlike the other events, this one has no empty default handler, so it stays null until
    /// something subscribes; it is invoked with ?. for that reason.
    /// </summary>
    public event Action<MarkerComponent> NonStampIssueClicked;
    public event Action OnManage = delegate { };
    public event Action OnCreateStampTemplate = delegate { };
    public event Action OnClose = delegate { };
    public event Action OnNext = delegate { };
    public event Action OnPrev = delegate { };
    public event Action OnBack = delegate { };
    public event Action OnForward = delegate { };
    public event Action OnGallery = delegate { };
    public event Action<MarkerComponent> OnEditMarkup = delegate { };

    SheetFullscreenLogic.SharedData shared;
    HoverBuffer hoverBuffer;
    ISheetStampSelectUI stampsUI;
    StampsMarkupShapeDrawer5 markupsManager;
    StampModeRightPanel rightPanel;
    /// <summary>
    /// GUID of the selected issue. It is passed to the markup query as a force-include, so that
    /// issue is drawn even if filters would hide it, and it stops TryRemoveIssueMarkup from
    /// removing it.
    /// </summary>
    Guid? forcePassFilterIssue;
    /// <summary>
    /// True while SelectIssue runs. Any Refresh reached in that window may redraw markups but skips
    /// RefreshSelectedIssue; the Refresh at the end of SelectIssue reconciles the selection once.
    /// </summary>
    bool blockRefreshSelectedIssue;

    /// <summary>
    /// Returns the tracker's global selection only when a sheet is loaded, the selection is a
    /// stamp, and it was created on this sheet's UUID; otherwise it returns null.
    /// </summary>
    private MarkerComponent GetSelectedStampIssueOnCurrentSheet()
    {
        if (shared.SheetDoc != null)
        {
            var selectedIssue = IssueTrackerScreen.markersList.selectedIssue;
            if (selectedIssue != null
                && StampsHelperShared.IsStamp(selectedIssue.selectedData)
                && MarkersHelperShared
                    .IsMarkerCreatedOnSheet(
                        selectedIssue.selectedData,
                        shared.SheetDoc.UUID))
            {
                return selectedIssue;
            }
        }

        return null;
    }

    public SelectStampMode(OpenData openData)
    {
        hoverBuffer = new HoverBuffer(UpdateHoveringCursor);
        shared = openData.shared;
        stampsUI = openData.stampsUI;
        rightPanel = stampsUI.rightPanel;
        markupsManager = stampsUI.markupsManager;

        // Passing false makes markups visible unless the compare sheet is still loading.
        RefreshMarkupsVisibility(false);

        stampsUI.ToggleVisible(true);

        var issueToStart = openData.stampIssueToSelect;

        // With input data, the chat panel opens and the issue is selected before the input is
        // filled. With an attachment to focus, the focus is set before selecting. A null
        // issueToStart falls through to the last branch and clears the selection.
        if (issueToStart != null && openData.inputData != null)
        {
            rightPanel.ChangeCurrentPanelToChat();
            SelectIssue(issueToStart, true);
            rightPanel.FillInputData(openData.inputData.Value);
        }
        else if (issueToStart != null && openData.attachIdToFocus != null)
        {
            rightPanel.ChangeCurrentPanelToChat();
            rightPanel.SetChatFocusAttach(openData.attachIdToFocus);
            SelectIssue(issueToStart, true);
        }
        else SelectIssue(issueToStart, true);
            
        // Runs after selection, so openChat or openInfo decides the final panel; openChat wins
        // when both are set.
        if (openData.openChat)
            rightPanel.ChangeCurrentPanelToChat();
        else if (openData.openInfo)
            rightPanel.ChangeCurrentPanelToInfo();

        SubscribeOnEnter();

        UpdateSheetName();

        InitHotkeys();
    }

    void UpdateSheetName()
    {
        stampsUI.documentName.text = sheetDocument.GetFullName();
    }

    /// <summary>
    /// Unsubscribes first, so the later deselection does not come back into Refresh through this
    /// mode's event handlers. Passing true to RefreshMarkupsVisibility forces the drawer hidden.
    /// </summary>
    public void Close()
    {
        Unsubscribe();

        markupsManager.Clear();

        RefreshMarkupsVisibility(true);

        SelectIssue(null, false);

        stampsUI.ToggleVisible(false);
    }

    void SubscribeOnEnter()
    {
        // Each subscription here is removed in Unsubscribe; when adding one, add its removal there
        // too.
        view.Presenter.HasContent.OnChanged += HandleLoadedChanged;
        markersList.OnStateChanged += MarkersList_OnStateChanged;
        markers2.OnMarkersChanged += this.HandleMarkersChanged;
        rightPanel.SetHandlerForEditMarkup(RightPanel_OnEdit);

        stampsUI.manageStamps.onClick.AddListener(ManageClick);

        //close
        stampsUI.close.onClick.AddListener(CloseClick);
        stampsUI.next.onClick.AddListener(NextClick);
        stampsUI.prev.onClick.AddListener(PrevClick);

        //zoom
        stampsUI.zoomIn.onClick.AddListener(ZoomInClick);
        stampsUI.zoomOut.onClick.AddListener(ZoomOutClick);
        stampsUI.zoomFit.onClick.AddListener(ZoomFitClick);

        //history
        stampsUI.back.onClick.AddListener(HistoryBack);
        stampsUI.forward.onClick.AddListener(HistoryForward);

        stampsUI.gallery.onClick.AddListener(OpenGallery);

        stampsUI.createStamp.onClick.AddListener(CreateStampTemplateClick);

        shared.CompareSheetLoadNotFinished.OnChanged += CompareSheetLoadNotFinished_OnChanged;

        shared.vectorDocumentViewportUiSizeProp.OnChanged += HandleViewportChanged;

        RuntimeProperties.Instance.ManageStampsInteractableFlags.OnChanged += RefreshManageStampsInteractable;
        // Applies the current flag at once, so the buttons are right before any change is raised.
        RefreshManageStampsInteractable(RuntimeProperties.Instance.ManageStampsInteractableFlags.Value);
    }

    void HandleViewportChanged(Vector2 viewportUiSize)
    {
        Refresh();
    }

    void CompareSheetLoadNotFinished_OnChanged(bool obj)
    {
        RefreshMarkupsVisibility(false);
    }

    /// <summary>
    /// Markups are visible only when not exiting and the compare sheet has finished loading. For
    /// example, exiting=true gives false whatever the load state.
    /// </summary>
    void RefreshMarkupsVisibility(bool exiting)
    {
        var visibleByState = !exiting;
        var visibleByLoadState = !shared.CompareSheetLoadNotFinished.Value;
        markupsManager.Visible = visibleByState && visibleByLoadState;
    }

    void Unsubscribe()
    {
        view.Presenter.HasContent.OnChanged -= HandleLoadedChanged;
        markersList.OnStateChanged -= MarkersList_OnStateChanged;
        markers2.OnMarkersChanged -= this.HandleMarkersChanged;
        rightPanel.SetHandlerForMove(null);

        stampsUI.manageStamps.onClick.RemoveListener(ManageClick);

        stampsUI.close.onClick.RemoveListener(CloseClick);
        stampsUI.next.onClick.RemoveListener(NextClick);
        stampsUI.prev.onClick.RemoveListener(PrevClick);

        //zoom
        stampsUI.zoomIn.onClick.RemoveListener(ZoomInClick);
        stampsUI.zoomOut.onClick.RemoveListener(ZoomOutClick);
        stampsUI.zoomFit.onClick.RemoveListener(ZoomFitClick);

        stampsUI.back.onClick.RemoveListener(HistoryBack);
        stampsUI.forward.onClick.RemoveListener(HistoryForward);

        stampsUI.gallery.onClick.RemoveListener(OpenGallery);

        stampsUI.createStamp.onClick.RemoveListener(CreateStampTemplateClick);

        shared.CompareSheetLoadNotFinished.OnChanged -= CompareSheetLoadNotFinished_OnChanged;

        shared.vectorDocumentViewportUiSizeProp.OnChanged -= HandleViewportChanged;

        RuntimeProperties.Instance.ManageStampsInteractableFlags.OnChanged -= RefreshManageStampsInteractable;
    }

    void HandleLoadedChanged(bool loaded)
    {
        Refresh();
    }

    #region hotkeys

    private ConsumersQueueAll queue;

    /// <summary>
    /// The hotkey queue holds only the right panel, and both IConsumer calls forward to it. The
    /// queue is created at the end of the constructor.
    /// </summary>
    void InitHotkeys()
    {
        queue = new ConsumersQueueAll("Select Stamp Mode", true);
        queue.Register(rightPanel);
    }

    void IConsumer.Consume(IReusableData inputData) => queue.Consume(inputData);
    void IConsumer.Fill(Input2Log log) => queue.Fill(log);

    #endregion

    /// <summary>
    /// One flag controls both the manage and create-template buttons.
    /// </summary>
    void RefreshManageStampsInteractable(bool value)
    {
        stampsUI.manageStamps.interactable = value;
        stampsUI.createStamp.interactable = value;
    }

    #region IStampMode2D

    public bool IsListVisible => true;
    public bool IsFiltersVisible => true;
    public bool IsHalftoneAllowed => true;

    /// <summary>
    /// Left empty: dragging a stamp from the list does nothing in this mode.
    /// </summary>
    public void StartDragFromList(IStampDataForCreation stamp)
    {
    }

    public void SetImageRect(Rect rect)
    {
        markupsManager.SetImageRect(rect);
    }

    #endregion

    #region stampsUI

    void CloseClick()
    {
        OnClose?.Invoke();
    }

    void NextClick()
    {
        OnNext?.Invoke();
    }

    void PrevClick()
    {
        OnPrev?.Invoke();
    }

    /// <summary>
    /// Zoom buttons act on the view directly; the other buttons are only raised as events.
    /// </summary>
    void ZoomInClick()
    {
        view.ZoomIn();
    }

    void ZoomOutClick()
    {
        view.ZoomOut();
    }

    void ZoomFitClick()
    {
        view.Fit();
    }

    void HistoryBack()
    {
        OnBack?.Invoke();
    }

    void HistoryForward()
    {
        OnForward?.Invoke();
    }

    void OpenGallery()
    {
        OnGallery?.Invoke();
    }

    void ManageClick()
    {
        OnManage?.Invoke();
    }

    void CreateStampTemplateClick()
    {
        OnCreateStampTemplate?.Invoke();
    }

    #endregion

    #region rightpanel

    void RightPanel_OnEdit(MarkerComponent issue)
    {
        OnEditMarkup?.Invoke(issue);
    }

    #endregion

    #region Markers

    private IssueTrackerScreen issueTracker => Singleton<IssueTrackerScreen>.Instance;
    private Markers2 markers2 => Singleton<Markers2>.Instance;
    private GUIMarkersList6 markersList => IssueTrackerScreen.markersList;


    /// <summary>
    /// Markups are redrawn only when the visible list changed; the selection is re-applied when
    /// either flag is set.
    /// </summary>
    void MarkersList_OnStateChanged(GUIMarkersList6.ChangeData change)
    {
        Refresh(change.visibleMarkersListChanged, change.selectedIssueChanged);
    }

    /// <summary>
    /// Redraws when all positions moved or any change touches markups. The selection counts as
    /// changed only if there is an intended issue and either all positions moved or a change has
    /// its GUID. For example, a non-markup change to another issue gives (false, false), and
    /// Refresh does nothing.
    /// </summary>
    void HandleMarkersChanged(List<IssueChange> changes, bool allIssuesPositionChanged)
    {
        var refreshMarkups = allIssuesPositionChanged || changes.Exists(x => IssueChange.IsMarkupsChanged(x));
        var selectedIssueChanged = issueThatShouldBeSelected != null
                                   && (allIssuesPositionChanged
                                       || changes.Exists(x => x.issue.data.GUID == issueThatShouldBeSelected.data.GUID));

        Refresh(refreshMarkups, selectedIssueChanged);
    }

    #endregion

    #region ViewAndFilter

    /// <summary>
    /// Both flags default to true, so calls from view content and viewport changes do a full
    /// refresh. The selection is re-applied after any redraw, or when asked, unless SelectIssue is
    /// in progress.
    /// </summary>
    void Refresh(bool refreshMarkups = true, bool refreshSelectedIssue = true)
    {
        if (refreshMarkups)
        {
            RefreshMarkups();
        }

        if (!blockRefreshSelectedIssue && (refreshMarkups || refreshSelectedIssue))
        {
            RefreshSelectedIssue();
        }
    }

    /// <summary>
    /// shared and stampsUI are required through the constructor; the other fields are optional. The
    /// constructor checks inputData before attachIdToFocus.
    /// </summary>
    public class OpenData
    {
        public MarkerComponent stampIssueToSelect;
        public Chat.IAttachId attachIdToFocus;
        public ChatData? inputData;
        public bool openChat;
        public bool openInfo;

        public SheetFullscreenLogic.SharedData shared { get; private set; }
        public ISheetStampSelectUI stampsUI { get; private set; }

        public OpenData(SheetFullscreenLogic.SharedData shared, ISheetStampSelectUI stampsUI)
        {
            this.shared = shared;
            this.stampsUI = stampsUI;
        }
    }

    #region view

    Sheet sheetDocument => shared.SheetDoc;

    SheetFullViewScreen view => shared.view;

    /// <summary>
    /// Needs both a sheet and a view, otherwise it clears the drawer. It fetches the markup packs
    /// on the sheet (including the force-included issue), unpacks them with the sheet extents, and
    /// draws them with the sheet width sheetSize.x and the custom viewport rect.
    /// </summary>
    void RefreshMarkups()
    {
        var view = this.view.GetView();
        if (sheetDocument != null && view != null)
        {
            var sheetViewRect = view.GetDocumentRect();

            var issuesToDisplayPacks = SheetsHelper.GetMarkupsOnSheet(sheetDocument, predicateForceInclude: GetForceIncludePredicate());
            var sheetSize = view.SheetExtents;
            var issuesToDisplay = issuesToDisplayPacks.ConvertAll(pack => pack.Unpack(sheetSize));

            var textureView = view.GetVectorTexureView();
            markupsManager.Show(issuesToDisplay, textureView, sheetViewRect, sheetSize.x, shared.CustomVectorDocumentViewportUIRect);
        }
        else
        {
            markupsManager.Clear();
        }
    }

    /// <summary>
    /// Highlights and fills the panel only if the intended issue is the same object as the global
    /// stamp selection on this sheet and the drawer reports it shown. Otherwise it deselects and
    /// closes the panel. For example, a stamp chosen on another sheet gives stamp null, and the
    /// panel closes.
    /// </summary>
    void RefreshSelectedIssue()
    {
        var stampFound = false;

        var stamp = GetSelectedStampIssueOnCurrentSheet();
        if (this.issueThatShouldBeSelected != null && stamp != null &&
            issueThatShouldBeSelected == stamp)
        {
            var showed = markupsManager.SelectMarkup(stamp);
            if (showed)
            {
                rightPanel.RefreshCurrentPanel(stamp);
                stampFound = true;
            }
        }

        if (!stampFound)
        {
            markupsManager.SelectMarkup(null);

            rightPanel.Close();
        }
    }

    /// <summary>
    /// The lambda reads the field when it is evaluated, not when it is created, so it always uses
    /// the current forced GUID.
    /// </summary>
    Predicate<MarkerComponent> GetForceIncludePredicate()
    {
        return (issue) => forcePassFilterIssue != null && forcePassFilterIssue.Value == issue.data.GUID;
    }

    void SetForcePassIssue(MarkerComponent stampIssue)
    {
        if (stampIssue != null)
        {
            forcePassFilterIssue = stampIssue.data.GUID;
        }
        else
        {
            forcePassFilterIssue = null;
        }
    }

    /// <summary>
    /// Sets the intended issue and the force-include before notifying MarkersHelper, so refreshes
    /// during that call already use the new GUID. A null issue skips the notification. The final
    /// Refresh always reconciles the selection; refreshMarkups only controls the redraw.
    /// </summary>
    void SelectIssue(MarkerComponent issue, bool refreshMarkups)
    {
        blockRefreshSelectedIssue = true;
        issueThatShouldBeSelected = issue;
        SetForcePassIssue(issueThatShouldBeSelected);
        if (issue != null)
        {
            MarkersHelper.MarkerClicked(new IssueClick(issue, false), null);
        }

        blockRefreshSelectedIssue = false;
        Refresh(refreshMarkups);
    }

    #endregion

    #region interactions

    /// <summary>
    /// Empty space deselects. A non-stamp raises NonStampIssueClicked and returns without changing
    /// the selection. A stamp is selected. The previous issue has lost its force-include, so its
    /// markup is removed if filters now hide it. Every path returns true, so the click is always
    /// consumed.
    /// </summary>
    public override bool Click(Vector2 mouse)
    {
        var prevIssue = issueThatShouldBeSelected;
        var issue = IsMouseOverIssueMarkup(mouse);

        if (issue == null)
            SelectIssue(issue: null, refreshMarkups: false);
        else if (!StampsHelperShared.IsStamp(issue.data))
        {
            NonStampIssueClicked?.Invoke(issue);
            return true;
        }
        else
        {
            SelectIssue(issue, refreshMarkups: false);
        }

        if (prevIssue != null && prevIssue != issueThatShouldBeSelected && TryRemoveIssueMarkup(prevIssue))
        {
            Debug.LogError("unselected issue markup removed");
            return true;
        }

        return true;
    }

    /// <summary>
    /// Returns false for the force-included issue or when no sheet is loaded. Otherwise it removes
    /// the markup only when the sheet visibility check (stamp predicate, always-false last
    /// predicate) says it is hidden, and returns the drawer's result.
    /// </summary>
    bool TryRemoveIssueMarkup(MarkerComponent issue)
    {
        if (forcePassFilterIssue != null && forcePassFilterIssue.Value == issue.data.GUID)
        {
            return false;
        }

        if (sheetDocument != null)
        {
            if (!SheetsHelper.IsIssueMarkupVisibleOnSheet(issue, sheetDocument, null, StampsHelperShared.GetIsStampPredicate(),
                    (elem) => false))
            {
                return this.markupsManager.RemoveIssueMarkup(issue);
            }
        }

        return false;
    }

    MarkerComponent IsMouseOverIssueMarkup(Vector2 mouse)
    {
        return this.markupsManager.IsMouseOverIssueMarkup(mouse);
    }

    /// <summary>
    /// A double-click is handled exactly like a click.
    /// </summary>
    public override bool DoubleClick(Vector2 mouse)
    {
        return Click(mouse);
    }

    /// <summary>
    /// Hover and press go through hoverBuffer, which was built with UpdateHoveringCursor as its
    /// callback.
    /// </summary>
    public override bool Hover(Vector2 mouse)
    {
        return hoverBuffer.Hover(mouse);
    }

    public override bool Press(Vector2 mouse)
    {
        return hoverBuffer.Press(mouse);
    }

    /// <summary>
    /// Sets the hand cursor over a markup and returns true; otherwise it returns false and leaves
    /// the cursor alone.
    /// </summary>
    private bool UpdateHoveringCursor(Vector2 mouse)
    {
        if (IsMouseOverIssueMarkup(mouse) != null)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.issueHand);
            return true;
        }

        return false;
    }

    #endregion

    #endregion
}
