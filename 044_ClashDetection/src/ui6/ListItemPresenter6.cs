/*
 * List item presenter that adds hover events, relaying the view's begin and end hover to its own
 * listeners while a view is bound.
 */
using System;
using ui.groups_list;

namespace ui6
{
	public abstract class ListItemPresenter6<VIEW, DATA> : ListItemPresenter<VIEW, DATA>, IListItemPresenter6<DATA>
		where VIEW : class, IViewPrefab, IHasHeight, IHoverable, IClickable
	{
		public event Action OnBeginHover;
		public event Action OnEndHover;

		/// <summary>
		/// overrideHeight is used only when above 0; the default -1, or 0, falls back to the
		/// prefab's height.
		/// </summary>
		public ListItemPresenter6(VIEW prefab, DATA data, string orderInGroup, float overrideHeight = -1) :
			base(prefab, data, orderInGroup, overrideHeight > 0 ? overrideHeight : prefab.height)
		{

		}

		protected override void SubscribeForView()
		{
			base.SubscribeForView();
			this.View.OnBeginHover += View_OnBeginHover;
			this.View.OnEndHover += View_OnEndHover;
		}

		protected override void UnsubscribeFromView()
		{
			// Mirrors SubscribeForView, so a view that is no longer bound stops raising this
			// presenter's hover events.
			base.UnsubscribeFromView();
			this.View.OnBeginHover -= View_OnBeginHover;
			this.View.OnEndHover -= View_OnEndHover;
		}

		private void View_OnBeginHover()
		{
			OnBeginHover?.Invoke();
		}

		private void View_OnEndHover()
		{
			OnEndHover?.Invoke();
		}
	}
}
