/*
 * Text entry for new tags that polls its inner field every frame rather than relying only on field
 * events. Update reports text changes through OnValueChanged and reapplies focus when the field
 * becomes active. It also tracks the on-screen keyboard through a three-state machine that raises
 * OnTouchScreenKeyboardClosed once per close. Focus is driven from outside through SetIsFocused.
 * Backspace on empty text and an edit canceled while focused are passed back out as requests
 * rather than handled here.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using aux;
using TouchScreenKeyboard = UnityEngine.TouchScreenKeyboard;

namespace ui7.tagsEditor
{
    public class TagInputField : MonoBehaviour
    {
        [SerializeField]
        private RectTransform container;
        
        [SerializeField]
        private InputFieldV2 inputField;

        [SerializeField] 
        private Text textComponent;

        /// <summary>
        /// Text as of the last Update, not the live field text.
        /// </summary>
        public string Value => lastValue;
        public Text TextComponent => textComponent;
        
        /// <summary>
        /// Whether the field was active in the previous frame; used to detect the frame in which it
        /// becomes active.
        /// </summary>
        private bool fieldActiveWas;
        private string lastValue;

        private bool isFocused;

        /// <summary>
        /// Closed while unfocused, WaitForKeyboard right after focus is gained, and Opened once the
        /// touch keyboard is active.
        /// </summary>
        private KeyboardStates keyboardState;
        private enum KeyboardStates
        {
            Closed,
            Opened,
            WaitForKeyboard
        }

        public event Action OnValueChanged;
        public event Action UnfocusRequest;
        public event Action RemovePrevTagRequest;
        public event Action<UnityEngine.TouchScreenKeyboard.Status> OnTouchScreenKeyboardClosed;
        
        private void Awake()
        {
            // Tag text is capped at 120 characters.
            inputField.characterLimit = 120;
            
            inputField.DisableDefaultDeactivateFieldBehaviour = true;

            inputField.KeysHandlers += this.HandleInputFieldKeys;
            inputField.onEndEdit.AddListener(this.InputFieldEndEdit);
        }

        private void OnDisable()
        {
            // Resetting this makes the first Update after re-enabling treat an active field as
            // newly activated.
            this.fieldActiveWas = false;
        }

        private void Update()
        {
            // Keyboard state is refreshed first, so a keyboard close is reported before this
            // frame's text change.
            this.RefreshKeyboardState();
            
            var active = inputField.IsActive();
            // Only the switch to active triggers a refocus; becoming inactive is just recorded.
            if (active != this.fieldActiveWas)
            {
                this.fieldActiveWas = active;
                if (active)
                {
                    this.OnInputFieldActivated();
                }
            }

            if (this.isFocused)
            {
                this.FixInputFieldCaretPosition();
            }
            
            // lastValue starts null, so the first Update raises OnValueChanged whenever the field
            // text is non-null, even if it is empty. After that the event fires at most once per
            // frame, however many characters changed.
            if (this.lastValue != inputField.text)
            {
                this.lastValue = inputField.text;
                this.OnValueChanged?.Invoke();
            }
        }
        public void SetPosition(float x, float y)
        {
            container.anchoredPosition = new Vector2(x, -y);
        }

        public void SetWidth(float width)
        {
            container.sizeDelta = new Vector2(width, container.sizeDelta.y);
        }

        /// <summary>
        /// Repeated calls with the same value do nothing. Gaining focus selects the field and
        /// starts waiting for the touch keyboard. Losing focus deactivates the field, and the next
        /// Update sets the keyboard state to Closed.
        /// </summary>
        public void SetIsFocused(bool value)
        {
            if (this.isFocused == value)
            {
                return;
            }

            this.isFocused = value;
            this.RefreshInputFieldIsFocused();

            if (value)
            {
                this.StartWaitForKeyboard();
            }
        }

        public void Clear()
        {
            this.inputField.text = string.Empty;
        }

        private void RefreshInputFieldIsFocused()
        {
            if (this.isFocused)
            {
                // Focus is applied by calling the field's OnSelect with event data from the
                // current EventSystem.
                this.inputField.OnSelect(new BaseEventData(EventSystem.current));
            }
            else
            {
                this.inputField.ForceDeactivateInputField();
            }
        }
        
        private void StartWaitForKeyboard()
        {
            this.ChangeKeyboardState(KeyboardStates.WaitForKeyboard);
        }

        /// <summary>
        /// Both checks run in one pass. A keyboard that is active but not Visible therefore moves
        /// from WaitForKeyboard to Opened and straight back to Closed in the same frame.
        /// </summary>
        private void RefreshKeyboardState()
        {
            if (this.isFocused == false)
            {
                this.ChangeKeyboardState(KeyboardStates.Closed);
                return;
            }

            var keyboard = this.inputField.touchScreenKeyboard;
            if (this.keyboardState == KeyboardStates.WaitForKeyboard)
            {
                if (keyboard is not null && keyboard.active)
                {
                    this.ChangeKeyboardState(KeyboardStates.Opened);
                }
            }

            if (this.keyboardState == KeyboardStates.Opened)
            {
                // A missing keyboard is reported as Canceled; otherwise the keyboard's own status,
                // such as Done or LostFocus, is passed on.
                if (keyboard is null || keyboard.status != TouchScreenKeyboard.Status.Visible)
                {
                    if (keyboard is not null)
                    {
                        this.OnTouchScreenKeyboardClosed?.Invoke(keyboard.status);
                    }
                    else
                    {
                        this.OnTouchScreenKeyboardClosed?.Invoke(TouchScreenKeyboard.Status.Canceled);
                    }

                    this.ChangeKeyboardState(KeyboardStates.Closed);
                }
            }
        }

        private void ChangeKeyboardState(KeyboardStates state)
        {
            this.keyboardState = state;
        }
        
        /// <summary>
        /// If the field becomes active while this component is unfocused, this deactivates it
        /// again.
        /// </summary>
        private void OnInputFieldActivated()
        {
            this.RefreshInputFieldIsFocused();
        }

        /// <summary>
        /// The early return avoids sending a new selection when the field already holds it.
        /// </summary>
        public void RefreshInputFieldIsSelectedState()
        {
            var currentSelected = EventSystem.current.currentSelectedGameObject;
            if (currentSelected == this.inputField.gameObject)
            {
                return; // already selected
            }

            EventSystem.current.SetSelectedGameObject(this.inputField.gameObject, new BaseEventData(EventSystem.current));
        }

        /// <summary>
        /// Returns true for a Backspace that requested a previous-tag removal and for Return or
        /// KeypadEnter, and false for any other key; continueEdit is always left true.
        /// </summary>
        private bool HandleInputFieldKeys(Event e, out bool continueEdit)
        {
            var changed = false;
            continueEdit = true;
            
            switch (e.keyCode)
            {
                case KeyCode.Backspace: 
                    changed |= this.HandleBackspace();
                    break;
                
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    changed = true;
                    break;
            }

            return changed;
        }
        
        /// <summary>
        /// Checks the text as of the last Update. Backspace on "a" just deletes the character, and
        /// only a further Backspace on the now empty text asks to remove the previous tag.
        /// </summary>
        private bool HandleBackspace()
        {
            if (this.Value.IsNullOrEmpty())
            {
                this.RemovePrevTagRequest?.Invoke();
                return true;
            }

            return false;
        }

        private void InputFieldEndEdit(string value)
        {
            // Ignored when unfocused, so the deactivation done by SetIsFocused(false) raises no
            // request.
            if (isFocused)
            {
                if (this.inputField.wasCanceled)
                {
                    this.UnfocusRequest?.Invoke();
                }

                // Reselecting keeps the field the selected object after the edit ends while this
                // component is focused.
                this.RefreshInputFieldIsSelectedState();
            }
        }
        

        private void FixInputFieldCaretPosition()
        {
            aux.TypeHelperShared.LogTask("REV-22225");
            var textGenerator = inputField.textComponent.cachedTextGenerator;
            var c0 = textGenerator.characters[0];
            // Left edge of the first character, divided by the UI scale to get layout units.
            var textOffset = (c0.cursorPos.x - c0.charWidth) / UnityHelpersShared.ui3Scale;

            // Half the container width, negated: a 200-unit container gives -100.
            var inputFieldOffset = container.rect.width / -2.0f;

            // If the text starts right of that edge, e.g. -80 against -100, its vertices are
            // rebuilt.
            if (textOffset > inputFieldOffset)
            {
                // Dirty text covers offset change
                inputField.textComponent.SetVerticesDirty();
            }
        }
    }
}
