/*
 * Runs one markup editing session for an issue. Open loads the shared GUICreateIssueMarkup context
 * from OpenData. From then on the editor works as a state machine: a single IMarkupMode in
 * currentMode receives gestures, hotkeys, toolbar clicks and ticks, and it is replaced only
 * through ChangeCurrentMode. Each mode getter wires the new mode's events back to methods here, so
 * modes chain into one another (scene loading, 3D or 2D positioning, screenshots, image changes,
 * shape creation, default editing). Boolean EventedProperty fields, combined by AllTrueProps and
 * AnyTrueProps, keep buttons and panels in step with the active mode and the platform.
 * MarkupsHistory calls the Undo_/Redo_ methods to replay recorded changes. CloseWithAction tears
 * the session down and then runs the caller's finish or cancel handler.
 */
using aux;
using @async;
using iGUI;
using input2;
using input2.tools;
using issue;
using markup;
using markup.create;
using notifications;
using static SceneBuilder;
using Styles;
using System;
using System.Collections.Generic;
using System.Linq;
using ui.common;
using UnityEngine;
using UnityEngine.Pool;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// The instance has several roles. It is an entry in the context's gesture handler list, an input
/// blocker registered with Input2, the undo/redo handler passed to MarkupsHistory, and a position
/// receiver of the current sheet view. Each role ends up forwarding to currentMode or to the
/// context's layers.
/// </summary>
public class MarkupEditor : ISheetPositionReciever, IGestureHandler2, markup.create.IHistoryUndoRedoHandler, input2.IToggleConsumer {

    /// <summary>
    /// Receives every forwarded gesture, each Update tick and each toolbar override check. The
    /// constructor sets it to a MinimizedMode before any handler can fire, so it is not null once
    /// construction has finished.
    /// </summary>
    private IMarkupMode currentMode;

    /// <summary>
    /// The singleton context is shared with every mode this class creates. Layers, buttons, the 3D
    /// issue position and the open data live there rather than in the modes, so that state outlives
    /// each mode switch.
    /// </summary>
    private GUICreateIssueMarkup context;

    /// <summary>
    /// True while ChangeCurrentMode closes the old mode and builds the new one. A second
    /// ChangeCurrentMode call in that window logs an error. It is cleared before Activate, so a
    /// mode may switch modes from inside Activate without the error.
    /// </summary>
    bool IsChangingState;
    public event Action OnVisibilityChanged;
    /// <summary>
    /// Used as IsActive for the input consumer, so hotkeys are consumed only while the editor is
    /// shown.
    /// </summary>
    public bool Visible { get => IsVisible.Value; }

    /// <summary>
    /// Set by the first successful scene load of a session, so the issue's camera view is applied
    /// at most once per Open; reset in Open.
    /// </summary>
    bool isSceneOpened = false;
    /// <summary>
    /// Set when a new issue had no image layer and pin visibility came from the user setting. At
    /// finish, the setting is written back from the chosen texture's background type.
    /// </summary>
    bool usedSettingOf_PinVisibilityOn3DScreenshot = false;
    /// <summary>
    /// Makes the forced first screenshot retake happen once; see
    /// ApplyPositioningResultAndOpenNextMode.
    /// </summary>
    bool forceChangeScreenshotFirstTime_FlagUsed = false;
    /// <summary>
    /// Set when the scene opened for an existing issue without applying the issue's view. The first
    /// positioning result then retakes the screenshot even if nothing else requires it.
    /// </summary>
    bool forceChangeScreenshotFirstTime = false;

    public EventedProperty<bool> IsVisible;
    /// <summary>
    /// True only when OpenData.editMode is eCREATION; it feeds changePinAvaliableFlags.
    /// </summary>
    EventedProperty<bool> IsCreationProp;
    EventedProperty<bool> ModeAllowsStampChange;
    /// <summary>
    /// Both undo and redo flags are kept equal to "stack length &gt; 0" by
    /// History_UndoRedoStackChanged.
    /// </summary>
    EventedProperty<bool> HasUndoStack;
    EventedProperty<bool> HasRedoStack;
    /// <summary>
    /// Mirrors the active mode's IsUndoRedoAvaliable. Undo, redo and pin changes all require it.
    /// </summary>
    EventedProperty<bool> CurrentModeAllowsUndoRedo;
    EventedProperty<bool> CurrentModeAllowsOtherSheetMarkups;
    EventedProperty<bool> CurrentModeAllowsHalftone;

    /// <summary>
    /// Undo is possible only while the mode allows it AND the undo stack is non-empty; redo works
    /// the same way with its own stack.
    /// </summary>
    AllTrueProps CanUndoFlags;
    AllTrueProps CanRedoFlags;

    /// <summary>
    /// Copied from the active mode in ChangeCurrentMode; makes the photo and attach buttons
    /// interactable but not enabled.
    /// </summary>
    EventedProperty<bool> IsAttachmentOrPhotoTakeAvaliable;
    /// <summary>
    /// Set once the opening image context finishes. It is true for creation, or for editing with an
    /// image layer, and false in crop mode.
    /// </summary>
    EventedProperty<bool> CanChangeImageLayer;

    /// <summary>
    /// The Enabled groups decide whether a button shows as enabled; the Interactable groups also
    /// need the mode to allow photo or attach.
    /// </summary>
    AllTrueProps PhotoEnabledFlags;
    AllTrueProps PhotoInteractableFlags;
    AllTrueProps AttachEnabledFlags;
    AllTrueProps AttachInteractableFlags;
    AllTrueProps OtherMarkupsVisibleFlags;
    public AllTrueProps Halftone2dVisibleFlags;
    AllTrueProps changePinAvaliableFlags;

    /// <summary>
    /// True when either the other-sheet-markups panel or the halftone toggle would be visible.
    /// </summary>
    AnyTrueProps BottomToolbarVisibleFlags;

    /// <summary>
    /// Filled only on tablets at Open. SaveCreationMemory keeps at most one reserve, and
    /// DisposeCreationMemory releases it when the editor closes.
    /// </summary>
    public MemReserve creationMemoryReserve = null;

    /// <summary>
    /// Set when a positioning result forced a new 3D screenshot. HasChanges counts it as an edit,
    /// and CloseWithAction resets it.
    /// </summary>
    bool screenshotChanged;

    /// <summary>
    /// Reads through to the context, so it reflects whatever the last Open stored.
    /// </summary>
    markup.create.OpenData openData { get => context.openData; }

    /// <summary>
    /// Bound both ways with the issue type dropdown: setting the value updates the dropdown, and a
    /// dropdown pick writes the value back.
    /// </summary>
    EventedProperty<vim.Marker.CustomType> selectedCustomType = new EventedProperty<vim.Marker.CustomType>();

    /// <summary>
    /// context.Init runs first because several flag groups read context properties. All evented
    /// properties are created before any handler is attached, so every handler sees a fully built
    /// set. The constructor ends by entering MinimizedMode and building the hotkey queue.
    /// </summary>
    public MarkupEditor() {
        context = Singleton<GUICreateIssueMarkup>.Instance;
        context.Init();

        IsVisible = new EventedProperty<bool>();
        IsCreationProp = new();
        ModeAllowsStampChange = new EventedProperty<bool>();
        CanChangeImageLayer = new EventedProperty<bool>();

        HasUndoStack = new EventedProperty<bool>();
        HasRedoStack = new EventedProperty<bool>();

        IsAttachmentOrPhotoTakeAvaliable = new EventedProperty<bool>();
        CurrentModeAllowsUndoRedo = new EventedProperty<bool>();

        // Example: on a device where HasCamera is false, PhotoEnabledFlags is false, so the photo
        // button is disabled whatever the mode allows.
        PhotoEnabledFlags = new AllTrueProps(new IGetEventedProperty<bool>[] {
            RuntimeProperties.Instance.HasCamera,
            CanChangeImageLayer
        });
        PhotoInteractableFlags = new AllTrueProps(new IGetEventedProperty<bool>[] {
            PhotoEnabledFlags,
            IsAttachmentOrPhotoTakeAvaliable
        });

        // Attaching files is turned off on Android and iOS by negating those platform flags. On
        // desktop it then depends only on CanChangeImageLayer.
        AttachEnabledFlags = new AllTrueProps(new IGetEventedProperty<bool>[] {
            new PropertyNot(RuntimePropertiesShared.IsAndroid),
            new PropertyNot(RuntimePropertiesShared.IsIOs),
            CanChangeImageLayer
        });
        AttachInteractableFlags = new AllTrueProps(new IGetEventedProperty<bool>[] {
            AttachEnabledFlags,
            IsAttachmentOrPhotoTakeAvaliable
        });

        CanUndoFlags = new AllTrueProps(new IGetEventedProperty<bool>[] {
            CurrentModeAllowsUndoRedo,
            HasUndoStack
        });
        CanRedoFlags = new AllTrueProps(new IGetEventedProperty<bool>[] {
            CurrentModeAllowsUndoRedo,
            HasRedoStack
        });
        // Stamp or pin changes need creation mode and a mode that allows undo/redo. The same flag
        // enables the stamp icons and gates HandleChangePinClicked and ChangePin.
        changePinAvaliableFlags = new AllTrueProps(new IGetEventedProperty<bool>[] {
            IsCreationProp,
            CurrentModeAllowsUndoRedo,
        });
        CurrentModeAllowsOtherSheetMarkups = new EventedProperty<bool>();
        CurrentModeAllowsHalftone = new EventedProperty<bool>();
        OtherMarkupsVisibleFlags = new AllTrueProps(new IGetEventedProperty<bool>[] {
            context.CurrentLayerIsSheet,
            CurrentModeAllowsOtherSheetMarkups
        });
        Halftone2dVisibleFlags = new AllTrueProps(new IGetEventedProperty<bool>[] {
            context.CurrentLayerIsSheet,
            CurrentModeAllowsHalftone
        });
        BottomToolbarVisibleFlags = new AnyTrueProps(new IGetEventedProperty<bool>[] {
            OtherMarkupsVisibleFlags,
            Halftone2dVisibleFlags
        });

        // The history calls back into the Undo_/Redo_ methods below. Its stack-changed event
        // refreshes HasUndoStack and HasRedoStack.
        context.history = new MarkupsHistory(this);
        context.history.UndoRedoStackChanged += History_UndoRedoStackChanged;

        IsVisible.OnChanged += HandleVisibilityChanged;

        // Button states are attached with SetHandlerAndCall. The three visibility groups below
        // subscribe with OnChanged only, so HandleVisibilityChanged pushes their current values
        // explicitly each time the editor is shown.
        CanUndoFlags.SetHandlerAndCall(val => {
            context.undoBtn.Interactable = val;
            context.CheckToShowUndoNotification();
        });
        CanRedoFlags.SetHandlerAndCall(val => context.redoBtn.Interactable = val);

        PhotoEnabledFlags.SetHandlerAndCall(val => context.photoButton.setEnabled(val));
        PhotoInteractableFlags.SetHandlerAndCall(val => context.photoButton.Interactable = val);

        AttachEnabledFlags.SetHandlerAndCall(val => context.attachButton.setEnabled(val));
        AttachInteractableFlags.SetHandlerAndCall(val => context.attachButton.Interactable = val);

        OtherMarkupsVisibleFlags.OnChanged += val => context.ToggleOtherMarkupsVisible(val);
        Halftone2dVisibleFlags.OnChanged += val => context.ToggleHalftone2dVisible(val);

        BottomToolbarVisibleFlags.OnChanged += val => context.ToggleBottomToolbarVisible(val);

        changePinAvaliableFlags.SetHandlerAndCall(val => context.stampIconsContainer.setEnabled(val));

        context.undoBtn.clickCallback += Undo;
        context.redoBtn.clickCallback += Redo;

        context.OnUpdate += Update;

        // Both done buttons lead to the same finish path. The mode may intercept it through
        // OverrideFinishAllClicked.
        context.doneEditMode.clickCallback += HandleDoneEditMode;
        context.doneCreatingMode.clickCallback += HandleDoneEditMode;

        context.cancelEditMode.clickCallback += CloseButtonClickHandler;

        context.changePinTypeClickArea.clickCallback += ChangePinType_clickCallback;
        context.photoButton.clickCallback += HandlePhotoClick;
        context.attachButton.clickCallback += HandleAttachClick;

        // The list is handed to Refresh in this order, with this editor placed after the
        // current-layer handler and before the GUI blockers. Gestures that reach it are forwarded
        // to currentMode by the GestureHandling region.
        List<IGestureHandler2> handelers = new() {
            new HoverNoneHandler(),
            new markup.create.CurrentLayerGestureHandler(context),
            this,
            context.guiBlockers,
            IGUIMessageGestureBlocker.Instance
        };

        context.gestureSystem.Refresh(handelers);

        context.takeSceneScreenshotButton.clickCallback += HandleTakeSceneScreenshotClicked;

        context.toolbar.deafultMode.clickCallback += HandleDeafultModeClicked;
        context.toolbar.arrow.clickCallback += HandleArrowModeClicked;
        context.toolbar.setPositionMode.clickCallback += HandlePinModeClicked;
        context.toolbar.callout.clickCallback += HandleCalloutModeClicked;
        context.toolbar.pen.clickCallback += HandlePenModeClicked;
        context.toolbar.text.clickCallback += HandleTextModeClicked;
        context.toolbar.line.clickCallback += HandleLineModeClicked;
        context.toolbar.ellipse.clickCallback += HandleEllipseModeClicked;
        context.toolbar.polygon.clickCallback += HandlePolygonModeClicked;
        context.toolbar.polyline.clickCallback += HandlePolylineModeClicked;
        context.toolbar.rectangle.clickCallback += HandleRectModeClicked;
        context.toolbar.crop.clickCallback += HandleCropModeClicked;

        selectedCustomType.SetHandlerAndCall(type => context.IssueTypeDropdown.SelectedItem = type);
        context.IssueTypeDropdown.OnItemSelected += type => selectedCustomType.Value = type;

        // The undo notification is stored under its own save key and takes its tip text lazily
        // through the lambda.
        context.undoNotification.Init("undoNotifySaveKey", () => UserText.MarkupUntoTip, true);

        context.halftone2dToggle.clickCallback += HandleHalftone2dClick;
        // The halftone toggle only mirrors the shared setting. HandleHalftone2dClick changes the
        // setting, and this handler redraws the toggle.
        Singleton<SettingsService>.Instance.CurrentSettings.Halftone2dMode.SetHandlerAndCall(HandleHalftoneToggled);

        // Starts in MinimizedMode so currentMode is never null when Update or a gesture arrives
        // before the first Open.
        ChangeCurrentMode(MinimizedMode_Getter);

        InitHotkeys();

        // After a workflow sync the selected custom type may no longer exist or be active;
        // WorkflowSyncedHandler falls back to the default.
        vim.Marker.api.OnWorkflowSynced += WorkflowSyncedHandler;
    }

