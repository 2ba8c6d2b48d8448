/*
 * Runs the 2D stamps mode of the sheet viewer, where stamps are placed on a sheet and existing
 * stamp issues are selected. The constructor opens the stamps UI, chooses a starting sub-mode from
 * the open data, then subscribes to UI events; Exit undoes this and switches to an empty sub-mode.
 * Every gesture is forwarded to currentMode, and only SetMode replaces it: SetMode closes the old
 * sub-mode, builds the new one and syncs the list, toolbar and offline panel with it. Creating a
 * stamp goes from a list click or drag, through a CreatingStampMode and a preview bubble, to an
 * async sheet screenshot. The screenshot callback queues the marker creation and then returns to a
 * selection sub-mode.
 */
using amazon.lib;
using aux;
using static aux.MarkupHelper;
using Chat;
using embedded_viewer;
using issue.filter;
using markup;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using UnityEngine;
using ui6;
using vim;
using Task = System.Threading.Tasks.Task;
using Vector2 = UnityEngine.Vector2;

public class SheetStampsMode : SheetModeBase, IGestureHandler2
{
    private const ManageStampsUI.ReturnMode mode = ManageStampsUI.ReturnMode.STAMPS_2D;
    /// <summary>
    /// Passed to IssueChatState.Create when a chat attachment is opened from this mode.
    /// </summary>
    const MarkersHelper.eGoBackToChatModes chatMode = MarkersHelper.eGoBackToChatModes.Stamps2D;
    public override bool CanCreateIssueFromThisMode => true;
    public override bool CloseIssueTrackerWhenEnteringThisMode => true;

    public override bool Persistent => true;

    /// <summary>
    /// Always reports STAMPS as this mode's type and returns true.
    /// </summary>
    public override bool HasModeType(out SheetOpenData.Mode mode)
    {
        mode = SheetOpenData.Mode.STAMPS;
        return true;
    }

    StampsListUI stampsList;
    StampsMode2D stampsUI;
    StampsMarkupShapeDrawer5 markupsManager;
    /// <summary>
    /// Static, so it is shared by every instance for the whole process. The list-mode statistic is
    /// therefore sent only once, by the first instance constructed.
    /// </summary>
    static bool sentListModeEventThisLaunch = false;

    /// <summary>
    /// Checked when a list drag ends, so that a drop over a GUI blocker cancels instead of creating
    /// a stamp. It is also handed to each CreatingStampMode.
    /// </summary>
    MouseOverStampsUiHandler mouseOverStampsUi;

    /// <summary>
    /// Offline panel chain, wired up in Subscribe. offlineVisibilityProps is refreshed from
    /// shared.isOffline and offilneCanBeVisible, and offlinePS drives stampsUI.offlinePanel from
    /// it. SetMode writes the per-sub-mode flag into offilneCanBeVisible.
    /// </summary>
    UIConnection.VisibilityPresenter offlinePS;
    LastSyncDateConnection dateConnection;
    AllTrueProps offlineVisibilityProps;
    EventedProperty<bool> offilneCanBeVisible;

    /// <summary>
    /// Preview that follows the mouse while a stamp is being placed. Its Position is the screen
    /// point where the stamp gets created.
    /// </summary>
    Stamp2dBubble stampBubble;

    /// <summary>
    /// Starts as an empty sub-mode rather than null, so the first SetMode can call Close on it
    /// without a null check.
    /// </summary>
    IStampMode2D currentMode = new EmptyStampMode();

