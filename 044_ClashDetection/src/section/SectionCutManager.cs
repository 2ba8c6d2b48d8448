/*
 * Drives the section-cut screen as a state machine of modes: minimized, box and plane cutting, box
 * and plane editing for an issue, box editing with completion callbacks, and a chain of modes that
 * places a sheet viewport in 3D. Every switch goes through ChangeCurrentMode. It closes the old
 * mode and builds the next one through a getter that wires the mode's events back to this manager.
 * It then updates the click and camera handlers and the toolbar, and finally activates the new
 * mode. Public Open methods pick a mode and then set the feature state to SECTION_CUT, while
 * ProcessStateChanging minimizes when another screen opens and picks box or plane cut on entry.
 */
using UnityEngine;
using input2;
using aux;
using System;
using System.Collections.Generic;
using vim;
using static UnityEngine.Plane;
using ui.screens;
using application.logic;
using System.Diagnostics.Contracts;
using ralveto;
using input2.tools;
using Plane = UnityEngine.Plane;
using Vector2 = UnityEngine.Vector2;

namespace section
{
    public class SectionCutManager : IToggleConsumer
    {
        /// <summary>
        /// Parameters for OpenEditBox: the starting planes and three callbacks. Which callback
        /// fires depends on the plane count checked in SectionBoxEdit_Getter.
        /// </summary>
        public struct OpenBoxData
        {
            public List<Marker.Plane> planes;
            public Action<List<Marker.Plane>> handlerDone;
            public Action handlerDoneButNoBox;
            public Action handlerCancel;
            public OpenBoxData(List<Marker.Plane> planes, Action<List<Marker.Plane>> handlerDone, Action handlerDoneButNoBox, Action handlerCancel)
            {
                this.planes = planes;
                this.handlerDone = handlerDone;
                this.handlerDoneButNoBox = handlerDoneButNoBox;
                this.handlerCancel = handlerCancel;
            }
        }

        private readonly SectionCutContext context;
        private readonly IClicks3DConnection clicks3DHandler;
        /// <summary>
        /// Set by the constructor's first ChangeCurrentMode; the handlers below then dereference it
        /// without a null check.
        /// </summary>
        private IMode currentMode;
        /// <summary>
        /// Stored by Open and cleared by every transition that ProcessStateChanging carries out.
        /// HandleClose prefers it over returning to the scene screen.
        /// </summary>
        private Action closeCallback;

        private ConsumersQueueAll queue;
        /// <summary>
        /// Catches a mode getter or Close that triggers another ChangeCurrentMode; such re-entry is
        /// only logged, not blocked.
        /// </summary>
        private bool isChangingState;

        /// <summary>
        /// The feature state that means this screen is open; ProcessStateChanging compares incoming
        /// states against it.
        /// </summary>
        private ScreensEnum thisState = ScreensEnum.SECTION_CUT;
        private void SetThisState()
        {
            Singleton<FeaturesController>.Instance.CurrentState = thisState;
        }


        /// <summary>
        /// Visibility belongs to the current mode, so it can change whenever ChangeCurrentMode
        /// swaps modes.
        /// </summary>
        public bool IsVisible => currentMode != null && currentMode.IsVisible;



        public SectionCutManager()
        {
            context = new SectionCutContext();
            var connection = new BottomToolbar.Connection
            {
                visible = true
            };
            var view = new BottomToolbar.ViewBlock3D
            {
                visible = true,
                viewpointVisible = true,
                walkVisible = true,
                gyroscopeVisible = true
            };
            view.SetSceneButtonsVisible();

            view.showIssueBubblesToggle3D = true;
            view.cameraButtonsVisible = true;
            connection.view3D = view;
            // The toolbar's viewpoint action calls AddViewpoint.
            connection.OnCreateViewpoint += AddViewpoint;
            context.toolbarConnection = connection;
            context.view = Singleton<SectionUI>.Instance;
            context.box = Singleton<SectionBoxModel>.Instance;
            context.plane = Singleton<SectionPlaneModel>.Instance;
            // A single handler instance is kept so ChangeCurrentMode can connect and disconnect
            // the same object.
            clicks3DHandler = new Clicks3DConnection(context.plane);

            // Starting in minimized mode sets currentMode before the subscriptions below can call
            // into it.
            ChangeCurrentMode(MinimizedMode_Getter);

            SceneBuilder.ClippingModeChanged += SceneBuilder_ClippingModeChanged;
            SceneBuilder.ClippingChanging += SceneBuilder_ClippingChanging;

            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
            // When a project is about to unload, section clipping is turned off on the scene
            // builder if one exists.
            LoadedProject.OnProjectWillUnloaded += (project, b) =>
            {
                if (SceneBuilder.Instance != null) SceneBuilder.Instance.DisableSectionClipping();
            };
            InitHotkeys();
        }

