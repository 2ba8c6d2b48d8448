/*
 * Presenter for one resizable, sortable column header. It keeps width, minimum width and enabled
 * state even while no view exists. Create spawns the view from the prefab, applies name, width and
 * tooltip, and subscribes to sort clicks and language changes. Release undoes each of these and
 * returns the view to the pool. Subclasses supply the caption and tooltip. While no view exists,
 * view-dependent calls return None and do nothing.
 */
using System;
using ClashDetection.ResultsPanel;
using ralveto;
using UnityEngine;
using Localization;
using System.Linq;

namespace ClashDetection.TestPanel
{
	public class HeaderPresenter<T> : IHeaderPresenter, IHeader
	{
		public event Action OnSortButtonClicked;

		public float Width { get; private set; }
		public bool IsEnabled { get; set; }
		public bool IsMain => false;
		public float PositionX => view.PositionX;

		public bool IsViewExist => view != null;

		public int MinWidth => minWidth;
		
		public T Type;

		private int minWidth;
		private Header prefab;
		private Header view;

		public HeaderPresenter(ClashTestsColumnsHelper.IColumnData data, T type, Header prefab)
		{
			minWidth = data.MinWidth;
			// Width is never below the minimum. For example, saved width 40 with minimum 60
			// becomes 60.
			Width = Mathf.Max(data.Width, minWidth);
			Type = type;
			this.prefab = prefab;
			this.IsEnabled = data.IsEnabled;
		}

		public void Create(Transform parent)
		{
			// Calling Create again while a view exists does nothing, so subscriptions are never
			// doubled.
			if (view == null)
			{
				view = prefab.Spawn(parent);
				RefreshVisual();
				SubscribeToEvents();
				LocalizationImpl.Instance.OnLanguageWasChanged += LanguageChangedHandler;
			}
		}

		public void Release()
		{
			if (view != null)
			{
				// Handlers are removed before recycling so the pooled view carries no link back to
				// this presenter.
				LocalizationImpl.Instance.OnLanguageWasChanged -= LanguageChangedHandler;
				UnsubscribeFromEvents();
				ObjectPoolExtensions.Recycle(view);
				view = null;
			}
		}

		protected virtual string GetColumnName() => "";

		private void LanguageChangedHandler()
		{
			RefreshVisual();
		}

		private void RefreshVisual()
		{
			if (view != null)
			{
				view.SetName(GetColumnName());
				view.SetWidth(Width);
				view.SetTooltip(GetTooltipCaption());
			}
		}

		private void SubscribeToEvents()
		{
			if (view != null)
			{
				view.OnSortAreaClicked += View_SortClickHandler;
			}
		}

		private void UnsubscribeFromEvents()
		{
			if (view != null)
			{
				view.OnSortAreaClicked -= View_SortClickHandler;
			}
		}

		private void View_SortClickHandler()
		{
			OnSortButtonClicked?.Invoke();
		}

		public void SetPosition(float x)
		{
			if (view != null)
			{
				view.SetPosition(new Vector2(x, 0));
			}
		}

		public void SetWidth(float value)
		{
			// Width is clamped and stored even without a view, and a later Create applies it.
			Width = Mathf.Max(minWidth, value);
			if (view != null)
			{
				view.SetWidth(Width);
			}
		}

		public bool HoverHandled(Vector2 mousePos)
		{
			// Any part of the header other than None counts as hovered.
			return GetHoverHandler(mousePos) != eHeaderGestureConsumer.None;
		}
		
		public eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
		{
			if (view != null)
				return view.GetHoverHandler(mousePos);
			return eHeaderGestureConsumer.None;
		}

		public eHeaderDropSide GetDropSide(Vector2 pos)
		{
			if (view != null)
				return view.GetDropSide(pos);
			return eHeaderDropSide.None;
		}

		protected virtual string GetTooltipCaption() { return string.Empty; }
	}
}
