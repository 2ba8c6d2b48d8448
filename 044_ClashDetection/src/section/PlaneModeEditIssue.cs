/*
 * Section plane mode for editing an issue: the constructor shows its view. On top of the listeners
 * from PlaneModeSimple, it forwards the done and cancel buttons as OnDone and OnCancel events and
 * removes them again on Unsubscribe.
 */
using System;
using UnityEngine;

namespace section
{
	public class PlaneModeEditIssue : PlaneModeSimple<ISectionPlaneUIEditIssue>
	{
		public event Action OnDone = () => {};
		public event Action OnCancel = () => {};
		
		public PlaneModeEditIssue(SectionCutContext context) : base(context, context.view)
		{
			view.Show();
		}

		protected override void Unsubscribe()
		{
			base.Unsubscribe();

			view.doneIssueEdit.onClick.RemoveListener(HandleDone);
			view.cancelIssueEdit.onClick.RemoveListener(HandleCancel);
		}

		protected override void Subscribe()
		{
			base.Subscribe();

			view.doneIssueEdit.onClick.AddListener(HandleDone);
			view.cancelIssueEdit.onClick.AddListener(HandleCancel);
		}

		private void HandleDone() => OnDone();
		private void HandleCancel() => OnCancel();
	}
}