    /// <summary>
    /// Delegates to the active mode, so the answer changes with every mode switch.
    /// </summary>
    internal bool IgnoresProgressScreenState() {
        return currentMode.IgnoresProgressScreenStateChange();
    }

    private void HandleHalftoneToggled(bool isToggled) {
        if (isToggled) {
            context.halftone2dToggle.On();
        }
        else {
            context.halftone2dToggle.Off();
        }
    }
    /// <summary>
    /// Flips the stored setting rather than the toggle. The toggle's On/Off appearance follows
    /// through HandleHalftoneToggled. A statistic is recorded only when halftone is turned on.
    /// </summary>
    private void HandleHalftone2dClick() {
        var settings = Singleton<SettingsService>.Instance.CurrentSettings;
        settings.Halftone2dMode.Value = !settings.Halftone2dMode.Value;
        if (settings.Halftone2dMode.Value) {
            Statistics.AddSheetStat(vim.StatActionType.Halftone_Turn_On, SheetStatistics.SheetStatSource.Regular);
        }
    }

    #region IToggleConsumer

    /// <summary>
    /// The queue below is consulted only while the editor is visible.
    /// </summary>
    bool input2.IToggleConsumer.IsActive => Visible;

    /// <summary>
    /// Consume runs the registered consumers via the queue, if it exists.
    /// </summary>
    void input2.IConsumer.Consume(IReusableData inputData) {
        // note: it's consume call depending mode
        queue?.Consume(inputData);
        // All input data is then marked consumed, whether or not a queued consumer used it, so
        // nothing reaches consumers outside the editor while it is active.
        inputData.ConsumeAllData();
    }

    /// <summary>
    /// Unlike Consume, this dereferences queue directly. It relies on InitHotkeys having run in the
    /// constructor.
    /// </summary>
    void input2.IConsumer.Fill(Input2Log log) {
        queue.Fill(log);
    }

    #endregion

    ConsumersQueueAll queue;

    /// <summary>
    /// Consumers are registered in this order: text editing, stamp selection, undo notification,
    /// inspector hotkeys, common toolbar triggers, title entry. The editor itself is then
    /// registered as a blocker with the global Input2 instance.
    /// </summary>
    void InitHotkeys() {
        queue = new("Markup Editor", true);

        queue.Register(context.guiEditText);
        queue.Register(context.selectStampUI);
        queue.Register(context.undoNotification);

        queue.Register(new InspectorHotKeys(context));
        queue.Register(new TriggersContainer("Common", GetHotkeys()));
        queue.Register(context.enterTitleContainer);

        LSingleton<input2.Input2>.Instance.RegisterBlocker(this);
    }

    /// <summary>
    /// Toolbar triggers are built from the buttons, which lets the buttons show their hotkeys as
    /// tooltips. Shared keys are told apart by modifiers: V is default mode but Ctrl+V pastes; P is
    /// pen but Shift+P is polygon. Redo has two bindings, Ctrl+Shift+Z and Ctrl+Y. Polyline, crop
    /// and set-position have no hotkey here.
    /// </summary>
    List<TriggerData> GetHotkeys() {
        List<TriggerData> triggers = new();
        triggers.Add(UIHelper.TryGenerateWithTooltip(context.toolbar.deafultMode,
            new HotKeyConfig(KeyCode.V),
            new HotKeyConfig(KeyCode.Space)
        ));
        triggers.Add(UIHelper.TryGenerateWithTooltip(context.toolbar.pen,
            new HotKeyConfig(KeyCode.P)
        ));
        triggers.Add(UIHelper.TryGenerateWithTooltip(context.toolbar.callout,
            new HotKeyConfig(KeyCode.Q)
        ));
        triggers.Add(UIHelper.TryGenerateWithTooltip(context.toolbar.text,
            new HotKeyConfig(KeyCode.T)
        ));
        triggers.Add(UIHelper.TryGenerateWithTooltip(context.toolbar.line,
            new HotKeyConfig(KeyCode.L)
        ));
        triggers.Add(UIHelper.TryGenerateWithTooltip(context.toolbar.arrow,
            new HotKeyConfig(KeyCode.A)
        ));
        triggers.Add(UIHelper.TryGenerateWithTooltip(context.toolbar.ellipse,
            new HotKeyConfig(KeyCode.E)
        ));
        triggers.Add(UIHelper.TryGenerateWithTooltip(context.toolbar.polygon,
            new HotKeyConfig(KeyCode.P, KeyCode.LeftShift)
        ));
        triggers.Add(UIHelper.TryGenerateWithTooltip(context.toolbar.rectangle,
            new HotKeyConfig(KeyCode.R)
        ));
        triggers.Add(new TriggerData("Copy Markup",
            CopyMarkup,
            new HotKeyConfig(KeyCode.C, KeyCode.LeftControl)
        ));
        triggers.Add(new TriggerData("Paste Markup",
            PasteMarkup,
            new HotKeyConfig(KeyCode.V, KeyCode.LeftControl)
        ));
        triggers.Add(UIHelper.TryGenerateWithTooltip(context.undoBtn,
            new HotKeyConfig(KeyCode.Z, KeyCode.LeftControl)
        ));
        triggers.Add(UIHelper.TryGenerateWithTooltip(context.redoBtn,
            new HotKeyConfig(KeyCode.Z, KeyCode.LeftControl, KeyCode.LeftShift),
            new HotKeyConfig(KeyCode.Y, KeyCode.LeftControl)
        ));

        // Draw-order keys: Ctrl+Up and Ctrl+Down move one step; adding Shift jumps to the front or
        // back. All four go through ChangeMarkupLayer.
        triggers.Add(new TriggerData("Bring To Front",
            BringToFront,
            new HotKeyConfig(KeyCode.UpArrow, KeyCode.LeftControl, KeyCode.LeftShift)
        ));
        triggers.Add(new TriggerData("Bring Forward",
            BringForward,
            new HotKeyConfig(KeyCode.UpArrow, KeyCode.LeftControl)
        ));
        triggers.Add(new TriggerData("Send Backward",
            SendBackward,
            new HotKeyConfig(KeyCode.DownArrow, KeyCode.LeftControl)
        ));
        triggers.Add(new TriggerData("Send To Back",
            SendToBack,
            new HotKeyConfig(KeyCode.DownArrow, KeyCode.LeftControl, KeyCode.LeftShift)
        ));
        // Return triggers the done button through Generate rather than TryGenerateWithTooltip.
        triggers.Add(UIHelper.Generate(context.doneEditMode,
            new HotKeyConfig(KeyCode.Return)
        ));

        return triggers;
    }
    /// <summary>
    /// An identity conversion to the interface type. It makes calls bind to IHasInspectors members,
    /// which is needed if the context implements them explicitly.
    /// </summary>
    IHasInspectors AsInspectors(IHasInspectors item) => item;

    /// <summary>
    /// Runs whenever IsVisible changes. It shows or hides the container, the 3D issue markers and
    /// the gesture system. Notifications are paused only while the editor is visible.
    /// </summary>
    private void HandleVisibilityChanged(bool value) {
        context.container.enabled = value;

        Singleton<SuperTopToolbar>.Instance.forceHideOnNewIssue = value;
        Singleton<Markers2>.Instance.ToggleMarkersForIssuePosition(value);

        context.gestureSystem.SetActive(value);

        NotificationViewer notifManager = Singleton<NotificationViewer>.Instance;

        if (value) {
            // These groups only fire OnChanged, so their current values are pushed here. Otherwise
            // panels would keep whatever state they had when the editor was last hidden.
            context.ToggleBottomToolbarVisible(BottomToolbarVisibleFlags.Value);
            context.ToggleHalftone2dVisible(Halftone2dVisibleFlags.Value);
            context.ToggleOtherMarkupsVisible(OtherMarkupsVisibleFlags.Value);

            notifManager.TogglePauseForMarkups(true);
        }
        else {
            notifManager.TogglePauseForMarkups(false);
        }

        this.OnVisibilityChanged?.Invoke();
    }