    public SheetStampsMode(SheetFullscreenLogic.SharedData shared, SheetOpenData_StampMode specificData) : base(shared)
    {
        isGesturesActive.Value = true;
        showUserPosition.Value = true;
        isBottomToolbarVisible.Value = false;

        stampsUI = view.stampsUI;
        stampsList = stampsUI.list;
        markupsManager = stampsUI.markupsManager;

        this.offlinePS = new UIConnection.VisibilityPresenter(stampsUI.offlinePanel);
        this.offilneCanBeVisible = new EventedProperty<bool>();
        this.offlineVisibilityProps = new AllTrueProps();
        // Built with no source here; it is connected to shared.offlineSyncDate in Subscribe and
        // cut off again in Unsubscribe.
        this.dateConnection = new LastSyncDateConnection(null);

        this.stampBubble = new Stamp2dBubble(stampsUI.stampDragPreviewPrefab, stampsUI.stampDragPreviewParent);

        // The UI is opened before any sub-mode is set, because SetMode toggles the list and
        // toolbar inside it.
        stampsUI.Open();

        mouseOverStampsUi = new MouseOverStampsUiHandler(new(){ stampsUI.guiBlockers5, stampsUI.guiBlockers  });

        // selectIssue becomes true only if stampIssue is a 2D stamp. Chat input data takes
        // priority over an attachment to scroll to, and a plain selection is the last choice.
        bool selectIssue = false;
        if (specificData != null && specificData.stampIssue != null)
        {
            var stampIssue = specificData.stampIssue;

            if (specificData.chatInputData != null)
            {
                selectIssue = FillChatInput(stampIssue, specificData.chatInputData.Value);
            }
            else if (specificData.attachIdToSelect != null)
            {
                selectIssue = ScrollToAttach(stampIssue, specificData.attachIdToSelect);

            }
            else
            {
                selectIssue = SelectIssue(stampIssue);
            }
        }

        // Reached when there is no issue or the issue is not a 2D stamp. In that case the helpers
        // below left the mode unchanged, so an unfocused selection sub-mode is used.
        if (!selectIssue)
            SetMode(SelectionModeGetter);

        // Applies the viewport margins once on entry. After that, the visibility handlers hooked
        // up in Subscribe keep them current.
        HandleSheetViewportMarginsChanged(false);

        ResetCustomClusterFilter();
        ToggleFiltersActive(true);

        Statistics.AddStat(StatActionType.OPEN_STAMP_2D_VIEW);
        if (!sentListModeEventThisLaunch)
        {
            sentListModeEventThisLaunch = true;
            SendUsingListMode();
        }

        // Subscribe runs last, after the sub-mode and filters are set up.
        Subscribe();
    }

    void HandleTexturePastedInChat(ChatPastedTextureData data, issue.ChatData inputData)
    {
        OnTexturePastedInChat?.Invoke(data, inputData);
    }

    void HandleEditTextureInChat(ChatPastedTextureData data, issue.ChatData inputData)
    {
        OnEditTextureInChat?.Invoke(data, inputData);
    }

    /// <summary>
    /// Forwards input only to sub-modes that also implement input2.IConsumer; all other sub-modes
    /// receive nothing.
    /// </summary>
    public override void Consume(input2.IReusableData inputData)
    {
        base.Consume(inputData);
        (currentMode as input2.IConsumer)?.Consume(inputData);
    }

    /// <summary>
    /// Maps the list's current mode to a statistic. Recent and Markups have their own actions, and
    /// any other mode reports the favorite action.
    /// </summary>
    void SendUsingListMode()
    {
        var mode = stampsList.GetCurrentMode();
        var action = StatActionType.STAMPS_2D_FAVORITE_MODE;
        switch (mode)
        {
            case StampListMode.Recent:
                action = StatActionType.STAMPS_2D_RECENT_MODE;
                break;

            case StampListMode.Markups:
                action = StatActionType.STAMPS_2D_MARKUPS_MODE;
                break;
        }
        Statistics.AddStat(action);
    }

    /// <summary>
    /// Unsubscribes first, then hides the bubble. If a creation sub-mode is active it is swapped
    /// for a selection sub-mode. After the UI closes, that sub-mode is closed in turn by the switch
    /// to the empty sub-mode.
    /// </summary>
    public override void Exit()
    {
        Unsubscribe();
        HideBubbleAndResetCreatingMode();

        stampsUI.Close();
        SetMode(EmptyModeGetter);
        ToggleFiltersActive(false);
    }

    public override void RefreshNextPrevState(bool nextInteractable, bool prevInteractable)
    {
        base.RefreshNextPrevState(nextInteractable, prevInteractable);
        stampsUI.RefreshNextPrevState(nextInteractable, prevInteractable);
    }

