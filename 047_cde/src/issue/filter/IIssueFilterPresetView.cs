/*
 * Contract for a filter preset row view refreshed from its presenter, with drag and drop areas, a
 * height, rename input events and mode toggle clicks.
 */
using System;

namespace issue.filter {

	public interface IIssueFilterPresetView : ui6.IViewPrefab, ui6.IClickable, ui6.IDoubleClickable {
		event Action OnBrokenClick;
		event Action OnInputFinish;
		event Action<string> OnInputChanged;
		event Action OnSomeModeToggleClicked;
		event Action OnSomeModeToggleShiftClicked;
		float Height { get; }
		UnityEngine.RectTransform DragArea { get; }
		UnityEngine.RectTransform DropArea { get; }
		void Refresh (IssueFilterPresetPresenter model);
		void FocusRenameField ();
		void SetRenameStringSilent (string text);
	}
}
