/*
 * Runs a mode for selecting 3D stamps in the scene or in the markers list, showing a right panel
 * for the selected stamp and passing button and panel actions outward as events. The constructor
 * applies the open data, registers hotkeys and subscribes to view, list, marker and scene events,
 * and Close undoes those subscriptions and clears the selection. Every selection change goes
 * through SelectIssue, which keeps issueThatShouldBeSelected and its IsSelectedInStamp3d flag in
 * step, then RefreshSelectedIssue, which shows or closes the right panel and resizes the right
 * margin. Scene clicks on an issue select it, and other clicks clear the selection and go to the
 * general click handler.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using input2;
using input2.tools;
using issue;
using aux;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

public class SelectStampsMode3DPresenter : EmptyGestureHandler2, IStampsMode3DPresenter, IGestureHandler2, IGestureHandlerBase, IConsumer, IClicks3DConnection {

    /// <summary>
    /// Options read once by the constructor: the stamp to select, how to apply its view, and which
    /// right-panel tab or chat state to open. The stamp and view have private setters, so
    /// SetStampToSelect sets both at once.
    /// </summary>
    public struct SpecificOpenData {
        public MarkerComponent stampIssueToSelect { get; private set; }
        public ApplyIssueView? applyIssueView { get; private set; }
        public Chat.IAttachId attachToFocus;
        public ChatData? chatInputData;
        public bool openChat;
        public bool openInfo;
        public OverrideHooks? overrideHooks;

        public void SetStampToSelect(MarkerComponent stamp, ApplyIssueView? applyIssueView) {
            stampIssueToSelect = stamp;
            this.applyIssueView = applyIssueView;
        }

        /// <summary>
        /// Changes only the view option to an immediate lock-and-camera view and leaves the chosen
        /// stamp as it is.
        /// </summary>
        public void SetApplyViewToImmediately() {
            applyIssueView = ApplyIssueView.ViewByLockAndCameraImmediately();
        }
    }

    public class OpenData {
        public ISelectStampsMode3DView ModeView { get; private set; }
        public SpecificOpenData specificData;

        public OpenData(ISelectStampsMode3DView modeView) {
            this.ModeView = modeView;
        }
    }

    public struct OverrideHooks {
        public System.Action OnStampCreated;
        public System.Action OnExitClicked;
    }


    /// <summary>
    /// The stamp this mode treats as selected, which is either null or a 3D stamp because it is set
    /// only in SelectIssue. It can differ from the list's own selection, and the right panel stays
    /// open only while the two match.
    /// </summary>
    private MarkerComponent issueThatShouldBeSelected;
    private ISelectStampsMode3DView modeView;
    private StampModeRightPanel rightPanel;
    private readonly SceneStampPositioningGO bubble;
    private ConsumersQueueAll queue;
    /// <summary>
    /// Set while SelectIssue changes the selection, so list state events raised by MarkerClicked do
    /// not refresh the panel partway through. SelectIssue does one refresh itself once the change
    /// is finished.
    /// </summary>
    private bool blockRefreshSelectedIssue = false;

    IGetEventedProperty<RectOffsetStruct> IStampsMode3DPresenter.Margins { get { return marginsProp; } }
    /// <summary>
    /// After construction only the right inset changes, in RefreshRightMargin, and the other sides
    /// keep these starting values.
    /// </summary>
    private EventedProperty<RectOffsetStruct> marginsProp = new EventedProperty<RectOffsetStruct>(new RectOffsetStruct(0, 0, 81, 33));
    public bool IsClick3DHandlerOrBlocker => true;
    public IClicks3DConnection Clicks3DHandler => this;
    public bool IsGestureSystemActive => true;
    public bool UIShouldBeVisible => true;

    public event Action OnManage;
    public event Action OnCreateStampTemplate;
    public event Action OnClose;

    public event Action OnRequestOpenProperties;
    public event Action OnRequestOpenMultiselectMode;
    public event Action<MarkerComponent> OnEditMarkup;
    public event Action<MarkerAttach> OnAttachClicked;
    public event Action<GUIMarkerChatCdeAttachClick> OnCdeAttachClicked;
    public event Action<ChatPastedTextureData, issue.ChatData> OnTexturePastedInChat;
    public event Action<ChatPastedTextureData, issue.ChatData> OnEditTextureInChat;

    /// <summary>
    /// Gives the selected-object count that enables the multi-stamp button, and is handed to the
    /// helper when that button is clicked.
    /// </summary>
    private MultiStampingHelper.ISelectionDataProvider multistampProvider = new MultiStampingHelper.SelectionStampsDataProvider();


    /// <summary>
    /// False from StartDragFromList until ProcessDragCancelled.
    /// </summary>
    public bool IsNavigationAllowed { get; private set; } = true;


    /// <summary>
    /// Returns the list's selected issue only when its selected data is a 3D stamp. A selection
    /// that is not a stamp therefore compares as null in CurrentIssueEqualsSelectedIssue.
    /// </summary>
    private MarkerComponent GetCurrentSelectedStamp() {
        var selectedIssue = markersList.selectedIssue;
        if (selectedIssue != null && StampsHelperShared.IsStamp3D(selectedIssue.selectedData))
            return selectedIssue;
        else
            return null;
    }

    public SelectStampsMode3DPresenter(OpenData openData, SceneStampPositioningGO bubble) {
        this.bubble = bubble;
        modeView = openData.ModeView;
        rightPanel = modeView.RightPanel;

        var d = openData.specificData;
        
        modeView.ToggleVisible(true);

        bool byIssueClickInScene = false;

        MarkerComponent stampIssueToSelect = d.stampIssueToSelect;
        ApplyIssueView? viewOptions = d.applyIssueView;

        // When chat input is given, the input is filled after SelectIssue has refreshed the panel
        // for the new stamp. When an attach is to be focused, the focus is set before that
        // refresh. With neither, the stamp is just selected, and it may be null.
        if (stampIssueToSelect != null && d.chatInputData != null) {
            rightPanel.ChangeCurrentPanelToChat();
            SelectIssue(stampIssueToSelect, byIssueClickInScene, viewOptions);
            rightPanel.FillInputData(d.chatInputData.Value);
        } else if (stampIssueToSelect != null && d.attachToFocus != null) {
            rightPanel.ChangeCurrentPanelToChat();
            rightPanel.SetChatFocusAttach(d.attachToFocus);
            SelectIssue(stampIssueToSelect, byIssueClickInScene, viewOptions);
        }
        else {
            SelectIssue(stampIssueToSelect, byIssueClickInScene, viewOptions);
        }

        // This runs after selection, and openChat wins if both flags are set.
        if (d.openChat) {
            rightPanel.ChangeCurrentPanelToChat();
        } else if (d.openInfo) {
            rightPanel.ChangeCurrentPanelToInfo();
        }

        // InitHotkeys creates the queue that IConsumer.Consume and Fill forward to, so it runs
        // before any input can arrive.
        InitHotkeys();
        SubscribeOnEnter();
    }

    /// <summary>
    /// Unsubscribes first, then clears the stamp's IsSelectedInStamp3d flag and closes the right
    /// panel through SelectIssue(null), and only then hides the view.
    /// </summary>
    public void Close() {
        Unsubscribe();
        SelectIssue(null, false, null);
        modeView.ToggleVisible(false);
    }

    public bool IsListVisible => true;
    public bool IsFiltersVisible => true;

    public bool Allows3DTooltip() => true;
    public bool AllowsTeleport() => true;

    public void HandleClick(Vector2 positionUI) {
        var hitData = Clicks3DHelperShared.GetHitByUIPos(positionUI);
        HandleClick(hitData);
    }
    
    /// <summary>
    /// A hit on an issue selects it with a camera fly. If that issue is not a 3D stamp, or has no
    /// issue object, SelectIssue clears the selection and the click is not passed on. Any other
    /// hit, null included, clears the selection and goes to Clicks3DHelper.
    /// </summary>
    private void HandleClick(Hit3D hitData) {
        if (hitData != null && hitData.hitType == Hit3DType.ISSUE) {
            var issue = hitData.issueObj?.issue;
            SelectIssue(issue, true, ApplyIssueView.ViewByLockAndCameraFly());
        } else {
            SelectIssue(null, true, null);
            Clicks3DHelper.Click(hitData);
        }
    }
    
    public void HandleSecondClick(Vector2 positionUI) {
        var hitData = Clicks3DHelperShared.GetHitByUIPos(positionUI);
        SecondClick(hitData);
    }

    /// <summary>
    /// A second click on anything but an issue, empty space included, asks for properties only when
    /// the scene tree has at least one selected object. A second click on an issue does nothing.
    /// </summary>
    private void SecondClick(Hit3D hitData) {
        if (hitData == null || hitData.hitType != Hit3DType.ISSUE) {
            if (SceneBuilder.Instance.TreeModel.CountSelected > 0)
                OnRequestOpenProperties?.Invoke();
        }
    }

    public void HandleClickVR(Ray ray) {
        Clicks3DHelperShared.GetHitByRay(ray, out var hitData);
        HandleClick(hitData);
    }
    
    /// <summary>
    /// Hover is ignored in VR for this mode.
    /// </summary>
    public void HandleHoverVR(Ray ray) {
    }

    public void HandleSecondClickVR(Ray ray) {
        Clicks3DHelperShared.GetHitByRay(ray, out var hitData);
        SecondClick(hitData);
    }

    public void HandleContextMenu(Vector2 positionUI) {
        ContextMenuHelper.ClickAndShowContextMenu(positionUI, ContextMenuActionsGetter);
    }

    /// <summary>
    /// Adds the shared 3D menu actions, whose multiselect action raises
    /// OnRequestOpenMultiselectMode. "Show properties" is added only when the scene tree has a
    /// selection.
    /// </summary>
    private List<ContextMenu_3D.DropdownActon> ContextMenuActionsGetter(Hit3D hit) {
        var actions = ContextMenuHelper.Get3DMenuActions(hit, null, () => OnRequestOpenMultiselectMode?.Invoke(), true);

        if (SceneBuilder.Instance.TreeModel.CountSelected > 0) {
            actions.Add(new ContextMenu_3D.DropdownActon("Show properties", () => OnRequestOpenProperties?.Invoke()));
        }

        return actions;
    }

    private void InitHotkeys() {
        // The right panel is registered first, then a trigger container for ESC unselect and hide
        // or unhide, plus Switchback on platforms that support it.
        queue = new ConsumersQueueAll("Select Stamp Mode", true);

        queue.Register(rightPanel);

        var list = new List<TriggerData> {
            Input2.GetTrigger_ESC_UnselectAll(),
            Input2.GetTrigger_HideUnhideSelected(),
        };

        if (Input2.IsSwitchbackPlatform)
            list.Add(Input2.GetTrigger_Switchback());

        var container = new TriggersContainer("", list);

        queue.Register(container);
    }
    void IConsumer.Consume(IReusableData inputData) => queue.Consume(inputData);
    void IConsumer.Fill(Input2Log log) => queue.Fill(log);

    /// <summary>
    /// Every subscription here has a matching removal in Unsubscribe, so adding one here means
    /// adding its removal there. The direct Refresh calls set the buttons' starting state, because
    /// the events only report later changes.
    /// </summary>
    private void SubscribeOnEnter() {
        markersList.OnStateChanged += MarkersList_OnStateChanged;

        rightPanel.SetHandlerForEditMarkup(RightPanel_OnEditMarkup);
        rightPanel.OnAttachClicked += HandleAttachImageClicked;
        rightPanel.OnCdeAttachClicked += HandleCdeAttachImageClicked;
        rightPanel.OnMarkupsImageCommentClicked += HandleMarkupsImageCommentClicked;

        rightPanel.OnTexturePastedInChat += HandleTexturePastedInChat;
        rightPanel.OnEditTextureInChat += HandleEditTexture;

        modeView.ManageStamps.onClick.AddListener(ManageClick);
        modeView.Close.onClick.AddListener(CloseClick);
        modeView.CreateStamp.onClick.AddListener(CreateStampTemplateClick);
        modeView.CreateMultipleStamps.onClick.AddListener(HandleCreateMultipleStampsBtnClicked);

        RuntimeProperties.Instance.ManageStampsInteractableFlags.OnChanged += RefreshManageStampsInteractable;
        RefreshManageStampsInteractable(RuntimeProperties.Instance.ManageStampsInteractableFlags.Value);

        Markers2.Instance.OnMarkersChanged += HandleMarkersChanged;
        SceneBuilder.OnChangedVisualState += SceneBuilder_OnChangedVisualState;
        RefreshMultiStampInteractable();
    }

    private void Unsubscribe() {
        markersList.OnStateChanged -= MarkersList_OnStateChanged;

        // Passing null detaches this presenter's markup-edit handler from the panel.
        rightPanel.SetHandlerForEditMarkup(null);
        rightPanel.OnAttachClicked -= HandleAttachImageClicked;
        rightPanel.OnCdeAttachClicked -= HandleCdeAttachImageClicked;
        rightPanel.OnMarkupsImageCommentClicked -= HandleMarkupsImageCommentClicked;
        rightPanel.OnTexturePastedInChat -= HandleTexturePastedInChat;
        rightPanel.OnEditTextureInChat -= HandleEditTexture;

        modeView.ManageStamps.onClick.RemoveListener(ManageClick);
        modeView.Close.onClick.RemoveListener(CloseClick);
        modeView.CreateStamp.onClick.RemoveListener(CreateStampTemplateClick);
        modeView.CreateMultipleStamps.onClick.RemoveListener(HandleCreateMultipleStampsBtnClicked);

        RuntimeProperties.Instance.ManageStampsInteractableFlags.OnChanged -= RefreshManageStampsInteractable;
        Markers2.Instance.OnMarkersChanged -= HandleMarkersChanged;
        SceneBuilder.OnChangedVisualState -= SceneBuilder_OnChangedVisualState;
    }

    private void SceneBuilder_OnChangedVisualState(SceneBuilder.ChangedVisualState obj) => RefreshMultiStampInteractable();

    private void RefreshMultiStampInteractable() {
        // The multi-stamp button is enabled only while the provider reports at least one selected
        // object, and this is checked again on each scene visual-state change.
        modeView.CreateMultipleStamps.interactable = multistampProvider.selectedObjectsCount > 0;
    }

    private void HandleCreateMultipleStampsBtnClicked() {
        MultiStampingHelper.HandleCreateMultipleStampsBtnClicked(multistampProvider);
    }

    /// <summary>
    /// Opens the selected markup in 3D and then selects the clicked comment in the issue history.
    /// </summary>
    private void HandleMarkupsImageCommentClicked(MarkerComponent issue, MarkupsComment cmnt) {
        MarkersHelper.OpenSelectedMarkupIn3D();
        LSingleton<IssueInHistory>.Instance.SelectComment(issue, cmnt);
    }

    private void HandleAttachImageClicked(MarkerAttach obj) {
        OnAttachClicked?.Invoke(obj);
    }

    private void HandleCdeAttachImageClicked(GUIMarkerChatCdeAttachClick obj) {
        OnCdeAttachClicked?.Invoke(obj);
    }

    private void HandleTexturePastedInChat(ChatPastedTextureData obj, ChatData inputData) {
        OnTexturePastedInChat?.Invoke(obj, inputData);
    }

    private void HandleEditTexture(ChatPastedTextureData obj, ChatData inputData) {
        OnEditTextureInChat?.Invoke(obj, inputData);
    }

    /// <summary>
    /// One runtime flag drives both the manage and the create-stamp buttons.
    /// </summary>
    private void RefreshManageStampsInteractable(bool value) {
        modeView.ManageStamps.interactable = value;
        modeView.CreateStamp.interactable = value;
    }

    private void CloseClick() {
        OnClose?.Invoke();
    }

    private void ManageClick() {
        OnManage?.Invoke();
    }

    private void CreateStampTemplateClick() {
        OnCreateStampTemplate?.Invoke();
    }

    private void RightPanel_OnEditMarkup(MarkerComponent issue) {
        OnEditMarkup?.Invoke(issue);
    }



    private void MarkersList_OnStateChanged(GUIMarkersList6.ChangeData change) {
        RefreshSelectedIssue();
    }

    /// <summary>
    /// Runs two separate checks. If this mode's stamp is also the list's selection and all
    /// positions or its scene view changed, its view is applied again with a camera fly. If all
    /// positions changed, or the stamp's GUID appears in the changes, the panel is refreshed. For
    /// example, changes that touch only other issues with the flag false do nothing.
    /// </summary>
    private void HandleMarkersChanged(List<IssueChange> changes, bool allIssuesPositionChanged) {
        if (issueThatShouldBeSelected != null && CurrentIssueEqualsSelectedIssue()) {
            if (allIssuesPositionChanged || MarkersHelperShared.IsChangedSceneView(issueThatShouldBeSelected, changes)) {
                MarkersHelper.SetCurrentMarkerView_WithBlockerUI(ApplyIssueView.ViewByLockAndCameraFly());
            }
        }

        if (issueThatShouldBeSelected != null) {
            if (allIssuesPositionChanged || changes.Exists(ch => ch.issue.data.GUID == issueThatShouldBeSelected.data.GUID)) {
                RefreshSelectedIssue();
            }
        }
    }

    private IssueTrackerScreen issueTracker => Singleton<IssueTrackerScreen>.Instance;
    private Markers2 markers2 => Singleton<Markers2>.Instance;
    private GUIMarkersList6 markersList => IssueTrackerScreen.markersList;



    /// <summary>
    /// Does nothing while SelectIssue is running. The panel shows the stamp only when the mode's
    /// stamp and the list's stamp are the same object, and otherwise it closes. The margin is
    /// updated in every case.
    /// </summary>
    private void RefreshSelectedIssue() {
        if (blockRefreshSelectedIssue)
            return;

        if (issueThatShouldBeSelected != null && CurrentIssueEqualsSelectedIssue()) {
            rightPanel.RefreshCurrentPanel(issueThatShouldBeSelected);
        } else {
            rightPanel.Close();
        }

        RefreshRightMargin();
    }

    private void RefreshRightMargin() {
        // Reserves 256 on the right while the panel is visible and 0 otherwise. The struct is
        // copied, changed and assigned back, because changing the copy alone would leave the
        // property unchanged.
        int widthToSet = rightPanel.Visible ? 256 : 0;
        var thisMargin = marginsProp.Value;
        thisMargin.right = widthToSet;
        marginsProp.Value = thisMargin;
    }

    /// <summary>
    /// Compares by reference, and is true when both are null.
    /// </summary>
    private bool CurrentIssueEqualsSelectedIssue() {
        var selectedStamp = GetCurrentSelectedStamp();
        return issueThatShouldBeSelected == selectedStamp;
    }

    /// <summary>
    /// Anything that is not a 3D stamp becomes null. The IsSelectedInStamp3d flag moves from the
    /// old stamp to the new one only when they differ, but MarkerClicked runs even when the same
    /// stamp is chosen again. For example, clicking a selected stamp a second time keeps the flags,
    /// flies the camera again and refreshes the panel.
    /// </summary>
    private void SelectIssue(MarkerComponent issue, bool byIssueClickInScene, ApplyIssueView? viewOptions) {
        if (issue == null || !StampsHelperShared.IsStamp3D(issue.selectedData)) {
            issue = null;
        }

        blockRefreshSelectedIssue = true;

        if (issueThatShouldBeSelected != issue) {
            if (issueThatShouldBeSelected != null) {
                issueThatShouldBeSelected.IsSelectedInStamp3d.Value = false;
            }
            this.issueThatShouldBeSelected = issue;
            if (issueThatShouldBeSelected != null) {
                issueThatShouldBeSelected.IsSelectedInStamp3d.Value = true;
            }
        }

        if (issue != null) {
            MarkersHelper.MarkerClicked(new IssueClick(issue, byIssueClickInScene), viewOptions);
        }

        blockRefreshSelectedIssue = false;

        RefreshSelectedIssue();
    }





    /// <summary>
    /// Shows the placement bubble with the new stamp's ABR and colour, and turns navigation off
    /// until ProcessDragCancelled.
    /// </summary>
    public void StartDragFromList(IStampDataForCreation newStamp) {
        IsNavigationAllowed = false;
        bubble.Refresh(newStamp.ABR, ColorsDef.ConvertToColor(newStamp.colorEnum));
        bubble.SetVisible(true);
    }

    public void ProcessDragCancelled() {
        IsNavigationAllowed = true;
        bubble.SetVisible(false);
    }


}