    public override void RefreshHistoryBackForward(bool backInteractable, bool forwardInteractable, string backTitle, string forwardTitle, string backTooltip, string forwardTooltip)
    {
        base.RefreshHistoryBackForward(backInteractable, forwardInteractable, backTitle, forwardTitle, backTooltip, forwardTooltip);
        stampsUI.RefreshHistoryBackForward(backInteractable, forwardInteractable, backTitle, forwardTitle, backTooltip, forwardTooltip);
    }

    void ResetCustomClusterFilter()
    {
        IssueFilteringHost.Instance.ResetCustomClusterFilter(true);
    }

    /// <summary>
    /// The constructor calls this with true and Exit with false, so the preset dropdown follows the
    /// filters only while this mode is open.
    /// </summary>
    void ToggleFiltersActive(bool active)
    {
        var presets = stampsUI.bottomToolbar.presetsDropDown;
        if (active)
        {
            presets.AttachToFiltersAndRefresh();
        }
        else
        {
            presets.DetachFromFiltersAndClear();
        }
    }

    /// <summary>
    /// Each handler added here has a matching removal in Unsubscribe; any new subscription needs
    /// both, or it will outlive the mode.
    /// </summary>
    protected override void Subscribe()
    {
        base.Subscribe();

        stampsUI.rightPanel.OnAttachClicked += Chat_OnAttachClicked;
        stampsUI.rightPanel.OnCdeAttachClicked += Chat_OnCdeAttachClicked;
        stampsUI.rightPanel.OnTexturePastedInChat += HandleTexturePastedInChat;
        stampsUI.rightPanel.OnEditTextureInChat += HandleEditTextureInChat;
        stampsUI.rightPanel.OnMarkupsImageCommentClicked += HandleMarkupsImageCommentClicked;

        stampsUI.rightPanel.IsVisible.OnChanged += HandleSheetViewportMarginsChanged;
        stampsUI.NavigationBarIsActive.OnChanged += HandleSheetViewportMarginsChanged;

        stampsList.IsVisible.OnChanged += HandleSheetViewportMarginsChanged;
        stampsList.IsCollapsed.OnChanged += HandleSheetViewportMarginsChanged;

        stampsList.OnStampClickedForCreation += List_OnStampClicked;
        stampsList.OnStampDragStart += List_OnStampDragStart;
        stampsList.OnStampDragUpdate += List_OnStampDragUpdate;
        stampsList.OnStampDragCancel += List_OnStampDragCancel;
        stampsList.OnStampDragFinish += List_OnStampDragFinish;
        stampsList.OnClickedOnEmptySpace += List_OnClickedOnEmptySpace;
        stampsList.OnCreateStamp += OpenManageStampsAndCreateNewTemplate;
        stampsList.OnManageStamps += OpenManageStamps;
        stampsList.OnAddDemoStamps += AddDemoStamps;
        // The date connection is connected first, because the offline layout binds to its NameProp
        // on the next line.
        dateConnection.Connect(shared.offlineSyncDate);
        stampsUI.offlineLayout.Connect(dateConnection.NameProp);
        offlineVisibilityProps.Refresh(shared.isOffline, offilneCanBeVisible);
        offlinePS.Connect(offlineVisibilityProps);

    }

    protected override void Unsubscribe()
    {
        base.Unsubscribe();

        stampsUI.rightPanel.OnAttachClicked -= Chat_OnAttachClicked;
        stampsUI.rightPanel.OnCdeAttachClicked -= Chat_OnCdeAttachClicked;
        stampsUI.rightPanel.OnTexturePastedInChat -= HandleTexturePastedInChat;
        stampsUI.rightPanel.OnEditTextureInChat -= HandleEditTextureInChat;
        stampsUI.rightPanel.OnMarkupsImageCommentClicked -= HandleMarkupsImageCommentClicked;

        stampsUI.rightPanel.IsVisible.OnChanged -= HandleSheetViewportMarginsChanged;
        stampsUI.NavigationBarIsActive.OnChanged -= HandleSheetViewportMarginsChanged;

        stampsList.IsVisible.OnChanged -= HandleSheetViewportMarginsChanged;
        stampsList.IsCollapsed.OnChanged -= HandleSheetViewportMarginsChanged;

        stampsList.OnStampClickedForCreation -= List_OnStampClicked;
        stampsList.OnStampDragStart -= List_OnStampDragStart;
        stampsList.OnStampDragUpdate -= List_OnStampDragUpdate;
        stampsList.OnStampDragCancel -= List_OnStampDragCancel;
        stampsList.OnStampDragFinish -= List_OnStampDragFinish;
        stampsList.OnClickedOnEmptySpace -= List_OnClickedOnEmptySpace;
        stampsList.OnCreateStamp -= OpenManageStampsAndCreateNewTemplate;
        stampsList.OnManageStamps -= OpenManageStamps;
        stampsList.OnAddDemoStamps -= AddDemoStamps;

        // Passing nulls detaches the offline visibility inputs, the layout text, the presenter and
        // the date source.
        offlineVisibilityProps.Refresh((IGetEventedProperty<bool>[])null);
        stampsUI.offlineLayout.Connect((IGetEventedProperty<string>)null);
        offlinePS.Connect(null);
        dateConnection.Connect(null);
    }

