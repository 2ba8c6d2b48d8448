/*
 * Holds the 3D-view controls of the bottom toolbar. These include visibility driven by the
 * connection's view3D flags, undo/redo and fit-camera hotkeys, clash visual toggles, grid and
 * level dropdown handling, the selection caption and colour, and one button that switches between
 * showing all and removing isolation. RefreshView shows or hides controls and closes the three
 * dropdowns, while ConnectionChangedHandler runs at once on each connection change. Tick polls the
 * clash-opaque hotkey every frame. Clash state comes from the shared ClashOperation and
 * ClashSettings singletons, and visual operations go through AppearanceProfilerController or the
 * scene tree model's operation list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using application.logic;
using aux;
using static SceneBuilder;
using settings;
using UnityEngine;
using UnityEngine.UI;
using aux;
using input2;
using ui6;
using UnityEngine.Events;
using ui7.bottomToolbar;
using Evvirel.Clashes;

public partial class BottomToolbar_ui7
{
    [Serializable]
    public partial class Container3DLayout
    {
        [SerializeField] private SelectedElementsText selectedElementsText;
        
        /// <summary>
        /// Uses white while a clash selection exists. Otherwise it converts the user's selection
        /// colour setting, stored as ARGB, for the swatch image.
        /// </summary>
        private void RefreshSelectionColor()
        {
            bool isClashSelectionExists = LSingleton<ClashOperation>.Instance.Exists;
            Color selectionColor = Color.white;

            if (!isClashSelectionExists)
            {
                selectionColor = UnityHelpersShared.argb2color(SettingsService.Instance.CurrentSettings.SelectionColor.Value);
            }

            SelectionColorImage.color = selectionColor;
        }

        /// <summary>
        /// A caption that counts either clashes or selected elements. It redraws when the clash
        /// operation changes or when the scene's visual state changes.
        /// </summary>
        [Serializable]
        private class SelectedElementsText
        {
            [SerializeField] private Text caption;


            public void Init()
            {
                LSingleton<ClashOperation>.Instance.OnChanged += RefreshView;
                SceneBuilder.OnChangedVisualState += (_) => RefreshView();
            }

            /// <summary>
            /// A null clash count means no clash selection is active, so the caption falls back to
            /// the scene's selected-element count.
            /// </summary>
            private void RefreshView()
            {
                var count = LSingleton<ClashOperation>.Instance.ClashCount();
                
                caption.text = count == null ? GetSelectedElementsTitle() : GetCountTitle(count);
            }

            /// <summary>
            /// When there is no SceneBuilder instance the count is null and the caption stays
            /// empty.
            /// </summary>
            private static string GetSelectedElementsTitle()
            {
                string caption = "";

                int? count = SceneBuilder.Instance?.TreeModel.CountSelected;

                if (count != null && GetCountTitle(count) is {} c)
                {
                    caption = c;
                }

                return caption;
            }

            /// <summary>
            /// Formats a count for the caption. For example, 12 becomes "[12]"; zero, null or a
            /// negative value gives an empty string; anything above 9999999 shows the infinity
            /// character in brackets.
            /// </summary>
            private static string GetCountTitle(int? countP)
            {
                string caption;
                var count = countP ?? 0;
                if (count > 9999999) //'magical' number borowed from StatusBottomToolbar
                {
                    caption = "[ " + UserText.InfinityChar + " ]";
                }
                else if (count > 0)
                {
                    caption = "[" + count + "]";
                }
                else
                {
                    caption = "";
                }

                return caption;
            }
        }

        /// <summary>
        /// One button with three faces: show all, remove isolation, or remove isolation in
        /// transparency. RefreshState recomputes the face, tooltip, click action and statistic from
        /// the scene's current visual operations.
        /// </summary>
        [Serializable]
        private class ChangeIsolateButton
        {
            [SerializeField] private UnityEngine.UI.Button clickArea;
            [SerializeField] private Image icon;
            [SerializeField] private StaticTooltip tooltip;
            [SerializeField] private Sprite spriteShowAll;
            [SerializeField] private Sprite spriteRemoveIsolate;
            [SerializeField] private Sprite spriteRemoveIsolateInTransparency;
            
            /// <summary>
            /// The statistic and click action chosen by the latest RefreshState. ClickHandler
            /// records the statistic first, then calls the action; a null action does nothing.
            /// </summary>
            private vim.StatActionType statistics;
            private System.Action clickHandler;

            private struct BtnState
            {
                public ButtonStateEnum State;
                public System.Action ClickHandler;
                public string TooltipKey;
                public vim.StatActionType StatAction;
                public bool Interactable;

                public BtnState(ButtonStateEnum state, bool interactable, System.Action clickHandler, string tooltipKey, vim.StatActionType statAction)
                {
                    State = state;
                    ClickHandler = clickHandler;
                    TooltipKey = tooltipKey;
                    StatAction = statAction;
                    Interactable = interactable;
                }
            }
            private enum ButtonStateEnum
            {
                Default,
                RemoveIsolate,
                RemoveIsolateInTransparency
            }


            /// <summary>
            /// isVisible drives whether the button's object is active. The state is recomputed when
            /// a scene loads or closes and when hidden or transparency state changes. It is also
            /// computed once here, so the button is correct from the start.
            /// </summary>
            public void Init(IGetEventedProperty<bool> isVisible)
            {
                isVisible.SetHandlerAndCall(clickArea.gameObject.SetActive);
                clickArea.onClick.AddListener(ClickHandler);

                SceneBuilder.OnChangedVisualState += SceneBuilder_OnChangedVisualState;
                SceneLoader.Instance.SceneLoaded += RefreshState;
                SceneLoader.Instance.SceneClosed += RefreshState;

                RefreshState();
            }

            private void ClickHandler()
            {
                Statistics.AddStat(statistics);
                clickHandler?.Invoke();
            }

            private void ShowAll()
            {
                DoVisualOP(VisualOpData.CreateParametless(VisualOperationEnum.ShowAll));
            }
            
            private void DoVisualOP(VisualOpData op)
            {
                AppearanceProfilerController.DoVisualOperationS(op);
            }
            
            /// <summary>
            /// Removes only the first isolate or isolate-in-transparency operation from the tree
            /// model's list and reapplies the rest with the UI blocked, so other operations such as
            /// hides stay in effect. With no isolate operation nothing happens; with no scene
            /// builder an error is logged.
            /// </summary>
            private async void Unisolate()
            {
                var ops = SceneBuilder.Instance?.TreeModel.GetVisualOperations();
                
                if (ops != null)
                {
                    var isolateIndex = ops.FindIndex((op) => op.Op == VisualOperationEnum.Isolate ||
                                                             op.Op == VisualOperationEnum.IsolateInTransparency);
                    if (isolateIndex >= 0)
                    {
                        ops.RemoveAt(isolateIndex);
                        await HelperV5.SetVisualOperationsAsync_WithBlockerUI(HelperV5.IsCurrentVisualsAreIssueVisuals, ops, true);
                    }
                }
                else
                {
                    Debug.LogError("unexpected operation");
                }
            }


            /// <summary>
            /// Returns a remove-isolate state keyed on the first isolate-type operation, using the
            /// transparency variant when that operation is IsolateInTransparency. Returns null when
            /// there is no scene builder or no such operation.
            /// </summary>
            private BtnState? TryGetUnisolateState()
            {
                var ops = SceneBuilder.Instance?.TreeModel.GetVisualOperations();
            
                if (ops != null)
                {
                    var isolateIndex = ops.FindIndex((op) => op.Op == VisualOperationEnum.Isolate ||
                                                             op.Op == VisualOperationEnum.IsolateInTransparency);
                    if (isolateIndex >= 0)
                    {
                        var key = "Unisolate";
                        
                        if (ops[isolateIndex].Op == VisualOperationEnum.Isolate)
                        {
                            return new BtnState(ButtonStateEnum.RemoveIsolate, true, Unisolate,key,  vim.StatActionType.bottom_toolbar_unisolate_click);        
                        }
                        
                        return new BtnState(ButtonStateEnum.RemoveIsolateInTransparency,true , Unisolate, key, vim.StatActionType.bottom_toolbar_unisolate_click);
                    }
                }

                return null;
            }

            /// <summary>
            /// Only hidden or transparency changes can alter the button's face, so other
            /// visual-state changes are ignored.
            /// </summary>
            private void SceneBuilder_OnChangedVisualState(ChangedVisualState state)
            {
                if (state.Transparency || state.Hidden)
                {
                    RefreshState();
                }
            }

            private void RefreshState()
            {
                // When no isolation is active, falls back to the show-all face. That face is
                // clickable only while a hide, isolate or transparency operation is in effect, and
                // never when there is no scene builder.
                var btnState = TryGetUnisolateState() ?? 
                               new BtnState(ButtonStateEnum.Default,
                                   SceneBuilder.Instance?.TreeModel.GetVisualOperations() is { } ops && 
                                   ops.Exists((vop) => vop.Op == VisualOperationEnum.HideSelected ||
                                                     vop.Op == VisualOperationEnum.Isolate ||
                                                     vop.Op == VisualOperationEnum.IsolateInTransparency ||
                                                     vop.Op == VisualOperationEnum.SetTransparency),
                                   ShowAll, "Show all", vim.StatActionType.bottom_toolbar_show_all_click);

                var key = btnState.TooltipKey;
                // An empty key gives an empty tooltip instead of a localisation lookup.
                tooltip.Text = string.IsNullOrEmpty(key) ? "" : UserText.GetLocalizedString(key);

                icon.sprite = State2Sprite(btnState.State);
                clickArea.interactable = btnState.Interactable;
                clickHandler = btnState.ClickHandler;
                statistics = btnState.StatAction;
            }

            /// <summary>
            /// Any unlisted state falls back to the show-all sprite.
            /// </summary>
            private Sprite State2Sprite(ButtonStateEnum state)
            {
                switch (state)
                {
                    case ButtonStateEnum.Default:
                        return spriteShowAll;
                    case ButtonStateEnum.RemoveIsolate:
                        return spriteRemoveIsolate;
                    case ButtonStateEnum.RemoveIsolateInTransparency:
                        return spriteRemoveIsolateInTransparency;
                }
                return spriteShowAll;
            }
        }

        public RectTransform Container;

        public Button ButtonNewViewpoint;
        public Button ButtonUndo;
        public Button ButtonRedo;
        public ToggleButton6 ToggleWalk;
        public GameObject ContainerToggleGyroscope;
        public ToggleButton6 ToggleGyroscope;

        public ToggleButton6 ToggleNormalOrClash;
        public Image SelectionColorImage;
       

        [Header("Show all")] 
        public ToggleButton6 ToggleShowClash;
       
        [SerializeField] private ChangeIsolateButton buttonChangeIsolate;
       
        [Header("Isolate in transparency")] 
        public ToggleButton6 ToggleClashIsolateInTransparency;
        public Button ButtonIsolateInTransparency;

       
        [Header("Isolate")]
        public ToggleButton6 ToggleClashIsolate;
       
        public Button ButtonIsolate;

        [Space] 
        public ToggleButton6 ToggleSwitchClashOpaque;
        
        public StaticTooltip ButtonHideStaticTooltip;
        public Button ButtonHide;
        public ToggleButton6 ToggleSwitchClashSection;
        public ToggleButton6 ToggleSwitchSection;
        
        public ToggleButton6 ToggleSheetVisible;
        public ToggleButton6 ToggleTestFit;

        public ToggleButton6 ToggleGridsVisible;
        public DropdownLevels DropdownLevels;
        public DropdownGrids DropdownGrids;

        public ToggleButton6 ToggleIssueBubbles3D;

        public Button ButtonLastUsedAppearance;
        public Button ButtonHome;
        public ToggleButton6 ToggleFitCamera;
        public DropdownFitCamera DropdownFitCamera;


        /// <summary>
        /// Whether issue bubbles are enabled for 3D, set by RefreshView from the connection. The
        /// bubbles hotkey trigger reports it as its state.
        /// </summary>
        private EventedProperty<bool> showIssueBubble3DEnabled = new EventedProperty<bool>(false);


        /// <summary>
        /// Receives the connection's unhide-and-isolate flag on each connection change, ahead of
        /// the toolbar's deferred full refresh.
        /// </summary>
        private EventedProperty<bool> unhideAndIsolateBlock_CanBeVisible;

        private SimpleIsolateToggle isolateLogic;
        private SimpleIsolateToggle isolateInTransparencyLogic;
        private BottomToolbar.ClearSectionToggle sectionLogic;
        private BottomToolbar.ShowCurrentSheet3DToggle showCurrentSheet3DLogic;
        private BottomToolbar.TestFitToggle testFitLogic;
        private GyroscopeToggleLogic gyroscopeLogic;
        private WalkToggle walkLogic;

        /// <summary>
        /// visibleClashToolbar.Value gates the section toggle in RefreshView and the T hotkey in
        /// TickClashOpaqueHotKey.
        /// </summary>
        private AllTrueProps visibleClashToolbar;
        private AllTrueProps visibleRegularToolbar;

        public event Action OnSetConnectionDirtyRequested;

        private void FireSetConnectionDirty()
        {
            OnSetConnectionDirtyRequested?.Invoke();
        }

        private BottomToolbar_ui7 context;

        public void Tick()
        {
            TickClashOpaqueHotKey();
        }

        public void ConnectionChangedHandler(BottomToolbar.IConnection connection)
        {
            unhideAndIsolateBlock_CanBeVisible.Value = connection.view3D.unhideAndIsolateBlock;
        }
        
        /// <summary>
        /// The section toggle shows only when the connection allows it and the clash toolbar is not
        /// visible. All three dropdowns are closed on every refresh, so a refresh collapses any
        /// open list.
        /// </summary>
        public void RefreshView(BottomToolbar.IConnection connection)
        {
            var b = connection.view3D;

            Container.gameObject.SetActive(b.visible);
            ButtonNewViewpoint.gameObject.SetActive(b.viewpointVisible);
            ButtonUndo.gameObject.SetActive(b.undoRedoVisible);
            ButtonRedo.gameObject.SetActive(b.undoRedoVisible);

            ToggleWalk.gameObject.SetActive(b.walkVisible);
            gyroscopeLogic.ToggleGyroscopeCanBeVisible(b.gyroscopeVisible);

            ToggleSwitchSection.gameObject.SetActive(b.toggleSection && !visibleClashToolbar.Value);

            ToggleSheetVisible.gameObject.SetActive(b.toggle3dSheet);
            ToggleTestFit.gameObject.SetActive(b.showTestFit);

            showIssueBubble3DEnabled.Value = b.showIssueBubblesToggle3D;
            ToggleGridsVisible.gameObject.SetActive(b.showGridsIn3D);

            ButtonLastUsedAppearance.gameObject.SetActive(b.lastAppearanceVisible);
            ButtonHome.gameObject.SetActive(b.homeVisible);
            ToggleFitCamera.gameObject.SetActive(b.cameraButtonsVisible);

            DropdownLevels.Close();
            DropdownGrids.Close();
            DropdownFitCamera.Close();
        }
        
        public void Consume(IReusableData inputData)
        {
            walkLogic.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            walkLogic.Fill(log);
        }

        /// <summary>
        /// Also writes the hotkey into the 3D bubbles toggle's tooltip. The trigger presses that
        /// toggle and reports showIssueBubble3DEnabled as its state.
        /// </summary>
        public TriggerData BuildTriggerDataShowIssuesBubbles(HotKeyConfig cfg)
        {
            ToggleIssueBubbles3D.GetComponent<StaticTooltip>().SetHotkeys(UIHelperShared.GetHotKeyTooltip(cfg));
            return new TriggerData(UIHelperShared.ProcessBtnName(ToggleIssueBubbles3D.name), ToggleIssueBubbles3D.OnClick.Invoke,
                () => showIssueBubble3DEnabled.Value,
                cfg);
        }

        /// <summary>
        /// A lazy sequence: Ctrl+Z undoes, Ctrl+Shift+Z or Ctrl+Y redoes, and the fit-camera
        /// dropdown's own hotkeys follow.
        /// </summary>
        public IEnumerable<TriggerData> GetTriggerData()
        {
            var hotKeyUndo = new HotKeyConfig(KeyCode.Z, KeyCode.LeftControl);
            yield return UIHelper.Generate(ButtonUndo, hotKeyUndo);

            var hotKeyRedo1 = new HotKeyConfig(KeyCode.Z, KeyCode.LeftControl, KeyCode.LeftShift);
            var hotKeyRedo2 = new HotKeyConfig(KeyCode.Y, KeyCode.LeftControl);
            yield return UIHelper.Generate(ButtonRedo, hotKeyRedo1, hotKeyRedo2);

            foreach (var d in DropdownFitCamera.GetHotkeys())
            {
                yield return d;
            }
        }

        /// <summary>
        /// Ties the undo button's interactable flag to CanUndo. Each click records a statistic
        /// before the undo, which runs with the UI blocked.
        /// </summary>
        private void InitUndoButton()
        {
            var undoRedo = V50.UndoRedo3D.Instance;

            undoRedo.CanUndo.SetHandlerAndCall((value) => ButtonUndo.interactable = value);
            
            ButtonUndo.onClick.AddListener(async () =>
            {
                Statistics.AddStat(vim.StatActionType.bottom_toolbar_undo_click);
                await undoRedo.Undo_WithBlockUI();
            });
        }

        /// <summary>
        /// Same pattern as undo: interactable follows CanRedo, and the statistic is recorded before
        /// the blocking redo.
        /// </summary>
        private void InitRedoButton()
        {
            var undoRedo = V50.UndoRedo3D.Instance;

            undoRedo.CanRedo.SetHandlerAndCall((value) => ButtonRedo.interactable = value);
            
            ButtonRedo.onClick.AddListener(async () =>
            {
                Statistics.AddStat(vim.StatActionType.bottom_toolbar_redo_click);
                await undoRedo.Redo_WithBlockUI();
            });
        }


        /// <summary>
        /// Links a toggle to a dropdown. The toggle's state follows the dropdown's Expanded flag,
        /// and a click closes an open dropdown or opens a closed one through the given callbacks. A
        /// null callback makes that click do nothing.
        /// </summary>
        private static void LinkToggleWithDropdown<T>(ToggleButton6 btn, T dropdown, Action<T> openFunc,
            Action<T> closeFunc) where T : DropdownWithCanvas
        {
            dropdown.OnExpandedChanged += () => { btn.SetState(dropdown.Expanded); };

            btn.OnClick.AddListener(() =>
            {
                if (dropdown.Expanded)
                {
                    closeFunc?.Invoke(dropdown);
                }
                else
                {
                    openFunc?.Invoke(dropdown);
                }
            });
        }


        /// <summary>
        /// The button's on state comes from an observer built from visualTarget and the shared
        /// ClashSettings visual property, and its visibility follows visible. A click records stat,
        /// then asks ClashOperation to handle isolation for visualTarget; exceptions from the
        /// returned task go to HandleExceptions.
        /// </summary>
        private void InitClashSwitchVisualToggle(
            IGetEventedProperty<bool> visible,
            ClashSettings.Visual visualTarget,
            vim.StatActionType stat,
            ToggleButton6 button)
        {
            var btnState = new EventedPropObserver<ClashSettings.Visual>(
                visualTarget, LSingleton<ClashSettings>.Instance.visualProp);
            visible.SetHandlerAndCall(button.gameObject.SetActive);
            btnState.SetHandlerAndCall(button.SetState);

            button.OnClick.AddListener(() =>
            {
                Statistics.AddStat(stat);
                LSingleton<ClashOperation>.Instance.HandleClashIsolationClick(visualTarget).HandleExceptions();
            });
        }

        /// <summary>
        /// T toggles clash opacity only while the clash toolbar is visible and no input field was
        /// focused in the last two frames. Because &amp;&amp; binds tighter than ||, the Xbox_LB
        /// button triggers the toggle regardless of those conditions.
        /// </summary>
        private void TickClashOpaqueHotKey()
        {
            if (visibleClashToolbar.Value && !UIHelperShared.IsSomeInputFieldFocusedLastTwoFrames && Input.GetKeyDown(KeyCode.T) ||
                Input.GetButtonDown("Xbox_LB"))
            {
                ClashOpaqueToggleClickHandler();
            }
        }

       public void ClashOpaqueToggleClickHandler()
        {
            LSingleton<ClashOperation>.Instance.HandleClashOpaqueToggleClick().HandleExceptions();
        }
        

        /// <summary>
        /// A null mode means grids were switched off. Levels is a UI state rather than an
        /// operation, so it opens the level dropdown instead of going to GridsController.
        /// </summary>
        private void OnGridSelectedHandler(GridsIn3DMode? mode)
        {
            if (mode != null)
            {
                // Levels mode is not an operation, it's app custom ui state
                // so processing gets branched

                if (mode == GridsIn3DMode.Levels)
                {
                    TryShowSelectLevelDropdown();
                }
                else
                {
                    LSingleton<GridsController>.Instance.UserSelectedOption(mode.Value);
                }
            }
            else
            {
                LSingleton<GridsController>.Instance.UserToggledGridsOff();
            }
        }


        /// <summary>
        /// The dropdown opens with the level list and selected index that ShowMsgIfNoLevelsOrAction
        /// passes to the callback.
        /// </summary>
        private void TryShowSelectLevelDropdown()
        {
            GridsControllerBase.ShowMsgIfNoLevelsOrAction((levels, selectedLevelIndex) =>
            {
                DropdownLevels.RefreshAndOpen(levels, selectedLevelIndex);
            });
        }


        /// <summary>
        /// Records the statistic before applying the hide-selected operation.
        /// </summary>
        private static void HideSelected()
        {
            Statistics.AddStat(vim.StatActionType.bottom_toolbar_hide_selected_click);
            DoVisualOP(VisualOpData.CreateParametless(VisualOperationEnum.HideSelected));
        }

        private static void DoVisualOP(VisualOpData op)
        {
            AppearanceProfilerController.DoVisualOperationS(op);
        }

        /// <summary>
        /// These camera helpers all act on the shared AdvancedCamera singleton.
        /// </summary>
        private static void FitWithDirection(Vector3 forward)
        {
            CameraHelper.ZoomToFit(advancedCamera, forward, true);
        }

        private static void Fit2Screen()
        {
            CameraHelper.ZoomToFit(advancedCamera, true);
        }

        private static void MoveCameraToCenter()
        {
            CameraHelper.MoveToCenter(advancedCamera); 
        }
    }
}
