/*
 * Unity dropdown for picking a relative deadline as a number of days, weeks or months, with a
 * separate multiple tab that shows no input. Refresh picks the tab and seeds currentResult,
 * currentOffset and currentUnits; typing and the units button then update them. Buttons and the
 * Escape and Enter hotkeys only adjust that state and collapse. The Expanded setter reports the
 * result through OnUserSelectionDone once per expanded-to-collapsed transition.
 */
using System;
using System.Collections.Generic;
using aux;
using Date;
using input2;
using static input2.Input2;
using Localization;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using vim;

namespace info
{
    public class SimpleDeadlinePickerDropdown : ui6.Dropdown, IToggleConsumer
    {
        public enum eUserSelectionResult { Cancel, Apply }

        /// <summary>
        /// dateData is null whenever no offset is set at the moment of closing.
        /// </summary>
        public delegate void DispatchUserSelection(eUserSelectionResult result, DerivativeDateData dateData);
        public event DispatchUserSelection OnUserSelectionDone;
        
        // References
        [SerializeField] private RectTransform rt;
        public RectTransform RectTransform => rt;

        [SerializeField] private Canvas canvas;
        
        [Header("Single tab")]
        [SerializeField] private RectTransform singleTabHolder;
        [SerializeField] private InputField numbersInput;

        [SerializeField] private Button clearInputBtn;
        [SerializeField] private Button unitsBtn;
        [SerializeField] private ZText unitsBtnLabel;
        
        [Header("Multiple tab")]
        [SerializeField] private RectTransform multipleTabHolder;
        [SerializeField] private Button resetMultipleBtn;

        [Header("Bottom bar")]
        [SerializeField] private Button cancelBtn;
        [SerializeField] private Button applyBtn;
        
        [SerializeField] private GameObject restoreBtnHolder;
        [SerializeField] private Button restoreBtn;

        // Values
        private const int MaxInputDigits = 3;
        
        /// <summary>
        /// Reported on collapse: Apply after a single-tab refresh, Cancel after a multiple-tab
        /// refresh until the reset button switches tabs.
        /// </summary>
        private eUserSelectionResult currentResult;
        /// <summary>
        /// Null means the input is empty, so the reported data is null.
        /// </summary>
        private int? currentOffset;
        private DateDataUnits currentUnits;
        
        /// <summary>
        /// While true, an Escape with an empty input does not cancel; HandleEscapeHotkey clears it
        /// after every Escape.
        /// </summary>
        private bool wasInputCanceledByUnitySinceLastEscape;

        private List<TriggerData> triggers;

        private void Awake()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshUnitsCaption;
            RefreshUnitsCaption();
            
            numbersInput.characterLimit = MaxInputDigits;
            numbersInput.onValidateInput = Input_OnValidate;
            numbersInput.onValueChanged.AddListener(Input_OnValueChanged);
            
            clearInputBtn.onClick.AddListener(ClearInputBtn_OnClick);
            unitsBtn.onClick.AddListener(UnitsBtn_OnClick);
            
            resetMultipleBtn.onClick.AddListener(ResetMultipleBtn_OnClick);

            cancelBtn.onClick.AddListener(CancelBtn_OnClick);
            applyBtn.onClick.AddListener(ApplyBtn_OnClick);

            restoreBtn.onClick.AddListener(RestoreBtn_OnClick);

            InitHotkeys();
        }