    private void HandleMarkupsImageCommentClicked(MarkerComponent issue, Marker.MarkupsComment cmnt)
    {
        IssueInHistory.Instance.SelectComment(issue, cmnt);
    }

    private EmptyStampMode EmptyModeGetter()
    {
        return new EmptyStampMode();
    }

    /// <summary>
    /// Returns false without changing the mode when the issue is not a 2D stamp, so the constructor
    /// can fall back to plain selection.
    /// </summary>
    bool SelectIssue(MarkerComponent stampIssue)
    {
        bool isStamp = StampsHelperShared.IsStamp2D(stampIssue.selectedData);
        if (isStamp)
            SetMode(() => SelectionModeGetter(stampIssue));

        return isStamp;
    }

    /// <summary>
    /// Same as SelectIssue, but the selection sub-mode also gets the attachment to focus.
    /// </summary>
    bool ScrollToAttach(MarkerComponent stampIssue, IAttachId attachId)
    {
        bool isStamp = StampsHelperShared.IsStamp2D(stampIssue.selectedData);
        if (isStamp)
            SetMode(() =>
            {

                var openData = new SelectStampMode.OpenData(shared, stampsUI)
                {
                    stampIssueToSelect = stampIssue,
                    attachIdToFocus = attachId,
                };
                return SelectionModeGetter(openData);
            });


        return isStamp;
    }


    /// <summary>
    /// Same as SelectIssue, but the selection sub-mode is also handed chat input data to pre-fill.
    /// </summary>
    bool FillChatInput(MarkerComponent stampIssue, issue.ChatData inputData)
    {
        bool isStamp = StampsHelperShared.IsStamp2D(stampIssue.selectedData);
        if (isStamp)
            SetMode(() =>
            {

                var openData = new SelectStampMode.OpenData(shared, stampsUI)
                {
                    stampIssueToSelect = stampIssue,
                    inputData = inputData
                };
                return SelectionModeGetter(openData);
            });


        return isStamp;
    }

    /// <summary>
    /// Plain selection sub-mode, with no issue to select.
    /// </summary>
    SelectStampMode SelectionModeGetter()
    {
        var openData = new SelectStampMode.OpenData(shared, stampsUI);
        return SelectionModeGetter(openData);
    }

    SelectStampMode SelectionModeGetter(MarkerComponent issueToSelect)
    {
        var openData = new SelectStampMode.OpenData(shared, stampsUI)
        {
            stampIssueToSelect = issueToSelect
        };
        return SelectionModeGetter(openData);
    }

    /// <summary>
    /// Every selection sub-mode is built here. It hides the creation bubble and wires the
    /// sub-mode's events to this class's events. The lambdas read the event fields when they fire,
    /// so handlers added to this class later are still reached.
    /// </summary>
    SelectStampMode SelectionModeGetter(SelectStampMode.OpenData openData)
    {
        stampBubble.SetVisible(false);

        var mode = new SelectStampMode(openData);
        mode.OnClose += () => OnCancel();
        mode.OnNext += () => OnNext();
        mode.OnPrev += () => OnPrev();
        mode.OnBack += () => OnBack();
        mode.OnForward += () => OnForward();
        mode.OnGallery += () => OnGallery();
        mode.OnEditMarkup += Mode_OnEditMarkup;
        mode.OnCreateStampTemplate += OpenManageStampsAndCreateNewTemplate;
        mode.OnManage += OpenManageStamps;
        // Lets the owner react when a non-stamp issue is clicked while in the stamps mode.
        mode.NonStampIssueClicked += OnNonStampIssueClicked;

        return mode;
    }

