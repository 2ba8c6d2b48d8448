/*
 * List filter contracts: a data accessor changes selection, mode and rules; a provider supplies
 * typed items and found ids and is handed to a presenter through Init; the presenter raises single
 * and multiple toggle events and drives an IListFilterView, which hosts a list builder and can
 * activate a tumbler.
 */
using System;
using System.Collections.Generic;

namespace issue.filter {

	public interface IListFilterDataAccessor {
		void ApplyRule (IFilteringRule rule);
		void SetFilterMode (IssueFilterMode mode);
		void Toggle (string id);
		void MultiToggle (HashSet<string> ids, bool state);
		bool Reset ();
		bool Clear ();
	}

	/// <summary>
	/// Extends IFilterDataProvider, so every list provider also reports a selected count.
	/// </summary>
	public interface IListFilterDataProvider<T> : IFilterDataProvider {
		HashSet<string> GetFoundIds ();
		IEnumerable<ListFilterData<T>> GetDatas ();
		IssueFilterMode filterMode { get; }
	}

	public interface IListFilterItemPresenter<SPECIFIC_DATA> : ui6.IListItemPresenter, ui.groups_list.IToggleablePresenterInGroup, ui.groups_list.ICommonPresenterInGroup, ui6.IDrawableCustomHeight, ui6.IDrawable, ui6.IFilterable, ui6.IHasHeight, ui6.ITogglable, ui6.IHasToggleState, ui6.ISelectable, ui6.IHasSelectedState, IHasCaption, ui6.IClickable, ui6.IHasData<ListFilterData<SPECIFIC_DATA>>, UIHelperShared.IExist {
		void RefreshFromData (ListFilterData<SPECIFIC_DATA> data);
	}

	public interface IListFilterPresenter<SPECIFIC_DATA> : IFilterPresenter, IFilterModeSupport, IFilterListViewSupport {
		event Action<string> OnUserToggledSingleElement;
		event Action<IEnumerable<string>, bool> OnUserToggledMultipleElements;
		void Init (IListFilterDataProvider<SPECIFIC_DATA> provider);
	}

	public interface IListFilterView {
		event Action ClearClicked;
		event Action<string> FilterValueChanged;
		ui6.CustomHeightListBuilder5 ListBuilder { get; }
		void Activate (string filterString);
		/// <summary>
		/// Generic per call, so one view can host a tumbler over any item type, starting at
		/// selectedIndex within datas.
		/// </summary>
		ITumblerValueAccessor<T> ActivateTumblerFor<T> (List<ui6.TumblerRefreshData<T>> datas, int selectedIndex);
		void Release ();
	}
}
