/*
 * Shows the 3D panels beside the scene view and relays their requests, such as creating an issue
 * or a stamp, to the owner through its own events. The constructor sets up click handling,
 * subscribes, opens the panels, applies OpenData and then computes the camera area, and Close
 * unsubscribes and closes the panels. When the panels' 3D area size or the screen resolution
 * changes, the camera area is recomputed on the next Tick rather than at once. Input goes to the
 * panels, and navigation is blocked while a panel is being dragged.
 */
using System;
using System.Collections.Generic;
using static HelperV5;
using UnityEngine;
using static ui.screens.ModePanels3D;

namespace ui.screens {
    public class ModePanels3D : IMode, input2.IConsumer {
        public event Action          OnCreateIssue;
        public event Action          OnStampsClick;
        public event Action<IPostSelectionCountStrategy> OnCreateIssueFromSI;
        public event Action<IPostSelectionCountStrategy> OnCreateStampFromSI;

        public event Action OnRequestOpenMultiselectMode;

        public  bool IsVisible => true;
        private readonly EventedProperty<RectOffsetStruct> cameraConnection;

        private readonly EventedProperty<bool> Allows3dToolbar = new EventedProperty<bool>(true);
        IGetEventedProperty<bool> IMode.Allows3dToolbar => Allows3dToolbar;
        private readonly EventedProperty<bool> Allows3dWalk = new EventedProperty<bool>(true);
        IGetEventedProperty<bool> IMode.Allows3dWalk => Allows3dWalk;

        public IClicks3DConnection clicks3DHandler { get; private set; }

        IGetEventedProperty<RectOffsetStruct> IMode.cameraConnection => cameraConnection;

        private Context context;
        private Panels3D panels3d => context.panels3d;

        /// <summary>
        /// Optional start-up settings, each applied only when present or set; an empty
        /// ClashTestGuid means the clash detection panel is not opened.
        /// </summary>
        public struct OpenData {
            public  FindItems.Params?            findItemsParams;          // Optional.
            public  SelectionInspector.Params?   selectionInspectorParams; // -//-
            public  Guid ClashTestGuid;
            public  long ClashNumber;
            public  bool openOrExpandViewpoints;
        }

        public ModePanels3D(Context context, OpenData data) {
            this.context = context;
            // Starts with its default value and is filled by RefreshCameraArea at the end of the
            // constructor, once the panels are open.
            cameraConnection = new EventedProperty<RectOffsetStruct>();
            InitClicksHandler();
            Subscribe();
            // Opened before ProcessOpenData and RefreshCameraArea, both of which act on the open
            // panels.
            panels3d.Open();
            ProcessOpenData(data);
            RefreshCameraArea();
        }

        public bool IgnoresStateShageTo(application.logic.ScreensEnum to) => false;

        public bool IsAllowsNavigation() { return !panels3d.IsDragging(); }

        public void Close() {
            Unsubscribe();
            panels3d.Close();
        }

        public void FinishInit() { }

        /// <summary>
        /// Set by the size and resolution handlers; Tick clears it and refreshes once, so several
        /// changes within one frame lead to a single refresh.
        /// </summary>
        bool updateCameraAreaNextFrame;
        public void Tick() {
            if (updateCameraAreaNextFrame) {
                updateCameraAreaNextFrame = false;
                RefreshCameraArea();
            }
        }

        private void InitClicksHandler() {
            var handler = new Clicks3DConnectionDefault();
            handler.OnSecondClick += Clicks3DHandler_OnSecondClick;
            handler.OnContextMenu += Clicks3DHandler_OnContextMenu;
            clicks3DHandler = handler;
        }

