/*
 * Presents one smart-selection condition and lets the user switch its mode without changing the
 * stored condition. The original condition and the mode currently picked are kept apart; the
 * view's mode change only updates the mode and redraws. When the condition is read back, the
 * original is returned if the mode matches, and otherwise a new condition with the same items and
 * the new mode is returned.
 */
using System;
using aux;
using input2;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
	public class SelectionConditionPresenter : BaseSingleConditionPresenter<SelectionConditionView, FindItemsSettingsDropdown>
	{
		public SelectionConditionPresenter(SelectionConditionView prefab, bool isInGroup) : base(prefab, isInGroup)
		{
            height = prefab.Height;
        }
        
        public event Action OnTestSelectionRequested;


        /// <summary>
        /// Holds original condition international selection identifications.
        /// </summary>
        public SmartSelectionCondition BaseSmartSelection { get; private set; }
		public SmartSelectionCondition.ModeEnum CurrentSelectedMode { get; private set; }

		public void Refresh(SmartSelectionCondition smartSelection, SmartSelectionCondition.ModeEnum mode)
		{
			BaseSmartSelection = smartSelection;
			CurrentSelectedMode = mode;

			// Find is available whenever a smart selection is present, whatever its mode or item
			// count.
			SetIsFindAvailable(BaseSmartSelection != null);
			RefreshView();
		}

		protected override void RefreshView()
		{
			base.RefreshView();
			// The base refresh runs first, and the mode is pushed only if a view instance exists.
			if (IsViewExist)
			{
				View.Refresh(CurrentSelectedMode);
			}
		}

		protected override void SubscribeForView()
		{
			base.SubscribeForView();
			View.OnTestSelectionClick += View_OnTestSelectionClick;
			View.OnModeSelectionChange += View_OnModeSelectionChange;
		}

		protected override void UnsubscribeFromView()
		{
			base.UnsubscribeFromView();
			View.OnTestSelectionClick -= View_OnTestSelectionClick;
			View.OnModeSelectionChange -= View_OnModeSelectionChange;
		}

		protected override Condition GetCondition()
		{
			// Building a new condition on a mode change leaves the original unchanged, so
			// switching back returns the same instance as before.
			if (BaseSmartSelection.Mode == CurrentSelectedMode)
			{
				return BaseSmartSelection;
			}
			else
			{
				// Need new condition for new state
				var condition = new SmartSelectionCondition(CurrentSelectedMode, BaseSmartSelection.Items);
				return condition;
			}
		}

		private void View_OnModeSelectionChange(SmartSelectionCondition.ModeEnum mode)
		{
			// Only the presenter's own state and view change here; no event is raised to the
			// owner.
			CurrentSelectedMode = mode;
			RefreshView();
		}


		private void View_OnTestSelectionClick()
		{
			OnTestSelectionRequested?.Invoke();
		}

        public override IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner)
        {
			return cloner.Clone(this);
        }
    }
}
