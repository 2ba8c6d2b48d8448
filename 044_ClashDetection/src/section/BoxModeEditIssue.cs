/*
 * Section box mode used while editing an issue: the constructor shows the view with the clash
 * flag, and Activate cuts objects with the box, creating one if nothing cuts yet. Done and cancel
 * clicks are forwarded as events alongside the listeners inherited from BoxModeSimple.
 */
using System;
using UnityEngine;

namespace section
{
	public class BoxModeEditIssue : BoxModeSimple<IBoxUIEditIssue>
	{
		public event Action OnDone = () => {};
		public event Action OnCancel = () => {};

		public BoxModeEditIssue(SectionCutContext context, bool isClash) : base(context, context.view)
		{
			view.Show(isClash);
		}

		public override void Activate()
		{
			box.CutObjectsByBoxOrCreateNewIfNoCut();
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
