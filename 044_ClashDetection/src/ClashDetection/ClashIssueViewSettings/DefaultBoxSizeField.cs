/*
 * Input field for the default section box size in feet, kept between 2 and 200. It also has a
 * checkbox for whether height comes from neighbouring levels, and a warning icon for level model
 * problems. The checkbox does not toggle itself: clicks are forwarded through OnCheckboxClicked,
 * and the owner pushes the new state back through SetIsHeightDefinedByNeigboringLevels. The header
 * caption shows the current units and is rebuilt on language changes and on RefreshUnits.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using project.settings;
using aux;
using ui6;
using ClashDetection.TestPanel;

namespace ClashDetection.ClashIssueViewSettings
{
    public class DefaultBoxSizeField : MonoBehaviour
    {
        private const int minFeet = 2;
        private const int maxFeet = 200;

        [SerializeField]
        private InputField inputField;
        [SerializeField]
        private Text headerCaption;
        [SerializeField]
        private ToggleButton6 checkbox;
        [SerializeField]
        private GameObject warningIcon;
        [SerializeField]
        private StaticTooltip warningTooltip;
        [SerializeField]
        private StaticTooltip boxSizeInfoTooltip;

        private ClashTestDataWrapper clashTest;

        /// <summary>
        /// Starts as feet. Only RefreshUnits updates it from the units converter.
        /// </summary>
        private bool isCurrentUnitsFeets = true;

        public event Action OnCheckboxClicked;

        private void Awake()
        {
            checkbox.OnClick.AddListener(() =>
            {
                OnCheckboxClicked?.Invoke();
            });

            inputField.onEndEdit.AddListener(InputFieldEndEditHandler);

            // Called once directly so the tooltip and caption are filled before the first language
            // change event arrives.
            LanguageChangedHandler();
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged += LanguageChangedHandler;
        }

        public void SetClashTest(ClashTestDataWrapper clashTest)
        {
            this.clashTest = clashTest;
            RefreshWarningIconVisibility();
        }

        public void SetIsEditMode(bool value)
        {
            inputField.interactable = value;
            checkbox.SetInteractable(value);
        }

        public void SetIsHeightDefinedByNeigboringLevels(bool value)
        {
            checkbox.SetState(value);

            RefreshWarningIconVisibility();
        }

        public void SetValue(float feet)
        {
            // Clamps before formatting, so 500 becomes 200 and 1 becomes 2.
            feet = Mathf.Clamp(feet, minFeet, maxFeet);
            inputField.text = ClashDetectionDataHelper.FeetToString(feet);
        }

        /// <summary>
        /// Converts the displayed text back to feet through ClashDetectionDataHelper, reversing the
        /// formatting done in SetValue.
        /// </summary>
        public float GetFeet()
        {
            return ClashDetectionDataHelper.StringToFeet(inputField.text);
        }

        public void RefreshUnits()
        {
            isCurrentUnitsFeets = UnitsConverter.IsCurrentUnitsFeets();
            RefreshHeaderCaption();
        }

        private void RefreshHeaderCaption()
        {
            string unitsCaption = null;

            if (isCurrentUnitsFeets)
            {
                unitsCaption = UnitsConverter.FeetCaption;
            }
            else
            {
                unitsCaption = UnitsConverter.MetersCaption;
            }
            headerCaption.text = string.Format(UserText.GetLocalizedString("ClashDetection.ClashIssueView.DefaultSectionBoxLimit.Caption"), unitsCaption);
        }

        private void InputFieldEndEditHandler(string value)
        {
            var feet = GetFeet();
            // Only out-of-range values are rewritten, so in-range text stays exactly as the user
            // typed it.
            if (feet < minFeet || feet > maxFeet)
            {
                SetValue(feet);
            }
        }

        private void RefreshWarningIconVisibility()
        {
            if (clashTest != null)
            {
                var (problem, warningCaption) = GetLevelsWarning();
                // The icon shows only when the checkbox is on and the level model check reports a
                // problem. Without a clash test it stays hidden.
                warningIcon.SetActive(checkbox.IsOn.Value & problem);
                warningTooltip.SetText(warningCaption);
            }
            else
            {
                warningIcon.SetActive(false);
            }
        }

        private (bool, string) GetLevelsWarning()
        {
            // Null propagation passes null to the check when any link in the chain is missing,
            // instead of throwing.
            var clashTestModelsId = clashTest?.Data?.Revision?.Customization?.LevelModel.LinkIdNamed;
            var mainPaneModelId = VisualTabModelImpl.Instance?.Level.LinkIdNamed;
            var (hasProblems, problemCaption, _) = ModelStateHelper.GetCantUseLevelsWarning(clashTestModelsId, mainPaneModelId);
            return (hasProblems, problemCaption);
        }

        private void LanguageChangedHandler()
        {
            boxSizeInfoTooltip.SetText(UserText.ClashDetection_ClashIssueViewSettings_BoxSizeTooltip);
            RefreshHeaderCaption();
        }
    }
}
