/*
 * Holds a rule's title and its editing state between the rule view and the rule controller. The
 * title starts as the default title for the rule Id, and Refresh or Clear replace it. View events
 * switch between normal and edit mode. Only a completed edit stores the new text and raises
 * OnValueChanged; a cancel restores the normal display and keeps the old value.
 */
using System;

namespace ClashDetection.IssueAutomation.Advanced
{
	public class AdvancedAutomationRuleTitleController
	{
		private int ruleId;

		private bool isViewOnlyMode;
		/// <summary>
		/// Not touched by Refresh or Clear, so an edit in progress survives a data refresh.
		/// </summary>
		private bool isEditingNow;

		private IAdvancedAutomationRuleTitleView view;

		public event Action OnValueChanged;

		public string Value { get; private set; }

		public AdvancedAutomationRuleTitleController(int ruleId)
		{
			this.ruleId = ruleId;
			Value = AdvancedAutomationDefaults.GetRuleTitle(ruleId);
		}

		public void Refresh(string titleValue, bool isViewOnly)
		{
			Value = titleValue;
			isViewOnlyMode = isViewOnly;
			RefreshView();
		}

		public void Clear()
		{
			Value = AdvancedAutomationDefaults.GetRuleTitle(ruleId);
			isViewOnlyMode = false;
			RefreshView();
		}

		public void SetView(IAdvancedAutomationRuleTitleView view)
		{
			this.view = view;
			view.OnEditTitleRequested += View_OnEditTitleRequested;
			view.OnEditTitleCanceled += View_OnEditTitleCanceled;
			view.OnEditTitleCompleted += View_OnEditTitleCompleted;
		}

		/// <summary>
		/// Dereferences the stored view, so this must follow a SetView.
		/// </summary>
		public void ReleaseView()
		{
			view.OnEditTitleRequested -= View_OnEditTitleRequested;
			view.OnEditTitleCanceled -= View_OnEditTitleCanceled;
			view.OnEditTitleCompleted -= View_OnEditTitleCompleted;
			view = null;
		}

		public void RefreshView()
		{
			// Does nothing while no view is bound; the state is shown on the next refresh after a
			// view is set.
			view?.RefreshTitleView(Value, isViewOnlyMode, isEditingNow);
		}

		private void View_OnEditTitleRequested()
		{
			isEditingNow = true;
			RefreshView();
		}

		private void View_OnEditTitleCanceled()
		{
			isEditingNow = false;
			RefreshView();
		}

		private void View_OnEditTitleCompleted(string newTitleValue)
		{
			isEditingNow = false;
			Value = newTitleValue;
			RefreshView();
			OnValueChanged?.Invoke();
		}
	}
}
