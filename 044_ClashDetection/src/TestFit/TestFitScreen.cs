/*
 * Runs the test fit screen, where the user picks entities in the 3D scene and moves them with a
 * gizmo in one of several modes, keeping the moved state in a TestFitData container shared with
 * SceneBuilder. A change of screen state goes through ProcessStateChanging and the IsScreenActive
 * setter into Show or Hide, which connect and disconnect the toolbar, click and properties
 * handlers. Selection changes go through PrepareSelection, which hands the selected entities to
 * the current mode and to SceneBuilder. Each frame, Update asks the current mode for a gizmo
 * delta, and LateUpdate renders, then serves the deferred repaint and gizmo placement requests.
 * Movement details are gathered while the user works and sent as one statistics event when
 * entities are reset or the test fit is cleared.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using AppProfiler;
using Properties;
using section;
using SelectBox;
using settings;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;
using vim;
using static ralveto.Project.Props5;
using application.logic;
using aux;
using input2;
using issue;
using ui;
using ui.screens;
using ui5;
using ui6;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace TestFit
{
    public class TestFitScreen : Screen5, IClicks3DConnection, IToggleConsumer, IConsumer
    {
        private const ScreensEnum TestFitFeatureState = ScreensEnum.TEST_FIT_SCREEN;
        /// <summary>
        /// Holding this key while clicking a scene object sets a custom axis from the hit normal,
        /// in the same way as the "set custom axis" menu option.
        /// </summary>
        private const KeyCode CustomAxisHotkey = KeyCode.LeftShift;

        [SerializeField] private TestFitAxes axes = default;
        [SerializeField] private TestFitAnnotations annotations = default;
        /// <summary>
        /// Only one mode is active at a time, which SelectMode enforces. Each Show starts in
        /// modes[0], so the list must not be empty.
        /// </summary>
        [SerializeField] private List<Mode> modes = default;

        [SerializeField, Space] private Button rulerBtn = default;
        [SerializeField] private Button cutBtn = default;
        [SerializeField] private AddMarkerButton5 newIssueBtn = default;
        [SerializeField] private AddMarkerButton5 newStampBtn = default;
        [SerializeField] private Button closeBtn = default;
        [SerializeField] private Button clearBtn = default;
        [SerializeField] private Button selectAllBtn = default;
        [SerializeField] private ToggleButton6 enableToggle = default;

        [SerializeField, Space] private ToggleButton6 settingsToggle = default;
        [SerializeField] private GameObject settingsContainer = default;
        [SerializeField] private Button closeSettingsBtn = default;
        [SerializeField] private ToggleButton6 groupColorsToggle = default;
        [SerializeField] private ToggleButton6 annotationsToggle = default;

        [SerializeField, Space] private TestFitInputPanel inputPanel = default;
        [SerializeField] private ToggleButton6 inputContextToggle = default;
        [SerializeField] private AppProfiler.Dropdown inputContextDropdown = default;

        [Header("Other")]
        [SerializeField] private PropertiesOpener propertiesOpener = default;
        [SerializeField] private GestureSystem2 gestureSystem = default;

        /// <summary>
        /// Capacity 3 matches the three options that UpdateContextMenuOptions rebuilds each time
        /// the menu opens.
        /// </summary>
        private readonly List<DropdownOptions> contextMenuOptions = new List<DropdownOptions>(3);
        /// <summary>
        /// Gets every input from IConsumer.Consume. Its number handler is attached in
        /// InitContainer, so number keys have no effect before the first Show.
        /// </summary>
        private readonly NumberConsumer numberConsumer = new NumberConsumer();

        /// <summary>
        /// Camera area offsets that are switched on and off together with the screen in the
        /// IsScreenActive setter.
        /// </summary>
        private EventedProperty<RectOffsetStruct> cameraConnection;
        private BottomToolbar.Connection toolbarConnection;
        /// <summary>
        /// Null until the first Show. InitTriggers builds it only once.
        /// </summary>
        private List<TriggerData> triggers;
        /// <summary>
        /// Set by the OK button of the custom axis popup. The next click on a scene object then
        /// applies the axis and clears the flag.
        /// </summary>
        private bool isWaitingForCustomAxis;
        /// <summary>
        /// Records whether Hide closed an open properties panel, so the next Show can reopen it.
        /// </summary>
        private bool needRestoreProperties;

        private bool isScreenActive;

        /// <summary>
        /// Created on the first Show by InitContainer. Handlers attached in Awake use ?. because
        /// they can fire before it exists.
        /// </summary>
        private TestFitData container;

        /// <summary>
        /// Dirty flag set by RequestRepaintUI. RepaintUI in LateUpdate consumes it, so many
        /// requests in one frame give a single repaint.
        /// </summary>
        private bool needRefreshUserInterface;

        /// <summary>
        /// Item1 marks a pending request. Item2 is the hit to place at, and null lets the mode
        /// choose the place. It is reset to default once served.
        /// </summary>
        private (bool, Hit3D) gizmoPlaceRequest;

        /// <summary>
        /// Set by each PrepareSelection call and cleared at the start of the next drag, so groups
        /// are split only once per selection change.
        /// </summary>
        private bool selectionChanged;
        private Mode currentMode;

        /// <summary>
        /// usedCustomAxis, usedInputField and usedMovementActions gather data for SendStatistics,
        /// which resets all three. The set stays null until the first action is recorded.
        /// </summary>
        private bool usedCustomAxis;
        private bool usedInputField;
        private HashSet<string> usedMovementActions;

        public static TestFitScreen Instance => Singleton<TestFitScreen>.Instance;

        private static ApplicationOptions currentSettings => Singleton<SettingsService>.Instance.CurrentSettings;
        private static FeaturesController Features => Singleton<FeaturesController>.Instance;

        /// <summary>
        /// Write-only property. Repeated values are ignored, so Show and Hide run once per
        /// transition. Because isScreenActive starts false, Hide can only run after Show, when the
        /// container and currentMode already exist.
        /// </summary>
        private bool IsScreenActive
        {
            set
            {
                if (isScreenActive == value)
                {
                    return;
                }

                isScreenActive = value;
                Canvas.enabled = isScreenActive;
                CameraArea.ToggleHandler(cameraConnection, isScreenActive);
                gestureSystem.SetActive(isScreenActive);
                if (isScreenActive)
                {
                    Show();
                }
                else
                {
                    Hide();
                }
            }
        }

        /// <summary>
        /// Update reads this to turn camera navigation off while an axis is being dragged.
        /// </summary>
        public bool IsDragging => isScreenActive && axes != null && axes.HasDraggingAxis;
        /// <summary>
        /// Enables the "reset selected" menu option. It is true only when SceneBuilder shows the
        /// test fit and the container holds a selection.
        /// </summary>
        private bool CanResetSelected => SceneBuilder.Instance != null && SceneBuilder.Instance.IsVisibleTestFit && container.HasSelected;

        /// <summary>
        /// Wires every button and event once. Objects that need the container are set up later in
        /// InitContainer.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            rulerBtn.onClick.AddListener(() => { Features.CurrentState = ScreensEnum.RULER_SCREEN; });
            cutBtn.onClick.AddListener(() => { OpenSectionCut(); });
            newIssueBtn.onCreateMarker += CreateNewIssue;
            newStampBtn.onCreateMarker += CreateNewStamp;
            closeBtn.onClick.AddListener(() => { HandleClose(); });
            clearBtn.onClick.AddListener(() => { ClearAndUnselect(); });
            selectAllBtn.onClick.AddListener(SelectAll);
            enableToggle.OnClick.AddListener(() => { SceneBuilder.Instance.IsShowTestFit = !SceneBuilder.Instance.IsShowTestFit; });

            // A typed offset in the input panel counts as a movement. It asks for the gizmo to be
            // placed again and records field input for statistics.
            inputPanel.OnDeltaChanged += () =>
            {
                RequestPlaceGizmo();
                AddUsedMovementAction("MoveInput");
                usedInputField = true;
            };

            settingsToggle.OnClick.AddListener((() => { settingsToggle.Toggle(); }));
            // The settings panel follows the toggle's state property, so closeSettingsBtn only has
            // to reset the state to close it.
            settingsToggle.IsOn.OnChanged += state => { settingsContainer.SetActive(state); };
            closeSettingsBtn.onClick.AddListener(() => { settingsToggle.SetState(false); });

            InitInputContextMenu();
            annotationsToggle.AttachTo(currentSettings.ShowTestFitAnnotations);
            // These handlers follow the user settings while the screen exists. Nothing happens
            // while the container has not been created yet.
            currentSettings.ShowTestFitAnnotations.OnChanged += state => { container?.ShowAnnotations(state); };
            groupColorsToggle.AttachTo(currentSettings.ShowTestFitGroupColors);
            currentSettings.ShowTestFitGroupColors.OnChanged += state => { container?.ShowGroupColors(state); };

            // Fixed top and bottom insets are given to CameraArea whenever the screen becomes
            // active.
            cameraConnection = new EventedProperty<RectOffsetStruct>(new RectOffsetStruct { top = 81, bottom = 33 });
            toolbarConnection = new BottomToolbar.Connection
            {
                visible = true,
                view3D = new BottomToolbar.ViewBlock3D
                {
                    visible = true,
                    showIssueBubblesToggle3D = true,
                    walkVisible = true,
                    gyroscopeVisible = true,
                    cameraButtonsVisible = true,
                    unhideAndIsolateBlock = true,
                    toggleSection = true,
                    toggle3dSheet = true,
                    showGridsIn3D = true,
                    showTestFit = true,
                    viewpointVisible = true,
                    lastAppearanceVisible = true,
                    homeVisible = true
                }
            };
            toolbarConnection.OnCreateViewpoint += () =>
            {
                Statistics.AddStat(StatActionType.ViewpointCreated, "initiator", "testfit");
                DocumentHelper.CreateNewViewpoint();
            };

            // Every scene selection change reaches PrepareSelection. That method returns at once
            // while the screen is inactive.
            SceneBuilder.OnChangedVisualState += state =>
            {
                if (state.Selection)
                {
                    PrepareSelection();
                }
            };

            // The select-box handler is the only gesture handler this screen uses.
            gestureSystem.Refresh(new List<IGestureHandler2> { SelectBoxManager.Instance.GetGestureHandler2(null) });
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Moving to the test fit screen activates it. Moving to any other state deactivates
            // it.
            IsScreenActive = to == ScreensEnum.TEST_FIT_SCREEN;
        }

        /// <summary>
        /// The forced request replaces any pending one. The gizmo is placed at this hit in a later
        /// LateUpdate, once the screen is active and something is selected.
        /// </summary>
        public void Open(Hit3D hit)
        {
            Open();
            RequestPlaceGizmo(hit, true);
        }

        public void Open()
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.TEST_FIT_SCREEN;
        }

        /// <summary>
        /// InitContainer must run before SelectMode, because it calls Mode.Init, which gives each
        /// mode its container and gizmo, and Activate may use them.
        /// </summary>
        private void Show()
        {
            BottomToolbar_ui7.Instance.ConnectHandler(toolbarConnection);
            InitContainer();
            InitTriggers();
            // Hide sets the current mode inactive, so modes[0] passes SelectMode's early-return
            // check and is activated on every Show.
            SelectMode(modes[0]);

            if (SceneBuilder.Instance == null)
            {
                Debug.LogError("There's no SceneBuilder");
            }
            else
            {
                SceneBuilder.Instance.SetTestFitContainer(container);
                Clicks3D.Instance.ConnectHandler(this);

                PrepareSelection();
                RequestRepaintUI();
            }

            if (needRestoreProperties)
            {
                propertiesOpener.Open();
            }
        }

        /// <summary>
        /// Deactivating the mode hides its gizmo. Entities that were never moved are given back to
        /// the scene, and navigation is turned back on in case a drag had turned it off.
        /// </summary>
        private void Hide()
        {
            currentMode.IsActive = false;
            ClearEntitiesWithoutTransformation();
            container.ClearSelection();
            RequestRepaintUI();
            Clicks3D.Instance.DisconnectHandler(this);
            BottomToolbar_ui7.Instance.DisconnectHandler(toolbarConnection);

            EnableNavigation(true);

            // The panel is closed while the screen is hidden, and its previous visibility is
            // remembered for the next Show.
            if (propertiesOpener.IsVisible)
            {
                needRestoreProperties = true;
                propertiesOpener.Close();
            }
            else
            {
                needRestoreProperties = false;
            }
        }

        /// <summary>
        /// TryMove reports true for a non-zero delta and also for the start or end of a drag. That
        /// way the annotation, render and UI catch up even when nothing moved.
        /// </summary>
        private void Update()
        {
            if (!isScreenActive)
            {
                return;
            }

            if (currentMode.TryMove(out var justStarted, out var gizmoMode))
            {
                // The first drag after a selection change splits the container's groups by the new
                // selection before any delta takes effect on a later frame.
                if (justStarted && selectionChanged)
                {
                    container.SplitGroupsBySelection();
                    selectionChanged = false;
                }

                // Records which gizmo control started the drag, such as an axis or plane, for the
                // statistics event.
                if (justStarted && !string.IsNullOrEmpty(gizmoMode))
                {
                    AddUsedMovementAction(gizmoMode);
                }

                container.AlignAnnotationToGizmo(currentMode.GizmoPosition);
                container.RequestRefreshRender(false);
                RequestRepaintUI();
            }

            // Runs every active frame, so navigation comes back on the first frame after a drag
            // ends.
            EnableNavigation(!IsDragging);
        }

        /// <summary>
        /// Runs even while the screen is inactive. The container keeps rendering, and pending UI
        /// requests are still served, for example the one from OnTestFitCleared.
        /// </summary>
        private void LateUpdate()
        {
            Camera cam = UnityHelpersShared.Camera3d;

            if (isScreenActive)
            {
                currentMode.RefreshRender(cam);
            }

            container?.RefreshRender(cam);
            RepaintUI();

            // Placement runs last, so requests made by this frame's Update, clicks or
            // PrepareSelection are served in the same frame.
            PlaceGizmoByRequest();
        }

        private static void ClearAndUnselect()
        {
            Clear();
            SceneBuilder.Instance?.TreeModel?.UnSelectedAll();
        }

        /// <summary>
        /// Does nothing when there is no SceneBuilder or no test fit.
        /// </summary>
        private static void Clear()
        {
            var sceneBulder = SceneBuilder.Instance;
            if (sceneBulder != null && sceneBulder.IsExistTestFit)
            {
                sceneBulder.TestFitClear();
            }
        }

        /// <summary>
        /// The previous test fit is tidied first. When it is shown, only the entities that were
        /// never moved are dropped. When it is hidden, the whole test fit is cleared. Then the
        /// current tree selection becomes the new prepared set.
        /// </summary>
        private void PrepareSelection()
        {
            if (!isScreenActive)
            {
                return;
            }

            var builder = SceneBuilder.Instance;
            if (builder.IsExistTestFit)
            {
                if (builder.IsShowTestFit)
                {
                    ClearEntitiesWithoutTransformation();
                }
                else
                {
                    Clear();
                }
            }

            selectionChanged = true;

            var tree = builder.TreeModel;
            int countSelected = tree.CountSelected;
            // With no selection, the mode gets an empty list and no gizmo placement is requested,
            // so the gizmo stays hidden after the repaint.
            if (countSelected < 1)
            {
                currentMode.Prepare(Array.Empty<EntityID>());

                RequestRepaintUI();

                return;
            }

            // Both lists are borrowed from Unity's CollectionPool and returned to it when the
            // using block ends.
            using (CollectionPool<List<EntityID>, EntityID>.Get(out var source))
            using (CollectionPool<List<EntityID>, EntityID>.Get(out var entities))
            {
                source.EnsureCapacity(countSelected);
                tree.GetSelected(source, 0, countSelected);
                // The selected ids are thinned out by the tree's PruneBelowWithoutHeads before
                // they reach the mode and SceneBuilder.
                entities.AddRange(tree.PruneBelowWithoutHeads(source));
                currentMode.Prepare(entities);

                // Any selection forces the test fit visible, so newly selected entities can be
                // moved at once.
                builder.IsShowTestFit = true;
                builder.AddToTestFit(entities);

                RequestRepaintUI();
                RequestPlaceGizmo();
            }
        }

        private void ClearEntitiesWithoutTransformation()
        {
            // The container removes its entries that have no transformation and returns them.
            // SceneBuilder then resets those entities, but only while a test fit exists.
            var refuse = container.RemoveEntitiesWithoutTransformation();

            SceneBuilder builder = SceneBuilder.Instance;
            if (builder != null && builder.IsExistTestFit)
            {
                builder.ResetTestFit(refuse);
            }
        }

        /// <summary>
        /// Entities in the selection that the container knows are moved back. Statistics are sent
        /// only when at least one matched. PrepareSelection then prepares the same selection again
        /// from a clean state.
        /// </summary>
        private void ResetSelected()
        {
            var tree = SceneBuilder.Instance.TreeModel;
            int countSelected = tree.CountSelected;
            using (CollectionPool<List<EntityID>, EntityID>.Get(out var source))
            {
                source.EnsureCapacity(countSelected);
                tree.GetSelected(source, 0, countSelected);
                container.ResetEntities(source, out bool isAnyMatched);
                if (isAnyMatched)
                {
                    SendStatistics();
                }

                PrepareSelection();
            }
        }

        /// <summary>
        /// Replaces the tree selection with exactly the entities the container reports as moved,
        /// and marks each one as last interacted.
        /// </summary>
        private void SelectAll()
        {
            var tree = SceneBuilder.Instance?.TreeModel;
            if (tree == null)
            {
                return;
            }

            tree.UnSelectedAll();
            using (new SceneBuilder.CollectChangedVisualState(false))
            {
                foreach (var id in container.MovedEntityIds)
                {
                    tree.SetIsSelected(id, true);
                    tree.SetLastInteracted(id);
                }
            }
        }

        private void RequestRepaintUI()
        {
            needRefreshUserInterface = true;
        }

        /// <summary>
        /// Without a SceneBuilder, both flags are false and the container is disabled. For example,
        /// when exists is true and shown is false, the enable toggle can be clicked but is off,
        /// Select All is disabled and the gizmo is hidden.
        /// </summary>
        private void RepaintUI()
        {
            if (!needRefreshUserInterface)
            {
                return;
            }

            bool testFitExist;
            bool enabled;
            var builder = SceneBuilder.Instance;
            if (builder != null)
            {
                testFitExist = builder.IsExistTestFit;
                enabled = builder.IsShowTestFit;
            }
            else
            {
                testFitExist = false;
                enabled = false;
            }

            container.SetEnabled(enabled);

            if (isScreenActive)
            {
                bool haveData = enabled && testFitExist;

                enableToggle.SetInteractable(testFitExist);
                enableToggle.SetState(haveData);
                selectAllBtn.interactable = haveData;
                
                currentMode.RefreshUserInterface(testFitExist, enabled);

                inputPanel.Refresh();
            }

            needRefreshUserInterface = false;

            // Called after each real repaint and after each gizmo placement.
            DisableScreenshot.Call();
        }

        /// <summary>
        /// Writes the global navigation setting, which affects every screen. This is why Hide turns
        /// it back on.
        /// </summary>
        private static void EnableNavigation(bool isEnable)
        {
            Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = isEnable;
        }

        /// <summary>
        /// Clicking the toggle of the mode that is already active does nothing. Otherwise every
        /// mode is switched off before the new one is switched on, so at most one is active.
        /// </summary>
        private void SelectMode(Mode newMode)
        {
            if (newMode.IsActive)
            {
                return;
            }

            foreach (var mode in modes)
            {
                mode.IsActive = false;
            }

            currentMode = newMode;
            currentMode.IsActive = true;
            RequestRepaintUI();
            RequestPlaceGizmo();
        }

        private void InitInputContextMenu()
        {
            // The toggle's state follows the dropdown's visibility, so closing the dropdown in any
            // way also turns the toggle off.
            inputContextDropdown.IsVisible.SetHandlerAndCall(state => { inputContextToggle.SetState(state); });
            inputContextToggle.OnClick.AddListener((() =>
            {
                if (inputContextDropdown.IsVisible.Value)
                {
                    inputContextDropdown.Hide();
                }
                else
                {
                    // Options are rebuilt just before each opening, so their enabled flags match
                    // the current axes and selection.
                    UpdateContextMenuOptions();
                    inputContextDropdown.OpenBySquareButton((RectTransform)inputContextToggle.transform, false, null);
                }
            }));
        }

        /// <summary>
        /// Runs once. The first Show builds six triggers, adds the switchback trigger only on that
        /// platform, and registers this object with Input2.
        /// </summary>
        private void InitTriggers()
        {
            if (triggers != null)
            {
                return;
            }

            triggers = new List<TriggerData>(7)
            {
                Input2.GetTrigger_ESC_UnselectAll(null),
                rulerBtn.Generate(Input2.rullerShortcut),
                cutBtn.Generate(Input2.sectionCutShortcut),
                newIssueBtn.GetAreaForHotKey().Generate(Input2.createIssueConfig),
                newStampBtn.GetAreaForHotKey().Generate(Input2.createStampConfig),
                Input2.GetTrigger_HideUnhideSelected()
            };
            if (Input2.IsSwitchbackPlatform)
            {
                triggers.Add(Input2.GetTrigger_Switchback());
            }

            LSingleton<Input2>.Instance.RegisterMainLogic(this);
        }

        /// <summary>
        /// Runs once, on the first Show. This guard is also why the static SceneBuilder and
        /// SceneLoader events below get only one subscription each.
        /// </summary>
        private void InitContainer()
        {
            if (container != null)
            {
                return;
            }

            container = new TestFitData(annotations);
            container.ShowAnnotations(currentSettings.ShowTestFitAnnotations);
            container.ShowGroupColors(currentSettings.ShowTestFitGroupColors);

            inputPanel.Init(container);
            // Typing a digit while dragging moves the value into the input field for the dragging
            // axis and ends the gizmo drag, so the typed value takes over.
            numberConsumer.OnNumberPressed += keyChar =>
            {
                inputPanel.ActivateInputFieldForDraggingAxis(keyChar.ToString());
                currentMode.StopGizmoDrag();
            };

            foreach (var mode in modes)
            {
                // A C# foreach gives each iteration its own variable, so each toggle selects its
                // own mode.
                mode.Init(container, axes, () => { SelectMode(mode); });
            }

            SceneBuilder.OnTestFitStateChanged += RequestRepaintUI;
            // When SceneBuilder clears the test fit, pending statistics are sent first if entities
            // were prepared. Custom axes and all container state are then reset.
            SceneBuilder.OnTestFitCleared += () =>
            {
                if (container.HasPreparedEntities)
                {
                    SendStatistics();
                }

                axes.ResetAxes();
                container.ClearAll();
                RequestRepaintUI();
            };

            SettingsServiceBase.Instance.CurrentSettings.LinearUnits.OnChanged += _ => { RequestRepaintUI(); };
            SceneLoader.Instance.SceneLinksMoved += () => { container.RequestRefreshRender(true); };
        }

        private void AddUsedMovementAction(string gizmoMode)
        {
            // The set is created on first use. A repeated action name is stored only once.
            usedMovementActions ??= new HashSet<string>();
            usedMovementActions.Add(gizmoMode);
        }

        /// <summary>
        /// Sends one event per movement session. For example, after one custom axis and three moved
        /// entities it sends customAxis "true", fieldInput "false" and numberOfObjects "3", along
        /// with the set of actions. It then clears all three accumulators.
        /// </summary>
        private void SendStatistics()
        {
            const StatActionType statAction = StatActionType.TestFitMove;
            var properties = new Dictionary<string, string>
            {
                { "customAxis", usedCustomAxis ? "true" : "false" },
                { "fieldInput", usedInputField ? "true" : "false" },
                { "numberOfObjects", container.MovedEntityIds.Count.ToString() }
            };
            Statistics.AddStat(statAction, properties, ("actionType", usedMovementActions), (JsonObject)null);

            usedCustomAxis = false;
            usedInputField = false;
            usedMovementActions = null;
        }

        /// <summary>
        /// The first request in a frame wins unless force is set. For example, a request without a
        /// hit from PrepareSelection is replaced by the later forced hit from HandleClick, but not
        /// the other way round.
        /// </summary>
        private void RequestPlaceGizmo(Hit3D hit = null, bool force = false)
        {
            if (!gizmoPlaceRequest.Item1 || force)
            {
                gizmoPlaceRequest = (true, hit);
            }
        }

        /// <summary>
        /// With nothing selected, nothing is placed. A repaint is asked for instead, and through
        /// Mode.RefreshUserInterface it hides the gizmo. The request is cleared in both cases.
        /// </summary>
        private void PlaceGizmoByRequest()
        {
            if (!gizmoPlaceRequest.Item1)
            {
                return;
            }

            if (container.HasSelected)
            {
                currentMode.PlaceGizmo(gizmoPlaceRequest.Item2);
            }
            else
            {
                RequestRepaintUI();
            }

            gizmoPlaceRequest = default;
            DisableScreenshot.Call();
        }

        #region Toolbar Actions

        /// <summary>
        /// Creating an issue leaves this screen. The callback reopens it afterwards.
        /// </summary>
        private static void CreateNewIssue() => LSingleton<SceneScreenLogic>.Instance.CreateNewIssue(false, null, null, () => Instance.Open(), default(TextureInfo?));

        /// <summary>
        /// Exiting stamp mode through the override hook reopens this screen.
        /// </summary>
        private static void CreateNewStamp() => LSingleton<StampsMode3DPresenter>.Instance.Enter(new SelectStampsMode3DPresenter.SpecificOpenData
        {
            overrideHooks = new SelectStampsMode3DPresenter.OverrideHooks
            {
                OnExitClicked = () => Instance.Open()
            }
        });

        /// <summary>
        /// Closing the section cut reverts the feature state, in the same way as this screen's
        /// close button.
        /// </summary>
        private static void OpenSectionCut() => LSingleton<SectionCutManager>.Instance.Open(() => HandleClose());

        private static void HandleClose() => Features.RevertState(true);

        #endregion

        #region Clicks3D

        bool IClicks3DConnection.Allows3DTooltip() => true;
        bool IClicks3DConnection.AllowsTeleport() => true;

        /// <summary>
        /// A click does one of three things. It applies a custom axis, it is ignored while the
        /// gizmo is in use, or it updates the selection and forces a gizmo placement.
        /// </summary>
        void IClicks3DConnection.HandleClick(Vector2 positionUI)
        {
            var hit = Clicks3DHelperShared.GetHitByUIPos(positionUI);

            // This branch needs a scene object hit, because the axis comes from its surface
            // normal. The click is used up and the selection stays as it was.
            if ((isWaitingForCustomAxis || Input.GetKey(CustomAxisHotkey)) && hit != null && hit.hitType == Hit3DType.SCENE_OBJ)
            {
                ApplyCustomAxis(hit.normal);

                return;
            }

            // Clicks made while dragging an axis or over the gizmo must not change the selection.
            if (axes.HasDraggingAxis || currentMode.IsGizmoUnderMouse)
            {
                return;
            }

            var settableEntitiesCount = SceneBuilder.Instance.TreeModel.CountSelected;
            Clicks3DHelper.Click(hit);

            var settableEntitiesCountAfter = SceneBuilder.Instance.TreeModel.CountSelected;

            // If a multiselect click lowers the selected count, an entity was deselected. The
            // gizmo is then placed without that hit, so it does not sit on the removed entity.
            if (Clicks3DHelper.IsMultiselectClick && settableEntitiesCountAfter < settableEntitiesCount)
            {
                hit = null; // Second click of multiselect click behavior
            }

            RequestPlaceGizmo(hit, true);
        }

        /// <summary>
        /// Only arms the waiting flag when OK is pressed. The axis itself is set by the next click
        /// on a scene object in HandleClick.
        /// </summary>
        private void SetCustomAxis()
        {
            SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(
                UserText.TestFit_SetCustomAxisInfo,
                new Styles.MessageBoxContext()
                {
                    HeaderContext = new Styles.MessageBoxHeader(Styles.eMessageBoxHeaderType.Info, null),
                    Button2 = new Styles.MessageBoxButton(UserText.OK, () => { isWaitingForCustomAxis = true; }),
                    Button3 = new Styles.MessageBoxButton(UserText.Cancel, () => { isWaitingForCustomAxis = false; })
                }
            );
        }

        /// <summary>
        /// Marks the custom axis as used for the next statistics event.
        /// </summary>
        private void ApplyCustomAxis(Vector3 normal)
        {
            axes.SetCustomAxesFromNormal(normal);
            isWaitingForCustomAxis = false;
            container.RequestRefreshRender(false);
            RequestRepaintUI();
            usedCustomAxis = true;
        }

        /// <summary>
        /// Resetting the axes leaves usedCustomAxis unchanged, so an axis used earlier still
        /// appears in the statistics.
        /// </summary>
        private void ResetCustomAxis()
        {
            axes.ResetAxes();
            isWaitingForCustomAxis = false;
            container.RequestRefreshRender(false);
            RequestRepaintUI();
        }

        void IClicks3DConnection.HandleClickVR(Ray ray)
        {
        }

        void IClicks3DConnection.HandleHoverVR(Ray ray)
        {
        }

        void IClicks3DConnection.HandleContextMenu(Vector2 positionUI)
        {
            ContextMenuHelper.ClickAndShowContextMenu(positionUI,
                hit => ContextMenuHelper.Get3DMenuActions(hit, null, null, false));
        }

        /// <summary>
        /// A second click opens the properties panel.
        /// </summary>
        void IClicks3DConnection.HandleSecondClick(Vector2 positionUI)
        {
            propertiesOpener.Open();
        }

        void IClicks3DConnection.HandleSecondClickVR(Ray ray)
        {
        }

        #endregion

        #region Input

        /// <summary>
        /// Reports the screen as active for input only while it is shown.
        /// </summary>
        bool IToggleConsumer.IsActive => isScreenActive;
        void IConsumer.Consume(IReusableData inputData)
        {
            // Shortcut triggers get each input first, and the number consumer gets it after them.
            Strategy.Consume(inputData, triggers);
            numberConsumer.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            UIHelperShared.Fill(log, triggers, true);
            numberConsumer.Fill(log);
        }

        #endregion

        private void UpdateContextMenuOptions()
        {
            contextMenuOptions.Clear();
            // "Set custom axis" is always enabled and shows its Shift + click hint. The two reset
            // options are enabled by the last flag in their calls, which comes from
            // axes.IsUsingCustomAxis and CanResetSelected.
            contextMenuOptions.Add(new DropdownOptions(
                UserText.TestFit_SetCustomAxis, null, null, SetCustomAxis, 0, true, "Shift + click"));
            contextMenuOptions.Add(new DropdownOptions(
                UserText.TestFit_ResetCustomAxis, null, null, ResetCustomAxis, 1, axes.IsUsingCustomAxis));
            contextMenuOptions.Add(new DropdownOptions(
                UserText.TestFit_ResetSelected, null, null, ResetSelected, 2, CanResetSelected));

            inputContextDropdown.SetOptions(contextMenuOptions);
        }

        /// <summary>
        /// Serialized value type that sets the properties panel width and top offset in the
        /// inspector. It creates the presenter only on the first Open or Close.
        /// </summary>
        [Serializable]
        private struct PropertiesOpener
        {
            [SerializeField] private int propsWindowWidth;
            [SerializeField] private int toolbarHeight;
            [SerializeField] private LayoutElement propertiesContainer;

            private PropertiesFacadeConnectionBase _connection;
            private PropertiesSceneScreenPresenter _propertiesPresenter;

            /// <summary>
            /// Stays false until the presenter has been created.
            /// </summary>
            public bool IsVisible => _propertiesPresenter != null && _propertiesPresenter.IsActive;

            /// <summary>
            /// Built on first use from the serialized width and toolbar height. The bottom offset
            /// is 0.
            /// </summary>
            private PropertiesFacadeConnectionBase connection => _connection ??= new PropertiesFacadeConnectionBase
            {
                width = propsWindowWidth,
                offsetTop = toolbarHeight,
                offsetBot = 0,
                disableFindObjectsButton = false,
                hideLastInteractedButton = false,
                isManagerCustomPropertiesDisabled = false
            };

            private PropertiesSceneScreenPresenter propertiesPresenter
            {
                get
                {
                    if (_propertiesPresenter == null)
                    {
                        _propertiesPresenter = new PropertiesSceneScreenPresenter(connection);
                        _propertiesPresenter.OnCloseButtonClicked += Close;
                    }

                    return _propertiesPresenter;
                }
            }

            public void Open()
            {
                // The container's minimum width is set to the panel width before opening, so the
                // layout makes room for the panel. Close sets it back to 0.
                propertiesContainer.minWidth = propsWindowWidth;
                propertiesPresenter.Open();
            }

            public void Close()
            {
                propertiesContainer.minWidth = 0;
                propertiesPresenter.Close();
            }
        }

        /// <summary>
        /// Base class for a movement mode. Each mode has its own gizmo instance and toggle.
        /// Subclasses decide where the gizmo goes, what Activate does and how a delta changes the
        /// container.
        /// </summary>
        public abstract class Mode : MonoBehaviour
        {
            [SerializeField] private TestFitGizmo gizmoPrefab = default;
            [SerializeField] private ToggleButton6 toggle = default;

            protected TestFitData Container;
            protected TestFitGizmo Gizmo;
            private bool isActive;
            
            /// <summary>
            /// The toggle state and the Activate or Deactivate call happen only when the value
            /// actually changes.
            /// </summary>
            public bool IsActive
            {
                get => isActive;
                set
                {
                    if (isActive == value)
                    {
                        return;
                    }

                    isActive = value;
                    toggle.SetState(isActive);
                    
                    if (isActive)
                    {
                        Activate();
                    }
                    else
                    {
                        Deactivate();
                    }
                }
            }

            public Vector3 GizmoPosition => Gizmo.Position;
            /// <summary>
            /// A hidden gizmo always counts as not under the mouse, without asking the gizmo.
            /// </summary>
            public bool IsGizmoUnderMouse => Gizmo.IsVisible && Gizmo.IsUnderMouse();
            
            public abstract void PlaceGizmo(Hit3D hit);
            protected abstract void Activate();
            protected abstract void ApplyDelta(in Vector3 delta);

            /// <summary>
            /// Must run before any other member, because they all use Container or Gizmo. The gizmo
            /// is instantiated from the prefab and starts hidden.
            /// </summary>
            public void Init(TestFitData container, TestFitAxes axes, UnityEngine.Events.UnityAction onClickAction)
            {
                Container = container;
                toggle.OnClick.AddListener(onClickAction);

                Gizmo = Instantiate(gizmoPrefab);
                Gizmo.Init(axes);
                Gizmo.IsVisible = false;
            }
            
            public virtual void Prepare(IReadOnlyList<EntityID> entities)
            {
                Container.PrepareSelected(entities);
            }

            /// <summary>
            /// A drag start or end with a zero delta still returns true, so the screen refreshes.
            /// ApplyDelta runs only when the squared length of the delta is above 0.
            /// </summary>
            public bool TryMove(out bool justStarted, out string gizmoMode)
            {
                bool receiveDelta = Gizmo.TryMove(out var delta, out justStarted, out var justFinished);
                gizmoMode = Gizmo.ActiveControlName;

                if (receiveDelta && delta.sqrMagnitude > 0f)
                {
                    ApplyDelta(delta);
                    return true;
                }

                return justStarted || justFinished;
            }

            /// <summary>
            /// Rendering is skipped while the gizmo is hidden.
            /// </summary>
            public void RefreshRender(Camera cam)
            {
                if (Gizmo.IsVisible)
                {
                    Gizmo.RefreshRender(cam);
                }
            }

            public void RefreshUserInterface(bool testFitExist, bool testFitEnabled)
            {
                // The gizmo is visible only when a test fit exists, is enabled and the container
                // has a selection.
                Gizmo.IsVisible = testFitExist && testFitEnabled && Container.HasSelected;
            }

            protected virtual void Deactivate()
            {
                Gizmo.IsVisible = false;
            }
            
            /// <summary>
            /// Ends a drag that is in progress, for example when a number key moves input to the
            /// text field.
            /// </summary>
            public void StopGizmoDrag() => Gizmo.ForceFinishDrag();
        }
    }
}
