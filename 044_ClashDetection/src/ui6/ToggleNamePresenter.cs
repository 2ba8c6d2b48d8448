/*
 * Presenter that binds one named item to an IViewToggleNameable row: it pushes the item's name and
 * highlight flag to the view when one exists, re-raises the view's clicks, and offers the name as
 * the filter string. Toggle changes the highlight and redraws at once.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ui6
{
	public class ToggleNamePresenter<D> : Presenter<IViewToggleNameable>, IClickable, IStringFilterable, IFilterable, ITogglable, IHasToggleState, IDoubleClickable where D : IGotName
	{
		public bool highlighted;
		public D data;

		/// <summary>
		/// Null data gives an empty name; for a value-type D the null check never matches.
		/// </summary>
		public string name => data == null ? string.Empty : this.data.nameStr;
		public string filterString => this.name;
		public event Action OnClick;
		public event Action OnDoubleClick;

		public ToggleNamePresenter(IViewToggleNameable prefab, D data, bool selected) : base(prefab)
		{
			this.data = data;
			this.highlighted = selected;
			// RefreshView does nothing while no view exists, so this call is harmless before a
			// view is attached.
			this.RefreshView();
		}

		public void Toggle(bool on)
		{
			this.highlighted = on;
			this.RefreshView();
		}

		public bool IsToggled => this.highlighted;

		protected override void RefreshView()
		{
			if (this.IsViewExist)
			{
				// Like name, this shows null data as an empty string.
				this.View.SetName(this.name);
				this.View.Toggle(highlighted);
			}
		}
		protected override void SubscribeForView()
		{
			this.View.OnClick += this.View_OnClick;
			this.View.OnDoubleClick += this.View_OnDoubleClick;
		}
		protected override void UnsubscribeFromView()
		{
			this.View.OnClick -= this.View_OnClick;
			this.View.OnDoubleClick -= this.View_OnDoubleClick;
		}
		private void View_OnClick()
		{
			this.OnClick?.Invoke();
		}
		private void View_OnDoubleClick()
		{
			this.OnDoubleClick?.Invoke();
		}
	}
}
