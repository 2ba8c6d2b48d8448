/*
 * A Unity dropdown editor for a stamp template's abbreviation: the user types, sees a live stamp
 * preview in the template color, and applies or cancels. Refresh loads the callbacks, color,
 * original title and an existence checker; every edit is normalized by
 * StampsHelperShared.CheckABR, validated, and enables Apply only when valid. The outcome is
 * reported only when Expanded changes from true to false, with OnReturn receiving currentValue if
 * currentResult is Apply and OnCancel otherwise. The buttons and the Esc and Enter hotkeys just
 * set currentResult and collapse, so each of these exits passes through that setter.
 */
using aux;
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using vim;

namespace info
{
    public sealed class GUIStampTemplateEditABR6 : ui6.Dropdown, 
        IFieldEditorConsumer<IssueInfoData.StampTemplateAbrEdit>, 
        IToggleConsumer
    {
        [Header("Core")]
        [SerializeField] private RectTransform rt = null;
        [SerializeField] private Canvas canvas = null;
        [SerializeField] private InputField input = null;
        [SerializeField] private Button applyBtn = null;
        [SerializeField] private Button cancelBtn = null;

        [Header("Stamp")]
        [SerializeField] private Mobile.ui.StampView stampView = null;

        [Header("Message")]
        [SerializeField] private GameObject messageContainer = null;
        [SerializeField] private ZText messageElement = null;
        
        private Action<string> OnReturn;
        private Action OnCancel;

        private IStampExistsChecker stampExistsChecker;

        /// <summary>
        /// Title given by Refresh; typing it back is not flagged as an existing abbreviation.
        /// </summary>
        private string origValue;

        /// <summary>
        /// Copy of InputField.wasCanceled taken at the last edit; while true, an Esc on an empty
        /// field does not close the editor.
        /// </summary>
        private bool wasInputCanceledByUnitySinceLastEscape;
        
        private UnityEngine.Color currentColor;
        private string currentValue;

        /// <summary>
        /// Starts as Cancel, so closing without a valid edit reports a cancel.
        /// </summary>
        private eUserSelectionResult currentResult = eUserSelectionResult.Cancel;

        public RectTransform RectTransform => rt;

        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                // The old state is read before the base setter so opening and closing transitions
                // can be told apart.
                bool oldValue = this.Expanded;
                base.Expanded = value;

                this.canvas.enabled = this.Expanded;

                if (!oldValue && value)
                {
                    HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);
                    input.ActivateInputField();
                }

