/*
 * Wraps a Unity InputField and reports its state through events: text edits raise ValueChanged and
 * ViewRefreshed, focus is polled each frame and raised as FocusChanged, and IsFilled tracks
 * whether the text is non-empty. A silent SetValue bypasses the field's change callback and raises
 * only ViewRefreshed.
 */
using System;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class InputField7 : MonoBehaviour
    {
        /// <summary>
        /// Serialized so it can be set in the inspector, where OnValidate raises FocusChanged with
        /// it; at runtime Update overwrites it with the field's actual focus.
        /// </summary>
        [SerializeField] private bool isFocused;

        [SerializeField] private bool topLabelIsShown;
        [SerializeField] private bool bottomLabelIsShown;

        [SerializeField] protected InputField inputField;
        [SerializeField] private LayoutElement layoutElement;
        [SerializeField] private GameObject topLabelArea;
        [SerializeField] private GameObject bottomLabelArea;
        [SerializeField] private InteractableBehaviour interactableBehaviour;


        public event Action<bool> FocusChanged;
        public event Action<string> ValueChanged;
        public event Action ViewRefreshed;

        public string Value => inputField.text;
        public bool IsFocused => isFocused;
        public bool IsFilled { get; private set; }
        public InputField InputField => inputField;
        public bool IsInteractable => interactableBehaviour.IsInteractable;

        public void SetInteractable(bool value)
        {
            interactableBehaviour.SetInteractable(value);
        }

        protected virtual void Awake()
        {
            inputField.onValueChanged.AddListener(OnInputFieldValueChanged);
        }

        public void SetValue(string text, bool silent = false)
        {
            // Set before either branch because the silent branch gets no value-changed callback to
            // update it.
            IsFilled = !string.IsNullOrEmpty(text);

            if (silent)
            {
                inputField.SetTextWithoutNotify(text);

                ViewRefreshed?.Invoke();
                return;
            }

            // Assigning text fires the field's onValueChanged when the text differs, which reaches
            // OnInputFieldValueChanged and raises ValueChanged and ViewRefreshed.
            inputField.text = text;
        }

        private void OnValidate()
        {
            UpdateAdditionalLabelsVisibility();
            UpdateFocus(isFocused);
        }

        private void OnInputFieldValueChanged(string value)
        {
            IsFilled = !string.IsNullOrEmpty(value);
            ValueChanged?.Invoke(value);
            ViewRefreshed?.Invoke();
        }

        private void Update()
        {
            // InputField offers no focus event here, so its focus is compared with the cached flag
            // every frame and FocusChanged is raised only on a change.
            if (inputField.isFocused == isFocused) return;

            UpdateFocus(inputField.isFocused);
        }

        private void UpdateFocus(bool value)
        {
            isFocused = value;
            FocusChanged?.Invoke(isFocused);
        }

        private void UpdateAdditionalLabelsVisibility()
        {
            topLabelArea.SetActive(topLabelIsShown);
            bottomLabelArea.SetActive(bottomLabelIsShown);
        }
    }
}