        #region ToggleConsumer

        /// <summary>
        /// Reports active only while the current mode is visible.
        /// </summary>
        bool IToggleConsumer.IsActive => IsVisible;

        private void InitHotkeys()
        {
            context.view.InitHotkeys();
            // The queue forwards input to the section view. The manager itself is registered with
            // Input2, and its Consume and Fill delegate to this queue.
            queue = new ConsumersQueueAll("Section Cut");
            queue.Register(context.view);
            aux.LSingleton<Input2>.Instance.RegisterMainLogic(this);
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            queue.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            queue.Fill(log);
        }

        #endregion

        private void SceneBuilder_ClippingChanging(bool clipping)
        {
            // The plane model's sheet is cleared unless the current mode allows a sheet without a
            // plane cut, or a plane cut is present.
            if (!currentMode.AllowsSheetApartFromPlaneCut && !SceneBuilder.IsPlaneCutPresentProp.Value)
            {
                context.plane.ClearSheet();
            }
        }

        #region getters

        private ModeMinimized MinimizedMode_Getter()
        {
            var result = new ModeMinimized(context);
            return result;
        }

        #region box

        private void EnterBoxRegularMode()
        {
            ChangeCurrentMode(SectionBoxModeRegular_Getter);
        }

        /// <summary>
        /// Without an explicit box, BoxModeRegular receives a null MinMax.
        /// </summary>
        private BoxModeRegular SectionBoxModeRegular_Getter()
        {
            return SectionBoxModeRegular_Getter(null);
        }

        private BoxModeRegular SectionBoxModeRegular_Getter(MinMax? minmax)
        {
            var result = new BoxModeRegular(context, minmax);
            // Close and new-issue events behave the same in box and plane regular modes. Toggling,
            // or the switched-to-plane-cut event, moves to plane regular mode.
            result.OnClose += HandleClose;
            result.OnCreateMarker += HandleOnCreateNewIssue;
            result.OnTogglePlaneCube += EnterPlaneRegularMode;
            result.OnSomeoneSwitchedToPlaneCut += EnterPlaneRegularMode;
            return result;
        }

        private BoxModeEdit SectionBoxEdit_Getter(OpenBoxData data)
        {
            var result = new BoxModeEdit(context, data.planes);
            result.OnCancel += () => data.handlerCancel?.Invoke();
            result.OnDone += planes =>
            {
                // Exactly six planes count as a finished box and go to handlerDone; null or any
                // other count calls handlerDoneButNoBox. Either callback may be null.
                if (planes != null && planes.Count == 6) data.handlerDone?.Invoke(planes);
                else data.handlerDoneButNoBox?.Invoke();
            };
            return result;
        }

        private void OpenBoxWithIssue(NN<MarkerComponent> issue)
        {
            // The lambda captures the issue, and the mode is built only inside ChangeCurrentMode,
            // after the old mode has closed.
            ChangeCurrentMode(() => SectionBoxModeEditIssue_Getter(issue));
        }

        private BoxModeEditIssue SectionBoxModeEditIssue_Getter(NN<MarkerComponent> issue)
        {
            // The edit mode is told whether the issue's data is a clash.
            var result = new BoxModeEditIssue(context, MarkersHelperShared.IsClash(issue.nn.data));
            result.OnCancel += CancelIssueEdit;
            result.OnDone += () => UpdateIssue3DWithSection(issue);
            // Toggling during issue editing keeps the same issue and moves to plane editing; the
            // plane editor mirrors this back to box editing.
            result.OnTogglePlaneCube += () => OpenPlaneWithIssue(issue);
            result.OnSomeoneSwitchedToPlaneCut += () => OpenPlaneWithIssue(issue);
            return result;
        }

