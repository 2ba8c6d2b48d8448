/*
 * Base class for popups that serve as wizard steps. Four optional buttons map to WizardResult
 * values, and derived classes decide in CloseWithWizardResult how to close and report the result.
 * The buttons are wired once in Awake and shown or hidden together by RefreshWizardState. Close
 * first asks for confirmation through ShowCloseWizardMessage.
 */
using ClashDetection.GroupingPopupComponents;
using input2;
using Localization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static ClashDetection.ClashTestCreationWizard;

namespace ClashDetection
{
    public abstract class WizardWindow : PopupBase
    {
        [field: SerializeField] public WizardWindowTitle TitleComponent { get; private set; }

        [Header("WizardWindow buttons")]
        [SerializeField] private Button buttonSkipAll;
        [SerializeField] private Button buttonBack;
        [SerializeField] protected Button buttonNext;
        [SerializeField] private Button buttonClose;

        protected override void Awake()
        {
            base.Awake();

            // Buttons that are not assigned are skipped, so a derived popup can leave any of them
            // out.
            TryToRegisterButton(buttonSkipAll, ButtonSkipAllClickHandler);
            TryToRegisterButton(buttonBack, ButtonBackClickHandler);
            TryToRegisterButton(buttonNext, ButtonNextClickHandler);
            TryToRegisterButton(buttonClose,ButtonCloseClickHandler);
        }

        /// <summary>
        /// All four buttons share one visibility, so outside wizard mode none of them is shown.
        /// </summary>
        protected virtual void RefreshWizardState(bool isWizard)
        {
            SetIsButtonVisible(buttonSkipAll, isWizard);
            SetIsButtonVisible(buttonBack, isWizard);
            SetIsButtonVisible(buttonNext, isWizard);
            SetIsButtonVisible(buttonClose, isWizard);
        }

        private void TryToRegisterButton(Button btn, UnityEngine.Events.UnityAction clickHandler)
        {
            if (btn != null)
            {
                btn.onClick.AddListener(clickHandler);
            }
        }

        private void SetIsButtonVisible(Button btn, bool visible)
        {
            if (btn != null)
            {
                btn.gameObject.SetActive(visible);
            }
        }

        private void ButtonSkipAllClickHandler()
        {
            CloseWithWizardResult(WizardResult.SkipAll);
        }

        private void ButtonBackClickHandler()
        {
            CloseWithWizardResult(WizardResult.Back);
        }

        private void ButtonNextClickHandler()
        {
            CloseWithWizardResult(WizardResult.Next);
        }

        private void ButtonCloseClickHandler()
        {
            // Close is routed through the confirmation box, and CloseWithWizardResult(Close) runs
            // only if the user confirms.
            ClashTestCreationWizard.ShowCloseWizardMessage(
                onCloseRequested: () => CloseWithWizardResult(WizardResult.Close));
        }

        protected abstract void CloseWithWizardResult(WizardResult wizResult);

        protected override IEnumerable<TriggerData> GetTriggers()
        {
            // Return presses Next and Escape presses Close, which then asks for confirmation.
            // These are listed ahead of the base class triggers.
            var triggers = new List<TriggerData>
            {
                buttonNext.Generate(new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
                buttonClose.Generate(new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
            };
            triggers.AddRange(base.GetTriggers());
            return triggers;
        }

        /// <summary>
        /// In wizard mode the localized template is formatted with the test name; otherwise the
        /// caption is cleared.
        /// </summary>
        protected void RefreshClashTestCaptionInTitle(Text textComponent, string testName, bool isWizard)
        {
            const string WizardModeKey = "CD.Wizard.ClashTestNameInTitle";

            if (isWizard)
            {
                textComponent.text = WizardModeKey.LocalizeString().FormatString(testName);
            }
            else
            {
                textComponent.text = string.Empty;
            }
        }
    }
}
