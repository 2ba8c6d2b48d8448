/*
 * Shared base for modal popups. Awake wires Ok and Cancel to abstract handlers, registers hotkeys
 * by the chosen consumer type, reports visibility and adds a gesture blocker. SetIsActive toggles
 * the canvas and the visible property; on opening it rebuilds the button layout and fits the
 * height to the screen, and on closing it calls OnClose. Return presses Ok, and Escape tries
 * Cancel, then a fallback button. Subclasses supply the view and handlers and may override the
 * height, gestures, triggers and fallback.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    public abstract class PopupBase : MonoBehaviour, IInteractableConsumer, IToggleConsumer, IPopupVisible
    {
        /// <summary>
        /// Constants for RefreshHeight: the reference screen height, the popup height at that
        /// screen size, and the upper clamp.
        /// </summary>
        private const float standartScreenHeight = 768;
        private const float minHeight = 658;
        private const float maxHeight = 1024;

        [SerializeField]
        private ePopupHotkeyConsumerType keyConsumerType = ePopupHotkeyConsumerType.OnlyPanels3D;
        [SerializeField]
        private bool freezePopupHeight;

        public enum ePopupHotkeyConsumerType
        {
            OnlyPanels3D, TopBlocker, None
        }

        protected abstract PopupBaseView baseView { get; }
        protected abstract void OnCloseWithOkHandler();
        protected abstract void OnCloseWithCancelHandler();

        public event Action OnInteracted;

        public bool IsActive => baseView.Canvas.enabled;
        public IGetEventedProperty<bool> VisibleProp => visibleProp;
        
        EventedProperty<bool> visibleProp = new EventedProperty<bool>();
            
        
        protected virtual void Awake()
        {
            if (this.baseView.PopupRectTransform == null)
                Debug.LogError("Popup transform is not setted");
            
            this.baseView.ButtonCancel.onClick.AddListener(OnCloseWithCancelHandler);
            this.baseView.ButtonOk.onClick.AddListener(OnCloseWithOkHandler);
            
            InitializeHotkeys();
            iGUIHelper.RegisterUI5Msg(VisibleProp);
            LSingleton<Panels3D>.Instance.AddGestureBlocker(GetGestureHandler(), GestureHandlersBuilder.Priority.AboveMenu, true);
            
            // With freezePopupHeight set, the height is refreshed neither on a resolution change
            // nor when the popup opens.
            if (!freezePopupHeight)
                Events.Subscribe<ResolutionChange>(HandleResolutionWasChanged);
        }

        private void HandleResolutionWasChanged(ResolutionChange _)
        {
            // A hidden popup skips the resize, and SetIsActive refreshes the height when it opens.
            if (IsActive)
                RefreshHeight();
        }

        /// <summary>
        /// The height changes one for one with the scaled screen height above or below 768, clamped
        /// to 0 to 1024. Example at ui3Scale 1: a 900 px screen gives 658 + 132 = 790, and a 1200
        /// px screen gives 1090, which clamps to 1024.
        /// </summary>
        protected virtual void RefreshHeight()
        {
            if (this.baseView.PopupRectTransform != null)
            {
                var extraHeight = (Screen.height / UnityHelpersShared.ui3Scale) - standartScreenHeight;
                var newHeight = minHeight + extraHeight;
                newHeight = Mathf.Clamp(newHeight, 0, maxHeight);
                this.baseView.PopupRectTransform.sizeDelta = new Vector2(this.baseView.PopupRectTransform.sizeDelta.x, newHeight);
            }
        }

        protected virtual IGestureHandler GetGestureHandler()
        {
            return baseView.GestureHandler;     // Default, can overrided for custom implementation
        }
        
        protected virtual void SetIsActive(bool value)
        {
            baseView.Canvas.enabled = value;
            visibleProp.Value = value;
            if (value)
            {
                // OnInteracted fires only when the popup opens.
                OnInteracted?.Invoke();
                LayoutRebuilder.ForceRebuildLayoutImmediate(baseView.BottomButtonsLayout);
                HelperV5.HackRefreshCanvasPixelPerfect(baseView.gameObject);

                if (!freezePopupHeight)
                    RefreshHeight();
            }
            else
            {
                OnClose();
            }
        }
        
        
        protected virtual void OnClose()
        {
            
        }
        
        // hotkeys:
        public virtual void Consume(IReusableData inputData)
        {
            // After the triggers run, all remaining input data is marked consumed, whether or not
            // a hotkey matched.
            Strategy.Consume(inputData, hotkeys);
            inputData.ConsumeAllData();
        }

        /// <summary>
        /// Filled by InitializeHotkeys, which Awake calls. Consume and Fill read it afterwards.
        /// </summary>
        IEnumerable<TriggerData> hotkeys;

        public void InitializeHotkeys()
        {
            // None registers no consumer, but the triggers are still built.
            switch (keyConsumerType)
            {
                case ePopupHotkeyConsumerType.OnlyPanels3D:
                    LSingleton<Panels3D>.Instance.AddKeyConsumer(this);
                    break;
                case ePopupHotkeyConsumerType.TopBlocker:
                    LSingleton<Input2>.Instance.RegisterBlocker(this);
                    break;
            }
            hotkeys = GetTriggers();
        }

        /// <summary>
        /// Return maps to the Ok button, and Escape goes through InvokeCancelWithFallback.
        /// </summary>
        protected virtual IEnumerable<TriggerData> GetTriggers()
        {
            List<TriggerData> result = new List<TriggerData>();
            result.Add(baseView.ButtonOk.Generate(new HotKeyConfig(KeyCode.Return)));
            result.Add(new TriggerData(
                "InvokeCancelWithFallback", InvokeCancelWithFallback, new HotKeyConfig(KeyCode.Escape)));
            return result;
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add(this.FullName());
            FillCustomConsumers(log);
            UIHelperShared.Fill(log, hotkeys, true);
        }

        /// <summary>
        /// The toggle interface reports the same canvas check as IsActive.
        /// </summary>
        bool IToggleConsumer.IsActive => baseView.Canvas.enabled;

        /// <summary>
        /// When Cancel is hidden or not interactable, this falls back to CancelFallbackButton,
        /// which is Ok by default. If both fail, it only logs an error.
        /// </summary>
        void InvokeCancelWithFallback()
        {
            var button = baseView.ButtonCancel;
            if (button.IsVisible() && button.IsInteractable())
            {
                button.onClick.Invoke();
                return;
            }

            var fallbackButton = CancelFallbackButton;
            if (fallbackButton.IsVisible() && fallbackButton.IsInteractable())
            {
                fallbackButton.onClick.Invoke();
                return;
            }

            Debug.LogError("Both Cancel and fallback(" + fallbackButton.name + ") buttons are disabled", gameObject);
        }
        
        virtual protected void FillCustomConsumers(Input2Log log)
        {
        }

        protected virtual Button CancelFallbackButton => baseView.ButtonOk;
    }
}