        #endregion

        #region plane

        private void EnterPlaneRegularMode()
        {
            ChangeCurrentMode(SectionPlaneModeRegular_Getter);
        }

        private PlaneModeRegular SectionPlaneModeRegular_Getter()
        {
            var result = new PlaneModeRegular(context);
            result.OnClose += HandleClose;
            result.OnCreateMarker += HandleOnCreateNewIssue;
            result.OnTogglePlaneCube += EnterBoxRegularMode;
            result.OnSomeoneSwitchedToBoxCut += EnterBoxRegularMode;
            return result;
        }

        private void OpenPlaneWithIssue(NN<MarkerComponent> issue)
        {
            ChangeCurrentMode(() => SectionPlaneModeEditIssue_Getter(issue));
        }

        private PlaneModeEditIssue SectionPlaneModeEditIssue_Getter(NN<MarkerComponent> issue)
        {
            var result = new PlaneModeEditIssue(context);
            result.OnCancel += CancelIssueEdit;
            result.OnDone += () => UpdateIssue3DWithSection(issue);
            result.OnTogglePlaneCube += () => OpenBoxWithIssue(issue);
            result.OnSomeoneSwitchedToBoxCut += () => OpenBoxWithIssue(issue);
            return result;
        }

        /// <summary>
        /// First step of sheet placement: init picks a cut plane, position places the viewport,
        /// bounds sets the upper and lower offsets, and CompleteSheetCreation saves. Cancelling
        /// here returns to the sheet full view.
        /// </summary>
        private PlaneModeViewportInit SectionPlaneModeViewportInit_Getter(SheetEditInput inputData)
        {
            var result = new PlaneModeViewportInit(context);
            result.OnCancel += CancelViewportInit;
            result.OnDone += (plane) => DoneViewportInit(inputData, plane);

            return result;
        }

        private void DoneViewportInit(SheetEditInput inputData, Plane plane)
        {
            ChangeCurrentMode(() => SectionPlaneModeViewportPositiont_Getter(inputData, plane));
        }

        private void CancelViewportInit()
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEET_FULLVIEW_SCREEN;
        }

        private PlaneModeViewportPosition SectionPlaneModeViewportPositiont_Getter(SheetEditInput inputData, SViewPort viewport)
        {
            // This overload starts from an existing viewport and is used when going back from
            // bounds editing; the other starts from the plane chosen in init mode.
            PlaneModeViewportPosition result = new PlaneModeViewportPosition(context, inputData, viewport);
            InitMode(result);
            return result;
        }

        private PlaneModeViewportPosition SectionPlaneModeViewportPositiont_Getter(SheetEditInput inputData, Plane cutPlane)
        {
            PlaneModeViewportPosition result = new PlaneModeViewportPosition(context, inputData, cutPlane);
            InitMode(result);
            return result;
        }

        private void InitMode(PlaneModeViewportPosition mode)
        {
            // Cancelling placement restarts the chain through PlaceThisSheetIn3D with the same
            // input.
            mode.OnCancel += PlaceThisSheetIn3D;
            mode.OnDone += ViewportPosition_OnDone;
        }

        private void ViewportPosition_OnDone(SheetEditInput inputData, SViewPort newViewport, Project.Props5.EntityID bind)
        {
            ChangeCurrentMode(() => SectionBoxModeEditViewportBounds_Getter(inputData, newViewport, bind));
        }

        private BoxModeEditViewportBounds SectionBoxModeEditViewportBounds_Getter(SheetEditInput inputData, SViewPort viewport, Project.Props5.EntityID bind)
        {
            BoxModeEditViewportBounds result = new BoxModeEditViewportBounds(context, inputData, viewport);
            result.OnDone += (upper, lower) =>
            {
                CompleteSheetCreation(inputData, viewport, bind, upper, lower);
            };

            // Cancelling bounds returns to positioning with the viewport just placed, not with the
            // original plane.
            result.OnCancel += () => ChangeCurrentMode(() => SectionPlaneModeViewportPositiont_Getter(inputData, viewport));

            return result;
        }

