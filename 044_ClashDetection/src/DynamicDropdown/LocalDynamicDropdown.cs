/*
 * Dropdown that creates a model's drawables under Root and sizes Root to fit them. Show first
 * releases what was shown before, then subscribes Hide to the model's hotkey close event. It
 * creates each drawable under Root, sizes Root, and finally marks the model active and expands.
 * Hide reverses these steps, and the canvas is enabled only while the dropdown is expanded.
 */
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicDropdown
{
    public class LocalDynamicDropdown : ui6.Dropdown
    {
        [field: SerializeField] public RectTransform Root { get; private set; }
        public bool UseAvailableHeight { get; set; }
        
        [SerializeField] private VerticalLayoutGroup layoutGroup;
        [SerializeField] private Canvas canvas;
        
        /// <summary>
        /// Holds the drawables created by the current Show. They are released and cleared before
        /// each new Show and on Hide.
        /// </summary>
        private readonly List<IDrawable> drawables = new List<IDrawable>();
        private IDynamicDropdownModel currentModel;
        
        public void Show(IDynamicDropdownModel model, int availableHeight = 0)
        {
            // Releasing the previous model first means a repeated Show does not leave old
            // drawables or a stale Hide subscription behind.
            UnSubscribeAndRelease();
            
            currentModel = model;
            Subscribe();
            
            foreach (var drawable in model.DrawablesEnumerator)
            {
                drawable.Create(Root);
                drawables.Add(drawable);
            }
            
            RefreshHeight(availableHeight);
            
            currentModel.IsActive = true;
            Expanded = true;
        }
        public void Hide()
        {
            // This requires a prior Show, because currentModel is null until then.
            currentModel.IsActive = false;
            Expanded = false;
            UnSubscribeAndRelease();
        }

        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                // The old state is compared before assigning, so the pixel-perfect refresh runs
                // only on a false-to-true change and not when true is set again.
                var needHackReload = Expanded != value;
                base.Expanded = value;
                canvas.enabled = value;
                if (needHackReload && Expanded)
                {
                    HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);
                }
            }
        }

        public void RefreshHeight(int availableHeight)
        {
            if (currentModel == null)
            {
                Debug.LogError("Forgot to unsubscribe from the event");
                return;
            }
            
            // The height is the padding plus each drawable's height plus one spacing per drawable.
            // For example, padding 4 and 4 with two items of 30 and spacing 2 gives 8 + 32 + 32 =
            // 72.
            float childHeight =
                layoutGroup.padding.top + layoutGroup.padding.bottom;
            
            foreach (var model in currentModel.DrawablesEnumerator)
            {
                childHeight += model.height + layoutGroup.spacing;
            }

            var maxHeight = Mathf.Min(childHeight, currentModel.MaxAllowedHeight);
            // With UseAvailableHeight, availableHeight is used as is, even when it is 0. Otherwise
            // 0 means there is no outside limit and a positive value caps the result. For example,
            // with content 72 and max 200, available 50 gives 50 and available 0 gives 72.
            var height = UseAvailableHeight
                ? availableHeight
                : availableHeight == 0 ? maxHeight : Mathf.Min(availableHeight, maxHeight);

            Root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        private void Subscribe()
        {
            currentModel.CloseEventProvider.CloseFromHotKeys += Hide;
        }

        private void UnSubscribeAndRelease()
        {
            // This is null only before the first Show.
            if (currentModel != null)
            {
                currentModel.CloseEventProvider.CloseFromHotKeys -= Hide;
            }

            foreach (var drawable in drawables)
            {
                drawable.Release();
            }
            
            drawables.Clear();
        }
    }
}
