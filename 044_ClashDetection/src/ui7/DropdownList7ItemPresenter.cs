/*
 * Presents one dropdown row for any data type and takes its caption from a delegate rather than
 * from the data itself. The subclass also reports the width the row prefab needs for that caption.
 */
using System;
using ui6;

namespace ui7
{
	public class DropdownList7ItemPresenter<TData> : SelfSelectablePresenter<ContextMenuDropdownListElement7, TData>, IHasCaption
	{
		private readonly Func<TData, string> captionGetter;

		/// <summary>
		/// Null when no getter is given.
		/// </summary>
		public string Caption => captionGetter?.Invoke(data);

		public DropdownList7ItemPresenter (
			TData data,
			Func<TData, string> captionGetter,
			ContextMenuDropdownListElement7 prefab,
			float height
		) : base(data, prefab, height)
		{
			this.captionGetter = captionGetter;
		}

		protected override void InitializeView ()
		{
			base.InitializeView();
			// Height is applied after the base has created the view.
			View.SetHeight(height);
		}

		protected override void RefreshView ()
		{
			// The base first restores the selection and toggle state, then the caption is written.
			base.RefreshView();
			if (IsViewExist)
			{
				View.Refresh(Caption);
			}
		}
	}

	public class DropdownList7ItemPresenterWithPreferredWidth<TData> : DropdownList7ItemPresenter<TData>, IHasPreferredWidth
	{
		/// <summary>
		/// Zero when no prefab is set.
		/// </summary>
		public float PreferredWidth => prefab?.CalculatePreferredWidth(Caption) ?? default;

		public DropdownList7ItemPresenterWithPreferredWidth (
			TData data,
			Func<TData, string> captionGetter,
			ContextMenuDropdownListElement7 prefab,
			float height
		) : base(data, captionGetter, prefab, height) { }
	}
}