        #endregion
        #endregion

        private void CompleteSheetCreation(SheetEditInput inputData, SViewPort newViewport, Project.Props5.EntityID bind, float upper, float lower)
        {
            Project.Sheet sheet = inputData.sheetDoc;
            // A sheet without a viewport list gets an empty one before the new viewport is added.
            if (sheet.sheet.viewPorts == null) sheet.sheet.viewPorts = new List<SViewPort>();


            // Both levels are limited: upper becomes the top cut offset and lower becomes the
            // bottom one.
            UserViewRange userViewRange = new UserViewRange
            {
                LevelTop = new UserRangeData() { CutOffset = upper, isUnlimited = false },
                LevelBottom = new UserRangeData() { CutOffset = lower, isUnlimited = false }
            };

            newViewport.userViewRange = userViewRange;
            sheet.sheet.viewPorts.Add(newViewport);

            sheet.UpdateSSheet(sheet.sheet, Project.SheetBodyChange.ChangeType.Viewport);
            // An empty binding id leaves the sheet's binding as it was.
            if (!bind.IsEmpty) sheet.SetBinding(bind);

            Singleton<Markers2>.Instance.HandleNewPortAddedToTheSheet(sheet);

            // Leaving SECTION_CUT makes ProcessStateChanging switch this manager back to minimized
            // mode.
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEET_FULLVIEW_SCREEN;
        }

        #region helpers

        private void ChangeCurrentMode(Func<IMode> modeGetter)
        {
            // Captured before the swap, so the click-handler and stats toggles run only when
            // visibility actually changes.
            var wasVisible = IsVisible;

            if (isChangingState) Debug.LogError("Change ISectionMode recursive");
            isChangingState = true;
            if (currentMode != null)
            {
                // The old mode's camera handler is switched off and the mode is closed before the
                // getter runs, so the two modes never overlap.
                CameraArea.ToggleHandler(currentMode.CameraConnection, false);
                currentMode.Close();
            }

            currentMode = modeGetter();

            // Example: moving from a non-visible mode to a visible one connects clicks3DHandler
            // and turns on stat sending; a swap between two visible modes skips this block.
            if (IsVisible != wasVisible)
            {
                if (IsVisible) Clicks3D.Instance.ConnectHandler(clicks3DHandler);
                else Clicks3D.Instance.DisconnectHandler(clicks3DHandler);
                context.box.ToggleSendStatOnAction(IsVisible);
                context.plane.ToggleSendStatOnAction(IsVisible);
            }
            CameraArea.ToggleHandler(currentMode.CameraConnection, IsVisible);

            // view3D is read, its section toggle is set, it is assigned back, and CallChange then
            // notifies the toolbar.
            var currentView = context.toolbarConnection.view3D;
            currentView.toggleSection = currentMode.IsClearSectionVisible;
            context.toolbarConnection.view3D = currentView;
            context.toolbarConnection.CallChange();

            // The guard is released before Activate, so a mode that switches modes while
            // activating does not log the recursion error.
            isChangingState = false;

            currentMode.Activate();
        }

        private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Message and modal boxes are ignored, so the current mode stays as it is beneath
            // them.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) return;

            var opening = to == thisState;
            // Nothing to do when visibility already matches. For example, an Open method that set
            // a visible mode before calling SetThisState returns here.
            if (IsVisible == opening) return;

