/*
 * Runs the 3D stamps screen by holding one sub-mode in currentMode (empty, select, create or
 * texture markup) and forwarding every gesture, hotkey and click to whichever mode is current. The
 * screen is entered when the features controller switches to the stamps screen or when Enter is
 * called directly. It exits when the state moves to any other screen except message and modal
 * boxes. The stamp list drives creation: clicking or dragging a stamp leads to a screenshot of the
 * camera area, then a stamp created asynchronously on the scene operations queue, then a switch
 * back to selection. Camera margins are rebuilt from the list width and the current mode's margins
 * and pushed through cameraConnection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public class StampsMode3DPresenter : IGestureHandler2, IGestureHandlerBase, input2.IToggleConsumer, input2.IConsumer
{
	private const application.logic.ScreensEnum ThisScreenEnum = application.logic.ScreensEnum.STAMPS_3D_SCREEN;

	private readonly StampsMode3DView stampsView;

	private readonly StampsListUI stampsList;

	private readonly EventedProperty<RectOffsetStruct> cameraConnection;

	private readonly MouseOverStampsUiHandler mouseOverStampsUi;

	/// <summary>
	/// Starts as an empty mode so that the first SetMode can disconnect and close the previous mode
	/// without null checks.
	/// </summary>
	private IStampsMode3DPresenter currentMode = new EmptyStampsMode3DPresenter();

	/// <summary>
	/// Guards the list-mode statistic so it is sent on the first Enter only, for the lifetime of
	/// this instance.
	/// </summary>
	private bool sentListModeEventThisLaunch;

	/// <summary>
	/// True between Enter and Exit; ProcessStateChanging compares the target screen against it so
	/// that a state change to the same visibility does nothing.
	/// </summary>
	private EventedProperty<bool> isVisible = new EventedProperty<bool>();

	/// <summary>
	/// A single bubble object shared by the select and create modes and by list dragging; it is
	/// instantiated hidden in the constructor.
	/// </summary>
	private SceneStampPositioningGO stampBubble;

	private input2.tools.ConsumersQueueAll queue;

	/// <summary>
	/// One-shot callbacks supplied through Enter; each handler that uses one clears the field
	/// before invoking it, so it fires at most once per Enter.
	/// </summary>
	private SelectStampsMode3DPresenter.OverrideHooks? overrideHooks;

	private const ManageStampsUI.ReturnMode mode = ManageStampsUI.ReturnMode.STAMPS_3D;

	private const MarkersHelper.eGoBackToChatModes chatMode = MarkersHelper.eGoBackToChatModes.Stamps3D;

	public IGetEventedProperty<bool> VisibleProp => isVisible;

	/// <summary>
	/// Input2 only routes input here while the screen is visible.
	/// </summary>
	bool input2.IToggleConsumer.IsActive => isVisible.Value;

	public StampsMode3DPresenter()
	{
		aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
		stampsView = aux.Singleton<StampsMode3DView>.Instance;
		stampsList = stampsView.List;
		stampsList.OnStampClickedForCreation += List_OnStampClicked;
		stampsList.OnStampDragStart += List_OnStampDragStart;
		stampsList.OnStampDragUpdate += List_OnStampDragUpdate;
		stampsList.OnStampDragCancel += List_OnStampDragCancel;
		stampsList.OnStampDragFinish += List_OnStampDragFinish;
		stampsList.OnClickedOnEmptySpace += List_OnClickedOnEmptySpace;
		stampsList.OnCreateStamp += OpenManageStampsAndCreateNewTemplate;
		stampsList.OnManageStamps += OpenManageStamps;
		stampsList.OnAddDemoStamps += AddDemoStamps;
		stampsList.IsCollapsed.OnChanged += OnListCollapseChanged;
		// Gesture handlers are registered once here; this presenter comes first and forwards each
		// gesture to the current mode.
		stampsView.GestureSystem.Refresh(GetGestureHandlers());
		cameraConnection = new EventedProperty<RectOffsetStruct>();
		// Used when a list drag is dropped, to decide whether the drop landed on one of these two
		// UI blocker sets instead of the scene.
		mouseOverStampsUi = new MouseOverStampsUiHandler(new List<IGestureHandler2> { stampsView.GuiBlockers5, stampsView.GuiBlockers });
		CreateBubble();
		InitHotkeys();
	}

	private void CreateBubble()
	{
		ICreateStampsMode3DView goView = stampsView;
		stampBubble = UnityEngine.Object.Instantiate(goView.StampPrefab);
		stampBubble.SetVisible(false);
	}

	private void InitHotkeys()
	{
		queue = new input2.tools.ConsumersQueueAll("Stamp Mode 3d", true);
		// The queue holds a single consumer, and it forwards each input to the current mode.
		queue.Register(GenerateCurrentModeConsumer());
		aux.LSingleton<input2.Input2>.Instance.RegisterMainLogic(this);
	}

	private input2.IToggleConsumer GenerateCurrentModeConsumer()
	{
		return new input2.tools.CustomConsumer(null, ConsumeByCurrentMode, null);
	}

	private void ConsumeByCurrentMode(input2.IReusableData inputData)
	{
		// Hotkeys reach this method through the queue and go to whatever mode is active at that
		// moment.
		currentMode?.Consume(inputData);
	}

	void input2.IConsumer.Consume(input2.IReusableData inputData)
	{
		queue.Consume(inputData);
	}

	void input2.IConsumer.Fill(input2.Input2Log log)
	{
		stampsView.Fill(log);
	}

	public bool BlocksNavigation()
	{
		// Navigation is blocked only while the screen is visible and either the mode forbids it or
		// a list stamp is being dragged; the select box manager also receives this method as its
		// blocking predicate.
		if (isVisible.Value && (!currentMode.IsNavigationAllowed || stampsList.StampIsCurrentlyDragged))
		{
			return true;
		}
		return false;
	}

	public void Enter(SelectStampsMode3DPresenter.SpecificOpenData data = default(SelectStampsMode3DPresenter.SpecificOpenData))
	{
		// Hooks are stored before the mode is built so that the close and create handlers of the
		// new selection mode can find them.
		overrideHooks = data.overrideHooks;
		// isVisible becomes true before CurrentState is set, so if that setter raises
		// CurrentStateChanged, ProcessStateChanging sees no change and does not call Enter again.
		SetThisScreenState();
		// The selection mode is created through a lambda so it is built only after SetMode has
		// disconnected and closed the previous mode.
		SetMode(() => SelectionModeGetter(data));
		CameraArea.ConnectHandlerS(cameraConnection);
		SubscribeOnEnter();
		Statistics.AddStat(vim.StatActionType.ENT_3D_STAMPS, null, default((string, ICollection<string>)), null);
		aux.LSingleton<issue.filter.IssueFilteringHost>.Instance.Toggle3dStampsOnlyFilter(true);
		ResetCustomClusterFilter();
		TogglePresetFiltersActive(active: true);
		CheckListUsageStatistics();
	}

	private void Exit()
	{
		overrideHooks = null;
		Unsubscribe();
		HideBubbleAndResetCreatingMode();
		CameraArea.DisconnectHandlerS(cameraConnection);
		// Switching to the empty mode disconnects any 3D click handler and closes the active mode
		// before visibility is cleared.
		SetMode(EmptyModeGetter);
		TogglePresetFiltersActive(active: false);
		isVisible.Value = false;
		aux.LSingleton<issue.filter.IssueFilteringHost>.Instance.Toggle3dStampsOnlyFilter(false);
	}

	private void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
	{
		// Message and modal boxes are ignored, so a popup over the stamps screen neither exits nor
		// re-enters it; for example, going from STAMPS_3D_SCREEN to MODAL_BOX leaves everything as
		// it is.
		if (to != application.logic.ScreensEnum.MEASSAGE_BOX && to != application.logic.ScreensEnum.MODAL_BOX)
		{
			bool flag = to == application.logic.ScreensEnum.STAMPS_3D_SCREEN;
			if (flag != isVisible.Value)
			{
				if (flag)
				{
					Enter();
				}
				else
				{
					Exit();
				}
			}
		}
	}

	private void SetThisScreenState()
	{
		isVisible.Value = true;
		aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.STAMPS_3D_SCREEN;
	}

	private List<IGestureHandler2> GetGestureHandlers()
	{
		return new List<IGestureHandler2>
		{
			this,
			stampsView.GuiBlockers,
			stampsView.GuiBlockers5,
			stampsList.StampSelectorGestureHandler,
			IGUIMessageGestureBlocker.Instance,
			SelectBox.SelectBoxManager.Instance.GetGestureHandler2(BlocksNavigation)
		};
	}

	private void SetMode(Func<IStampsMode3DPresenter> modeCreator)
	{
		// The outgoing mode is unhooked from 3D clicks and closed before modeCreator runs, so the
		// new mode is constructed only after the old one has released its state.
		Clicks3D.Instance.DisconnectHandler(currentMode.Clicks3DHandler);
		currentMode.Close();
		currentMode = modeCreator();
		currentMode.Margins.OnChanged += OnMarginsChanged;
		// Only modes that handle or block 3D clicks are connected to Clicks3D; other modes leave
		// clicks to the scene.
		if (currentMode.IsClick3DHandlerOrBlocker)
		{
			Clicks3D.Instance.ConnectHandler(currentMode.Clicks3DHandler);
		}
		stampsList.ToggleVisible(currentMode.IsListVisible);
		stampsView.BottomToolbar.SetVisibleDropDown(currentMode.IsFiltersVisible);
		stampsView.GestureSystem.SetActive(currentMode.IsGestureSystemActive);
		if (currentMode.UIShouldBeVisible)
		{
			stampsView.Open();
		}
		else
		{
			stampsView.Close();
		}
		// Runs on every switch because both list visibility and the mode's margins may have
		// changed.
		Refresh3DMargins();
	}

	private void OnListCollapseChanged(bool obj)
	{
		Refresh3DMargins();
	}

	private void OnMarginsChanged(RectOffsetStruct rectOffset)
	{
		Refresh3DMargins();
	}

	/// <summary>
	/// The left inset comes from the list width when the list is visible, otherwise 0; the right,
	/// top and bottom insets come from the mode. For example, a visible list 300 wide and mode
	/// margins of right 20, top 40, bottom 10 give (300, 20, 40, 10).
	/// </summary>
	private void Refresh3DMargins()
	{
		int left = (stampsList.IsVisible.Value ? stampsList.Width : 0);
		RectOffsetStruct value = currentMode.Margins.Value;
		cameraConnection.Value = new RectOffsetStruct(left, value.right, value.top, value.bottom);
	}

	private void CheckListUsageStatistics()
	{
		if (!sentListModeEventThisLaunch)
		{
			sentListModeEventThisLaunch = true;
			SendUsingListMode();
		}
	}

	private void SendUsingListMode()
	{
		// This local shadows the currentMode field; any list mode other than Large or Full is
		// reported as Mini.
		StampListMode currentMode = stampsList.GetCurrentMode();
		vim.StatActionType type = vim.StatActionType.SETTINGS3D_STAMPS_MODE_MINI;
		switch (currentMode)
		{
		case StampListMode.Large:
			type = vim.StatActionType.SETTINGS3D_STAMPS_MODE_LARGE;
			break;
		case StampListMode.Full:
			type = vim.StatActionType.SETTINGS3D_STAMPS_MODE_FULL;
			break;
		}
		Statistics.AddStat(type, null, default((string, ICollection<string>)), null);
	}

	private void ResetCustomClusterFilter()
	{
		aux.LSingleton<issue.filter.IssueFilteringHost>.Instance.ResetCustomClusterFilter(true);
	}

	private void TogglePresetFiltersActive(bool active)
	{
		PresetsDropDown_DirectLink presetsDropDown = stampsView.BottomToolbar.presetsDropDown;
		if (active)
		{
			presetsDropDown.AttachToFiltersAndRefresh();
		}
		else
		{
			presetsDropDown.DetachFromFiltersAndClear();
		}
	}

	private void SubscribeOnEnter()
	{
		Unsubscribe();
	}

	private void Unsubscribe()
	{
	}

	private void HandleTexturePastedInChat(ChatPastedTextureData pasteData, issue.ChatData inputData)
	{
		// After the editor finishes, the screen returns to selection and the edited result is
		// handed back to the chat that the paste came from.
		Action<markup.create.ReturnData> onFinish = delegate(markup.create.ReturnData returnData)
		{
			SetMode(() => SelectionModeGetter());
			MarkersHelper.CameBackFromEditionPasteTexture(pasteData, inputData, returnData, chatMode);
		};
		OpenTextureEditWindow(pasteData, inputData, onFinish);
	}

	private void HandleEditTextureInChat(ChatPastedTextureData pasteData, issue.ChatData inputData)
	{
		Action<markup.create.ReturnData> onFinish = delegate(markup.create.ReturnData returnData)
		{
			SetMode(() => SelectionModeGetter());
			MarkersHelper.CameBackFromEditionTexture(pasteData, inputData, returnData, chatMode);
		};
		OpenTextureEditWindow(pasteData, inputData, onFinish);
	}

	private void OpenTextureEditWindow(ChatPastedTextureData pasteData, issue.ChatData inputData, Action<markup.create.ReturnData> onFinish)
	{
		// The draw-markup mode is set before the editor opens so that scene gestures go to that
		// mode while editing.
		SetMode(() => new DrawPastedTextureMarkupStampsMode3DPresenter());
		Action onCancel = delegate
		{
			// On cancel, the screen returns to selection, the chat data is flagged as cancelled,
			// and the issue chat is reopened for the same marker.
			SetMode(() => SelectionModeGetter());
			inputData.IsEditingCanceled = true;
			MarkersHelper.OpenIssueChat(pasteData.marker, inputData, chatMode);
		};
		issue.TextureInfo texturePart = new issue.TextureInfo(pasteData.texture, issue.BackgroundType.White);
		markup.create.OpenData openData = new markup.create.OpenData(markup.create.OpenData.Mode.eEDIT, onFinish, onCancel);
		openData.SetTexturePart(texturePart, null, null, true);
		openData.DeleteAttachOnCancel = inputData.DeleteAttachOnCancel;
		aux.LSingleton<MarkupEditor>.Instance.Open(openData);
	}

	private void List_OnStampClicked(IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType)
	{
		EnableNewStampMode(stamp, addToRecent, categoryType);
	}

	private void EnableNewStampMode(IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType)
	{
		SetMode(() => NewStampModeGetter(stamp, addToRecent, categoryType));
	}

	private EmptyStampsMode3DPresenter EmptyModeGetter()
	{
		return new EmptyStampsMode3DPresenter();
	}

	private SelectStampsMode3DPresenter SelectionModeGetter()
	{
		// Builds a selection mode with default open data, meaning no stamp is preselected.
		return SelectionModeGetter(default(SelectStampsMode3DPresenter.SpecificOpenData));
	}

	private SelectStampsMode3DPresenter SelectionModeGetter(MarkerComponent issueToSelect, issue.ApplyIssueView? viewOptions)
	{
		SelectStampsMode3DPresenter.SpecificOpenData specificData = default(SelectStampsMode3DPresenter.SpecificOpenData);
		specificData.SetStampToSelect(issueToSelect, viewOptions);
		return SelectionModeGetter(specificData);
	}

	/// <summary>
	/// A fresh selection presenter is built on each call, and all of its events are wired here to
	/// this presenter's handlers.
	/// </summary>
	private SelectStampsMode3DPresenter SelectionModeGetter(SelectStampsMode3DPresenter.SpecificOpenData specificData)
	{
		SelectStampsMode3DPresenter selectStampsMode3DPresenter = new SelectStampsMode3DPresenter(new SelectStampsMode3DPresenter.OpenData(stampsView)
		{
			specificData = specificData
		}, stampBubble);
		selectStampsMode3DPresenter.OnClose += HandleCloseClicked;
		selectStampsMode3DPresenter.OnRequestOpenProperties += Mode_OnRequestOpenProperties;
		selectStampsMode3DPresenter.OnRequestOpenMultiselectMode += StampMode_OnRequestOpenMultiselectMode;
		selectStampsMode3DPresenter.OnEditMarkup += Mode_OnEditMarkup;
		selectStampsMode3DPresenter.OnAttachClicked += Chat_OnAttachClicked;
		selectStampsMode3DPresenter.OnCdeAttachClicked += Chat_OnCdeAttachClicked;
		selectStampsMode3DPresenter.OnTexturePastedInChat += HandleTexturePastedInChat;
		selectStampsMode3DPresenter.OnEditTextureInChat += HandleEditTextureInChat;
		selectStampsMode3DPresenter.OnCreateStampTemplate += OpenManageStampsAndCreateNewTemplate;
		selectStampsMode3DPresenter.OnManage += OpenManageStamps;
		return selectStampsMode3DPresenter;
	}

	private void StampMode_OnRequestOpenMultiselectMode()
	{
		Action onClose = delegate
		{
			// Setting the state back to the stamps screen on close lets ProcessStateChanging call
			// Enter again.
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.STAMPS_3D_SCREEN;
		};
		aux.LSingleton<ui.screens.SceneScreenLogic>.Instance.OpenMultiselectMode(onClose);
	}

	private void HandleCloseClicked()
	{
		// An exit hook from Enter takes precedence over the default navigation; it is cleared
		// before being invoked, so a re-entry during the callback cannot run it twice.
		if (overrideHooks?.OnExitClicked != null)
		{
			Action onExitClicked = overrideHooks.Value.OnExitClicked;
			overrideHooks = null;
			onExitClicked();
		}
		else
		{
			aux.LSingleton<ui.screens.SceneScreenLogic>.Instance.Open3dIfLoaded_OrIssueTracker();
		}
	}

	private void Mode_OnRequestOpenProperties()
	{
		Action onClose = delegate
		{
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.STAMPS_3D_SCREEN;
		};
		aux.LSingleton<ui.screens.SceneScreenLogic>.Instance.OpenPropertiesMode(onClose);
	}

	private void Mode_OnEditMarkup(MarkerComponent stampIssue)
	{
		// A null stamp means there is nothing to edit, so no editor is opened.
		if (stampIssue == null)
		{
			return;
		}
		SelectStampsMode3DPresenter.SpecificOpenData outOpenData = default(SelectStampsMode3DPresenter.SpecificOpenData);
		outOpenData.SetStampToSelect(stampIssue, null);
		// Both callbacks capture the same outOpenData and re-enter the stamps screen with that
		// stamp selected; only the done path also sets openChat before entering.
		Action onMarkupClose3D = delegate
		{
			aux.LSingleton<StampsMode3DPresenter>.Instance.Enter(outOpenData);
		};
		Action onEditMarkupDone = delegate
		{
			outOpenData.openChat = true;
			aux.LSingleton<StampsMode3DPresenter>.Instance.Enter(outOpenData);
		};
		aux.LSingleton<ui.screens.SceneScreenLogic>.Instance.OpenSceneAndEditIssueMarkup(stampIssue, onEditMarkupDone, onMarkupClose3D, null, false);
	}

	private CreateStampsMode3DPresenter NewStampModeGetter(IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType, bool finishByCtrlUp = false, MarkerComponent selectOnCancel = null)
	{
		CreateStampsMode3DPresenter createStampsMode3DPresenter = new CreateStampsMode3DPresenter(stampsView, stampBubble, stamp, addToRecent, finishByCtrlUp, selectOnCancel, mouseOverStampsUi);
		// OnCreate reads stamp and addToRecent from the create presenter rather than from this
		// method's arguments.
		createStampsMode3DPresenter.OnCreate += delegate(Vector3 pos)
		{
			CreateStampUnderMouse(pos, createStampsMode3DPresenter.stamp, createStampsMode3DPresenter.addToRecent, categoryType);
		};
		createStampsMode3DPresenter.OnCancel += CreatingMode_OnCancel;
		return createStampsMode3DPresenter;
	}

	private void CreateStampUnderMouse(Vector3 pos, IStampDataForCreation stampData, StampType addToRecent, StampCategoryType categoryType)
	{
		// The list selection is cleared before the asynchronous work starts, so the list does not
		// stay highlighted while the stamp is being created.
		stampsList.ClearSelection();
		NN<IssueTemplateData> templateData = stampData.CreateIssueTemplate();
		vim.Marker.CameraTransform camPos = MarkersHelperShared.RaycastAndGetVimCameraTransform();
		Markers2.CreatedByHelper createdByHelper = Markers2.CreatedByHelper.Manual;
		// Unigine and Sketchfab stamps are tagged with their own creator; every other category
		// counts as manual.
		if (categoryType == StampCategoryType.Unigine)
		{
			createdByHelper = Markers2.CreatedByHelper.Stamps3D;
		}
		else if (categoryType == StampCategoryType.Sketchfab)
		{
			createdByHelper = Markers2.CreatedByHelper.Sketchfab;
		}
		// The Ctrl state is read now, at the moment of the click or drop, because the screenshot
		// callback below runs later.
		bool ctrlClick = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
		Action<Texture2D> action = async delegate(Texture2D texture)
		{
			currentMode.ProcessDragCancelled();
			aux.LocalTexture textureObj = new aux.LocalTexture(aux.TextureOperations.Scale2FitIfLargerForIssue(texture));
			MarkerComponent stampIssue = null;
			// Creation runs on the scene operations queue; the error handler returns null, so a
			// failed creation falls through to the plain selection branch below.
			stampIssue = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("CreatingMode_OnFinish > CreateStamp", (CancellationToken cancelToken) => CreateStamp(cancelToken, pos, templateData, camPos, createdByHelper, textureObj, stampIssue), (Exception ex) => null);
			// Continuous Ctrl placement passes null here (see the NewStampModeGetter call below),
			// so a stamp is added to the recent list only by the first placement.
			if (addToRecent != null)
			{
				aux.LSingleton<Stamps>.Instance.AddToRecent(addToRecent);
			}
			// A stamp-created hook replaces the usual follow-up mode switch and is cleared before
			// it runs.
			if (overrideHooks?.OnStampCreated != null)
			{
				Action onStampCreated = overrideHooks.Value.OnStampCreated;
				overrideHooks = null;
				onStampCreated();
			}
			else if (stampIssue != null)
			{
				// A plain click selects the new stamp with its info open; a Ctrl click stays in
				// create mode with the same stamp, finishing on Ctrl release and selecting the new
				// stamp if that mode is cancelled.
				if (!ctrlClick)
				{
					SelectStampsMode3DPresenter.SpecificOpenData specificData = new SelectStampsMode3DPresenter.SpecificOpenData
					{
						openInfo = true
					};
					specificData.SetStampToSelect(stampIssue, null);
					SetMode(() => SelectionModeGetter(specificData));
				}
				else
				{
					SetMode(() => NewStampModeGetter(stampData, null, categoryType, finishByCtrlUp: true, stampIssue));
				}
			}
			else
			{
				SelectStampsMode3DPresenter.SpecificOpenData specificData = default(SelectStampsMode3DPresenter.SpecificOpenData);
				SetMode(() => SelectionModeGetter(specificData));
			}
		};
		aux.Singleton<ScreenBaker>.Instance.CreateScreenOfCurrentCameraArea(action);
	}

	private static async Task<MarkerComponent> CreateStamp(CancellationToken cancelToken, Vector3 pos, NN<IssueTemplateData> templateData, vim.Marker.CameraTransform camPos, Markers2.CreatedByHelper createdByHelper, aux.LocalTexture textureObj, MarkerComponent stampIssue)
	{
		(vim.SMarker.VisualOperations, vim.Marker.SelectionNames)? visualAndSelection = await MarkersHelperShared.GetCurrentVisualOpsAndSelectionData(cancelToken, false, ralveto.Project.Props5.EntityID.Empty, false, true);
		// When no visual and selection data comes back, no marker is created and the incoming
		// stampIssue is returned; the caller passes null.
		if (visualAndSelection.HasValue)
		{
			Markers2.IssueCreateData createAndEditData = new Markers2.IssueCreateData
			{
				templateDataNN = templateData,
				issueScreenshot = new aux.SnapshotAndPreview(textureObj, true),
				applyIssueView = false,
				issuePos = pos,
				textureBackground = new issue.TextureInfo(textureObj, issue.BackgroundType.Colored),
				sceneCameraTransform = camPos,
				createdByHelper = createdByHelper,
				visual_operations = visualAndSelection.Value.Item1,
				selectionNames = visualAndSelection.Value.Item2
			};
			stampIssue = (await aux.Singleton<Markers2>.Instance.UserFinishedMarkerCreation(cancelToken, createAndEditData)).Item2;
		}
		return stampIssue;
	}

	private void CreatingMode_OnCancel(MarkerComponent toSelect)
	{
		stampsList.ClearSelection();
		// Returns to selection, preselecting the marker handed back by the create mode when it
		// provides one.
		SetMode(() => SelectionModeGetter(toSelect, null));
	}

	private void List_OnStampDragStart(IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType)
	{
		// The current mode decides how a drag from the list begins; the bubble itself is moved by
		// the drag updates.
		currentMode.StartDragFromList(stamp);
	}

	private void List_OnStampDragUpdate(Vector2 pos)
	{
		stampBubble.SetPositionScreenPos(pos, 10f);
	}

	private void List_OnStampDragFinish(Vector2 mousePos, IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType)
	{
		// A drop over any stamps UI panel cancels creation; otherwise the stamp is created at the
		// bubble's position rather than at mousePos.
		if (mouseOverStampsUi.IsMouseOverAnyUi(mousePos))
		{
			HideBubbleAndResetCreatingMode();
		}
		else
		{
			CreateStampUnderMouse(stampBubble.Position, stamp, addToRecent, categoryType);
		}
	}

	private void List_OnStampDragCancel()
	{
		HideBubbleAndResetCreatingMode();
	}

	private void List_OnClickedOnEmptySpace()
	{
		HideBubbleAndResetCreatingMode();
	}

	private void HideBubbleAndResetCreatingMode()
	{
		currentMode.ProcessDragCancelled();
		stampBubble.SetVisible(false);
		stampsList.ClearSelection();
		// Only the create mode is replaced by selection; any other mode stays active after the
		// bubble is hidden.
		if (currentMode is CreateStampsMode3DPresenter)
		{
			SetMode(() => SelectionModeGetter());
		}
	}

	private void AddDemoStamps()
	{
		// Import runs without being awaited; HandleExceptions takes care of any failure.
		StampsHelper.ImportStampsIntoProject_WithMessageAsync().HandleExceptions();
	}

	private void OpenManageStamps()
	{
		aux.LSingleton<ManageStampsLogic>.Instance.Open(mode, false);
	}

	private void OpenManageStampsAndCreateNewTemplate()
	{
		// Same as OpenManageStamps, but with the flag set to true so a new template is started.
		aux.LSingleton<ManageStampsLogic>.Instance.Open(mode, true);
	}

	private void Chat_OnAttachClicked(MarkerAttach clickData)
	{
		GUIMarkerChat.ShowAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, MarkersHelper.eGoBackToChatModes.Stamps3D));
	}

	private void Chat_OnCdeAttachClicked(GUIMarkerChatCdeAttachClick clickData)
	{
		GUIMarkerChat.ShowCdeAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, MarkersHelper.eGoBackToChatModes.Stamps3D));
	}

	/// <summary>
	/// This and the interface methods below pass each gesture to the current mode, and their return
	/// values come straight from that mode.
	/// </summary>
	public bool BlockMouseDown(Vector2 mouse)
	{
		return currentMode.BlockMouseDown(mouse);
	}

	bool IGestureHandlerBase.Click(Vector2 mouse)
	{
		return currentMode.Click(mouse);
	}

	bool IGestureHandler2.RightClick(Vector2 mouse)
	{
		return currentMode.RightClick(mouse);
	}

	bool IGestureHandlerBase.DoubleClick(Vector2 mouse)
	{
		return currentMode.DoubleClick(mouse);
	}

	bool IGestureHandler2.PressPrimary(Vector2 mouse)
	{
		return currentMode.PressPrimary(mouse);
	}

	void IGestureHandler2.PressUpPrimary()
	{
		currentMode.PressUpPrimary();
	}

	bool IGestureHandlerBase.Hover(Vector2 mouse)
	{
		return currentMode.Hover(mouse);
	}

	bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
	{
		return currentMode.PanStart(mouseFrom, delta);
	}

	void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
	{
		currentMode.Pan(mouseFrom, delta);
	}

	void IGestureHandler2.FinishPan()
	{
		currentMode.FinishPan();
	}

	bool IGestureHandlerBase.DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return currentMode.DragStart(mouseFrom, delta);
	}

	void IGestureHandlerBase.Drag(Vector2 mouseFrom, Vector2 delta)
	{
		currentMode.Drag(mouseFrom, delta);
	}

	void IGestureHandler2.FinishDrag(bool canceled)
	{
		currentMode.FinishDrag(canceled);
	}

	bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
	{
		return currentMode.DragStartSecondary(mouseFrom, delta);
	}

	void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
	{
		currentMode.DragSecondary(mouseFrom, delta);
	}

	void IGestureHandler2.FinishDragSecondary(bool canceled)
	{
		currentMode.FinishDragSecondary(canceled);
	}

	bool IGestureHandlerBase.Wheel(Vector2 center, float value)
	{
		return currentMode.Wheel(center, value);
	}

	bool IGestureHandlerBase.ZoomGesture(Vector2 center, float value)
	{
		return currentMode.ZoomGesture(center, value);
	}
}
