/*
 * Shows one prompt at a time with up to three decision buttons. Prompts come from Trace receivers
 * once Subscribe has run, or from the public Show methods. Every prompt goes through Receive,
 * which stores the message and the view parameters and sets InterruptionType from their icon type.
 * Repaint copies the titles to the buttons, enables only buttons that have a title, and moves the
 * container out of its original state while an interruption is set. Button clicks and the Return
 * and Escape hotkeys both end in ApplyUserDecision. Initialize must run once first to wire the
 * buttons and animation callbacks.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using async;

namespace ui.common
{
	[Serializable]
	public sealed class UserInteractionController : IInterruptionView
	{
		[SerializeField] Animatable containerAnimation = null;
		[SerializeField] Element messageElement = null;
		[SerializeField] Element informationElement = null;

		[SerializeField] Element decision1Element = null;
		[SerializeField] Element decision2Element = null;
		[SerializeField] Element decision3Element = null;

		/// <summary>
		/// Raised by ProvideUserDecision and by the default reactions that warnings, errors and
		/// confirmations without an action install.
		/// </summary>
		public event Action<UserDecisionEnum> OnUserMadeDicision;
        /// <summary>
        /// Null means no prompt is shown; Repaint reads it to choose the container state.
        /// </summary>
        public readonly IEventedProperty<IconTypeEnum?> InterruptionType = new EventedProperty<IconTypeEnum?>();

		string message;
		/// <summary>
		/// Holds the current prompt's titles, hotkeys and reactions. It is reset after each
		/// decision.
		/// </summary>
		InterruptionViewParams viewParameters = default(InterruptionViewParams);

		public void Repaint()
		{
			messageElement.Title = message;
			decision1Element.Title = viewParameters.DecisionTitle1;
			decision2Element.Title = viewParameters.DecisionTitle2;
			decision3Element.Title = viewParameters.DecisionTitle3;
			decision1Element.setEnabled(!string.IsNullOrEmpty(decision1Element.Title));
			decision2Element.setEnabled(!string.IsNullOrEmpty(decision2Element.Title));
			decision3Element.setEnabled(!string.IsNullOrEmpty(decision3Element.Title));
			// OriginalState is true only when no interruption is set, which returns the container
			// to rest.
			containerAnimation.OriginalState = !InterruptionType.Value.HasValue;
		}

		IList<input2.TriggerData> _hotkeys = null;
		/// <summary>
		/// Built lazily once with only Return and Escape triggers. Each trigger fires only when a
		/// button mapped to that key has a reaction and is visible and active.
		/// </summary>
		public IList<input2.TriggerData> Hotkeys
		{
			get
			{
				if (_hotkeys == null)
				{
					_hotkeys = new List<input2.TriggerData>();
					_hotkeys.Add(GetTrigger(KeyCode.Return));
					_hotkeys.Add(GetTrigger(KeyCode.Escape));
				}
				return _hotkeys;
			}
		}

		Area getButton(KeyCode hotkey)
		{
			// The first matching slot wins, so if slots 1 and 2 both use Return, Return clicks
			// button 1. A confirmation maps Return to button 1 and Escape to button 2.
			if (viewParameters.DecisionReaction1 != null && viewParameters.DecisionHotkey1 == hotkey)
				return decision1Element;
			else if (viewParameters.DecisionReaction2 != null && viewParameters.DecisionHotkey2 == hotkey)
				return decision2Element;
			else if (viewParameters.DecisionReaction3 != null && viewParameters.DecisionHotkey3 == hotkey)
				return decision3Element;
			else
				return null;
		}

		bool condition(KeyCode hotkey)
		{
			Area button = getButton(hotkey);
			return button != null && button.Visible && button.Active;
		}

		void clickCallback(KeyCode hotkey)
		{
			// A hotkey fires the button's own click, so it follows the same path as a mouse click
			// into ApplyUserDecision.
			getButton(hotkey)?.FireOnClick();
		}

		input2.TriggerData GetTrigger(KeyCode hotkey)
		{
			// The trigger is named by the key, for example "Return".
			return new input2.TriggerData($"{hotkey}", () => clickCallback(hotkey),
				() => condition(hotkey), new input2.HotKeyConfig(hotkey));
		}

		public void Initialize()
		{
			decision1Element.clickCallback += () => ApplyUserDecision(UserDecisionEnum.DECISION1);
			decision2Element.clickCallback += () => ApplyUserDecision(UserDecisionEnum.DECISION2);
			decision3Element.clickCallback += () => ApplyUserDecision(UserDecisionEnum.DECISION3);

			// The information element is hidden while the container animates and shown at the end
			// only when the animation finishes transparent.
			containerAnimation.AnimationStarted += (bool transparent) => informationElement.setEnabled(false);
			containerAnimation.AnimationFinished += (bool transparent) => informationElement.setEnabled(transparent);
		}

		public void Reset()
		{
			// Detaches from Trace as well as clearing the prompt, so Subscribe must run again for
			// Trace prompts to arrive.
			Unsubscribe();
			message = string.Empty;
			InterruptionType.Value = null;
		}

		void ProvideUserDecision(UserDecisionEnum decision)
		{
			// Listeners are notified before the prompt is cleared, so they still see the old
			// message.
			OnUserMadeDicision?.Invoke(decision);
			message = string.Empty;
			InterruptionType.Value = null;
			viewParameters.Reset();
		}

		/// <summary>
		/// Clears the prompt first, then runs the chosen reaction, so a reaction that shows a new
		/// prompt keeps it visible.
		/// </summary>
		void ApplyUserDecision(UserDecisionEnum decision)
		{
			// An unknown decision leaves the reaction null, so the prompt is only cleared.
			Action reaction = null;
			switch (decision)
			{
				case UserDecisionEnum.DECISION1:
					reaction = viewParameters.DecisionReaction1;
					break;
				case UserDecisionEnum.DECISION2:
					reaction = viewParameters.DecisionReaction2;
					break;
				case UserDecisionEnum.DECISION3:
					reaction = viewParameters.DecisionReaction3;
					break;
			}
			// The reaction was read out before Reset clears the view parameters; reading it after
			// the reset would lose it.
			message = string.Empty;
			InterruptionType.Value = null;
			viewParameters.Reset();
			reaction?.Invoke();
		}

		public void Subscribe()
		{ 
			// Registers this instance as Trace's interruption view; Unsubscribe clears that only
			// if it still points here.
			Trace.Instance.InterruptionView = this;
			Trace.ConfirmationReceiver += ReceiveConfirmation;
			Trace.ErrorReceiver += ReceiveError;
			Trace.WarningReceiver += ReceiveWarning; 
			Trace.DecisionReceiver += ProvideUserDecision;
		}

		public void Unsubscribe()
		{
			if (Trace.Instance.InterruptionView == this)
			{
				Trace.Instance.InterruptionView = null;
			}
			Trace.ConfirmationReceiver -= ReceiveConfirmation;
			Trace.ErrorReceiver -= ReceiveError;
			Trace.WarningReceiver -= ReceiveWarning;
			Trace.DecisionReceiver -= ProvideUserDecision;
		}
		
		void ReceiveConfirmation(string message, string decision1Title, string decision2Title, Action<bool> action)
		{
			InterruptionViewParams viewParams = new InterruptionViewParams (){
				DecisionTitle1 = decision1Title,
				DecisionHotkey1 = KeyCode.Return,
				DecisionTitle2 = decision2Title,
				DecisionHotkey2 = KeyCode.Escape
			};
			
			// With an action, button 1 passes true and button 2 passes false. Otherwise the
			// buttons fall back to raising DECISION1 and DECISION2. With neither, the buttons have
			// no reaction and their hotkeys stay inactive.
			if (action != null)
			{
				viewParams.DecisionReaction1 = () => action(true);
				viewParams.DecisionReaction2 = () => action(false);
			}
			else if (OnUserMadeDicision != null)
			{
				viewParams.DecisionReaction1 = () => OnUserMadeDicision(UserDecisionEnum.DECISION1);
				viewParams.DecisionReaction2 = () => OnUserMadeDicision(UserDecisionEnum.DECISION2);
			}
			Receive(message, viewParams);
		}

		void Receive(string message, InterruptionViewParams viewParameters)
		{
			this.message = message;
			this.viewParameters = viewParameters;
			// The icon type decides whether Repaint treats the prompt as shown; when it has no
			// value, the container stays in its original state.
			InterruptionType.Value = viewParameters.iconType;

			Debug.Log($"receive message for user: '{message}'");
		}

		/// <summary>
		/// A warning uses slot 1 with Return.
		/// </summary>
		void ReceiveWarning(string message, string title)
		{
			InterruptionViewParams viewParams = new InterruptionViewParams()
			{
				DecisionTitle1 = title,
				DecisionReaction1 = () => OnUserMadeDicision?.Invoke(UserDecisionEnum.DECISION1),
				DecisionHotkey1 = KeyCode.Return
			};
			Receive(message, viewParams);
		}

		/// <summary>
		/// An error uses slot 2 with Return, so its hotkey maps to button 2.
		/// </summary>
		void ReceiveError(string message, string title)
		{
			InterruptionViewParams viewParams = new InterruptionViewParams()
			{
				DecisionTitle2 = title,
				DecisionReaction2 = () => OnUserMadeDicision?.Invoke(UserDecisionEnum.DECISION2),
				DecisionHotkey2 = KeyCode.Return
			};		
			Receive(message, viewParams);
		}

		public void ShowError(string message, string buttonTitle, Action reaction)
		{
			InterruptionViewParams viewParams = new InterruptionViewParams()
			{
				DecisionTitle2 = buttonTitle,
				DecisionReaction2 = reaction,
				DecisionHotkey2 = KeyCode.Return
			};
			Receive(message, viewParams);
		}

		public void ShowWarning(string message, string buttonTitle, Action reaction)
		{
			// A warning is shown exactly like information, in slot 1 with Return.
			ShowInformation(message, buttonTitle, reaction);
		}

		public void ShowInformation(string message, string buttonTitle, Action reaction)
		{
			InterruptionViewParams viewParams = new InterruptionViewParams()
			{
				DecisionTitle1 = buttonTitle,
				DecisionReaction1 = reaction,
				DecisionHotkey1 = KeyCode.Return
			};
			Receive(message, viewParams);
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
