/*
 * Works as a clear button for a TextControl: clicking it empties the value and, when configured,
 * refocuses the control. The button is enabled only while there is text to clear. Callbacks are
 * attached in OnEnable and detached in OnDisable. Every focus, value or accessibility change
 * re-evaluates the button's state.
 */
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(Area))]
    public sealed class ResetTextControlAction : MonoBehaviour
    {
        [SerializeField]
        private ui.text.TextControl textControl;
        [SerializeField]
        private bool activeOnIOS = true;
        [SerializeField]
        private bool alwaysFocusUfterClear = false;
        [SerializeField]
        private bool UnfocusedIsInvisible = true;

        private Area button;

        void Awake()
        {
            button = GetComponent<Area>();
            // Only the next line is conditional. When it turns the component off, Unity skips
            // OnEnable, so nothing is subscribed.
            if( UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer)
            enabled = activeOnIOS;
        }
        void OnEnable()
        {
            Subscribe();
        }

        void OnDisable()
        {
            UnSubscribe();
        }

        void Subscribe()
        {
            button.clickCallback += Action;
            textControl.focusCallback += CheckVisibility;
            textControl.valueChangeCallback += CheckVisibility;
            textControl.unFocusCallback += CheckVisibility;
            textControl.changeAccessibilityCallback += ChangeAccessibilityHandler;
            // Runs once immediately, so the button matches the current text without waiting for an
            // event.
            CheckVisibility(textControl);
        }

        void UnSubscribe()
        {
            button.clickCallback -= Action;
            textControl.focusCallback -= CheckVisibility;
            textControl.valueChangeCallback -= CheckVisibility;
            textControl.unFocusCallback -= CheckVisibility;
            textControl.changeAccessibilityCallback -= ChangeAccessibilityHandler;
        }

        void Action()
        {
            textControl.Value = string.Empty;
            if (alwaysFocusUfterClear)
            {
                textControl.focus();
            }
        }

        void CheckVisibility(ui.text.TextControl element)
        {
            // Example: with text "abc", an active but unfocused control and UnfocusedIsInvisible
            // true, the button is disabled; focusing the control enables it.
            button.setEnabled( !string.IsNullOrEmpty(element.Value) && (!UnfocusedIsInvisible || element.Focused) && element.Active);

        }

        void ChangeAccessibilityHandler(bool isActive)
        {
            CheckVisibility(textControl);
        }
    }
}
