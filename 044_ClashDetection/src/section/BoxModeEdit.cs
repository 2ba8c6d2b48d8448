/*
 * Runs the section box while an existing cut is edited. The constructor shows the edit view, and
 * Activate applies the given planes to the box before cutting objects. The done and cancel buttons
 * are wired on top of the listeners shared by all box modes. Done reports the current cut planes.
 */
using System.Collections.Generic;
using aux;
using vim;
using Plane = vim.Marker.Plane;

namespace section
{
	public class BoxModeEdit : BoxModeSimple<IBoxUIEdit>
	{
		private List<Plane> planes;

		public event System.Action<List<Plane>> OnDone = _ => { };
		public event System.Action OnCancel = () => { };

		public BoxModeEdit(SectionCutContext context, List<Plane> planes) : base(context, context.view)
		{
			this.planes = planes;
			view.Show();
		}

		public override void Activate()
		{
			if (planes != null)
			{
				box.SetSectionBox(planes);
			}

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

		private void HandleDone()
		{
			var currentCut = MarkersHelperShared.GetCurrentCut_VimPlanes();
			// Anything other than a six-plane list, including a null result, becomes null, so
			// listeners get either a full box or nothing.
			if (currentCut is { Count: 6 } == false)
				currentCut = null;

			OnDone(currentCut);
		}

		private void HandleCancel() => OnCancel();
	}
}
