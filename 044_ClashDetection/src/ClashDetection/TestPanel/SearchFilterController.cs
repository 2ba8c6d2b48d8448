/*
 * Connects the search text box to SearchCoreFilter and debounces updates. Each edit that changes
 * the search string restarts a 0.3-second timer. Clearing the box resets the core at once and uses
 * a 0.03-second timer. Only when the timer fires is OnSelectionChanged raised. It has no hotkeys,
 * dropdown or gesture blockers, and always reports itself active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;
using aux;
using input2;

namespace ClashDetection.TestPanel
{
	public class SearchFilterController : IFilterController
	{
		/// <summary>
		/// Typing waits longer so that fast keystrokes lead to one filtering pass. Clearing
		/// responds almost at once.
		/// </summary>
		const float SearchDelaySecondsNormal = 0.3f;
		const float SearchDelaySecondsCleared = 0.03f;	

		public event Action OnSelectionChanged;

		public IInteractableConsumer HotkeysConsumer => null;

		public bool IsActive => true;

		public string Title => "";

		private DelayedCall delayedDispatch;

		private SearchCoreFilter core;
		private SimpleFilterViewImpl6 view;

		public SearchFilterController(SearchCoreFilter core, SimpleFilterViewImpl6 view)
		{
			this.core = core;
			this.view = view;

			view.OnFilterValueChanged += View_OnFilterValueChanged;
			view.OnFilterValueCleared += View_OnFilterValueCleared;
		}

		public void Reset() {
			core.Reset();
			// The text box is set from the core string through ValueSilent. Reset cancels any
			// pending dispatch without raising the event, so the caller must trigger filtering
			// itself.
			view.ValueSilent = core.SearchString;
			TryCancelDelayedDispatch();
		}

		public void Activate(RectTransform headerHolder, RectTransform dropdownHolder) { }

		public void Deactivate()
		{
			TryCancelDelayedDispatch();
		}

		public void RefreshLocale() {}

		public void GetActiveGesturesBlockers(List<RectTransform> list) {}

		private void View_OnFilterValueChanged() {
			// Nothing is scheduled when SetSearchString returns false.
			if (core.SetSearchString(view.Value)) {
				StartDelayedDispatch(SearchDelaySecondsNormal);
			}
		}

		private void View_OnFilterValueCleared() {
			core.Reset();
			StartDelayedDispatch(SearchDelaySecondsCleared);
		}

		private void StartDelayedDispatch(float delaySeconds) {
			// Only one timer is pending at a time. A new edit replaces the previous one, so only
			// the last edit dispatches.
			TryCancelDelayedDispatch();
			delayedDispatch = new DelayedCall(null)
				.WaitSeconds(delaySeconds)
				.Start(DispatchSelectionChanged);
		}

		private void TryCancelDelayedDispatch() {
			// Only a running call is cancelled. The reference is always dropped, so a finished or
			// cancelled call is never reused.
			if (delayedDispatch != null && delayedDispatch.state == DelayedCall.State.Running) {
				delayedDispatch.Cancel();
			}
			delayedDispatch = null;
		}

		private void DispatchSelectionChanged() {
			// Cleared before the event is raised, so a handler that triggers Reset does not cancel
			// an already finished call.
			delayedDispatch = null;
			OnSelectionChanged?.Invoke();
		}
	}
}
