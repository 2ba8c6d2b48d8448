/*
 * Wraps one selectable option row: a multistate element carries the option's state and raises
 * events on click, and Repaint sets state, read-only blocking and the warning marker together from
 * outside.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace settings.transfer
{
    public class OptionPicker : MonoBehaviour
    {
        [Header("Common")]
        [SerializeField]
        private CanvasGroup blocker;
        [SerializeField]
        private MultistateArea5 interactiveElement;

        [Header("Warning display")]
        [SerializeField]
        private Text titleElement;
        [SerializeField]
        private Area5 warningElement;
        [SerializeField]
        private Color warningTextColor;
        [SerializeField]
        private Color normalTextColor;

        /// <summary>
        /// State 1 is the only value read as on.
        /// </summary>
        public bool IsOn => interactiveElement.State == 1;

        public event Action OnWarningClicked;
        public event Action OnClicked;
        public event Action OnBlockedClicked;

        private void Start()
        {
            // Clicks in state 2 go to OnBlockedClicked and every other state raises OnClicked, so
            // listeners never get both from one click.
            interactiveElement.Area.onPointerClickWasOccurred += data =>
            {
                if (interactiveElement.State == 2)
                    OnBlockedClicked?.Invoke();
                else
                    OnClicked?.Invoke();
            };

            warningElement.onPointerClickWasOccurred += data =>
            {
                OnWarningClicked?.Invoke();
            };
        }

        /// <summary>
        /// Read-only mode disables the blocker canvas group, and a warning both shows the warning
        /// element and switches the title to the warning color.
        /// </summary>
        public void Repaint(int state, bool isReadonly, bool hasWarning)
        {
            blocker.interactable = !isReadonly;
            interactiveElement.State = state;
            warningElement.gameObject.SetActive(hasWarning);

            if (hasWarning)
                titleElement.color = warningTextColor;
            else
                titleElement.color = normalTextColor;
        }
    }
}
