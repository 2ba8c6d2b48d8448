/*
 * Sheet filter contracts extend the list filter ones with a SheetFilterMode of CreatedOn or
 * SeenOn. The sheet provider also updates its items from collections of sheets and exposes the
 * item for the current sheet; sheet tags get the mode alone.
 */
using System;
using System.Collections.Generic;

namespace issue.filter.sheet {

	public enum SheetFilterMode {
		CreatedOn,
		SeenOn
	}

	public interface ISheetFilterDataAccessor : IListFilterDataAccessor {
		void SetSheetFilterMode (SheetFilterMode mode);
	}

	public interface ISheetFilterDataProvider : IListFilterDataProvider<SheetData> {
		SheetFilterMode sheetFilterMode { get; }
		ListFilterData<SheetData> GetCurrentSheetData ();
		IEnumerable<ListFilterData<SheetData>> AddDatas (IReadOnlyCollection<ralveto.Project.Sheet> sheets);
		IEnumerable<ListFilterData<SheetData>> ChangeDatas (IReadOnlyCollection<ralveto.Project.Sheet> sheets);
		/// <summary>
		/// Returns ids rather than full items, unlike AddDatas and ChangeDatas.
		/// </summary>
		IEnumerable<string> RemoveDatas (IReadOnlyCollection<ralveto.Project.Sheet> sheets);
	}

	public interface ISheetFilterPresenter : IListFilterPresenter<SheetData> {
		event Action<SheetFilterMode> OnUserChangedSheetFilterMode;
	}

	public interface ISheetTagsFilterDataProvider : IListFilterDataProvider<LocalizableData> {
		SheetFilterMode sheetFilterMode { get; }
	}

	public interface ISheetTagsFilterPresenter : IListFilterPresenter<LocalizableData> {
		event Action<SheetFilterMode> OnUserChangedSheetFilterMode;
	}
}
