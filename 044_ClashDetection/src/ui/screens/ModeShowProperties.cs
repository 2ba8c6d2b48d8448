using System;
using aux;
using System.Collections.Generic;
using static ralveto.Project.Props5;

namespace ui.screens
{
    /// <summary>
    /// The selection's properties beside the scene (PropertiesCanvasViewer and its toolbar, through PropertiesCanvas):
    /// opened with the properties panel shown; the back button closes the mode, the toolbar's toggle shows or hides the
    /// panel, the issue and stamp buttons and the panel's search-set requests go to the screen, its find-same request
    /// finds the objects with those values. The 3D second click shows the panel, the context menu shows it or opens
    /// the multiselect mode. The camera keeps clear of the toolbar and the shown panel.
    /// </summary>
    public class ModeShowProperties : IMode, input2.IConsumer
    {
        public event Action OnRequestClose;
        public event Action<List<AttribValue>> CreateNewSearchSetRequested;
        public event Action<List<AttribValue>> AddToCurrentSearchSetRequested;
        public event Action OnCreateStamp;
        public event Action OnCreateIssue;
        public event Action OnRequestOpenMultiselectMode;

        public bool IsVisible => true;
        private readonly EventedProperty<RectOffsetStruct> cameraConnection = new EventedProperty<RectOffsetStruct>();
        IGetEventedProperty<RectOffsetStruct> IMode.cameraConnection => cameraConnection;
        private readonly EventedProperty<bool> allows3dToolbar = new EventedProperty<bool>(true);
        IGetEventedProperty<bool> IMode.Allows3dToolbar => allows3dToolbar;
        private readonly EventedProperty<bool> allows3dWalk = new EventedProperty<bool>(true);
        IGetEventedProperty<bool> IMode.Allows3dWalk => allows3dWalk;
        public IClicks3DConnection clicks3DHandler { get; }

        private PropertiesCanvas canvas => LSingleton<PropertiesCanvas>.Instance;
        private PropertiesCanvasViewer viewer => Singleton<PropertiesCanvasViewer>.Instance;

        public ModeShowProperties()
        {
            var handler = new Clicks3DConnectionDefault();
            handler.OnSecondClick += () => Clicks3DHelper.SecondClickStrategy(ShowPropertiesWindow);
            handler.OnContextMenu += position => ContextMenuHelper.ClickAndShowContextMenu(position, hit =>
                ContextMenuHelper.Get3DMenuActions(hit, ShowPropertiesWindow, () => OnRequestOpenMultiselectMode?.Invoke()));
            clicks3DHandler = handler;

            viewer.OnRequestClose += Viewer_OnRequestClose;
            viewer.CreateNewSearchSetRequested += Viewer_CreateNewSearchSetRequested;
            viewer.AddToCurrentSearchSetRequested += Viewer_AddToCurrentSearchSetRequested;
            viewer.FindSamePropRequested += Viewer_FindSamePropRequested;
            viewer.OnRefreshCameraRequested += RefreshCameraArea;
            canvas.OnCreateIssue += Canvas_OnCreateIssue;
            canvas.OnCreateStamp += Canvas_OnCreateStamp;
            viewer.SetIsVisible(true);
            ShowPropertiesWindow();
        }

        public bool IgnoresStateShageTo(application.logic.ScreensEnum to) => false;
        public bool IsAllowsNavigation() => true;
        public void FinishInit() { }
        public void Tick() { }

        public void Close()
        {
            viewer.OnRequestClose -= Viewer_OnRequestClose;
            viewer.CreateNewSearchSetRequested -= Viewer_CreateNewSearchSetRequested;
            viewer.AddToCurrentSearchSetRequested -= Viewer_AddToCurrentSearchSetRequested;
            viewer.FindSamePropRequested -= Viewer_FindSamePropRequested;
            viewer.OnRefreshCameraRequested -= RefreshCameraArea;
            canvas.OnCreateIssue -= Canvas_OnCreateIssue;
            canvas.OnCreateStamp -= Canvas_OnCreateStamp;
            canvas.TogglePropertiesWindow(false);
            viewer.SetIsVisible(false);
        }

        private void ShowPropertiesWindow() => canvas.TogglePropertiesWindow(true);

        private void RefreshCameraArea()
        {
            var right = canvas.IsPropShowed ? viewer.GetConnection().width : 0;
            cameraConnection.Value = new RectOffsetStruct(0, right, PropertiesCanvasViewer.TopToolbarHeight, 0);
        }

        private void Viewer_OnRequestClose() => OnRequestClose?.Invoke();
        private void Viewer_CreateNewSearchSetRequested(List<AttribValue> list) => CreateNewSearchSetRequested?.Invoke(list);
        private void Viewer_AddToCurrentSearchSetRequested(List<AttribValue> list) => AddToCurrentSearchSetRequested?.Invoke(list);
        private void Viewer_FindSamePropRequested(List<AttribValue> list) => HelperV5.FindSameProps(list, true, true);
        private void Canvas_OnCreateIssue() => OnCreateIssue?.Invoke();
        private void Canvas_OnCreateStamp() => OnCreateStamp?.Invoke();

        void input2.IConsumer.Consume(input2.IReusableData inputData) => canvas.Consume(inputData);
        void input2.IConsumer.Fill(input2.Input2Log log) => canvas.Fill(log);
    }
}
