/*
 * Filter text box with a clear button. The button is visible only while the text is non-empty;
 * user edits and non-silent sets raise OnFilterValueChanged through the field's change callback,
 * and clearing also raises OnFilterValueCleared. Silent sets update the button without raising any
 * event.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class SimpleFilterViewImpl7 : MonoBehaviour, IFilterView
    {
        [SerializeField] private InputField inputField;
        [SerializeField] private Button buttonClear;

        public event Action OnFilterValueChanged;
        public event Action OnFilterValueCleared;

        public string Value
        {
            get => inputField.text;
            set => SetValue(value, false);
        }

        public string ValueSilent
        {
            get => inputField.text;
            set => SetValue(value, true);
        }

        public bool Interactable
        {
            get => inputField.interactable;
            set => inputField.interactable = value;
        }

        public int CharacterLimit
        {
            get => inputField.characterLimit;
            set => inputField.characterLimit = value;
        }

        public bool WasCanceledByUnity => inputField.wasCanceled;
        public bool IsFocused => inputField.isFocused;

        private void Awake()
        {
            inputField.onValueChanged.AddListener(FieldValueChangedHandler);
            buttonClear.onClick.AddListener(ButtonClearClickHandler);

            // Runs the handler once for the initial text so the clear button starts with the right
            // visibility; this also raises OnFilterValueChanged for any listener already
            // subscribed.
            FieldValueChangedHandler(inputField.text);
        }

        private void SetValue(string value, bool silent)
        {
            if (silent)
            {
                inputField.SetTextWithoutNotify(value);
            }
            else
            {
                inputField.text = value;
            }

            // The silent branch gets no callback, so the button is refreshed here for both
            // branches; in the non-silent case this repeats the refresh already done by the
            // handler.
            RefreshButtonClearVisibility();
        }

        public void Focus()
        {
            inputField.ActivateInputField();
        }

        public void Clear()
        {
            // When the text was non-empty, this raises OnFilterValueChanged through the field's
            // callback before OnFilterValueCleared is raised below.
            SetValue(null, false);
            OnFilterValueCleared?.Invoke();
        }

        private void FieldValueChangedHandler(string newValue)
        {
            RefreshButtonClearVisibility();
            OnFilterValueChanged?.Invoke();
        }

        private void RefreshButtonClearVisibility()
        {
            buttonClear.gameObject.SetActive(!Value.IsNullOrEmpty());
        }

        private void ButtonClearClickHandler()
        {
            Clear();
        }
    }
}