    public event Action<MarkerComponent> NonStampIssueClicked;
    void OnNonStampIssueClicked(MarkerComponent issue)
    {
        NonStampIssueClicked?.Invoke(issue);
    }

    void Mode_OnEditMarkup(MarkerComponent stampIssue)
    {
        OnEditStamp(stampIssue);
    }

    void List_OnStampClicked(IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType)
    {
        TryEnableNewStampMode(stamp, addToRecent, categoryType);
    }

    /// <summary>
    /// Does nothing when there is no sheet view yet or a compare sheet is still loading. The
    /// current sub-mode and the bubble are then left as they are.
    /// </summary>
    void TryEnableNewStampMode(IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType)
    {
        ISheetView sheetView = view.GetView();
        if (sheetView != null && !shared.CompareSheetLoadNotFinished.Value)
        {
            SetMode(() => NewStampModeGetter(sheetView, stamp, addToRecent, categoryType, false,null));
            ShowBubble(stamp);
        }

    }

    /// <summary>
    /// OnClick reads stamp and addToRecent back from the creating sub-mode, while categoryType
    /// comes from this call. Ctrl-repeat placements therefore pass through whatever values the
    /// sub-mode was built with.
    /// </summary>
    CreatingStampMode NewStampModeGetter(ISheetView sheetview, IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType, bool closeOnCtrlUp, MarkerComponent selectOnCancel)
    {
        var creatingMode = new CreatingStampMode(shared, sheetview, stampsUI, stamp, addToRecent, closeOnCtrlUp, selectOnCancel, stampBubble, mouseOverStampsUi);
        creatingMode.OnClick += () =>
        {
            CreateStampOnBubblePosition(creatingMode.stamp, creatingMode.addToRecent, categoryType);
        };
        creatingMode.OnCancel += CreatingMode_OnCancel;
        return creatingMode;
    }