    /// <summary>
    /// Prepares a session and shows the editor. It resets the per-session flags, resolves the 3D
    /// position and which positioning modes are allowed, clears history, attaches the sheet layer
    /// and sets up the title. The first real mode is chosen only after a ChangingImageContext has
    /// loaded the opening texture. In creation mode with regular issues disabled, it finally asks
    /// for a stamp.
    /// </summary>
    public void Open(markup.create.OpenData openData) {

        RuntimeProperties.Instance.RefreshHasCameraProp();

        isSceneOpened = false;
        usedSettingOf_PinVisibilityOn3DScreenshot = false;
        forceChangeScreenshotFirstTime = false;
        forceChangeScreenshotFirstTime_FlagUsed = false;
        context.openData = openData;
        context.undoNotification.HideIfVisible();

        bool IsCreation = openData.editMode == OpenData.Mode.eCREATION;
        bool IsEdit = openData.editMode == OpenData.Mode.eEDIT;

        // Each session starts from the default custom type. A stamp chosen later may replace it
        // through ChangePin.
        selectedCustomType.Value = CustomStatusHelper.GetDefaultCustomType();

        context.doneEditMode.enabled = IsEdit;
        if (IsEdit) {
            context.Refresh3DBubble_ForEditMode(openData.issueWrapper);
        }
        else {
            context.Refresh3DBubble(null);
        }
        // Clears any stamp template left over from the previous session.
        context.SetTemplate(null);

        IsCreationProp.Value = IsCreation;

        // position

        DataWithChange<Vector3>? pos3DStart = null;

        // data is null when there is no issue wrapper. An existing 3D position is stored with
        // changed = false, so only later moves count as changes.
        vim.Marker data = openData.issueWrapper?.GetData();
        if (openData.issueWrapper != null) {
            Vector3? issue3dPos = MarkersHelperShared.TryGetIssue3dPos(data);
            if (issue3dPos.HasValue) {
                pos3DStart = new DataWithChange<Vector3> {
                    changed = false,
                    data = issue3dPos.Value
                };
            }
        }

        context.Set3DPosition(pos3DStart);

        // An existing marker without camera data is treated as BCF here. That removes 3D
        // positioning below and disables the scene screenshot button.
        bool isBCF = data != null && data.Camera == null;

        context.enabledPositioning = openData.enabledPositioning;

        // The requested positioning mode is dropped when it cannot work. For example, Mode2D
        // without a sheetView becomes null, and Mode3D becomes null with no loaded scene or for a
        // BCF marker. A null value disables the set-position toolbar button.
        if (context.enabledPositioning is OpenData.PositionMode.Mode2D) {
            if (openData.sheetView == null) {
                context.enabledPositioning = null;
            }
        }
        else if (context.enabledPositioning is OpenData.PositionMode.Mode3D) {
            if (!LoadedProject.HasScene() || isBCF) {
                context.enabledPositioning = null;
            }
        }

        // other init

        context.history.Clear();

        // Gyroscope control is switched off, and any visible notifications are cleared before the
        // editor shows.
        GyroscopeController.Instance.IsActivated = false;
        Singleton<NotificationViewer>.Instance.RemoveAllNotifications();

        IsVisible.Value = true;

        // If the 50 MB reserve arrives after the editor has already been hidden, it is disposed at
        // once instead of being kept.
        if (RuntimePropertiesShared.IsTablet.Value) {
            MemReserve reserve = MemReserve.RequestMB(50, mem => {
                if (IsVisible.Value == false && mem != null) {
                    mem.Dispose();
                }
            });

            SaveCreationMemory(reserve);
        }

        // A sheet layer is created only when both the sheet view and its document are present;
        // otherwise any previous one is detached.
        if ((openData.sheetView != null) && (openData.sheetDocument != null)) {
            SetSheetLayer(new SheetLayer(openData.sheetView, openData.sheetDocument,
                openData.sheetGestureHandler, openData.sheetZoomHandler,
                context.markupsOnSheet, openData.CustomVectorDocumentViewportUIRect));
        }
        else {
            SetSheetLayer(null);
        }

        context.toolbar.ToggleSetPositionModeEnabled(context.enabledPositioning != null);
        context.toolbar.ToggleCropModeEnabled(openData.cropMode);

        context.otherSheetMarkups.Refresh(openData.issueWrapper, openData.sheetDocument, openData.sheetView, openData.CustomVectorDocumentViewportUIRect);

        // The title entry is shown only in creation mode, and focus goes to it there.
        context.enterTitleContainer.SetIsVisible(IsCreation);
        context.enterTitleContainer.RefreshToCleanState();

        if (openData.title != null) {
            context.enterTitleContainer.SetTitle(openData.title);
        }

        context.RefreshOffset(BottomToolbarVisibleFlags.Value);

        Singleton<FocusManager>.Instance.FocusedControl = null;
        if (IsCreation) {
            context.enterTitleContainer.FocusOnTitle();
        }

        // NOTE: because of the new 3d-workflow feature, the scene is loaded to see the issue whenever opening an existing one.
        // Because of this, no longer hiding the take screenshot button when opening an existing issues without a screenshot.
        context.takeSceneScreenshotButton.setEnabled(LoadedProject.HasScene() && openData.allowTakeSceneScreenshot && !isBCF);

        // Runs when the opening image context finishes, so the image and sheet layers exist by
        // then. It loads the passed markups into each layer and ensures the sheet has a regular 2D
        // pin. It then enters positioning if requested, or if there is no markups layer (which
        // logs an error), and otherwise enters default mode.
        Action modeChanger = () => {

            if (context.imageLayer != null) {
                AsLayer(context.imageLayer).SetMarkups(openData.textureMarkups);
            }

            if (context.sheetLayer != null) {
                bool regularPinVisible = Singleton<SettingsService>.Instance.CurrentSettings.IsRegularIssuePin2DVisibleOnCreation;
                float regularPinSize = Singleton<SettingsService>.Instance.CurrentSettings.RegularIssuePinSize;

                AsLayer(context.sheetLayer).SetMarkups(openData.sheetMarkups);
                context.sheetLayer.CreateRegular2DPinIfNotCreated(regularPinVisible, regularPinSize);
            }

            // because photo and attach doesn't work in this state
            CanChangeImageLayer.Value = (IsCreation || (IsEdit && context.imageLayer != null)) && !openData.cropMode;

            // Example: editing an issue with a texture and enterSetPositionMode false leaves this
            // false while markupsLayer is set, so the session opens in default edit mode.
            bool isEnteredPositionMode = false;

            if (openData.enterSetPositionMode) {
                isEnteredPositionMode = EnterAllowedPositioningMode();
            }

            if (!isEnteredPositionMode && context.markupsLayer == null) {
                Debug.LogError("make sure enterSetPositionMode is true when passing no data for markups layer");
                isEnteredPositionMode = EnterAllowedPositioningMode();
            }

            if (!isEnteredPositionMode) {
                EnterDefaultMode();
            }
        };

        // The opening texture and its view properties travel through the same image-change mode as
        // later photo, attach and undo changes.
        ChangeImageLayerData imageData = new(openData.texture) {
            props = openData.textureViewPos,
        };

        ChangeCurrentMode(() => ChangingImageContext_Getter(modeChanger, imageData));

        context.MainToolbarHorizontalGroup.CatalogizeItems(); // refresh visibility
        context.MainToolbarHorizontalGroup.FireRequestToRearange();

        // When regular issues cannot be created, a stamp must be chosen. Having no stamps at all
        // leads to a warning whose dismissal cancels the session.
        if (IsCreation) {
            if (RuntimeProperties.Instance.RegularIssuesCreationDisabled.Value) {
                var allStamps = LSingleton<Stamps>.Instance.GetStamps();
                if (allStamps.Count == 0) {
                    ShowNoStampWarning();
                } else {
                    StartSelectionStampOnOpen();
                }
            }
        }
    }

    /// <summary>
    /// With stamp management rights, the popup offers Manage Stamps, which leaves the editor open,
    /// or OK, which cancels. Without those rights, only a warning is shown and closing it cancels.
    /// </summary>
    void ShowNoStampWarning() {
        if (RuntimeProperties.Instance.ManageStampsInteractableFlags.Value) {
            var almv = new InterruptionViewParams {
                iconType = IconTypeEnum.Warning,
                DecisionTitle1 = UserText.ManageStamps,
                DecisionReaction1 = () => OpenManageStamps(),

                DecisionTitle2 = UserText.OK,
                DecisionReaction2 = () => CancelAll()
            };

            SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(UserText.CreateIssueWithDisabledRegularIssuesAndWithManageStampRights, almv);
        } else {
            SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(value => CancelAll(),
                UserText.CreateIssueWithDisabledRegularIssuesAndWithoutManageStampRights);
        }
    }

    private void OpenManageStamps() {
        LSingleton<ManageStampsLogic>.Instance.Open(ManageStampsUI.ReturnMode.NOT_SET, false);
    }

    /// <summary>
    /// The editor stays subscribed to at most one sheet view: it unsubscribes from the old view
    /// before the swap and subscribes to the new one. Passing null only detaches.
    /// </summary>
    public void SetSheetLayer(markup.create.SheetLayer layer) {
        if (context.sheetLayer != null) {
            context.sheetLayer.sheetView.PopPositionReciever(this);
        }

        context.SetSheetLayer(layer);

        if (context.sheetLayer != null) {
            context.sheetLayer.sheetView.AddPositionReciever(this);
        }
    }

    /// <summary>
    /// The active mode gets the first chance to handle the close click. After that, creation asks
    /// to discard, DeleteAttachOnCancel asks to delete, and any other session cancels at once. In
    /// the creation branch, the local named context hides the field.
    /// </summary>
    void CloseButtonClickHandler() {
        if (currentMode.OverrideCancelAllClicked()) {
            return;
        }

        if (context.openData.editMode == OpenData.Mode.eCREATION) {

            Styles.MessageBoxContext context = new Styles.MessageBoxContext {
                HeaderContext = new Styles.MessageBoxHeader(Styles.eMessageBoxHeaderType.Warning),
                Button1 = new Styles.MessageBoxButton("MarkupEditor.EditPhoto.Discard".LocalizeString(), () => CancelAll()),
                Button2 = new Styles.MessageBoxButton(UserText.Cancel, () => { }),
            };

            MessageBoxPopup.Instance.ShowMessage("CreateIssue.DiscardIssuePopup.Description".LocalizeString(), context);
        }
        else if (context.openData.DeleteAttachOnCancel) {
            MessageBoxPopup.Instance.ShowConfirmation(UserText.MarkupEditor_DeleteAttachOnCancel, UserText.Delete, UserText.Cancel, confirmed => {
                if (confirmed) {
                    CancelAll();
                }
            });
        }
        else {
            CancelAll();
        }
    }

    /// <summary>
    /// Closes without calling either OpenData handler.
    /// </summary>
    public void Close() {
        CloseWithAction(null);
    }

    /// <summary>
    /// Closes and unsubscribes the old mode before calling the getter. The getter therefore builds
    /// the new mode only after the old one has released shared context state. The new mode's
    /// capability flags are then copied into the evented properties, and Activate runs last, after
    /// IsChangingState is cleared.
    /// </summary>
    void ChangeCurrentMode(Func<IMarkupMode> modeGetter) {
        if (IsChangingState) Debug.LogError("ChangeCurrentMode recursive");
        IsChangingState = true;

        if (currentMode != null) {
            currentMode.Close();
            currentMode.IsUndoRedoAvaliable.OnChanged -= IsUndoRedoAvaliable_OnChanged;
        }
        currentMode = modeGetter();
        currentMode.IsUndoRedoAvaliable.OnChanged += IsUndoRedoAvaliable_OnChanged;

        ModeAllowsStampChange.Value = currentMode.IsAllowsPinChange;
        IsAttachmentOrPhotoTakeAvaliable.Value = currentMode.IsAttachmentOrPhotoTakeAvaliable;
        CurrentModeAllowsOtherSheetMarkups.Value = currentMode.IsAllowsOtherSheetMarkups;
        CurrentModeAllowsHalftone.Value = currentMode.IsAllowsHalftone;

        // Called by hand because the subscription above only reports later changes; this syncs the
        // mode's initial undo/redo state.
        IsUndoRedoAvaliable_OnChanged(currentMode.IsUndoRedoAvaliable.Value);

        IsChangingState = false;
        currentMode.Activate();
    }

    void IsUndoRedoAvaliable_OnChanged(bool value) {
        CurrentModeAllowsUndoRedo.Value = value;
    }

    /// <summary>
    /// A pin bubble is added to the shot only when it is requested and a 3D position is known.
    /// Otherwise the bubble stays null and the shot has no pin.
    /// </summary>
    IMarkupMode TakingShotAt3D_Getter(bool withPin, Action<issue.TextureInfo> onFinish) {
        BubbleWithData bubble = null;
        if (withPin) {
            if (context.issuePosition3D.HasValue) {
                bubble = new BubbleWithData(context.bubbleHolder, context.issuePosition3D.Value.data);
            }
        }
        TakingShotAt3D mode = new TakingShotAt3D(context, bubble);

        mode.OnFinish += onFinish;

        return mode;
    }

    /// <summary>
    /// Every toolbar handler follows this pattern: the active mode may override the click, and
    /// returning true swallows it.
    /// </summary>
    void HandlePolylineModeClicked() {
        if (currentMode.OverridePolylineModeClicked()) {
            return;
        }

        EnterPolylineMode();
    }

    private void EnterPolylineMode() {
        ChangeCurrentMode(polylineMode_Getter);
    }

    /// <summary>
    /// Creation modes for polyline, polygon, pen, ellipse, rectangle, arrow and line get the same
    /// event wiring from SubscribeForCreationMode. Text and callout also pass a handler for the
    /// newly created shape.
    /// </summary>
    PolylineMarkupCreationMode polylineMode_Getter() {
        PolylineMarkupCreationMode mode = new PolylineMarkupCreationMode(context);

        SubscribeForCreationMode(mode);

        return mode;
    }

    void HandlePolygonModeClicked() {
        if (currentMode.OverridePolygonModeClicked()) {
            return;
        }

        EnterPolygonMode();
    }

    private void EnterPolygonMode() {
        ChangeCurrentMode(PolygonMode_Getter);
    }

    PolygonMarkupCreationMode PolygonMode_Getter() {
        PolygonMarkupCreationMode mode = new PolygonMarkupCreationMode(context);

        SubscribeForCreationMode(mode);

        return mode;
    }

    void HandlePenModeClicked() {
        if (currentMode.OverridePenModeClicked()) {
            return;
        }

        EnterPenMode();
    }

    private void EnterPenMode() {
        ChangeCurrentMode(PenMode_Getter);
    }

    PenMarkupCreationMode PenMode_Getter() {
        PenMarkupCreationMode mode = new PenMarkupCreationMode(context);

        SubscribeForCreationMode(mode);

        return mode;
    }

    void HandleEllipseModeClicked() {
        if (currentMode.OverrideEllipseModeClicked()) {
            return;
        }

        EnterEllipseMode();
    }

