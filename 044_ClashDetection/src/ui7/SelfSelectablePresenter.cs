/*
 * Keeps the selected and toggled flags on the presenter itself, so they survive while no view
 * exists and are pushed to a view each time it is refreshed. The view's selection events are
 * raised again with the presenter as sender, so listeners deal with presenters rather than views.
 */
using System;
using ui6;

namespace ui7
{
	/// <summary>
	/// A presenter that can select itself without external management.
	/// </summary>
	public abstract class SelfSelectablePresenter<TView, TData> :
		ClickablePresenter<TView, TData>,
		ISelectableBehaviour,
		ITogglable
		where TView : class, IClickable, IViewPrefab, ISelectableBehaviour, ITogglable
	{
		public bool IsSelected { get; private set; }

		public bool IsToggled { get; private set; }

		public event Action<ISelectableBehaviour, bool> SelectedChanged;

		public event Func<bool> ShouldRedirectHoveredToSelectedChecker;

		protected SelfSelectablePresenter (TData data, TView prefab, float height) : base (data, prefab, height) {}

		public void SetSelected (bool state, bool silent = false)
		{
			// Stored even without a view; RefreshView applies it later.
			IsSelected = state;
			if (IsViewExist)
				View.SetSelected(state, silent);
		}

		public void Toggle (bool state)
		{
			IsToggled = state;
			if (IsViewExist)
				View.Toggle(state);
		}

		protected override void SubscribeForView ()
		{
			base.SubscribeForView();
			View.SelectedChanged += OnSelectedChanged;
			// Adds the event's current handlers. Handlers added to this presenter's event
			// afterwards reach the view only at the next subscribe.
			View.ShouldRedirectHoveredToSelectedChecker += ShouldRedirectHoveredToSelectedChecker;
		}

		protected override void UnsubscribeFromView ()
		{
			// Removed in the reverse order of SubscribeForView.
			View.SelectedChanged -= OnSelectedChanged;
			View.ShouldRedirectHoveredToSelectedChecker -= ShouldRedirectHoveredToSelectedChecker;
			base.UnsubscribeFromView();
		}

		private void OnSelectedChanged (ISelectableBehaviour a, bool isSelected)
		{
			// The view sender is replaced with this presenter.
			SelectedChanged?.Invoke(this, isSelected);
		}

		protected override void RefreshView ()
		{
			if (IsViewExist)
			{
				// Reapplied with the silent flag set, since this restores the stored state rather
				// than changing it.
				View.SetSelected(IsSelected, true);
				View.Toggle(IsToggled);
			}
		}
	}
}
