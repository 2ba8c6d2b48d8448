/*
 * A toggle interactable backed by a Button. Clicks are forwarded to clickCallback. The
 * interactable state goes to a child CanvasGroup when one exists, and otherwise to the button.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui5
{
    public class ButtonToggle5 : ToggleInteractable5
    {
        [SerializeField] private Button _button;
        private bool wasPrinted = false;
        /// <summary>
        /// Searches this object first and then its children, caching the result. The missing-button
        /// error is logged only once per instance.
        /// </summary>
        private Button button
        {
            get
            {
                if (_button == null)
                    _button = GetComponent<Button>();
                if (_button == null)
                    _button = GetComponentInChildren<Button>();
                
                if (_button == null && !wasPrinted)
                {
                    Debug.LogErrorFormat("_______________ button component missing\n{0}", this.FullName());
                    wasPrinted = true;
                }

                return _button;
            }
        }
        bool isItFirstCanvasGroupSearch = true;
        private CanvasGroup _canvasGroup;
        private CanvasGroup CanvasGroup
        {
            get
            {
                // The child search runs only once, so a CanvasGroup added later is never found.
                if (_canvasGroup == null &&  isItFirstCanvasGroupSearch)
                {
                   
                        _canvasGroup = GetComponentInChildren<CanvasGroup>();
                        isItFirstCanvasGroupSearch = false;
                }

                return _canvasGroup;
            }
        }


        /// <summary>
        /// Raised by the Button's click and by FireOnClick. RemoveAllClickListeners drops every
        /// subscriber at once.
        /// </summary>
        public event Action clickCallback;

        public void RemoveAllClickListeners()
        {
            clickCallback = null;
        }
        
        public RectTransform Rect => button.transform as RectTransform;

        protected override void OnValidate()
        {
            base.OnValidate();
        }

        protected override void Awake()
        {
            base.Awake();
            button.onClick.AddListener(OnClick);
        }

        private void OnClick()
        {
            clickCallback?.Invoke();
        }

        protected override void RefreshView()
        {
            // A CanvasGroup takes precedence because its interactable flag covers all nested
            // selectables. The button itself is then left untouched.
            if (CanvasGroup != null)
            {
                CanvasGroup.interactable = _interactable;
            }
            else if (button != null)
            {
                button.interactable = _interactable;
            }
        }

        public bool IsVisible() => UIHelper.IsVisible(button);

        public void FireOnClick() => OnClick();
    }
}