    /// <summary>
    /// Places a stamp at the bubble's screen position. The guard needs a loaded sheet document, a
    /// current view with a non-empty path, and no pending compare load. If any check fails, the
    /// mode returns to plain selection.
    /// </summary>
    void CreateStampOnBubblePosition(IStampDataForCreation stampData, StampType addToRecent, StampCategoryType categoryType)
    {
        stampsList.ClearSelection();
        ISheetView currentSheetView = shared.view.GetView();
        var docPath = currentSheetView?.SheetPath;
        if (sheetDocument != null && currentSheetView != null && !string.IsNullOrEmpty(docPath) && !shared.CompareSheetLoadNotFinished.Value)
        {
            // The bubble position is in screen pixels. It is converted to UI coordinates and then
            // to the sheet's UV space, which SheetsHelper and the markup unpacking below both use.
            var mouseScreenPosition = stampBubble.Position;
            var mouseUIPosition = mouseScreenPosition.AdoptScreenToUI();

            Vector2 creationPos = markupsManager.TransformPointToSheetUV(mouseUIPosition);

            var sheetData = SheetsHelper.GetSheetData(sheetDocument, SheetsHelper.GetRevisionVimData(shared.SheetData), creationPos);

            var templateData = stampData.CreateIssueTemplate(shared.StampSizeSetting);
            NN<IssueTemplateData> templateDataNN = templateData;

            // Only templates whose pin data implements IIssuePinUpdateData can be placed. Any
            // other template logs an error and returns to selection.
            if (templateDataNN.nn.pinData is IIssuePinUpdateData pinData)
            {
                // Org category maps to OrgStamp, Project category to ProjectStamp, and anything
                // else stays NONE.
                Markers2.CreatedByHelper createdByHelper = Markers2.CreatedByHelper.NONE;
                if (categoryType == StampCategoryType.Org)
                {
                    createdByHelper = Markers2.CreatedByHelper.OrgStamp;
                }
                else if (categoryType == StampCategoryType.Project)
                {
                    createdByHelper = Markers2.CreatedByHelper.ProjectStamp;
                }

                // Ctrl is read now, at click time, not in the screenshot callback that runs later.
                // Releasing the key during the screenshot therefore does not change the outcome.
                var ctrlClick = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

                // Runs when the screenshot is ready. It reads the sheet view and compare data
                // again at that moment. Markups are unpacked at the creation point, scaled to the
                // current image rect size.
                Action<SnapshotAndPreview> done = async snapshot =>
                {
                    stampBubble.SetVisible(false);
                    ISheetView currentSheetView = shared.view.GetView();
                    var compareData = shared.GetCompareData();
                    var markups = stampData.markups?.Unpack(markupsManager.currentImageRect.size, creationPos);
                    var creationData = new Markers2.IssueCreateData
                    {
                        templateDataNN = templateDataNN,
                        issueScreenshot = snapshot,
                        applyIssueView = false,
                        sheetData = sheetData,
                        compareData = compareData,
                        createdByHelper = createdByHelper,
                        markups = markups,
                    };

                    // A stamp that brings markups is counted separately from a plain stamp.
                    if (markups?.Count > 0)
                        Statistics.AddStat(StatActionType._2DSTAMPS_MARKUP2D_CREATED);
                    else
                        Statistics.AddStat(StatActionType._2DSTAMPS_STAMP_CREATED);

                    // Creation goes through the scene operations queue. If it throws, the fallback
                    // returns (Canceled, null), which leads to the no-issue branch below.
                    var (result, stampIssue) = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("CreatingMode_OnClick > UserFinishedMarkerCreation", (cancelToken) => Markers2.Instance.UserFinishedMarkerCreation(cancelToken, creationData), (exeption) => (Result.Canceled, null));
                    if (stampIssue != null)
                    {
                        // With Ctrl held, the mode stays in placement with the same stamp. It
                        // passes null for addToRecent so repeats are not added to recents again,
                        // closeOnCtrlUp set to true, and the new issue as the one to select on
                        // cancel.
                        if (currentSheetView != null && ctrlClick)
                        {
                            SetMode(() => NewStampModeGetter(currentSheetView, stampData, null, categoryType, true, stampIssue));
                        }
                        else
                        {
                            // Without Ctrl, the new issue is selected with its info panel open.
                            var openData = new SelectStampMode.OpenData(shared, stampsUI)
                            {
                                stampIssueToSelect = stampIssue,
                                openInfo = true,
                            };
                            SetMode(() => SelectionModeGetter(openData));
                        }
                    }
                    else
                    {
                        var openData = new SelectStampMode.OpenData(shared, stampsUI);
                        SetMode(() => SelectionModeGetter(openData));
                    }
                };

                bool is2DVisible = pinData.IsPin2dVisible;

                VectorDocumentProcessor.SheetScreenshotParams parameters = StampsHelperShared.GetScreenshotParams(sheetData, stampData, shared.StampSizeSetting,
                    is2DVisible, currentSheetView.SheetExtents);
                // Only starts the screenshot; done runs later, once it is ready.
                VectorDocumentProcessor.Instance.AsyncCreateScreenshot(sheetDocument, docPath, parameters, done);

                // The stamp is added to recents as soon as the screenshot is requested, before the
                // issue creation result is known.
                if (addToRecent != null)
                    LSingleton<Stamps>.Instance.AddToRecent(addToRecent);
            }
            else
            {
                Debug.LogError("not supported");

                SetMode(SelectionModeGetter);
            }
        }
        else
        {
            SetMode(SelectionModeGetter);
        }
    }

    /// <summary>
    /// toSelect is the issue given to the creating sub-mode, for example the last one placed during
    /// a Ctrl-repeat, or null.
    /// </summary>
    private void CreatingMode_OnCancel(MarkerComponent toSelect)
    {
        stampsList.ClearSelection();
        SetMode(()=> SelectionModeGetter(toSelect));
    }

    /// <summary>
    /// The current sub-mode is told about the drag, whatever kind it is, after the bubble is shown
    /// under the cursor.
    /// </summary>
    void List_OnStampDragStart(IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType)
    {
        ShowBubble(stamp);
        currentMode.StartDragFromList(stamp);
    }

    void List_OnStampDragUpdate(Vector2 mousePos)
    {
        stampBubble.SetPosition( mousePos);
    }