        private void ProcessOpenData(OpenData data) {
            if (data.findItemsParams.HasValue) {
                panels3d.ApplyFindItemsParams(data.findItemsParams.Value);
            }
            if (data.selectionInspectorParams.HasValue) {
                // Selection inspector parameters go through a static call on Panels3D rather than
                // the instance.
                Panels3D.ApplySelectionInspectorParams(data.selectionInspectorParams.Value);
            }
            if (data.openOrExpandViewpoints) {
                panels3d.Open_Viewpoints();
            }
            // ClashNumber is used only together with a non-empty ClashTestGuid.
            if (!data.ClashTestGuid.Equals(Guid.Empty)) {
                panels3d.Open_ClashDetection(data.ClashTestGuid, data.ClashNumber);
            }
        }

        
        private void Clicks3DHandler_OnSecondClick() {
            // Hands the properties opener to SecondClickStrategy, which decides when to run it.
            Clicks3DHelper.SecondClickStrategy(() => { panels3d.Open_Properties(); });
        }
        
        private void Clicks3DHandler_OnContextMenu(Vector2 positionUI) {
            ContextMenuHelper.ClickAndShowContextMenu(positionUI, ContextMenuActionsGetter);
        }

        /// <summary>
        /// Builds the context menu for a 3D hit: properties opens the panel here, multiselect goes
        /// to the owner through OnRequestOpenMultiselectMode, and test fit is shown.
        /// </summary>
        private List<ContextMenu_3D.DropdownActon> ContextMenuActionsGetter(Hit3D hit) {
            return ContextMenuHelper.Get3DMenuActions(hit, 
                showPropertiesAction: () => { panels3d.Open_Properties(); },
                openMultiselectModeAction: () => { OnRequestOpenMultiselectMode?.Invoke(); }, 
                showTestFit: true);
        }


        private void Subscribe()
        {
            panels3d.OnCreateIssue += Toolbar_OnCreateIssue;
            panels3d.OnStampsClick += Toolbar_OnStampsClick;
            panels3d.On3dSizeChanged += Panels3d_On3dSizeChanged;
            panels3d.OnCreateIssueFromSI += Panels3d_OnCreateIssueFromSI;
            panels3d.OnCreateStampFromSI += Panels3d_OnCreateStampFromSI;
            // Every subscription here has a matching removal in Unsubscribe, which Close calls.
            Events.Subscribe<ResolutionChange>(HandleResolutionChanged);
        }

        private void Unsubscribe()
        {
            panels3d.OnCreateIssue -= Toolbar_OnCreateIssue;
            panels3d.OnStampsClick -= Toolbar_OnStampsClick;
            panels3d.On3dSizeChanged -= Panels3d_On3dSizeChanged;
            panels3d.OnCreateIssueFromSI -= Panels3d_OnCreateIssueFromSI;
            panels3d.OnCreateStampFromSI -= Panels3d_OnCreateStampFromSI;
            Events.Unsubscribe<ResolutionChange>(HandleResolutionChanged);
        }

        private void HandleResolutionChanged(ResolutionChange e)
        {
            // The panels react to the new resolution now, while the camera area is refreshed on
            // the next Tick.
            panels3d.HandleResolutionChanged();
            updateCameraAreaNextFrame = true;
        }


        private void Panels3d_On3dSizeChanged() {
            updateCameraAreaNextFrame = true;
        }

        private void RefreshCameraArea() {
            cameraConnection.Value = panels3d.GetCameraArea();
        }
        
        private void Panels3d_OnCreateStampFromSI(IPostSelectionCountStrategy sel)
        {
            OnCreateStampFromSI?.Invoke(sel);
        }

        private void Panels3d_OnCreateIssueFromSI(IPostSelectionCountStrategy sel)
        {
            OnCreateIssueFromSI?.Invoke(sel);
        }

        private void Toolbar_OnCreateIssue()
        {
            OnCreateIssue?.Invoke();
        }

        private void Toolbar_OnStampsClick()
        {
            OnStampsClick?.Invoke();
        }



        /// <summary>
        /// Input goes to the panels here, whereas the editor modes leave both consumer methods
        /// empty.
        /// </summary>
        void input2.IConsumer.Consume(input2.IReusableData inputData) => input2.Input2.Consume(inputData, panels3d);
        void input2.IConsumer.Fill(input2.Input2Log log) => input2.Input2.Fill(log, panels3d);
    }
}