    private void EnterEllipseMode() {
        ChangeCurrentMode(EllipseMode_Getter);
    }

    EllipseMarkupCreationMode EllipseMode_Getter() {
        EllipseMarkupCreationMode mode = new EllipseMarkupCreationMode(context);

        SubscribeForCreationMode(mode);

        return mode;
    }

    void HandleCropModeClicked() {
        if (currentMode.OverrideCropModeClicked()) {
            return;
        }
        EnterCropMode();
    }

    private void EnterCropMode() {
        ChangeCurrentMode(CropMode_Getter);
    }

    /// <summary>
    /// Crop mode gets no event wiring here, so leaving it depends on toolbar clicks or the mode's
    /// own override hooks.
    /// </summary>
    CropImageMode CropMode_Getter() {
        return new CropImageMode(context);
    }

    void HandleRectModeClicked() {
        if (currentMode.OverrideRectModeClicked()) {
            return;
        }

        EnterRectMode();
    }

    private void EnterRectMode() {
        ChangeCurrentMode(RectMode_Getter);
    }

    RectMarkupCreationMode RectMode_Getter() {
        RectMarkupCreationMode mode = new RectMarkupCreationMode(context);

        SubscribeForCreationMode(mode);

        return mode;
    }

    void HandleArrowModeClicked() {
        if (currentMode.OverrideArrowModeClicked()) {
            return;
        }

        EnterArrowMode();
    }

    private void EnterArrowMode() {
        ChangeCurrentMode(ArrowMode_Getter);
    }

    ArrowMarkupCreationMode ArrowMode_Getter() {
        ArrowMarkupCreationMode mode = new ArrowMarkupCreationMode(context);

        SubscribeForCreationMode(mode);

        return mode;
    }

    void HandleLineModeClicked() {
        if (currentMode.OverrideLineModeClicked()) {
            return;
        }

        EnterLineMode();
    }

    private void EnterLineMode() {
        ChangeCurrentMode(LineMode_Getter);
    }

    LineMarkupCreationMode LineMode_Getter() {
        LineMarkupCreationMode mode = new LineMarkupCreationMode(context);

        SubscribeForCreationMode(mode);

        return mode;
    }

    void HandleTextModeClicked() {
        if (currentMode.OverrideTextModeClicked()) {
            return;
        }

        EnterTextMode();
    }

    private void EnterTextMode() {
        ChangeCurrentMode(TextMode_Getter);
    }

    TextMarkupCreationMode TextMode_Getter() {
        TextMarkupCreationMode mode = new TextMarkupCreationMode(context);

        SubscribeForCreationMode(mode, HandleTextCreated);

        return mode;
    }

    /// <summary>
    /// A newly drawn text box goes straight into text editing; a null shape falls back to default
    /// mode.
    /// </summary>
    void HandleTextCreated(MPRect shape) {
        EnterTextEditModeOrDefault(shape);
    }

    void HandleCalloutModeClicked() {
        if (currentMode.OverrideCalloutModeClicked()) {
            return;
        }

        EnterCalloutMode();
    }

    private void EnterCalloutMode() {
        ChangeCurrentMode(CalloutMode_Getter);
    }

    CalloutMarkupCreationMode CalloutMode_Getter() {
        CalloutMarkupCreationMode mode = new CalloutMarkupCreationMode(context);

        SubscribeForCreationMode(mode, HandleCalloutCreated);

        return mode;
    }

    void HandleCalloutCreated(MPCallout shape) {
        EnterTextEditModeOrDefault(shape);
    }

    /// <summary>
    /// Closing the inspector returns to default mode. Clicking another shape or asking for a
    /// selection switches to default mode with that selection, and a double-click starts text
    /// editing. OnCreated is attached only when a handler is given.
    /// </summary>
    void SubscribeForCreationMode<MARKUP>(MarkupCreationMode<MARKUP> mode, Action<MARKUP> OnCreated = null) where MARKUP : class, markup.IEditableMarkup {
        mode.OnInspectorClose += EnterDefaultMode;
        if (OnCreated != null) mode.OnCreated += OnCreated;

        mode.OnClickedOn += CreationMode_OnClickedOtherShape;
        mode.OnSelectMarkupsRequested += SelectMarkupsRequestHandler;
        mode.OnDoubleClicked += EnterTextEditModeOrDefault;
    }

    /// <summary>
    /// A plain click on the 2D pin opens pin positioning. Any other click selects the clicked shape
    /// in default mode. With Control held, the shapes already selected are kept as well.
    /// </summary>
    void CreationMode_OnClickedOtherShape(IEditableMarkup shape) {
        if (
                shape != null
            &&  shape.Is2DPin()
            && !InputHelper.IsAnyControlPressed
        ) {
            EnterPositionMode2DOrCancel();
            return;
        }

        using PooledObject<List<IEditableMarkup>> _ = ListPool<IEditableMarkup>.Get(out List<IEditableMarkup> shapes);

        // The pooled list goes back to the pool when this method returns. ChangeCurrentMode runs
        // the getter synchronously, so the new mode reads the list before then.
        shapes.Add(shape);

        if (InputHelper.IsAnyControlPressed) {
            IEnumerable<IEditableMarkup> selectedShapes = currentMode.GetSelectedMarkups();
            if (selectedShapes != null) {
                shapes.AddRange(selectedShapes.Where(s => s != null));
            }
        }

        ChangeCurrentMode(() => DefaultMode_Getter(shapes));
    }

    void SelectMarkupsRequestHandler(IEnumerable<IEditableMarkup> shapes) {
        ChangeCurrentMode(() => DefaultMode_Getter(shapes));
    }

    /// <summary>
    /// Text editing needs a target, so a null shape leads to plain default mode.
    /// </summary>
    void EnterTextEditModeOrDefault(IEditableMarkup shape) {
        if (shape != null) {
            ChangeCurrentMode(() => TextEditMode_Getter(shape));
        }
        else {
            EnterDefaultMode();
        }
    }

    /// <summary>
    /// When editing ends, the edited shape is selected in default mode.
    /// </summary>
    EditMarkupTextMode TextEditMode_Getter(IEditableMarkup shape) {
        EditMarkupTextMode mode = new EditMarkupTextMode(context, context.guiEditText, shape);

        mode.OnFinish += () => TextEditFinish(shape);

        return mode;
    }

    void TextEditFinish(IEditableMarkup shape) {
        using PooledObject<List<IEditableMarkup>> _ = ListPool<IEditableMarkup>.Get(out List<IEditableMarkup> shapes);

        // The same synchronous pooled-list hand-off as in CreationMode_OnClickedOtherShape.
        shapes.Add(shape);

        ChangeCurrentMode(() => DefaultMode_Getter(shapes));
    }

    void HandleDeafultModeClicked() {
        if (currentMode.OverrideDeafultModeClicked()) {
            return;
        }

        EnterDefaultMode();
    }

    private void EnterDefaultMode() {
        ChangeCurrentMode(DefaultMode_Getter);
    }

    /// <summary>
    /// This parameterless overload is needed because a method with an optional parameter cannot
    /// convert to Func&lt;IMarkupMode&gt;.
    /// </summary>
    EditMarkupsMode DefaultMode_Getter() {
        return DefaultMode_Getter(null);
    }

    /// <summary>
    /// Default mode reports 2D pin clicks, which start pin positioning, and text double-clicks,
    /// which start text editing. shapesToSelect may be null, meaning nothing is selected.
    /// </summary>
    EditMarkupsMode DefaultMode_Getter(IEnumerable<IEditableMarkup> shapesToSelect = null) {
        EditMarkupsMode mode = new EditMarkupsMode(context, shapesToSelect);

        mode.On2DPinClicked += DefaultMode_On2DPinClicked;
        mode.OnTextMarkupDoubleClicked += EnterTextEditModeOrDefault;

        return mode;
    }

    void DefaultMode_On2DPinClicked(IEditableMarkup obj) {
        EnterPositionMode2DOrCancel();
    }

    IMarkupMode MinimizedMode_Getter() {
        return new MinimizedMode();
    }

    /// <summary>
    /// sceneWasAlreadyLoaded is read when the mode is built, before loading starts. On the first
    /// successful load of a session, the issue's view is applied if the scene was freshly loaded or
    /// setIssueViewOnOpenScene is set. The continuation then waits for that view request. A failed
    /// load, or success with a null continuation, cancels the session.
    /// </summary>
    SceneLoaderMode SceneLoaderModeGetter(Action onLoadSuccess) {
        bool sceneWasAlreadyLoaded = SceneLoader.IsLoaded;
        SceneLoaderMode mode = new SceneLoaderMode();

        mode.OnFinish += (success) => {
            if (success && onLoadSuccess != null) {
                Action HandleLoaded = () => onLoadSuccess();

                bool isCameraSettingPerformed = false;

                if (!isSceneOpened) {
                    isSceneOpened = true;

                    // Example: the scene was already loaded, setIssueViewOnOpenScene is false, and
                    // an issue is open. shouldSetView is false, the continuation runs at once, and
                    // forceChangeScreenshotFirstTime becomes true.
                    bool shouldSetView = !sceneWasAlreadyLoaded || openData.setIssueViewOnOpenScene;
                    if (openData.issueWrapper != null) {
                        if (shouldSetView) {
                            issue.SetViewFromMarkerData info = new() {
                                overrideWithThis = openData.issueWrapper.GetData(),
                                viewOptions = issue.ApplyIssueView.ViewByLockAndCameraImmediately(),
                            };
                            isCameraSettingPerformed = true;
                            MarkersHelperShared.RequestSetViewFromMarker_WithBlockerUI(info, openData.issueWrapper.issue, null, HandleLoaded);
                        }
                        this.forceChangeScreenshotFirstTime = !shouldSetView;
                    }
                }

                if (!isCameraSettingPerformed) {
                    HandleLoaded();
                }
            }
            else {
                CancelAll();
            }
        };


        return mode;
    }

    /// <summary>
    /// The target position is read before loading starts, and 3D positioning begins only after a
    /// successful load.
    /// </summary>
    private void LoadSceneAndEnterPin3DMode() {
        Vector3? posTo = null;
        if (context.issuePosition3D.HasValue) {
            posTo = context.issuePosition3D.Value.data;
        }

        Action HandleSceneLoded = () => ChangeCurrentMode(() => Positioning3dModeGetter(posTo));

        ChangeCurrentMode(() => SceneLoaderModeGetter(HandleSceneLoded));
    }

    /// <summary>
    /// Only clash backgrounds are treated as showing the pin.
    /// </summary>
    bool IsPinVisibleOnTexture(BackgroundType etype) {
        return etype == BackgroundType.EVVIREL_CLASH;
    }

    /// <summary>
    /// Pin visibility on the next screenshot comes from one of four sources. An image layer uses
    /// its background type. Without one, a clash issue hides the pin, a new issue follows the user
    /// setting (and marks that the setting was used), and any other existing issue shows it. Every
    /// exit path except the image change goes through ApplyPositioningResultAndOpenNextMode.
    /// </summary>
    Position3DIssueMode Positioning3dModeGetter(Vector3? posTo) {
        bool IsPinShouldBeVisibleOnTexture;
        if (context.imageLayer != null) {
            IsPinShouldBeVisibleOnTexture = IsPinVisibleOnTexture(context.imageLayer.textureInfo.etype);
        } else {
            var wrapper = openData.issueWrapper;
            if (wrapper != null && MarkersHelperShared.IsClash(wrapper.GetData()))
                IsPinShouldBeVisibleOnTexture = false;
            else if (wrapper == null) {
                IsPinShouldBeVisibleOnTexture = Singleton<SettingsService>.Instance.CurrentSettings.IsRegularIssuePin3DVisibleOnScreenshot;
                usedSettingOf_PinVisibilityOn3DScreenshot = true;
            }
            else
                IsPinShouldBeVisibleOnTexture = true;
        }

        var modeOpenData = new Position3DIssueMode.OpenData() {
            IsChangedPos = false,
            pos = posTo,
            IsShowPinOnSheenshot = IsPinShouldBeVisibleOnTexture,
        };

        var mode = new Position3DIssueMode(context, context.bubbleHolder, context.guiSetPositionMode3D, modeOpenData);

        Action<Position3DIssueMode.ResultData> enteringDefaultModeAction = (res) => {
            ApplyPositioningResultAndOpenNextMode(res, () => EnterDefaultMode());
        }; ;
        mode.OnDone += enteringDefaultModeAction;
        mode.OnTransitionToDefaultMode += enteringDefaultModeAction;

        mode.OnTransitionToArrowMode += (res) => {
            ApplyPositioningResultAndOpenNextMode(res, () => EnterArrowMode());
        };
        mode.OnTransitionToLineMode += (res) => {
            ApplyPositioningResultAndOpenNextMode(res, () => EnterLineMode());
        };
        mode.OnTransitionToTextMode += (res) => {
            ApplyPositioningResultAndOpenNextMode(res, () => EnterTextMode());
        };
        mode.OnTransitionToCalloutMode += (res) => {
            ApplyPositioningResultAndOpenNextMode(res, () => EnterCalloutMode());
        };
        mode.OnTransitionToRectMode += (res) => {
            ApplyPositioningResultAndOpenNextMode(res, () => EnterRectMode());
        };
        mode.OnTransitionToEllipseMode += (res) => {
            ApplyPositioningResultAndOpenNextMode(res, () => EnterEllipseMode());
        };
        mode.OnTransitionToPenMode += (res) => {
            ApplyPositioningResultAndOpenNextMode(res, () => EnterPenMode());
        };
        mode.OnTransitionToPolygonMode += (res) => {
            ApplyPositioningResultAndOpenNextMode(res, () => EnterPolygonMode());
        };
        mode.OnTransitionToPolylineMode += (res) => {
            ApplyPositioningResultAndOpenNextMode(res, () => EnterPolylineMode());
        };
        mode.OnTransitionToFinishAll += (res) => {
            ApplyPositioningResultAndOpenNextMode(res, () => EnterFinishAllMode());
        };

        // A photo or attachment chosen during positioning applies the position first, then swaps
        // the texture and goes to default mode, with no screenshot retake.
        mode.OnTransitionToChangingImage += (res, textureInfo) => {
            ApplyImageAndApplyPositioningResult(res, textureInfo);
        };
        mode.OnTransitionToTakeSceneScreenshot += (res) => {
            ApplyPositioningResultAndOpenNextMode(res, () => EnterTakeSceneScreenshotUI());
        };
        return mode;
    }

