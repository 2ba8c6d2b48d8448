using System;
using aux;
using Localization;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace RevisionStory
{
	/// <summary>
	/// Represents one row in the RevisionsStoryTable. 
	/// Contains revision data, view selecting logic and callback
	/// </summary>
	public class RowPresenter : Presenter<RowViewBase>, IDrawableCustomHeight
	{
		/// <summary>
		/// Is revision selected in the table
		/// </summary>
		private bool selected;

		/// <summary>
		/// Is revision toggled in the table
		/// </summary>
		private bool toggled;

		/// <summary>
		/// Current data
		/// </summary>
		private SheetRowData data;

		/// <summary>
		/// Row height is taken once from the prefab's rect, so every row has the prefab's height.
		/// </summary>
		public float height { get; private set; }

		/// <summary>
		/// Id which identified current revision
		/// </summary>
		public string Guid => data.guid;

		/// <summary>
		/// Revision reference from which item has been built 
		/// </summary>
		public IRevision Revision { get; private set; }

		public event Action OnClick;

		public event Action OnDoubleClick;

		public RowPresenter(RowViewBase prefab, IRevision rev, bool selected, bool toggled) : base(prefab)
		{
			// The prefab is measured at construction, so later layout changes to a row do not
			// update the height.
			height = prefab.GAME_OBJ.GetComponent<RectTransform>().rect.height;
			this.selected = selected;
			this.toggled = toggled;
			Revision = rev;
			data = rev.GetData();
			// Has no effect until a view is bound; binding is expected to refresh it.
			RefreshView();
		}

		public void Toggle(bool on)
		{
			toggled = on;
			RefreshView();
		}

		public void Select(bool on)
		{
			selected = on;
			RefreshView();
		}

		protected override void RefreshView()
		{
			// Rows without a pooled view keep their state and apply it when they are shown.
			if (IsViewExist)
				View.Refresh(data, selected, toggled);
		}

		/// <summary>
		/// Paired with UnsubscribeFromView so recycled views do not fire events for a previous row.
		/// </summary>
		protected override void SubscribeForView()
		{
			View.OnClick += View_OnClick;
			View.OnDoubleClick += View_OnDoubleClick;
		}

		protected override void UnsubscribeFromView()
		{
			View.OnClick -= View_OnClick;
			View.OnDoubleClick -= View_OnDoubleClick;
		}

		void View_OnClick()
		{
			OnClick?.Invoke();
		}

		void View_OnDoubleClick()
		{
			OnDoubleClick?.Invoke();
		}
	}
}
