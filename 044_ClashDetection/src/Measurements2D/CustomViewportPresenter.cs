/*
 * Presents one custom viewport row in a list and keeps its name, scale caption and selection in
 * step with a view. The presenter holds the CustomViewport object itself, so renaming changes that
 * data and not only the label. Selection changes raise OnIsSelectedChanged, which a list
 * controller uses to report selection outward. View clicks and toggle clicks are forwarded as this
 * presenter's events.
 */
using System;
using ui6;

namespace Measurements2D
{
    public class CustomViewportPresenter : Presenter<ViewportListElement>, IDrawableCustomHeight
    {
        public CustomViewport ViewportData;

        public bool IsSelected { get; private set; }

        public event Action OnClick;
        public event Action OnToggleClick;
        public event Action OnIsSelectedChanged;

        /// <summary>
        /// Fixed row height used by the list layout, independent of content.
        /// </summary>
        public float height => 32f;

        public CustomViewportPresenter(ViewportListElement prefab, CustomViewport data) : base(prefab)
        {
            ViewportData = data;
        }

        /// <summary>
        /// Writes the new name into ViewportData itself, so every holder of that CustomViewport
        /// sees it, then updates the label if a view is attached.
        /// </summary>
        public void SetName(string name)
        {
            ViewportData.Name = name;
            if (IsViewExist)
                View.SetName(name);
        }

        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                View.SetName(ViewportData.Name);
                RefreshScaleCaption();
                View.SetIsSelected(IsSelected);
            }
        }

        /// <summary>
        /// Raises OnIsSelectedChanged on every call, even when the value does not change, and
        /// before the view is updated.
        /// </summary>
        public void SetIsSelected(bool value)
        {
            IsSelected = value;
            OnIsSelectedChanged?.Invoke();
            if (IsViewExist)
                View.SetIsSelected(IsSelected);
        }

        /// <summary>
        /// The caption comes from the preset scale when IsUsingPresetScale is set, otherwise from
        /// the custom scale; only the chosen one is shown.
        /// </summary>
        private void RefreshScaleCaption()
        {
            var s = string.Empty;
            if (ViewportData.IsUsingPresetScale)
                s = ViewportData.PresetScale.GetCaption();
            else
                s = ViewportData.CustomScale.GetCaption();
            View.SetScaleCaption(s);
        }

        protected override void SubscribeForView()
        {
            if (IsViewExist)
            {
                View.OnClick += OnClickHandler;
                View.OnToggleClick += OnToggleClickHandler;
            }
        }

        protected override void UnsubscribeFromView()
        {
            if (IsViewExist)
            {
                View.OnClick -= OnClickHandler;
                View.OnToggleClick -= OnToggleClickHandler;
            }
        }
        private void OnClickHandler()
        {
            OnClick?.Invoke();
        }

        private void OnToggleClickHandler()
        {
            OnToggleClick?.Invoke();
        }
    }
}