    /// <summary>
    /// On open, cancelling the stamp picker cancels the whole session. The toolbar's pin-type
    /// button passes no cancel action, so dismissing it there changes nothing.
    /// </summary>
    void StartSelectionStampOnOpen() {
        context.selectStampUI.Open(context.stampTemplate?.id, OnPinSelected, () => {
            CancelAll();
        }, !RuntimeProperties.Instance.RegularIssuesCreationDisabled.Value);
    }

    void ChangePinType_clickCallback() {
        context.selectStampUI.Open(context.stampTemplate?.id, OnPinSelected, null, !RuntimeProperties.Instance.RegularIssuesCreationDisabled.Value);
    }

    void OnPinSelected(IStampDataForList stamp) {
        HandleChangePinClicked(stamp);
    }

    /// <summary>
    /// Ignored unless pin changes are allowed. On a sheet in 2D pin mode, the editor leaves that
    /// mode, swaps the pin and re-enters, so Edit2DPinMode targets the new pin markup. With 3D
    /// positioning it first enters 3D positioning, which may go through scene loading.
    /// </summary>
    void HandleChangePinClicked(IStampDataForList stamp) {
        if (!changePinAvaliableFlags.Value) {
            return;
        }

        if (context.sheetLayer != null) {
            if (currentMode.IsPin2DMode) {
                EnterDefaultMode();
                ChangePin(stamp);
                TryEnterPositionMode2D();
            }
            else {
                ChangePin(stamp);
            }
        }
        else if (openData.enabledPositioning is OpenData.PositionMode.Mode3D) {
            if (!currentMode.IsPosition3DIssueMode) {
                EnterPositionMode3D();
            }

            // SetPinChangedType is applied only if currentMode is already a Position3DIssueMode.
            // While the scene is still loading, the cast gives null and the call is skipped.
            ChangePin(stamp);
            (currentMode as Position3DIssueMode)?.SetPinChangedType();
        } else {
            ChangePin(stamp);
        }
    }

    /// <summary>
    /// Swaps the pin on the sheet, or the 3D bubble when there is no sheet layer. The title is
    /// replaced only if it is empty or still equals the previous template's description; the
    /// template is updated only after that comparison. Example: previous stamp "Leak" with title
    /// "Leak", new stamp "Crack", gives the title "Crack", while a typed title is kept. History is
    /// cleared afterwards, so no earlier step can be undone across the change.
    /// </summary>
    void ChangePin(IStampDataForList stampData) {
        if (!changePinAvaliableFlags.Value) {
            return;
        }

        if (context.sheetLayer != null) {
            MarkupManager currentMarkup = AsLayer(context.sheetLayer).markups;
            Vector2 sheetExtents = context.sheetLayer.sheetView.SheetExtents;
            if (stampData != null) {
                currentMarkup.ChangePinToStamp(sheetExtents, stampData.colorEnum, stampData.ABR);
            } else {
                currentMarkup.ChangePinToRegular(sheetExtents);
            }
        }
        else if (stampData != null) {
            context.bubbleHolder.RefreshBubble(new StampsHelperShared.StampBubbleData {
                ABR = stampData.ABR,
                color = ColorsDef.ConvertToColor(stampData.colorEnum),
            });
        }
        else {
            context.bubbleHolder.RefreshBubble(null);
        }

        string prevTitle = context.enterTitleContainer.GetTitle();
        if (string.IsNullOrEmpty(prevTitle) || context.stampTemplate?.desc == prevTitle) {
            context.enterTitleContainer.SetTitle(stampData?.desc ?? string.Empty);
        }

        context.SetTemplate(stampData);

        context.history.Clear();

        vim.Marker.CustomType? customType;
        if (stampData != null && CustomStatusHelper.TryGetCustomTypeFromStamp(stampData.TryGetStamp(), out customType)) {
            selectedCustomType.Value = customType.Value;
        }
    }

    /// <summary>
    /// The position step goes on the history before the texture change.
    /// </summary>
    private void ApplyImageAndApplyPositioningResult(Position3DIssueMode.ResultData res, issue.TextureInfo textureInfo) {
        var history = Apply3DPositionChange(res);
        if (history != null) {
            context.history.AddHistory(history);
        }
        ChangeTextureByPhotoOrAttachAndGoDefaultMode(textureInfo);
    }

    /// <summary>
    /// Applies the 3D position, then decides whether the screenshot must be retaken. On a retake,
    /// the position history entry is handed to the image change instead of being added here.
    /// Otherwise it is added directly. A null next-mode action cancels the session.
    /// </summary>
    private void ApplyPositioningResultAndOpenNextMode(Position3DIssueMode.ResultData res, Action nextModeOpener) {
        if (nextModeOpener == null) Debug.LogError("nextModeOpener == null, will Cancel issue creation");

        var positionChangingHistory = Apply3DPositionChange(res);

        bool hasLockReset = false;
        // The forced retake from an unapplied issue view happens at most once per session.
        if (forceChangeScreenshotFirstTime && !forceChangeScreenshotFirstTime_FlagUsed) {
            forceChangeScreenshotFirstTime_FlagUsed = true;
            hasLockReset = true;
        }
        
        if (IsShouldChangeScreenshotWhenDonePosition3D(res.IsChangedPos, res.IsShowPinOnSheenshot, hasLockReset)) {
            screenshotChanged = true;
            bool withPin = res.IsShowPinOnSheenshot;
            ChangeCurrentMode(() => TakingShotAt3D_Getter(withPin, (textureInfo) => {
                ChangeImageLayerData imageData = new(textureInfo) {
                    historyAction = HistoryAction.ALLOW_MARKUPS_ON_NEW_TEXTURE,
                    positionChangingHistory = positionChangingHistory,
                };

                ChangeCurrentMode(() => ChangingImageContext_Getter(() => NextMode(), imageData));
            }));
        } else {
            if (positionChangingHistory != null) {
                context.history.AddHistory(positionChangingHistory);
            }
            NextMode();
        }
        void NextMode() {
            if (nextModeOpener != null) {
                nextModeOpener();
            } else {
                CancelAll();
            }
        }
    }

    /// <summary>
    /// Moves the issue position only when the result reports a change. A history entry is made only
    /// when there was a previous position. Example: with no prior position, a first placement sets
    /// the position but returns null, so it cannot be undone.
    /// </summary>
    MarkupsHistory.Position3DChanged Apply3DPositionChange(Position3DIssueMode.ResultData res) {
        MarkupsHistory.Position3DChanged positionChangingHistory = null;

        DataWithChange<Vector3>? prevPos = context.issuePosition3D;
        DataWithChange<Vector3> newPos = new DataWithChange<Vector3> {
            changed = true,
            data = res.posTo,
        };

        if (res.IsChangedPos) {
            context.Set3DPosition(newPos);
        }
        if (res.IsChangedPos && prevPos.HasValue) {
            positionChangingHistory = new MarkupsHistory.Position3DChanged(prevPos, newPos);
        }

        return positionChangingHistory;
    }

    /// <summary>
    /// A retake is needed when it is forced, when a layer is missing, when the wanted pin
    /// visibility differs from the texture's, when the texture came from the clipper, or when a
    /// clash texture's position moved. The null checks come before any imageLayer use. Example: a
    /// PHOTO texture where the pin is wanted gives true != false, so a retake.
    /// </summary>
    bool IsShouldChangeScreenshotWhenDonePosition3D(bool isChanged, bool IsPinShouldBeVisibleOnTexture, bool forceChangeScreenshot) => 
        forceChangeScreenshot // no other params working when clicked reset lock button
        || context.markupsLayer == null 
        || context.imageLayer == null
        || IsPinShouldBeVisibleOnTexture != IsPinVisibleOnTexture(context.imageLayer.textureInfo.etype)
        || context.imageLayer.textureInfo.etype == BackgroundType.FromClipper
        || (isChanged && context.imageLayer.textureInfo.etype == BackgroundType.EVVIREL_CLASH);


    /// <summary>
    /// Sessions that reach 2D positioning must have a pin; without one the session is cancelled.
    /// </summary>
    private void EnterPositionMode2DOrCancel() {
        bool enteredPositionMode2D = TryEnterPositionMode2D();
        if (!enteredPositionMode2D) {
            Debug.LogError("no 2d pin, this is not supported");
            CancelAll();
        }
    }

    /// <summary>
    /// Returns false without switching modes when there is no sheet layer or it has no pin markup.
    /// </summary>
    bool TryEnterPositionMode2D() {
        IPinMarkup pin = null;
        if (context.sheetLayer != null) {
            pin = AsLayer(context.sheetLayer).markups.GetPinMarkup();
        }

        if (pin != null) {
            ChangeCurrentMode(() => Edit2DPinMode_Getter(pin));
            return true;
        }

        return false;
    }

    Edit2DPinMode Edit2DPinMode_Getter(IPinMarkup pin) {
        Edit2DPinMode mode = new Edit2DPinMode(context, pin);

        mode.OnInspectorClose += EnterDefaultMode;
        mode.OnClicked += Mode_OnClicked;
        mode.OnTextMarkupDoubleClicked += EnterTextEditModeOrDefault;
        mode.OnSelectMarkupsRequested += SelectMarkupsRequestHandler;

        return mode;
    }

    /// <summary>
    /// Clicks on the pin itself are ignored, so pin mode stays. Any other click selects that shape
    /// in default mode.
    /// </summary>
    void Mode_OnClicked(IEditableMarkup markup) {
        if (markup != null && markup.Is2DPin()) {
            return;
        }

        using PooledObject<List<IEditableMarkup>> _ = ListPool<IEditableMarkup>.Get(out List<IEditableMarkup> shapes);

        // The same synchronous pooled-list hand-off as in CreationMode_OnClickedOtherShape.
        shapes.Add(markup);

        ChangeCurrentMode(() => DefaultMode_Getter(shapes));
    }

    void EnterPositionMode3D() {
        LoadSceneAndEnterPin3DMode();
    }

    void HandleTakeSceneScreenshotClicked() {
        if (!LoadedProject.HasScene()) {
            return;
        }

        if (currentMode.OverrideTakeSceneScreenshotClicked()) {
            return;
        }

        EnterTakeSceneScreenshotUI();
    }

