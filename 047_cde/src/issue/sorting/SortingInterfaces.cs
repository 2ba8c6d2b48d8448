/*
 * Sorting contracts: an option pairs a SortingType with a direction, a picker made by a disposable
 * factory exposes drawable elements and reports clicks on direction and type, and header and row
 * views show captions and on or off state.
 */
using System;
using System.Collections.Generic;

namespace issue.sorting {

	/// <summary>
	/// Members are numbered 0 to 9 in declaration order, so inserting one shifts every later value.
	/// </summary>
	public enum SortingType {
		CreationDate,
		Status,
		Deadline,
		Assignee,
		Priority,
		LastCommentDate,
		LastUpdateDate,
		Unread,
		Title,
		ClashCount
	}

	public struct SortingOption {
		public SortingType type;
		public bool isAscending;
	}

	public interface ISortingOptionsPicker {
		event Action<bool> OnAscendingClick;
		event Action<SortingType> OnSortingTypeClick;
		IEnumerable<ui6.IDrawableCustomHeight> GetDrawableElements ();
		void RefreshLocale (string headerCaption);
		void SetAscending (bool value);
		void SetSortingType (SortingType value);
	}

	public interface ISortingOptionsPickerFactory : IDisposable {
		SortingOptionsPicker Create ();
	}

	public interface ISortingOptionsPickerHeader : ui6.IViewPrefab {
		float Height { get; }
		void SetCaption (string caption);
	}

	public interface ISortingOptionsPickerHeaderPresenter : ui6.IDrawableCustomHeight, ui6.IDrawable, ui6.IFilterable, ui6.IHasHeight {
		void SetCaption (string caption);
	}

	public interface ISortingTypeView : ui6.IViewPrefab, ui6.IClickable {
		float Height { get; }
		void SetState (bool isOn);
		void SetText (string caption);
	}
}