            // On entry, box mode is chosen if a box cut exists in the scene, and plane mode
            // otherwise.
            if (!opening) ChangeCurrentMode(MinimizedMode_Getter);
            else if (SceneBuilder.IsBoxCutPresentProp.Value) ChangeCurrentMode(SectionBoxModeRegular_Getter);
            else ChangeCurrentMode(SectionPlaneModeRegular_Getter);
            // Any transition handled here forgets a close callback from an earlier Open.
            closeCallback = null;
        }

        private void HandleOnCreateNewIssue()
        {
            // SetThisState is passed as the callback to the new-issue flow.
            LSingleton<SceneScreenLogic>.Instance.CreateNewIssue(false, null, null, SetThisState);
        }

        public void Open(Action closeCallback = null)
        {
            SetThisState();
            // Stored after SetThisState because ProcessStateChanging clears closeCallback when
            // that state change leads to a transition.
            this.closeCallback = closeCallback;
        }

        #endregion

        #region viewpoint
        public void AddViewpoint()
        {
            Statistics.AddStat(StatActionType.SECTION_CUT_VIEW, "initiator", "section_cut");
            DocumentHelper.CreateNewViewpoint();
        }

        #endregion

        public void OpenEditBox(OpenBoxData data)
        {
            ChangeCurrentMode(() => SectionBoxEdit_Getter(data));
            SetThisState();
        }

        private void SceneBuilder_ClippingModeChanged(bool byMapClipping)
        {
            currentMode.HandleClippingModeChanged();
        }

        public void OpenWithBoxCut(MinMax box) 
        {
            ChangeCurrentMode(() => SectionBoxModeRegular_Getter(box));
            SetThisState();
        }

        public void OpenForIssueEdit(NN<MarkerComponent> issue)
        {
        	var isClash = MarkersHelperShared.IsClash(issue.nn.data);
            if (isClash)
            {
                // For a clash, the section box is set from the issue's data only when no box cut
                // exists, so an existing box is kept.
                if (!SceneBuilder.IsBoxCutPresentProp.Value)
                {
                    context.box.SetSectionBox(issue.nn.data);
                }
            }

            // A clash is edited in box mode here; other issues use box mode only if a box cut
            // already exists.
            if (SceneBuilder.IsBoxCutPresentProp.Value || isClash)
            {
                OpenBoxWithIssue(issue);
            }
            else 
            {
                OpenPlaneWithIssue(issue);
            }
            SetThisState();
        }

        public void ClearCut() => currentMode.ClearCut();

        private void CancelIssueEdit() => LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();

        private void UpdateIssue3DWithSection(NN<MarkerComponent> issue) => LSingleton<SceneScreenLogic>.Instance.OpenEditIssue3d(issue.nn);

        public void PlaceThisSheetIn3D(SheetEditInput inputData)
        {
            // With a sheet document the viewport placement chain starts; without one, plain plane
            // regular mode opens.
            if (inputData.sheetDoc != null)
            {
                ChangeCurrentMode(() => SectionPlaneModeViewportInit_Getter(inputData));
            } else
            {
                EnterPlaneRegularMode();
            }
            SetThisState();
        }

        private void HandleClose() 
        {
            // A callback from Open takes over closing; without one, the feature state returns to
            // the scene screen.
            if (closeCallback != null) { closeCallback(); return; }
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
        }

        /// <summary>
        /// Click adapter connected while the section screen is visible. It allows no 3D tooltip and
        /// allows teleport, and only a desktop second click does anything, passing the point on to
        /// TryRepositoinCut.
        /// </summary>
        private class Clicks3DConnection : IClicks3DConnection
        {
            private SectionPlaneModel plane;

            public Clicks3DConnection(SectionPlaneModel plane)
            {
                this.plane = plane;
            }

            public bool Allows3DTooltip()
            {
                return false;
            }

            public bool AllowsTeleport()
            {
                return true;
            }

            public void HandleClick(Vector2 positionUI)
            {
               
            }

            public void HandleSecondClick(Vector2 positionUI)
            {
                // UI coordinates are converted to camera coordinates before the plane model
                // receives them.
                Vector2 position = UnityHelpersShared.AdoptUIToCamera(positionUI);
                plane.TryRepositoinCut(position);
            }

            public void HandleContextMenu(Vector2 positionUI)
            {
                
            }

            public void HandleClickVR(Ray ray)
            {
                
            }

            public void HandleHoverVR(Ray ray)
            {
                
            }

            public void HandleSecondClickVR(Ray ray)
            {
                
            }
        }
    }
}
