/*
 * Backs a filter text field with a clear button. Typing raises OnFilterValueChanged and keeps the
 * clear button enabled only while the text is not empty. Clearing empties the field and raises
 * OnFilterValueCleared. The listeners are attached in Start, so text set before Start raises no
 * events.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ui6 {

    public class SimpleFilterViewImpl6 : MonoBehaviour, IFilterView {

        [SerializeField]
        private InputField inputField;

        [SerializeField]
        private Button clearButton;

        public event Action OnFilterValueChanged;
        public event Action OnFilterValueCleared;

        /// <summary>
        /// Для поля без лимита. Отслеживает отмену фокуса нажатием на Esc.
        /// </summary>
        public bool WasCanceledByUnity => inputField.wasCanceled;

        /// <summary>
        /// В фокусе ли мы.
        /// </summary>
        public bool IsFocused => inputField.isFocused;

        public string Value {
            get => inputField.text;
            set => inputField.text = value;
        }


        /// <summary>
        /// Sets the text without firing the field's change event, so OnFilterValueChanged is not
        /// raised. It updates the clear button itself, because HandleInputValueChanged does not
        /// run.
        /// </summary>
        public string ValueSilent {
            get => Value;
            set {
                inputField.SetTextWithoutNotify(value);
                clearButton.interactable = !string.IsNullOrEmpty(value);
            }
        }

        public bool Interactable {
            get => inputField.interactable;
            // Sets the field and the clear button together, so re-enabling makes the clear button
            // interactable even when the field is empty.
            set => inputField.interactable = clearButton.interactable = value;
        }

        public int CharacterLimit {
            get => inputField.characterLimit;
            set => inputField.characterLimit = value;
        }


        public void Focus() {
            inputField.ActivateInputField();
        }


        /// <summary>
        /// When the field held text, emptying it fires the change handler first, so listeners get
        /// OnFilterValueChanged before OnFilterValueCleared.
        /// </summary>
        public void Clear() {
            inputField.text = string.Empty;
            OnFilterValueCleared?.Invoke();
        }

        private void Start() {
            inputField.onValueChanged.AddListener(HandleInputValueChanged);
            clearButton.onClick.AddListener(HandleClearButtonClick);

            // Single-line fields get a validator that removes newline characters from the input.
            if (inputField.lineType == InputField.LineType.SingleLine) {
                inputField.onValidateInput = HelperV5.InputFieldValidator_RemoveNewLine;
            }

        }

        private void HandleClearButtonClick() {
            Clear();
        }

        private void HandleInputValueChanged(string value) {
            clearButton.interactable =  !string.IsNullOrEmpty(value);
            OnFilterValueChanged?.Invoke();
        }
    }

}
