/*
 * Shows the logical joint between conditions: AND or OR, with an optional NOT. It stores the
 * logical value and IsNot, and redraws only when either one changes. Clicks in the view are only
 * re-raised as requests and do not change the state. Its height is fixed from the prefab.
 */
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;

namespace FindItems {

	public class LogicalTokenPresenter :
		Presenter<LogicalTokenView>,
		IItemPresenter {

		public event Action OnToggleAndOrRequested;
		public event Action OnClicked_NOT;

		public float height { get; private set; }

		public LogicalOP logical { get; private set; }
		public bool IsNot { get; private set; }

		public LogicalTokenPresenter(LogicalTokenView prefab) : base(prefab) {
			height = prefab.height;
		}

		/// <summary>
		/// Nothing is redrawn when both values equal the current state.
		/// </summary>
		public void SetState(LogicalOP logical, bool isNot) {
			if (this.logical != logical || isNot != IsNot) {
				this.logical = logical;
				IsNot = isNot;
				RefreshView();
			}
		}

		protected override void RefreshView() {
			if (IsViewExist) {
				View.Refresh(logical, IsNot);
			}
		}

		protected override void SubscribeForView() {
			View.OnAndOrToggleClicked += View_OnAndOrToggleClicked;
			View.OnClicked_NOT += View_OnClicked_NOT;
		}

		protected override void UnsubscribeFromView() {
			View.OnAndOrToggleClicked -= View_OnAndOrToggleClicked;
			View.OnClicked_NOT -= View_OnClicked_NOT;
		}

		private void View_OnClicked_NOT() {
			OnClicked_NOT?.Invoke();
		}

		/// <summary>
		/// Only a request is raised; the state changes only when SetState is called.
		/// </summary>
		private void View_OnAndOrToggleClicked() {
			OnToggleAndOrRequested?.Invoke();
		}

		public void FillInConditionExpression(IConditionBuilder conditionBuilder) {
			// Adds a single token holding the operator and the NOT flag together as one tuple.
			conditionBuilder.AddLogical((logical, IsNot));
		}

		/// <summary>
		/// A logical token has no errors, gesture blockers, dropdowns or width-dependent layout, so
		/// these members do nothing.
		/// </summary>
		public void GetBlockerErrors(List<string> errorOutputList) {
		}

		public RectTransform GetActiveViewArea() {
			if (IsViewExist) {
				return View.RectTransform;
			}
			return null;
		}

		public void GetActiveGesturesBlockers(List<RectTransform> list) {
		}

		public void CollapseDropdowns() {
		}

		public void SetAvailableWidth(float availableWidth) {
		}
	}
}