    /// <summary>
    /// A drop over any stamps GUI blocker cancels placement. Otherwise the stamp is created where
    /// the bubble is, which List_OnStampDragUpdate has been moving.
    /// </summary>
    void List_OnStampDragFinish(Vector2 mousePos, IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType)
    {
        if(mouseOverStampsUi.IsMouseOverAnyUi(mousePos))
        {
            HideBubbleAndResetCreatingMode();
            return;
        }
        
        CreateStampOnBubblePosition(stamp, addToRecent, categoryType);
    }

    void List_OnStampDragCancel()
    {
        HideBubbleAndResetCreatingMode();
    }

    void List_OnClickedOnEmptySpace()
    {
        HideBubbleAndResetCreatingMode();
    }

    /// <summary>
    /// Always hides the bubble and clears the list selection. The mode changes only when a creating
    /// sub-mode is active; a selection sub-mode keeps its state.
    /// </summary>
    void HideBubbleAndResetCreatingMode()
    {
        stampBubble.SetVisible(false);
        stampsList.ClearSelection();
        if (currentMode is CreatingStampMode signal)
        {
            SetMode(SelectionModeGetter);
        }
    }

    /// <summary>
    /// The bubble starts at the current mouse position, and Hover or the drag updates move it from
    /// there.
    /// </summary>
    void ShowBubble(IStampDataForCreation stamp)
    {
        stampBubble.SetVisible(true);
        stampBubble.Refresh(stamp.ABR);
        stampBubble.SetPosition(Input.mousePosition);
    }

    public override void SetImageRect(Rect rect)
    {
        currentMode.SetImageRect(rect);
    }

    public override Rect GetFitRect()
    {
        return GetMargins().GetScreenWithMarginsApplied();
    }

    /// <summary>
    /// Margins are in UI pixels. The top is always 81, plus 48 while the navigation bar is active.
    /// For example, with the bar active, a visible list 300 wide, the right panel hidden and a 60
    /// pixel toolbar, the result is left 300, right 0, top 129, bottom 60.
    /// </summary>
    public override RectOffset GetMargins()
    {
        int bottomHeight = MainBottomToolbarExpanderer.Instance.BottomToolbarHeight;

        int top1 = stampsUI.NavigationBarIsActive.Value ? 48 : 0;

        int left = stampsUI.list.IsVisible.Value?stampsUI.list.Width:0;

        int right = stampsUI.rightPanel.Visible ? 256 : 0;

        return new(left, right, 81 + top1, bottomHeight);
    }


    /// <summary>
    /// This mode is first in the list; the UI blockers, the stamp selector and the default stamp
    /// popup proxy follow it.
    /// </summary>
    public override List<IGestureHandler2> GetGestureHandlers()
    {
        return new()
        {
            this,
            stampsUI.guiBlockers5,
            stampsUI.guiBlockers,
            stampsList.StampSelectorGestureHandler,
            SelectDefaultStampPopupController.Instance.GetureHandlerProxy,
        };
    }


    /// <summary>
    /// The factory runs only after the old sub-mode is closed, so effects of building the new one,
    /// such as hiding the bubble, come after the old one's cleanup. Passing a factory instead of an
    /// instance keeps that order.
    /// </summary>
    void SetMode(Func<IStampMode2D> modeCreator)
    {
        currentMode.Close();
        currentMode = modeCreator();
        // List, filter dropdown, halftone and offline panel visibility are all taken from the new
        // sub-mode, so every mode switch resets them.
        stampsList.ToggleVisible(currentMode.IsListVisible);
        stampsUI.bottomToolbar.SetVisibleDropDown(currentMode.IsFiltersVisible);
        stampsUI.bottomToolbar.SetVisibleHalftone(currentMode.IsHalftoneAllowed);
        offilneCanBeVisible.Value = currentMode.IsOfflineCanBeVisible;
        isHalftoneAllowed.Value = currentMode.IsHalftoneAllowed;
    }

    void AddDemoStamps()
    {
        // Runs as fire-and-forget; failures go to HandleExceptions and not to this mode.
        StampsHelper.ImportStampsIntoProject_WithMessageAsync().HandleExceptions();
    }