    /// <summary>
    /// Chains scene loading, the screenshot UI, the capture, and the image change, then ends in
    /// default mode; cancelling the UI goes to default mode. Pin visibility starts from the current
    /// texture's type, or true when there is no image layer.
    /// </summary>
    private void EnterTakeSceneScreenshotUI() {
        Action whenSceneLoaded = () => {
            Action<bool> HandleTake = (resultPinVisible) => {
                Action<issue.TextureInfo> whenTextureTaken = (textureInfo) => {
                    ChangeImageLayerData imageData = new ChangeImageLayerData(textureInfo) {
                        historyAction = HistoryAction.ALLOW_MARKUPS_ON_NEW_TEXTURE,
                    };
                    ChangeCurrentMode(() => ChangingImageContext_Getter(() => EnterDefaultMode(), imageData));
                };
                ChangeCurrentMode(() => TakingShotAt3D_Getter(resultPinVisible, whenTextureTaken));
            };
            Action HandleCancel = () => EnterDefaultMode();

            bool pinVisible = true;
            if (context.imageLayer != null) {
                pinVisible = IsPinVisibleOnTexture(context.imageLayer.textureInfo.etype);
            }

            ChangeCurrentMode(() => TakeSceneScreenshotWithUIModeGetter(pinVisible, HandleTake, HandleCancel));
        };

        ChangeCurrentMode(() => SceneLoaderModeGetter(whenSceneLoaded));
    }

    TakeSceneScreenshotForIssueMode TakeSceneScreenshotWithUIModeGetter(bool pinVisible, Action<bool> HandleTake, Action HandleCancel) {
        BubbleWithData bubble = null;
        if (context.issuePosition3D.HasValue) {
            bubble = new BubbleWithData(context.bubbleHolder, context.issuePosition3D.Value.data);
        }

        TakeSceneScreenshotForIssueMode mode = new TakeSceneScreenshotForIssueMode(context, context.container2, context.takeSceneScreenshotMode, pinVisible, bubble);

        mode.OnCancel += HandleCancel;
        mode.OnTake += HandleTake;

        return mode;
    }

    void HandlePinModeClicked() {
        if (currentMode.OverridePinModeClicked()) {
            return;
        }

        EnterAllowedPositioningMode();
    }

    /// <summary>
    /// Returns whether a positioning flow started. For 3D, that flow may still be loading the scene
    /// when this returns.
    /// </summary>
    bool EnterAllowedPositioningMode() {
        if (context.enabledPositioning != null) {
            if (context.enabledPositioning is OpenData.PositionMode.Mode2D) {
                EnterPositionMode2DOrCancel();
                return true;
            }
            else if (context.enabledPositioning is OpenData.PositionMode.Mode3D) {
                EnterPositionMode3D();
                return true;
            }
        }
        return false;
    }

    #region GestureHandling

