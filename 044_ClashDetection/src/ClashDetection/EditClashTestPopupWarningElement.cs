/*
 * Shows an optional warning with a caption and a button that runs a handler supplied on each
 * Refresh. The button listener is wired once in Awake and forwards to whatever handler the latest
 * Refresh stored.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class EditClashTestPopupWarningElement : MonoBehaviour
    {
        [SerializeField] GameObject body;
        [SerializeField] Text caption;
        [SerializeField] Button buttonShow;
        [SerializeField] Text buttonCaption;

        private Action buttonShowClickHandler;

        private void Awake()
        {
            buttonShow.onClick.AddListener(OnButtonShow_ClickHandler);
        }

        public void Refresh(string value, string buttonCaption, Action onButtonShowClicked)
        {
            buttonShowClickHandler = onButtonShowClicked;
            this.buttonCaption.text = buttonCaption;

            // A null or empty message hides the whole body and leaves the previous caption text in
            // place.
            if (string.IsNullOrEmpty(value))
            {
                SetIsEnabled(false);
            }
            else
            {
                SetIsEnabled(true);
                caption.text = value;
            }

            // The button appears only when a handler was given.
            buttonShow.gameObject.SetActive(onButtonShowClicked != null);
        }

        public void SetIsEnabled(bool value)
        {
            body.SetActive(value);
        }

        private void OnButtonShow_ClickHandler()
        {
            buttonShowClickHandler?.Invoke();
        }
    }
}
