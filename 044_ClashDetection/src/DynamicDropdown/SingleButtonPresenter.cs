/*
 * Presents one button with a localized caption and a click action. While its optional isActive
 * property is false, the button is hidden and reports zero height.
 */
using System;
using JetBrains.Annotations;
using ui6;
using UnityEngine.UI;

namespace DynamicDropdown
{
    public class SingleButtonPresenter : DynamicElementPresenter<SingleButtonView>
    {
        private readonly string caption;
        private readonly Action onClickHandler;
        private readonly IGetEventedProperty<bool> isActive;

        public SingleButtonPresenter(SingleButtonView prefab, Action onClickHandler, 
            string caption, IGetEventedProperty<bool> isActiveButton = null) : base(prefab, prefab.Height)
        {
            this.onClickHandler = onClickHandler;
            this.caption = caption;
            
            // A null property becomes a constant true, so the button stays visible.
            isActive = isActiveButton ?? new EventedProperty<bool>(true);
        }
        
        protected override void RefreshView()
        {
            // The stored caption goes through LocalizeString on every refresh.
            View.CaptionFiled.text = caption.LocalizeString();
        }

        protected override void SubscribeForView()
        {
            View.Button.onClick.AddListener(ClickHandler);
            aux.TypeHelperShared.SetHandlerAndCall(isActive, SetActiveView);
        }

        protected override void UnsubscribeFromView()
        {
            View.Button.onClick.RemoveListener(ClickHandler);
            isActive.OnChanged -= SetActiveView;
        }

        private void ClickHandler()
        {
            // With a null handler, clicks do nothing.
            onClickHandler?.Invoke();
        }
        
        private void SetActiveView (bool newValue)
        {
            View.GAME_OBJ.SetActive (newValue);
            // Showing the button restores the prefab height, so height sums include it again.
            height = newValue ? prefab.Height : 0;
        }
    }
}