    /// <summary>
    /// Every gesture goes to the active mode, and its return value is passed back to the gesture
    /// system.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse) {
        return currentMode.BlockMouseDown(mouse);
    }

    public virtual bool ZoomGesture(Vector2 center, float value) {
        return currentMode.ZoomGesture(center, value);
    }

    public virtual bool Wheel(Vector2 center, float value) {
        return currentMode.Wheel(center, value);
    }

    public bool Click(Vector2 mouse) {
        return currentMode.Click(mouse);
    }

    public bool DoubleClick(Vector2 mouse) {
        return currentMode.DoubleClick(mouse);
    }

    bool IGestureHandler2.RightClick(Vector2 mouse) {
        return currentMode.RightClick(mouse);
    }

    bool IGestureHandler2.PressPrimary(Vector2 mouse) {
        return currentMode.PressPrimary(mouse);
    }

    void IGestureHandler2.PressUpPrimary() {
        currentMode.PressUpPrimary();
    }

    public bool Hover(Vector2 mouse) {
        return currentMode.Hover(mouse);
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta) {
        return currentMode.DragStart(mouseFrom, delta);
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta) {
        currentMode.Drag(mouseFrom, delta);
    }

    public void FinishDrag(bool canceled) {
        currentMode.FinishDrag(canceled);
    }

    bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) {
        return currentMode.DragStartSecondary(mouseFrom, delta);
    }

    void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) {
        currentMode.DragSecondary(mouseFrom, delta);
    }

    void IGestureHandler2.FinishDragSecondary(bool canceled) {
        currentMode.FinishDragSecondary(canceled);
    }

    bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) {
        return currentMode.PanStart(mouseFrom, delta);
    }

    void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) {
        currentMode.Pan(mouseFrom, delta);
    }

    void IGestureHandler2.FinishPan() {
        currentMode.FinishPan();
    }

    #endregion

    /// <summary>
    /// Tears the session down first, then calls the caller's cancel handler.
    /// </summary>
    private void CancelAll() {
        CloseWithAction(() => {
            openData.cancelHandler();
        });
    }

    void HandleDoneEditMode() {

        if (currentMode.OverrideFinishAllClicked()) {
            return;
        }

        EnterFinishAllMode();
    }

    /// <summary>
    /// Builds the return data inside HandleScreenshotReady. A new composite image is captured when
    /// there was no opening texture or HasChanges reports an edit. Otherwise the original texture
    /// is passed straight through and the finish runs synchronously.
    /// </summary>
    void EnterFinishAllMode() {
        if (openData.issueWrapper != null && openData.editMode == OpenData.Mode.eEDIT) {
            Statistics.AddStat(vim.StatActionType.Edited_Done);
        }
        void HandleScreenshotReady(Texture2D screenshot) {
            // The title is read again here because it can still change while the capture mode
            // runs.
            string title = context.enterTitleContainer.GetTitle();

            // Template

            IssueTemplateData template = null;
            // A stamp template is used only when creating. The chosen stamp goes on the recent
            // list even if it is null.
            if (openData.editMode == OpenData.Mode.eCREATION) {
                template = context.stampTemplate?.CreateIssueTemplate().nn;
                template?.SetTitle(title);

                StampType stamp = context.stampTemplate?.TryGetStamp();
                LSingleton<Stamps>.Instance.AddToRecent(stamp);
            }

            // Markups

            List<IRawData> sheetMarkups = null;
            List<IRawData> textureMarkups = null;
            issue.TextureInfo? textureInfo = null;

            // The markups are returned as raw copies, so the caller's data does not depend on the
            // layers cleared during close.
            if (context.sheetLayer != null) {
                sheetMarkups = AsLayer(context.sheetLayer).markups.GetCurrentMarkupsCopyInRawFormat();
            }

            if (context.imageLayer != null) {
                textureInfo = context.imageLayer.textureInfo;
                textureMarkups = AsLayer(context.imageLayer).markups.GetCurrentMarkupsCopyInRawFormat();

                // The choice made during positioning becomes the new default for showing the pin
                // on 3D screenshots.
                if (usedSettingOf_PinVisibilityOn3DScreenshot) {
                    Singleton<SettingsService>.Instance.CurrentSettings.IsRegularIssuePin3DVisibleOnScreenshot = IsPinVisibleOnTexture(context.imageLayer.textureInfo.etype);
                }
            }

            // Issue Image

            LocalTexture myTexture = new LocalTexture(screenshot);

            // Position

            DataWithChange<Vector3>? positionInfo = context.issuePosition3D;

            // Return Data

            NN<IssueTemplateData> retTemplate;
            // Without a stamp template, a plain template is built from the title alone.
            if (template != null) {
                retTemplate = GeneralHelper.CreateNN(template).Value;
            } else {
                retTemplate = GeneralHelper.CreateNN(new IssueTemplateData(title)).Value;
            }

            if (retTemplate.nn != null) {
                string customTypeName;
                // The type picked in the dropdown is used only when custom statuses are available;
                // otherwise the default type name is written.
                if (HelperV5.HasEvvirelPlusCustomStatuses()) {
                    customTypeName = selectedCustomType.Value.Name;
                } else {
                    customTypeName = CustomStatusHelper.GetDefaultCustomType().Name;
                }
                retTemplate.nn.CustomTypeName = customTypeName;
            }

            ReturnData returnData = new ReturnData(
                retTemplate,
                textureInfo,
                myTexture,
                textureMarkups,
                sheetMarkups,
                positionInfo);

            // The finish handler runs only after the editor has closed.
            CloseWithAction(() => {
                openData.finishHandler(returnData);
            });
        };

        if (openData.texture == null || HasChanges()) {
            ChangeCurrentMode(() => TakingShotAtMarkups_Getter(HandleScreenshotReady));
        }
        else {
            HandleScreenshotReady(context.openData.texture.Value.texture);
        }
    }

    /// <summary>
    /// The original-texture check compares references: the texture counts as changed whenever the
    /// image layer holds a different Texture2D object than OpenData did.
    /// </summary>
    bool HasChanges() {
        return MarkupEditorHelperShared.CheckHasChangesStartegy(
                        screenshotChanged,
                        context.currentLayer != null,
                        checkForDifferentTextures: () => {
                            if (context.imageLayer == null || openData == null || openData.texture == null) return false;
                            // comparing a captured screenshot ref against original one is easier
                            var data = openData.texture.Value;
                            UnityEngine.Texture2D screenshot = data.texture;
                            return context.imageLayer.textureInfo.texture != screenshot;
                        },
                        isCropped: () => {
                            return context.currentLayer.markups.GetCropArea() != null;
                        },
                        hasMarkups: () => {
                            return context.currentLayer.markups.GetMarkupsCount() > 0;
                        }
                        );
    }

    TakingShotAtMarkups TakingShotAtMarkups_Getter(Action<Texture2D> handler) {
        TakingShotAtMarkups markup = new TakingShotAtMarkups(context, context.container2);
        markup.OnFinish += handler;
        return markup;
    }

    /// <summary>
    /// Runs from the context's update event. Nothing ticks while the editor is hidden. The mode
    /// ticks before the sheet and image layers.
    /// </summary>
    void Update() {
        if (IsVisible.Value) {
            currentMode.Tick();

            if (context.sheetLayer != null) {
                AsLayer(context.sheetLayer).Tick();
            }
            if (context.imageLayer != null) {
                AsLayer(context.imageLayer).Tick();
            }
        }
    }

    #region MarkupManipulate

    void BringToFront() {
        ChangeMarkupLayer(eDrawOrederOperation.BRING_TO_FRONT);
    }

    void BringForward() {
        ChangeMarkupLayer(eDrawOrederOperation.BRING_FORWARD);
    }

    void SendBackward() {
        ChangeMarkupLayer(eDrawOrederOperation.SEND_BACKWARD);
    }

    void SendToBack() {
        ChangeMarkupLayer(eDrawOrederOperation.SEND_TO_BACK);
    }

    /// <summary>
    /// Reorders each non-null selected shape in the current layer. A history step is saved only
    /// when ChangeOrder returns true, using the index it gives back.
    /// </summary>
    void ChangeMarkupLayer(eDrawOrederOperation operation) {
        IEnumerable<IEditableMarkup> selectedShapes = currentMode.GetSelectedMarkups();
        if (selectedShapes == null) {
            return;
        }
        int index;
        foreach (IEditableMarkup shape in selectedShapes) {
            if (shape != null && context.currentLayer.markups.ChangeOrder(operation, shape, out index)) {
                MarkupHelper.SaveMarkupOrderChanged(context, shape, index);
            }
        }
    }

    /// <summary>
    /// 2D pins are never copied. The current layer's widthPoints value goes with the copy.
    /// </summary>
    void CopyMarkup() {
        IEnumerable<IEditableMarkup> selectedShapes = currentMode.GetSelectedMarkups();
        if (selectedShapes != null) {
            IEnumerable<IEditableMarkup> shapes = selectedShapes.Where(m => !m.Is2DPin());
            if (shapes != null && shapes.Any()) {
                CopyPasteMarkups.CopyMarkups(shapes, context.currentLayer.markups.widthPoints);
            }
        }
    }

    /// <summary>
    /// The active mode places the pasted shapes. One history entry covers all of them, and the
    /// statistic tells single pastes from multiple ones.
    /// </summary>
    void PasteMarkup() {
        if (CopyPasteMarkups.HasData) {
            List<IEditableMarkup> shapes = currentMode.PasteMarkups();
            if (shapes != null && shapes.Any()) {
                if (shapes.Count == 1) {
                    Statistics.AddStat(vim.StatActionType.Single_Markup_Pasted, context.GetMarkupModeStatisticsData());
                } else {
                    Statistics.AddStat(vim.StatActionType.Multi_Markup_Pasted, context.GetMarkupModeStatisticsData());

                }
                MarkupHelper.SaveCreatedMarkupsHistory(context, shapes);
            }
        }
    }
    #endregion

    /// <summary>
    /// The selected type is looked up by GUID. A missing or inactive type falls back to the
    /// default, which also updates the dropdown.
    /// </summary>
    private void WorkflowSyncedHandler() {

        if (CustomStatusHelper.api == null) {
            return;
        }

        vim.Marker.CustomType loadedCustomType;
        if (!CustomStatusHelper.api.TypeByGuid.TryGetValue(selectedCustomType.Value.GUID, out loadedCustomType) || !loadedCustomType.IsActive) {
            selectedCustomType.Value = CustomStatusHelper.GetDefaultCustomType();
        }
    }

    IMarkupLayer AsLayer(IMarkupLayer layer) => layer;

    /// <summary>
    /// The attach window is opened only when the button is interactable, since hotkeys or stale
    /// clicks can still arrive.
    /// </summary>
    private void HandleAttachClick() {
        if (AttachInteractableFlags.Value) {
            AttachPictureWindow.Instance.BeginInvoke(AddAttachment, AttachPictureWindow.FilterMode.PICTURE);
        }
    }

    /// <summary>
    /// A texture with zero width or height is destroyed and ignored. Otherwise it is scaled down
    /// for issues and tagged ATTACH. The active mode may take it over, and if it does not, the
    /// image changes and default mode follows. Exceptions are logged, not rethrown.
    /// </summary>
    private void AddAttachment(bool result, string path) {
        try {
            if (result && !string.IsNullOrEmpty(path)) {
                Statistics.AddStat(StatActionType.Markup_Image_Attach, context.GetMarkupModeStatisticsData());

                Texture2D screenshot = TextureOperations.LoadTexture(path, true);
                if (screenshot.height == 0 || screenshot.width == 0) {
                    TextureHelper.DestroyTexture(screenshot);
                } else {
                    screenshot = TextureOperations.Scale2FitIfLargerForIssue(screenshot);

                    issue.TextureInfo textureInfo = new issue.TextureInfo(new aux.LocalTexture(screenshot), BackgroundType.ATTACH);

                    if (!currentMode.OverrideChangingImageByPhotoOrAttach(textureInfo)) {
                        ChangeTextureByPhotoOrAttachAndGoDefaultMode(textureInfo);
                    }
                }
            }
        }
        catch (Exception e) {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// The mode is told that a photo is in progress. AddPhoto always clears that state first,
    /// whatever the outcome.
    /// </summary>
    private void HandlePhotoClick() {
        if (PhotoInteractableFlags.Value) {
            currentMode.HandlePhotoMode(true);
            Singleton<PhotoTaker>.Instance.TakePhoto(AddPhoto, true);
        }
    }

    /// <summary>
    /// A photo is used only if the editor is still visible and the capture returned a non-empty
    /// texture. Otherwise the texture is destroyed.
    /// </summary>
    private void AddPhoto(bool result, Texture2D screenshot) {
        currentMode.HandlePhotoMode(false);

        if (WebCameraPhotoTaker.logsEnabled) {
            Debug.LogWarning("AddPhoto " + result);
            if (screenshot != null)
                Debug.LogWarning("AddPhoto " + screenshot.width + "x" + screenshot.height);
        }

        if (Visible && result && screenshot != null && screenshot.height != 0 && screenshot.width != 0) {
            try {
                screenshot = TextureOperations.Scale2FitIfLargerForIssue(screenshot);
                Statistics.AddStat(StatActionType.Markup_Image_Photo, context.GetMarkupModeStatisticsData());

                issue.TextureInfo textureInfo = new issue.TextureInfo(new aux.LocalTexture(screenshot), BackgroundType.PHOTO);

                if (!currentMode.OverrideChangingImageByPhotoOrAttach(textureInfo)) {
                    ChangeTextureByPhotoOrAttachAndGoDefaultMode(textureInfo);
                }
            }
            catch (Exception e) {
                Debug.LogException(e);
            }
        } else if (screenshot != null) {
            TextureHelper.DestroyTexture(screenshot);
        }
    }

    /// <summary>
    /// Markups already drawn may carry over to the new texture, and the change itself ends in
    /// default mode.
    /// </summary>
    private void ChangeTextureByPhotoOrAttachAndGoDefaultMode(issue.TextureInfo info) {
        ChangeImageLayerData imageData = new(info) {
            historyAction = HistoryAction.ALLOW_MARKUPS_ON_NEW_TEXTURE,
        };
        ChangeCurrentMode(() => ChangingImageContext_Getter(() => EnterDefaultMode(), imageData));
    }

    ChangingImageContext ChangingImageContext_Getter(Action nextModeOpener, ChangeImageLayerData imageData) {
        ChangingImageContext markup = new ChangingImageContext(context, imageData);
        markup.OnFinish += nextModeOpener;
        return markup;
    }

    /// <summary>
    /// A moved or zoomed sheet view refreshes the sheet layer and the other issues' markups drawn
    /// on it.
    /// </summary>
    void ISheetPositionReciever.OnSheetPositionUpdated() {
        if (context.sheetLayer != null) {
            context.sheetLayer.OnSheetPositionUpdated();
            context.RefreshOtherMarkups(context.sheetLayer);
        }
    }

    /// <summary>
    /// Teardown runs as the finish step of an image context built with default data. It switches to
    /// MinimizedMode, clears and detaches layers, hides the editor, clears history and the 3D
    /// position, and destroys the bubble. The caller's action runs after that, so handlers see a
    /// closed editor. Memory and screenshotChanged are reset last.
    /// </summary>
    private void CloseWithAction(Action act) {
        Action closingAction = delegate {
            ChangeCurrentMode(MinimizedMode_Getter);

            if (context.sheetLayer != null) {
                AsLayer(context.sheetLayer).ClearMarkups();
            }

            SetSheetLayer(null);

            context.markupsLayer = null;
            context.RefreshCurrentLayer(null);

            IsVisible.Value = false;

            context.history.Clear();

            context.Set3DPosition(null);

            context.otherSheetMarkups.Close();
            context.bubbleHolder.DestroyBubble();

            if (act != null) {
                act();
            }

            DisposeCreationMemory();
            screenshotChanged = false;
        };

        ChangeCurrentMode(() => ChangingImageContext_Getter(closingAction, default));
    }

    /// <summary>
    /// Any earlier reserve is released first, so at most one is held.
    /// </summary>
    void SaveCreationMemory(MemReserve reserve) {
        DisposeCreationMemory();
        creationMemoryReserve = reserve;
    }

    void DisposeCreationMemory() {
        if (this.creationMemoryReserve != null) {
            this.creationMemoryReserve.Dispose();
            this.creationMemoryReserve = null;
        }
    }

    /// <summary>
    /// Guarded by the combined flag because the Ctrl+Z trigger can fire without going through the
    /// button.
    /// </summary>
    public void Undo() {
        if (CanUndoFlags.Value) {
            context.history.Undo(context.GetMarkupModeStatisticsData());
        }
    }

    public void Redo() {
        if (CanRedoFlags.Value) {
            context.history.Redo(context.GetMarkupModeStatisticsData());
        }
    }

    void History_UndoRedoStackChanged() {
        HasUndoStack.Value = context.history.UndoStackLength > 0;
        HasRedoStack.Value = context.history.RedoStackLength > 0;
    }

    /// <summary>
    /// Reports whether the view a history step belongs to is on screen: the sheet or image layer,
    /// 3D positioning, or 2D pin editing.
    /// </summary>
    public bool IsOnTheView(HistoryOverView historyOverView) {
        switch (historyOverView) {
            case HistoryOverView.SHEET:
                return context.CurrentLayerIsSheet.Value;
            case HistoryOverView.IMAGE:
                return context.CurrentLayerIsImage.Value;
            case HistoryOverView.POSITION_3D:
                return currentMode.IsPosition3DIssueMode;
            case HistoryOverView.SHEET_PIN_2D:
                return currentMode.IsPin2DMode;
            default:
                return false;
        }
    }
    /// <summary>
    /// Switches to the view a history step needs, and returns false when that is impossible. A
    /// sheet or image view is reached through default mode when it is the markups layer. 3D goes
    /// through SceneLoaderMode even when the scene is loaded, so the switch finishes later.
    /// </summary>
    public bool TrySetView(HistoryOverView historyOverView) {
        if (IsOnTheView(historyOverView)) {
            return true;
        }
        switch (historyOverView) {
            case HistoryOverView.SHEET:
                if (context.markupsLayer != null && context.markupsLayer == context.sheetLayer) {
                    EnterDefaultMode();
                    return true;
                }
                break;
            case HistoryOverView.SHEET_PIN_2D:
                if (TryEnterPositionMode2D()) {
                    return true;
                }
                break;
            case HistoryOverView.IMAGE:
                if (context.markupsLayer != null && context.markupsLayer == context.imageLayer) {
                    EnterDefaultMode();
                    return true;
                }
                break;
            case HistoryOverView.POSITION_3D:
                if (SceneLoader.IsLoaded) {
                    LoadSceneAndEnterPin3DMode();
                    return true;
                }
                break;
        }
        return false;
    }

    /// <summary>
    /// The mode is told before the shape is removed, so it can drop any selection or editing of it.
    /// The inspector is not refreshed.
    /// </summary>
    public void Undo_MarkupCreated(MarkupsHistory.MarkupCreated historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            currentMode.HandleDeletingMarkupViaHistory(shape);
            markups.RemoveMarkup(shape);
        }, false);
    }

    /// <summary>
    /// The shape is rebuilt from stored raw data at its recorded index, keeping the draw order. A
    /// missing layer skips the step.
    /// </summary>
    public void Redo_MarkupCreated(MarkupsHistory.MarkupCreated historyElem) {
        IMarkupLayer layer = Getlayer(historyElem);
        if (layer != null) {
            var shape = layer.markups.Convert2EditableMarkup(historyElem.newMarkup);
            layer.markups.AddMarkup(shape, historyElem.markupIndex);
        }
    }

    public void Undo_MarkupDeleted(MarkupsHistory.MarkupDeleted historyElem) {
        IMarkupLayer layer = Getlayer(historyElem);
        if (layer != null) {
            var shape = layer.markups.Convert2EditableMarkup(historyElem.wasMarkup);
            layer.markups.AddMarkup(shape, historyElem.markupIndex);
        }
    }

    public void Redo_MarkupDeleted(MarkupsHistory.MarkupDeleted historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            currentMode.HandleDeletingMarkupViaHistory(shape);
            markups.RemoveMarkup(shape);
        }, false);
    }

    /// <summary>
    /// Finds the layer from the history view and the shape by its stored index. The step is skipped
    /// silently when either is missing. Property changes refresh the inspector by default;
    /// geometry, create and delete calls pass false.
    /// </summary>
    private void ActOnShape<H>(H historyElem, Action<IEditableMarkup, MarkupManager> act, bool refreshInspector = true) where H : MarkupsHistory.MarkupHistoryElem {
        var layer = Getlayer(historyElem);
        if (layer != null) {
            var shape = layer.markups.GetShape(historyElem.markupIndex);
            if (shape != null) {
                act(shape, layer.markups);
                if (refreshInspector) {
                    AsInspectors(context).RefreshInspector();
                }
            }
        }
    }

    /// <summary>
    /// Sheet and 2D pin steps both live on the sheet layer. Other views, such as 3D position, have
    /// no markup layer, so an error is logged and null returned.
    /// </summary>
    IMarkupLayer Getlayer(MarkupsHistory.MarkupHistoryElem historyElem) {
        if (historyElem.historyOverView == HistoryOverView.IMAGE) {
            return context.imageLayer;
        } else if (historyElem.historyOverView == HistoryOverView.SHEET || historyElem.historyOverView == HistoryOverView.SHEET_PIN_2D) {
            return context.sheetLayer;
        } else {
            Debug.LogError("unhandled layer type: " + historyElem.historyOverView);
        }
        return null;
    }

    /// <summary>
    /// Existing image markups are kept while the texture is switched back. The switch runs through
    /// an image context and ends in default mode.
    /// </summary>
    public void Undo_TextureChanged(MarkupsHistory.TextureChanged historyElem) {
        ChangeImageLayerData imageData = new ChangeImageLayerData(historyElem.previous) {
            keepOldImageMarkups = true
        };
        ChangeCurrentMode(() => ChangingImageContext_Getter(() => EnterDefaultMode(), imageData));
    }

    public void Redo_TextureChanged(MarkupsHistory.TextureChanged historyElem) {
        ChangeImageLayerData imageData = new ChangeImageLayerData(historyElem.next) {
            keepOldImageMarkups = true
        };
        ChangeCurrentMode(() => ChangingImageContext_Getter(() => EnterDefaultMode(), imageData));
    }

    /// <summary>
    /// The mode is told about the restored position so it can update what it shows.
    /// </summary>
    public void Undo_Pos3dChanged(MarkupsHistory.Position3DChanged position3DChanged) {
        context.Set3DPosition(position3DChanged.previous);
        currentMode.HandleIssuePositionChangedViaHistory(context.issuePosition3D);
    }

    public void Redo_Pos3dChanged(MarkupsHistory.Position3DChanged position3DChanged) {
        context.Set3DPosition(position3DChanged.next);
        currentMode.HandleIssuePositionChangedViaHistory(context.issuePosition3D);
    }

    public void Undo_MarkupMoved(MarkupsHistory.MarkupMoved historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.SetPositionFromData(historyElem.moveChangeData.from);
        }, false);
    }

    public void Redo_MarkupMoved(MarkupsHistory.MarkupMoved historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.SetPositionFromData(historyElem.moveChangeData.to);
        }, false);
    }

    /// <summary>
    /// Text steps restore both the stored geometry and the text.
    /// </summary>
    public void Undo_MarkupTextChanged(MarkupsHistory.TextPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.SetPositionFromData(historyElem.moveChangeData.from);
            shape.text = historyElem.textFrom;
        }, false);
    }

    public void Redo_MarkupTextChanged(MarkupsHistory.TextPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.SetPositionFromData(historyElem.moveChangeData.to);
            shape.text = historyElem.textTo;
        }, false);
    }

    /// <summary>
    /// Size changes also restore geometry, and they refresh the inspector, unlike text and move
    /// steps.
    /// </summary>
    public void Undo_MarkupTextSizeChanged(MarkupsHistory.TextSizePropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.SetPositionFromData(historyElem.moveChangeData.from);
            shape.textSize = historyElem.sizeFrom;
        });
    }

    public void Redo_MarkupTextSizeChanged(MarkupsHistory.TextSizePropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.SetPositionFromData(historyElem.moveChangeData.to);
            shape.textSize = historyElem.sizeTo;
        });
    }

    public void Undo_MarkupStrokeThicknessChanged(MarkupsHistory.StrokeThicknessPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.SetPositionFromData(historyElem.moveChangeData.from);
            shape.strokeThickness = historyElem.strokeThicknessFrom;
        });
    }

    public void Redo_MarkupStrokeThicknessChanged(MarkupsHistory.StrokeThicknessPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.SetPositionFromData(historyElem.moveChangeData.to);
            shape.strokeThickness = historyElem.strokeThicknessTo;
        });
    }

    public void Undo_MarkupArrowSizePropChanged(MarkupsHistory.ArrowSizePropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.arrowSize = historyElem.oldValue;
        });
    }

    public void Redo_MarkupArrowSizePropChanged(MarkupsHistory.ArrowSizePropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.arrowSize = historyElem.newValue;
        });
    }

    public void Undo_MarkupStrokeTypePropChanged(MarkupsHistory.StrokeTypePropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eStrokeType = historyElem.oldValue;
        });
    }

    public void Redo_MarkupStrokeTypePropChanged(MarkupsHistory.StrokeTypePropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eStrokeType = historyElem.newValue;
        });
    }

    public void Undo_MarkupTextColorPropChanged(MarkupsHistory.TextColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eTextColor = historyElem.oldValue;
        });
    }

    public void Redo_MarkupTextColorPropChanged(MarkupsHistory.TextColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eTextColor = historyElem.newValue;
        });
    }

    public void Undo_MarkupTextAlignmentPropChanged(MarkupsHistory.TextAlignmentPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.textAlignment = historyElem.oldValue;
        });
    }

    public void Redo_MarkupTextAlignmentPropChanged(MarkupsHistory.TextAlignmentPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.textAlignment = historyElem.newValue;
        });
    }

    public void Undo_MarkupStrokeColorPropChanged(MarkupsHistory.StrokeColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eStrokeColor = historyElem.oldValue;
        });
    }

    public void Redo_MarkupStrokeColorPropChanged(MarkupsHistory.StrokeColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eStrokeColor = historyElem.newValue;
        });
    }

    public void Undo_MarkupFillColorPropChanged(MarkupsHistory.FillColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eFillColor = historyElem.oldValue;
        });
    }

    public void Redo_MarkupFillColorPropChanged(MarkupsHistory.FillColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eFillColor = historyElem.newValue;
        });
    }

    public void Undo_MarkupOpacityPropChanged(MarkupsHistory.OpacityPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eOpacity = historyElem.oldValue;
        });
    }

    public void Redo_MarkupOpacityPropChanged(MarkupsHistory.OpacityPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eOpacity = historyElem.newValue;
        });
    }

    public void Undo_MarkupArrowStartPropChanged(MarkupsHistory.ArrowStartPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eArrowStart = historyElem.oldValue;
        });
    }

    public void Redo_MarkupArrowStartPropChanged(MarkupsHistory.ArrowStartPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eArrowStart = historyElem.newValue;
        });
    }

    public void Undo_MarkupArrowEndPropChanged(MarkupsHistory.ArrowEndPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eArrowEnd = historyElem.oldValue;
        });
    }

    public void Redo_MarkupArrowEndPropChanged(MarkupsHistory.ArrowEndPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.eArrowEnd = historyElem.newValue;
        });
    }

    /// <summary>
    /// After moving, the two indices are swapped, so the same element can be replayed in the other
    /// direction; undo and redo therefore share one body. Example: markupIndex 3 and oldMarkupIndex
    /// 1 move the shape from 3 to 1, leaving markupIndex 1 and oldMarkupIndex 3 for the next
    /// replay.
    /// </summary>
    public void Undo_MarkupOrderChanged(MarkupsHistory.MarkupOrderChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            markups.ChangeMarkupDrawOrder(historyElem.markupIndex, historyElem.oldMarkupIndex);
            int index = historyElem.oldMarkupIndex;
            historyElem.oldMarkupIndex = historyElem.markupIndex;
            historyElem.markupIndex = index;
        }, false);
    }

    public void Redo_MarkupOrderChanged(MarkupsHistory.MarkupOrderChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            markups.ChangeMarkupDrawOrder(historyElem.markupIndex, historyElem.oldMarkupIndex);
            int index = historyElem.oldMarkupIndex;
            historyElem.oldMarkupIndex = historyElem.markupIndex;
            historyElem.markupIndex = index;
        }, false);
    }

    /// <summary>
    /// Stamp steps apply only to StampEditableShape. Any other shape at the index is logged and
    /// left unchanged.
    /// </summary>
    public void Undo_StampColorPropChanged(MarkupsHistory.StampColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            if (shape is StampEditableShape stampShape) {
                stampShape.PinColor = historyElem.oldValue;
            } else {
                Debug.LogError("index does not belong to stamp markup");
            }
        });
    }

    public void Redo_StampColorPropChanged(MarkupsHistory.StampColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            if (shape is StampEditableShape stampShape) {
                stampShape.PinColor = historyElem.newValue;
            } else {
                Debug.LogError("index does not belong to stamp markup");
            }
        });
    }

    public void Undo_StampSizePropChanged(MarkupsHistory.StampSizePropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            if (shape is StampEditableShape stampShape) {
                stampShape.PinSize = historyElem.oldValue;
            } else {
                Debug.LogError("index does not belong to stamp markup");
            }
        });
    }

    public void Redo_StampSizePropChanged(MarkupsHistory.StampSizePropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            if (shape is StampEditableShape stampShape) {
                stampShape.PinSize = historyElem.newValue;
            } else {
                Debug.LogError("index does not belong to stamp markup");
            }
        });
    }

    public void Undo_StampVisibilityPropChanged(MarkupsHistory.StampVisibilityPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            if (shape is StampEditableShape stampShape) {
                stampShape.PinVisible = historyElem.oldValue;
            } else {
                Debug.LogError("index does not belong to stamp markup");
            }
        });
    }

    public void Redo_StampVisibilityPropChanged(MarkupsHistory.StampVisibilityPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            if (shape is StampEditableShape stampShape) {
                stampShape.PinVisible = historyElem.newValue;
            } else {
                Debug.LogError("index does not belong to stamp markup");
            }
        });
    }

    /// <summary>
    /// Regular pin steps go through As2DPin. A shape that is not a pin is logged and left
    /// unchanged.
    /// </summary>
    public void Undo_RegularPinSizePropChanged(MarkupsHistory.RegularPinSizePropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            if (shape.As2DPin() is IPinMarkup regularPin) {
                regularPin.PinSize = historyElem.oldValue;
            } else {
                Debug.LogError("index does not belong to stamp markup");
            }
        });
    }

    public void Redo_RegularPinSizePropChanged(MarkupsHistory.RegularPinSizePropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            if (shape.As2DPin() is IPinMarkup regularPin) {
                regularPin.PinSize = historyElem.newValue;
            } else {
                Debug.LogError("index does not belong to stamp markup");
            }
        });
    }

    public void Undo_RegularPinVisibilityPropChanged(MarkupsHistory.RegularPinVisibilityPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            if (shape.As2DPin() is IPinMarkup regularPin) {
                regularPin.PinVisible = historyElem.oldValue;
            } else {
                Debug.LogError("index does not belong to stamp markup");
            }
        });
    }

    public void Redo_RegularPinVisibilityPropChanged(MarkupsHistory.RegularPinVisibilityPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            if (shape.As2DPin() is IPinMarkup regularPin) {
                regularPin.PinVisible = historyElem.newValue;
            } else {
                Debug.LogError("index does not belong to stamp markup");
            }
        });
    }

    public void Undo_CalloutBorderVisibilityPropChanged(MarkupsHistory.CalloutBorderVisibilityPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.hasCalloutBorder = historyElem.oldValue;
        });
    }

    public void Redo_CalloutBorderVisibilityPropChanged(MarkupsHistory.CalloutBorderVisibilityPropChanged historyElem) {
        ActOnShape(historyElem, (shape, markups) => {
            shape.hasCalloutBorder = historyElem.newValue;
        });
    }

    /// <summary>
    /// Forwards hotkeys to the open inspector, and is active only while one exists. Fill logs the
    /// nine known shape inspectors under one indented "Inspectors" heading, whether or not they are
    /// open.
    /// </summary>
    class InspectorHotKeys : input2.IToggleConsumer {

        GUICreateIssueMarkup context;

        bool input2.IToggleConsumer.IsActive => context.currentInspector != null;

        public InspectorHotKeys(GUICreateIssueMarkup context) {
            this.context = context;
        }

        void input2.IConsumer.Consume(IReusableData inputData) {
            context.currentInspector?.Consume(inputData);
        }

        void input2.IConsumer.Fill(Input2Log log) {
            var shapeInspectors = new List<IInspector>();
            shapeInspectors.Add(context.rectInspector);
            shapeInspectors.Add(context.arrowInspector);
            shapeInspectors.Add(context.textInspector);
            shapeInspectors.Add(context.calloutInspector);
            shapeInspectors.Add(context.ellipseInspector);
            shapeInspectors.Add(context.polygonInspector);
            shapeInspectors.Add(context.penInspector);
            shapeInspectors.Add(context.stampPinInspector);
            shapeInspectors.Add(context.regularPinInspector);

            log.Add("Inspectors");
            log.AddTab();
            foreach (IInspector inspector in shapeInspectors) {
                inspector.Fill(log);
            }
            log.RemoveTab();
        }
    }

    public void Undo_CropAreaChanged(MarkupsHistory.CropAreaChangedElem element) {
        ChangeCropArea(element.CropAreaBefore);
    }

    public void Redo_CropAreaChanged(MarkupsHistory.CropAreaChangedElem element) {
        ChangeCropArea(element.CropAreaAfter);
    }

    /// <summary>
    /// Works on the current layer rather than a layer recorded in the history. It hides the crop
    /// area's visuals before removing it.
    /// </summary>
    public void Undo_CropAreaCreated(MarkupsHistory.CropAreaCreatedElem cropAreaCreated) {
        var layer = context.currentLayer;
        var markups = layer.markups;
        var crop = markups.GetCropArea();
        if (crop != null) {
            crop.ClearView();
            crop.ShowSelection = false;
            crop.drawOuterArea = false;
            markups.AddCropArea(null);
        }
    }

    public void Redo_CropAreaCreated(MarkupsHistory.CropAreaCreatedElem cropAreaCreated) {
        ChangeCropArea(cropAreaCreated.CropAreaRect);
    }

    /// <summary>
    /// Creates a crop area with its outer area drawn when none exists; otherwise it moves and
    /// resizes the existing one to the rect's center and size.
    /// </summary>
    void ChangeCropArea(Rect rect) {
        var layer = context.currentLayer;
        var markups = layer.markups;
        var crop = markups.GetCropArea();
        if (crop == null) {
            crop = new MPCropArea(new(null), layer.GetAuxData(), markups.cropPanelPrefab, markups.cropOuterAreaContainer, rect.center, rect.size) {
                drawOuterArea = true,
            };
            crop.SetOuterPanelsAlpha(false);
            markups.AddCropArea(crop);
        } else {
            crop.SetPosition(rect.center, rect.size);
        }
    }
}
