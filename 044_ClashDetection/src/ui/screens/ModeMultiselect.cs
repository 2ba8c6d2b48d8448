using System;
using aux;
using Properties;
using SelectBox;
using UnityEngine;

namespace ui.screens
{
    /// <summary>
    /// Multiselect on the scene (ModeMultiselectView's toolbar): a 3D click adds the object to the selection or takes it
    /// out, as a Ctrl click does; the select-box toggle lets a drag select by a box without Ctrl (its help tip shows
    /// while it is on); the properties button shows or hides the selection's properties beside the scene; the issue,
    /// stamp and close buttons go to the screen. The camera keeps clear of the toolbar and the shown properties.
    /// </summary>
    public class ModeMultiselect : IMode, input2.IConsumer
    {
        public event Action OnCreateStampRequested;
        public event Action OnCreateIssueRequested;
        public event Action OnCloseRequested;

        public bool IsVisible => true;
        private readonly EventedProperty<RectOffsetStruct> cameraConnection = new EventedProperty<RectOffsetStruct>();
        IGetEventedProperty<RectOffsetStruct> IMode.cameraConnection => cameraConnection;
        private readonly EventedProperty<bool> allows3dToolbar = new EventedProperty<bool>(true);
        IGetEventedProperty<bool> IMode.Allows3dToolbar => allows3dToolbar;
        private readonly EventedProperty<bool> allows3dWalk = new EventedProperty<bool>(true);
        IGetEventedProperty<bool> IMode.Allows3dWalk => allows3dWalk;
        public IClicks3DConnection clicks3DHandler { get; } = new MultiselectClicks();

        private readonly IPropertiesFacadeConnection connection = new PropertiesViewer.DefaultPropertiesFacadeConnection();
        private readonly PropertiesSceneScreenPresenter properties;
        private ModeMultiselectView view => Singleton<ModeMultiselectView>.Instance;

        public ModeMultiselect(bool openPropertiesWindow)
        {
            properties = new PropertiesSceneScreenPresenter(connection);
            properties.OnCloseButtonClicked += () => SetPropertiesIsShowed(false);
            view.ButtonClose.onClick.AddListener(RequestClose);
            view.ButtonCreateIssue.onClick.AddListener(RequestCreateIssue);
            view.ButtonCreateStamp.onClick.AddListener(RequestCreateStamp);
            view.ButtonProperties.OnClick.AddListener(ToggleProperties);
            view.SelectBoxToggle.OnClick.AddListener(ToggleSelectBox);
            view.Canvas.enabled = true;
            SetSelectBox(true);
            SetPropertiesIsShowed(openPropertiesWindow);
        }

        public bool IgnoresStateShageTo(application.logic.ScreensEnum to) => false;
        public bool IsAllowsNavigation() => true;
        public void FinishInit() { }
        public void Tick() { }

        public void Close()
        {
            view.ButtonClose.onClick.RemoveListener(RequestClose);
            view.ButtonCreateIssue.onClick.RemoveListener(RequestCreateIssue);
            view.ButtonCreateStamp.onClick.RemoveListener(RequestCreateStamp);
            view.ButtonProperties.OnClick.RemoveListener(ToggleProperties);
            view.SelectBoxToggle.OnClick.RemoveListener(ToggleSelectBox);
            SetSelectBox(false);
            if (properties.IsActive)
                properties.Close();
            view.Canvas.enabled = false;
        }

        private void SetSelectBox(bool value)
        {
            view.SelectBoxToggle.SetState(value);
            SelectBoxManager.Instance.IsActiveOutside = value;
            if (value)
                view.SelectBoxHelpTip.TryToShow();
            else
                view.SelectBoxHelpTip.Hide();
        }

        private void SetPropertiesIsShowed(bool value)
        {
            view.ButtonProperties.SetState(value);
            if (value)
                properties.Open();
            else
                properties.Close();
            var right = value ? connection.width : 0;
            cameraConnection.Value = new RectOffsetStruct(0, right, (int)view.ToolbarRT.rect.height, 0);
        }

        private void ToggleSelectBox() => SetSelectBox(!view.SelectBoxToggle.IsOn);
        private void ToggleProperties() => SetPropertiesIsShowed(!view.ButtonProperties.IsOn);
        private void RequestClose() => OnCloseRequested?.Invoke();
        private void RequestCreateIssue() => OnCreateIssueRequested?.Invoke();
        private void RequestCreateStamp() => OnCreateStampRequested?.Invoke();

        void input2.IConsumer.Consume(input2.IReusableData inputData)
        {
            var facade = PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode);
            if (facade.IsActive)
                facade.Consume(inputData);
        }

        void input2.IConsumer.Fill(input2.Input2Log log) => PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode).Fill(log);

        /// <summary>
        /// Every click is a multiselect click; the second click and the context menu do nothing here.
        /// </summary>
        private class MultiselectClicks : IClicks3DConnection
        {
            public bool Allows3DTooltip() => true;
            public bool AllowsTeleport() => true;
            public void HandleClick(Vector2 positionUI) => Clicks3DHelper.MultiselectClick(Clicks3DHelperShared.GetHitByUIPos(positionUI));
            public void HandleSecondClick(Vector2 positionUI) { }
            public void HandleContextMenu(Vector2 positionUI) { }
            public void HandleClickVR(Ray ray)
            {
                Clicks3DHelperShared.GetHitByRay(ray, out Hit3D hit);
                Clicks3DHelper.MultiselectClick(hit);
            }
            public void HandleSecondClickVR(Ray ray) { }
            public void HandleHoverVR(Ray ray) => Clicks3DHelper.HoverVR(ray);
        }
    }
}
