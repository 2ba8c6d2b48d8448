/*
 * Shows prompts with up to three decision buttons and reports the user's choice. Subscribe makes
 * it the Trace interruption view and hooks Trace's confirmation, error, warning and decision
 * events; each incoming prompt, and each Show call, goes through Receive, which stores the message
 * and button setup and sets InterruptionType, but the screen changes only when Repaint runs.
 * Initialize routes button clicks to ApplyUserDecision, which clears the prompt and runs that
 * slot's reaction. Return and Escape hotkeys press whichever visible, interactable button is bound
 * to that key and has a reaction.
 */
using System.Collections.Generic;
using async;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [System.Serializable]
    public sealed class UserInteractionController : IInterruptionView
    {
        // view

        [SerializeField]
        private RectTransform holder = null;

        [Space]
        [SerializeField]
        private Text messageElement = null;

        [SerializeField]
        private GameObject informationGroup = null;

        [Space]
        [SerializeField]
        private Text decision1Title = null;

        [SerializeField]
        private Button decision1Button = null;

        [Space]
        [SerializeField]
        private Text decision2Title = null;

        [SerializeField]
        private Button decision2Button = null;

        [Space]
        [SerializeField]
        private Text decision3Title = null;

        [SerializeField]
        private Button decision3Button = null;

        // linked
        public readonly IEventedProperty<IconTypeEnum?> InterruptionType = new EventedProperty<IconTypeEnum?>();

        public event System.Action<UserDecisionEnum> OnUserMadeDicision;

        // temp
        private string message;
        /// <summary>
        /// Titles, reactions and hotkeys of the three buttons for the current prompt; Receive
        /// replaces it whole.
        /// </summary>
        private InterruptionViewParams viewParameters;

        private IList<TriggerData> _hotkeys = null;

        /// <summary>
        /// The prompt holder shows while InterruptionType has a value and the information group
        /// shows otherwise; each button shows only when its title is non-empty, so a one-button
        /// warning hides the other two. A shown button whose reaction is null just clears the
        /// prompt when clicked.
        /// </summary>
        public void Repaint()
        {
            var isInterruption = InterruptionType.Value != null;
            holder.gameObject.SetActive(isInterruption);
            informationGroup.SetActive(!isInterruption);

            messageElement.text = message;
            decision1Title.text = viewParameters.DecisionTitle1;
            decision2Title.text = viewParameters.DecisionTitle2;
            decision3Title.text = viewParameters.DecisionTitle3;

            decision1Button.gameObject.SetActive(!string.IsNullOrEmpty(decision1Title.text));
            decision2Button.gameObject.SetActive(!string.IsNullOrEmpty(decision2Title.text));
            decision3Button.gameObject.SetActive(!string.IsNullOrEmpty(decision3Title.text));
        }

        public IList<TriggerData> Hotkeys
        {
            get
            {
                // Built on first read and then kept, so every caller gets the same two triggers;
                // which button each presses is looked up at press time.
                if (_hotkeys == null)
                {
                    _hotkeys = new List<TriggerData>
                    {
                        GetTrigger(KeyCode.Return),
                        GetTrigger(KeyCode.Escape),
                    };
                }

                return _hotkeys;
            }
        }

        private Button getButton(KeyCode hotkey)
        {
            // Slots are tried in order 1, 2, 3 and the first with a reaction and that hotkey wins;
            // for a confirmation Return gives slot 1 and Escape slot 2.
            if (viewParameters.DecisionReaction1 != null && viewParameters.DecisionHotkey1 == hotkey)
            {
                return decision1Button;
            }
            else if (viewParameters.DecisionReaction2 != null && viewParameters.DecisionHotkey2 == hotkey)
            {
                return decision2Button;
            }
            else if (viewParameters.DecisionReaction3 != null && viewParameters.DecisionHotkey3 == hotkey)
            {
                return decision3Button;
            }

            return null;
        }

        private bool condition(KeyCode hotkey)
        {
            Button button = getButton(hotkey);
            if (button == null)
            {
                return false;
            }

            // Hotkeys fire only for a button that is on screen and interactable, so a hidden
            // prompt's keys do nothing.
            return UIHelper.IsVisible(button) && button?.IsInteractable() == true;
        }

        private void clickCallback(KeyCode hotkey)
        {
            var button = getButton(hotkey);
            if (button == null)
            {
                return;
            }

            // Invoking onClick runs the listener added in Initialize, so a hotkey takes the same
            // path as a click.
            button.onClick.Invoke();
        }

        private TriggerData GetTrigger(KeyCode hotkey)
        {
            // The trigger's name is the key's enum name, e.g. "Return".
            TriggerData trigger = new TriggerData(
                $"{hotkey}",
                () => clickCallback(hotkey),
                () => condition(hotkey),
                new HotKeyConfig(hotkey)
            );

            return trigger;
        }

        /// <summary>
        /// Must run once before any click has effect; calling it again adds the listeners again and
        /// each click would apply the decision twice.
        /// </summary>
        public void Initialize()
        {
            decision1Button.onClick.AddListener(() => ApplyUserDecision(UserDecisionEnum.Decision1));
            decision2Button.onClick.AddListener(() => ApplyUserDecision(UserDecisionEnum.Decision2));
            decision3Button.onClick.AddListener(() => ApplyUserDecision(UserDecisionEnum.Decision3));
        }

        /// <summary>
        /// Leaves viewParameters as they were; only the message and icon are cleared, which hides
        /// the prompt on the next Repaint.
        /// </summary>
        public void Reset()
        {
            Unsubscribe();
            message = string.Empty;
            InterruptionType.Value = default(IconTypeEnum?);
        }

        private void ProvideUserDecision(UserDecisionEnum decision)
        {
            // Listeners run before the clear, so a prompt shown from inside one is cleared right
            // after.
            OnUserMadeDicision?.Invoke(decision);
            message = string.Empty;
            InterruptionType.Value = default(IconTypeEnum?);
            viewParameters.Reset();
        }

        /// <summary>
        /// Clears the prompt, then runs the reaction of the chosen slot. The clear runs first,
        /// so a reaction that shows a new message keeps it.
        /// </summary>
        private void ApplyUserDecision(UserDecisionEnum decision)
        {
            System.Action reaction = null;
            switch (decision)
            {
                case UserDecisionEnum.Decision1:
                    reaction = viewParameters.DecisionReaction1;
                    break;
                case UserDecisionEnum.Decision2:
                    reaction = viewParameters.DecisionReaction2;
                    break;
                case UserDecisionEnum.Decision3:
                    reaction = viewParameters.DecisionReaction3;
                    break;
                // An unknown decision leaves reaction null, so only the clear happens.
                default:
                    break;
            }
            message = string.Empty;
            InterruptionType.Value = default(IconTypeEnum?);
            viewParameters.Reset();
            reaction?.Invoke();
        }

        public void Subscribe()
        {
            // Calling Subscribe twice adds each handler twice; each Unsubscribe removes one copy.
            Trace.Instance.InterruptionView = this;

            Trace.ConfirmationReceiver += ReceiveConfirmation;
            Trace.ErrorReceiver += ReceiveError;
            Trace.WarningReceiver += ReceiveWarning;

            Trace.DecisionReceiver += ProvideUserDecision;
        }

        public void Unsubscribe()
        {
            // Clears the slot only if it still points here, so a view that subscribed later stays
            // in place.
            if (Trace.Instance.InterruptionView == this)
            {
                Trace.Instance.InterruptionView = null;
            }

            Trace.ConfirmationReceiver -= ReceiveConfirmation;
            Trace.ErrorReceiver -= ReceiveError;
            Trace.WarningReceiver -= ReceiveWarning;

            Trace.DecisionReceiver -= ProvideUserDecision;
        }

        private void ReceiveConfirmation(string message, string decision1Title, string decision2Title, System.Action<bool> action)
        {
            InterruptionViewParams viewParameters = new InterruptionViewParams()
            {
                DecisionTitle1 = decision1Title,
                DecisionHotkey1 = KeyCode.Return,
                DecisionTitle2 = decision2Title,
                DecisionHotkey2 = KeyCode.Escape,
            };

            // With a callback, Return answers true and Escape false; without one, the choice goes
            // to OnUserMadeDicision if it has listeners; with neither, the buttons show but have
            // no reactions, so their hotkeys do nothing.
            if (action != null)
            {
                viewParameters.DecisionReaction1 = () => action.Invoke(true);
                viewParameters.DecisionReaction2 = () => action.Invoke(false);
            }
            else if (OnUserMadeDicision != null)
            {
                viewParameters.DecisionReaction1 = () => OnUserMadeDicision.Invoke(UserDecisionEnum.Decision1);
                viewParameters.DecisionReaction2 = () => OnUserMadeDicision.Invoke(UserDecisionEnum.Decision2);
            }

            Receive(message, viewParameters);
        }

        private void Receive(string message, InterruptionViewParams viewParameters)
        {
            this.message = message;
            this.viewParameters = viewParameters;
            // The icon type comes from the parameters; nothing is drawn until Repaint.
            InterruptionType.Value = viewParameters.iconType;

            UnityEngine.Debug.Log($"receive message for user: '{message}'");
        }

        private void ReceiveWarning(string message, string title)
        {
            // Warnings use slot 1 and errors slot 2, both answered with Return.
            InterruptionViewParams viewParameters = new InterruptionViewParams()
            {
                DecisionTitle1 = title,
                DecisionReaction1 = () => OnUserMadeDicision?.Invoke(UserDecisionEnum.Decision1),
                DecisionHotkey1 = KeyCode.Return
            };

            Receive(message, viewParameters);
        }

        private void ReceiveError(string message, string title)
        {
            InterruptionViewParams viewParameters = new InterruptionViewParams()
            {
                DecisionTitle2 = title,
                DecisionReaction2 = () => OnUserMadeDicision?.Invoke(UserDecisionEnum.Decision2),
                DecisionHotkey2 = KeyCode.Return
            };

            Receive(message, viewParameters);
        }

        public void ShowError(string message, string buttonTitle, System.Action reaction)
        {
            InterruptionViewParams viewParameters = new InterruptionViewParams()
            {
                DecisionTitle2 = buttonTitle,
                DecisionReaction2 = reaction,
                DecisionHotkey2 = KeyCode.Return
            };

            Receive(message, viewParameters);
        }

        public void ShowWarning(string message, string buttonTitle, System.Action reaction)
        {
            // Same as ShowInformation: slot 1, answered with Return.
            ShowInformation(message, buttonTitle, reaction);
        }

        public void ShowInformation(string message, string buttonTitle, System.Action reaction)
        {
            InterruptionViewParams viewParameters = new InterruptionViewParams()
            {
                DecisionTitle1 = buttonTitle,
                DecisionReaction1 = reaction,
                DecisionHotkey1 = KeyCode.Return
            };

            Receive(message, viewParameters);
        }

        public void ShowMessage(string message, InterruptionViewParams viewParams)
        {
            Receive(message, viewParams);
        }

        public void Clear()
        {
        }
    }
}