    /// <summary>
    /// The second argument is false here and true in OpenManageStampsAndCreateNewTemplate; both
    /// return to the 2D stamps mode.
    /// </summary>
    void OpenManageStamps()
    {
        ManageStampsLogic.Instance.Open(ManageStampsUI.ReturnMode.STAMPS_2D,false);
    }

    void OpenManageStampsAndCreateNewTemplate()
    {
        ManageStampsLogic.Instance.Open(ManageStampsUI.ReturnMode.STAMPS_2D, true);
    }

    
    void Chat_OnAttachClicked(MarkerAttach clickData)
    {
        GUIMarkerChat.ShowAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, chatMode));
    }

    void Chat_OnCdeAttachClicked(GUIMarkerChatCdeAttachClick clickData)
    {
        GUIMarkerChat.ShowCdeAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, chatMode));
    }

    /// <summary>
    /// Each gesture is cast to IGestureHandlerBase or IGestureHandler2 and forwarded. A sub-mode
    /// that does not implement the cast interface makes the cast throw InvalidCastException.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse)
    {
        return ((IGestureHandlerBase)currentMode).BlockMouseDown(mouse);
    }

    public bool Click(Vector2 mouse)
    {
        return ((IGestureHandlerBase)currentMode).Click(mouse);
    }

    public bool RightClick(Vector2 mouse)
    {
        return ((IGestureHandler2)currentMode).RightClick(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return ((IGestureHandlerBase)currentMode).DoubleClick(mouse);
    }

    public bool PressPrimary(Vector2 mouse)
    {
        return ((IGestureHandler2)currentMode).PressPrimary(mouse);
    }

    public void PressUpPrimary()
    {
        ((IGestureHandler2)currentMode).PressUpPrimary();
    }

    /// <summary>
    /// The bubble follows the cursor while visible, before the hover is forwarded to the current
    /// sub-mode.
    /// </summary>
    public bool Hover(Vector2 mouse)
    {
        if (stampBubble.IsVisible)
        {
            stampBubble.SetPosition(mouse);
        }

        return ((IGestureHandlerBase)currentMode).Hover(mouse);
    }

    public bool PanStart(Vector2 mouseFrom, Vector2 delta)
    {
        return ((IGestureHandler2)currentMode).PanStart(mouseFrom, delta);
    }

    public void Pan(Vector2 mouseFrom, Vector2 delta)
    {
        ((IGestureHandler2)currentMode).Pan(mouseFrom, delta);
    }

    public void FinishPan()
    {
        ((IGestureHandler2)currentMode).FinishPan();
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        return ((IGestureHandlerBase)currentMode).DragStart(mouseFrom, delta);
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        ((IGestureHandlerBase)currentMode).Drag(mouseFrom, delta);
    }

    public void FinishDrag(bool canceled)
    {
        ((IGestureHandler2)currentMode).FinishDrag(canceled);
    }

    public bool DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        return ((IGestureHandler2)currentMode).DragStartSecondary(mouseFrom, delta);
    }

    public void DragSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        ((IGestureHandler2)currentMode).DragSecondary(mouseFrom, delta);
    }

    public void FinishDragSecondary(bool canceled)
    {
        ((IGestureHandler2)currentMode).FinishDragSecondary(canceled);
    }

    public bool Wheel(Vector2 center, float value)
    {
        return ((IGestureHandlerBase)currentMode).Wheel(center, value);
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return ((IGestureHandlerBase)currentMode).ZoomGesture(center, value);
    }

    /// <summary>
    /// Events start with empty handlers, so the forwarding lambdas in SelectionModeGetter can
    /// invoke them before anyone subscribes.
    /// </summary>
    public event Action<MarkerComponent> OnEditStamp = (MarkerComponent a) => { };

    public event Action OnCancel = () => { };
    public event Action OnNext = () => { };
    public event Action OnPrev = () => { };
    public event Action OnBack = () => { };
    public event Action OnForward = () => { };
    public event Action OnGallery = () => { };
    public event Action<ChatPastedTextureData, issue.ChatData> OnTexturePastedInChat = (a, b) => { };
    public event Action<ChatPastedTextureData, issue.ChatData> OnEditTextureInChat = (a, b) => { };
}