                // Closing reports exactly one callback chosen by currentResult; setting false
                // while already closed reports nothing.
                if (oldValue && !value)
                {
                    if (this.currentResult == eUserSelectionResult.Apply)
                    {
                        OnReturn?.Invoke(currentValue);
                    }
                    else if (this.currentResult == eUserSelectionResult.Cancel)
                    {
                        OnCancel?.Invoke();
                    }
                }
            }
        }

        string IFieldEditor.Title { set { } }

        public enum eUserSelectionResult
        {
            Cancel = 0,
            Apply
        }

        private void Awake()
        {
            this.applyBtn.onClick.AddListener(OnApplyClicked);
            this.cancelBtn.onClick.AddListener(OnCancelClicked);

            this.input.onValueChanged.AddListener(OnValueChanged);

            if (VRManagerShared.Active)
            {
                // In VR the canvas gets a VR raycaster so pointer input reaches it.
                Singleton<VR_UI5Transform>.Instance.ChangeCanvasRaycasterToVR(canvas);
            }
            
            InitHotkeys();
        }
      
        public bool IsOpen => Expanded;

        void IRefreshableBy<IssueInfoData.StampTemplateAbrEdit>.Refresh(IssueInfoData.StampTemplateAbrEdit data)
        {
            OnReturn = data.OnReturn;
            OnCancel = data.OnCancel;

            stampExistsChecker = data.stampExistsChecker;

            // Closing without typing reports a cancel, while pressing Apply, which is enabled
            // here, returns the unchanged title.
            currentResult = eUserSelectionResult.Cancel;

            currentColor = data.colorEnum.ConvertToColor();
            string title = data.title;

            currentValue = origValue = title;
            // Set without notify so loading the title does not run OnValueChanged and its
            // validation.
            input.SetTextWithoutNotify(title);

            stampView.Refresh(title, currentColor);
            
            messageContainer.SetActive(false);
            this.applyBtn.interactable = true;
        }
        
        public void Clear()
        {
            OnReturn = null;
            OnCancel = null;
            stampExistsChecker = null;

            currentValue = origValue = null;
            input.SetTextWithoutNotify(String.Empty);

            this.messageContainer.SetActive(false);
        }

        public void ToggleVisible(bool visible)
        {
            Expanded = visible;
        }
        
        /// <summary>
        /// Returns true and shows a message when the value is empty or names an existing
        /// abbreviation other than the original; for example with original AB, typing AB passes
        /// while another existing CD fails. The checker is only consulted for non-empty values, so
        /// Refresh must have set it before typing.
        /// </summary>
        private bool RefreshErrorsForCurrentValue()
        {
            string errorMessage = null;
            if (string.IsNullOrEmpty(currentValue))
            {
                errorMessage = UserText.StampTypeAbrRequired;
            }
            else if (stampExistsChecker.IsExistsAbreviation(currentValue) && currentValue != origValue)
            {
                errorMessage = UserText.StampTypeAbrAlreadyExists;
            }

            bool hasError = !string.IsNullOrEmpty(errorMessage);

            messageContainer.SetActive(hasError);
            // When there is no error the text is set to null while the container is hidden.
            messageElement.text = errorMessage;

            return hasError;
        }
        
        private void OnValueChanged(string inputValue)
        {
            this.wasInputCanceledByUnitySinceLastEscape = input.wasCanceled;

            inputValue = StampsHelperShared.CheckABR(inputValue);
            // Normalized text is written back without notify so this handler does not run again
            // for its own change.
            input.SetTextWithoutNotify(inputValue);

            stampView.Refresh(inputValue, currentColor);
            currentValue = inputValue;
            
            bool hasError = RefreshErrorsForCurrentValue();
            this.applyBtn.interactable = !hasError;
            // A valid edit marks the result Apply, so a later close from any path that leaves it
            // unchanged, such as ToggleVisible(false), returns the value; an invalid edit sets it
            // back to Cancel.
            this.currentResult = !hasError ? eUserSelectionResult.Apply : eUserSelectionResult.Cancel;
        }

        private void OnCancelClicked()
        {
            this.currentResult = eUserSelectionResult.Cancel;
            // The value is dropped because only OnCancel will be called.
            this.currentValue = null;
            Expanded = false;
        }

        private void OnApplyClicked()
        {
            this.currentResult = eUserSelectionResult.Apply;
            Expanded = false;
        }

        // input2

        public bool IsActive => Expanded;

        private List<TriggerData> triggers;

        private void InitHotkeys()
        {
            triggers = new List<TriggerData>()
            {
                new TriggerData("Esc", HandleEscapeHotkey, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
                new TriggerData("Enter", HandleEnterHotkey, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter))
            };
        }

        /// <summary>
        /// Esc with text clears the field, which runs OnValueChanged and leaves currentValue empty
        /// with result Cancel; Esc on an empty field closes as a cancel unless the last edit came
        /// from Unity's own input cancel.
        /// </summary>
        private void HandleEscapeHotkey()
        {
            if (!String.IsNullOrEmpty(this.currentValue))
            {
                this.input.text = String.Empty;
            }
            else
            {
                if (!wasInputCanceledByUnitySinceLastEscape)
                {
                    this.currentResult = eUserSelectionResult.Cancel;
                    this.Expanded = false;
                }
            }

            // Each Esc consumes the flag, so the next Esc on an empty field closes.
            wasInputCanceledByUnitySinceLastEscape = false;
        }

        /// <summary>
        /// Enter applies only when the Apply button is enabled.
        /// </summary>
        private void HandleEnterHotkey()
        {
            if (this.applyBtn.interactable)
            {
                this.OnApplyClicked();
            }
        }
        
        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, this.triggers);
        }

        public void Fill(Input2Log log)
        {
            UIHelperShared.Fill(log, this.triggers);
        }
    }
}
