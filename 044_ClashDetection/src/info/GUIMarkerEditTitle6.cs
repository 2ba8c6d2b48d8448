/*
 * A single-line text editor for a title, hosted in a dropdown whose canvas is shown only while
 * expanded. Refresh loads the callbacks, validator and starting text, and sets the pending result
 * to Apply. Typing goes through the validator into currentValue. Apply, Cancel, Restore and the
 * Esc and Enter hotkeys all close the dropdown by setting Expanded to false, and the Expanded
 * setter then reports the outcome: OnReturn with currentValue for Apply, or OnCancel for Cancel.
 * Awake must run before any input is consumed, since it builds the hotkey list.
 */
using amazon.lib;
using input2;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static info.IssueInfoData;
using static input2.TriggerData;
using Object = UnityEngine.Object;

namespace info
{
    public sealed class GUIMarkerEditTitle6 : ui6.Dropdown, IFieldEditorConsumer<TitleEdit>
    {
        public enum eUserSelectionResult
        {
            Cancel,
            Apply
        }

        [SerializeField]
        private RectTransform rt;

        [SerializeField]
        private Canvas canvas;

		[SerializeField]
        private InputField input;
        [SerializeField]
        private Button applyBtn;
        [SerializeField]
        private Button cancelBtn;
        
        [SerializeField]
        private GameObject restoreHolder;
        [SerializeField]
        private Button restoreBtn;
        
        private Action<string> OnReturn;
        private Action OnCancel;
        private Func<string, string> ValidatorFunc;
        /// <summary>
        /// Copied from input.wasCanceled on each text change; it lets an Esc that Unity already
        /// used to cancel the field's edit be ignored once instead of closing the editor.
        /// </summary>
        private bool wasInputCanceledByUnitySinceLastEscape;
        /// <summary>
        /// The value handed to OnReturn on close; Cancel and Restore set it to null.
        /// </summary>
        private string currentValue;
        /// <summary>
        /// Chosen before closing; the Expanded setter reads it to pick the callback. Only Refresh
        /// sets it back to Apply.
        /// </summary>
        private eUserSelectionResult currentResult;
        private List<TriggerData> triggers;

        public RectTransform RectTransform => rt;

        /// <summary>
        /// Callbacks fire only on a real change of state, so setting false while already closed
        /// reports nothing.
        /// </summary>
        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                var oldValue = Expanded;
                // The base value is set first because the next line reads Expanded to enable or
                // disable the canvas.
                base.Expanded = value;
                canvas.enabled = Expanded;
                if (!oldValue && value)
                {
                    HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);
                    input.ActivateInputField();
                }

                if (oldValue && !value)
                {
                    if (currentResult == eUserSelectionResult.Apply)
                    {
                        OnReturn?.Invoke(currentValue);
                    }
                    else if (currentResult == eUserSelectionResult.Cancel)
                    {
                        OnCancel?.Invoke();
                    }
                }
            }
        }
        
        /// <summary>
        /// The title is ignored by this editor.
        /// </summary>
        string IFieldEditor.Title { set {} }

        void Awake()
        {
            applyBtn.onClick.AddListener(OnApplyClicked);
            cancelBtn.onClick.AddListener(OnCancelClicked);
            restoreBtn.onClick.AddListener(OnRestoreClicked);
            input.onValueChanged.AddListener(OnValueChanged);
			if (VRManagerShared.Active)
			{
				aux.Singleton<VR_UI5Transform>.Instance.ChangeCanvasRaycasterToVR(canvas);
			}

			InitHotkeys();
        }

        public bool IsOpen => Expanded;

        /// <summary>
        /// Must run before opening, because it resets currentResult to Apply; without it a Cancel
        /// from the previous session would still hold.
        /// </summary>
        void IRefreshableBy<TitleEdit>.Refresh(TitleEdit data)
        {
            ValidatorFunc = data.ValidatorFunc;
            OnReturn = data.OnReturn;
            OnCancel = data.OnCancel;
            restoreHolder.SetActive(data.allowRestore);
            input.text = data.title;
            currentResult = eUserSelectionResult.Apply;
            currentValue = data.title;
        }

        string ValidateInputText(string text)
        {
            if (ValidatorFunc != null)
            {
                text = ValidatorFunc(text);
            }

            return text;
        }

        /// <summary>
        /// The text is cleared without notification, so currentValue and the canceled flag are not
        /// touched.
        /// </summary>
        public void Clear()
        {
            OnReturn = null;
            OnCancel = null;
            ValidatorFunc = null;
            input.SetTextWithoutNotify(string.Empty);
        }

        public void ToggleVisible(bool visible)
        {
            Expanded = visible;
        }
        
        /// <summary>
        /// The validator may rewrite the text. Writing it back without notification keeps this
        /// handler from being called again by its own change.
        /// </summary>
        private void OnValueChanged(string inputValue)
        {
            wasInputCanceledByUnitySinceLastEscape = input.wasCanceled;
            var validatedText = ValidateInputText(inputValue);
            input.SetTextWithoutNotify(validatedText);
            currentValue = validatedText;
        }

        /// <summary>
        /// currentResult is left as it is, so after a Refresh this reports OnReturn(null) rather
        /// than a cancel.
        /// </summary>
        private void OnRestoreClicked()
        {
            currentValue = null;
            Expanded = false;
        }

        private void OnCancelClicked()
        {
            currentResult = eUserSelectionResult.Cancel;
            currentValue = null;
            Expanded = false;
        }

        private void OnApplyClicked()
        {
            Expanded = false;
        }

        public bool IsActive => Expanded;

        private void InitHotkeys()
        {
            triggers = new List<TriggerData>
            {
                new TriggerData("Esc", HandleEscapeHotkey, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter, Array.Empty<KeyCode>())),
                new TriggerData("Enter", HandleEnterHotkey, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter, Array.Empty<KeyCode>()))
            };
        }
        
        /// <summary>
        /// Esc works in two steps: with text present it only empties the field, and with the field
        /// already empty it cancels and closes.
        /// </summary>
        private void HandleEscapeHotkey()
        {
            if (!string.IsNullOrEmpty(currentValue))
            {
                input.text = string.Empty;
            }
            else if (!wasInputCanceledByUnitySinceLastEscape)
            {
                currentResult = eUserSelectionResult.Cancel;
                Expanded = false;
            }
            wasInputCanceledByUnitySinceLastEscape = false;
        }

        /// <summary>
        /// Trims before reporting, e.g. "  Level 2 " becomes "Level 2"; a null value stays null.
        /// </summary>
        private void HandleEnterHotkey()
        {
            currentValue = currentValue?.Trim();
            Expanded = false;
        }

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            UIHelperShared.Fill(log, triggers);
        }
    }
}