        private void OnDestroy()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshUnitsCaption;
        }

        /// <summary>
        /// On the multiple tab, dateData is ignored.
        /// </summary>
        public void Refresh(DerivativeDateData dateData, bool isMultiple = false, bool isRestoreAvailable = false)
        {
            if (isMultiple)
            {
                SetMultipleTabActive();
            }
            else
            {
                SetSingleTabActive(dateData);
            }
            
            restoreBtnHolder.SetActive(isRestoreAvailable);
        }

        /// <summary>
        /// Setting Cancel and clearing the offset first means the close reports Cancel with null
        /// data, but only if the dropdown was expanded.
        /// </summary>
        public void ForceCancelAndCollapse()
        {
            currentResult = eUserSelectionResult.Cancel;
            currentOffset = null;
            
            Expanded = false;
        }
        
        /// <summary>
        /// A null dateData gives an empty field, Days and Apply. For example, 2 Weeks shows "2"
        /// with the Weeks caption.
        /// </summary>
        private void SetSingleTabActive(DerivativeDateData dateData)
        {
            singleTabHolder.gameObject.SetActive(true);
            multipleTabHolder.gameObject.SetActive(false);
            
            currentResult = eUserSelectionResult.Apply;
            currentOffset = dateData?.TimeOffset;
            currentUnits = dateData?.TimeOffsetUnits ?? DateDataUnits.Days;

            string value = dateData?.TimeOffset.ToString();
            // Setting the text without notification keeps Input_OnValueChanged from overwriting
            // the seeded offset.
            numbersInput.SetTextWithoutNotify(value);

            clearInputBtn.interactable = !string.IsNullOrEmpty(value);
                        
            RefreshUnitsCaption();
        }
        
        /// <summary>
        /// Applying or pressing Enter on this tab still reports Cancel with null data.
        /// </summary>
        private void SetMultipleTabActive()
        {
            singleTabHolder.gameObject.SetActive(false);
            multipleTabHolder.gameObject.SetActive(true);
            
            currentResult = eUserSelectionResult.Cancel;
            currentOffset = null;
            currentUnits = DateDataUnits.Days;
        }
        
        private void RefreshUnitsCaption()
        {
            unitsBtnLabel.text = GetUnitsCaption(currentUnits);
        }
        
        // Callbacks
        private void Input_OnValueChanged(string strValue)
        {
            // Records Unity's cancel state on every change so a following Escape can tell that the
            // input already handled it.
            wasInputCanceledByUnitySinceLastEscape = numbersInput.wasCanceled;
            
            if (string.IsNullOrEmpty(strValue))
            {
                currentOffset = null;
            }
            else if (int.TryParse(strValue, out int parsedValue))
            {
                // If parsing fails, currentOffset keeps its previous value.
                currentOffset = parsedValue;
            }
            
            clearInputBtn.interactable = !string.IsNullOrEmpty(strValue);
        }
        
        /// <summary>
        /// Returning '\0' makes the InputField drop the typed character, so only digits get in.
        /// </summary>
        private char Input_OnValidate(string text, int charIndex, char addedChar)
        {
            if (char.IsDigit(addedChar))
            {
                return addedChar;
            }

            return '\0';
        }
        
        /// <summary>
        /// Cycles Days, Weeks, Months, then back to Days; any other value also goes to Days.
        /// </summary>
        private void UnitsBtn_OnClick()
        {
            if (currentUnits == DateDataUnits.Days)
            {
                currentUnits = DateDataUnits.Weeks;
            }
            else if (currentUnits == DateDataUnits.Weeks)
            {
                currentUnits = DateDataUnits.Months;
            }
            else
            {
                currentUnits = DateDataUnits.Days;
            }
            
            RefreshUnitsCaption();
        }

        private void ClearInputBtn_OnClick()
        {
            // Setting text fires onValueChanged, which clears currentOffset and disables this
            // button.
            numbersInput.text = string.Empty;
        }

        private void ResetMultipleBtn_OnClick()
        {
            // Switches to the single tab with an empty input and Apply as the result.
            SetSingleTabActive(null);
        }

        private void CancelBtn_OnClick()
        {
            currentResult = eUserSelectionResult.Cancel;
            currentOffset = null;
            
            Expanded = false;
        }

        private void ApplyBtn_OnClick()
        {
            Expanded = false;
        }

        private void RestoreBtn_OnClick()
        {
            // The result is set to Apply, so closing reports Apply with null data.
            currentResult = eUserSelectionResult.Apply;
            currentOffset = null;
            
            Expanded = false;
        }

        // Utils
        private string GetUnitsCaption(DateDataUnits units)
        {
            string label;
            
            switch (units)
            {
                case DateDataUnits.Days:
                    label = UserText.Days;
                    break;
                
                case DateDataUnits.Weeks:
                    label = UserText.Weeks;
                    break;
                
                case DateDataUnits.Months:
                    label = UserText.Months;
                    break;
                
                default:
                    label = string.Empty;
                    break;
            }

            return label;
        }
        
        /// <summary>
        /// Acts only on transitions, so wasExpanded is read before the base state changes. Opening
        /// snaps the canvas and focuses the input. Closing reports the result; for example, offset
        /// 5 in Weeks with Apply reports Apply with (5, Weeks). Setting false while collapsed
        /// reports nothing.
        /// </summary>
        public override bool Expanded
        {
            get => base.Expanded;
            
            set
            {
                bool wasExpanded = Expanded;
                
                base.Expanded = value;
                canvas.enabled = value;

                if (wasExpanded == false && value)
                {
                    HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);
                    
                    numbersInput.ActivateInputField();
                }
                
                if (wasExpanded && value == false)
                {
                    DerivativeDateData selectedDate = currentOffset == null ? 
                        null : new DerivativeDateData(currentOffset.Value, currentUnits);
                    OnUserSelectionDone?.Invoke(currentResult, selectedDate);
                }
            }
        }

        public bool IsActive => Expanded;

        
        // hotkeys
        private void InitHotkeys()
        {
            triggers = new List<TriggerData>()
            {
                new TriggerData(
                    "Esc",
                    HandleEscapeHotkey,
                    new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)
                ),
                new TriggerData(
                    "Enter",
                    HandleEnterHotkey,
                    new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)
                )
            };
        }
        
        /// <summary>
        /// With an offset set, Escape only empties the input and the dropdown stays open. With an
        /// empty input and no pending Unity cancel, it cancels and collapses. The flag is reset in
        /// every case.
        /// </summary>
        private void HandleEscapeHotkey()
        {
            if (currentOffset != null)
            {
                numbersInput.text = string.Empty;
            }
            else if (wasInputCanceledByUnitySinceLastEscape == false)
            {
                CancelBtn_OnClick();
            }
            
            wasInputCanceledByUnitySinceLastEscape = false;
        }

        /// <summary>
        /// Enter collapses with the current result, which is Apply on the single tab.
        /// </summary>
        private void HandleEnterHotkey()
        {
            Expanded = false;
        }
        
        /// <summary>
        /// Only the Escape and Enter triggers take input here; the buttons rely on Unity's own UI
        /// events.
        /// </summary>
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
