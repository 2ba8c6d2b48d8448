/*
 * Gathers one data provider per filterable issue property, so the filter UI can look up list,
 * date, sheet or sheet-tag data by property. List providers are typed by what each item carries:
 * LocalizableData for captions that may need localizing, UserData for people, strings for plain
 * values, and nullable custom status and type for those lists.
 */
using System.Collections.Generic;
using issue.filter.date;
using issue.filter.sheet;

namespace issue.filter {

	public interface IIssueFilteringDataProvider {
		IListFilterDataProvider<LocalizableData> AreaDataProvider { get; }
		IListFilterDataProvider<string> AttachedDocsDataProvider { get; }
		IListFilterDataProvider<LocalizableData> ClashCategoryDataProvider { get; }
		IListFilterDataProvider<LocalizableData> ClashDisciplineDataProvider { get; }
		IListFilterDataProvider<LocalizableData> ClashGridXDataProvider { get; }
		IListFilterDataProvider<LocalizableData> ClashGridYDataProvider { get; }
		IListFilterDataProvider<LocalizableData> ClashTestDataProvider { get; }
		/// <summary>
		/// The three date properties use IDateFilterDataProvider, which exposes one selected rule
		/// instead of a list of items.
		/// </summary>
		IDateFilterDataProvider ClosedDateDataProvider { get; }
		IDateFilterDataProvider CreatedDateDataProvider { get; }
		IDateFilterDataProvider DeadlineDateDataProvider { get; }
		IListFilterDataProvider<LocalizableData> IssueAssigneeCompanyDataProvider { get; }
		IListFilterDataProvider<UserData> IssueAssigneeDataProvider { get; }
		IListFilterDataProvider<LocalizableData> IssueAssigneeDepartmentDataProvider { get; }
		IListFilterDataProvider<LocalizableData> IssueAssigneeLocaltionDataProvider { get; }
		IListFilterDataProvider<LocalizableData> IssueCreatedFromDataProvider { get; }
		IListFilterDataProvider<IssuePriorityData> IssuePriorityDataProvider { get; }
		IListFilterDataProvider<string> IssuePrivacyDataProvider { get; }
		IListFilterDataProvider<UserData> IssueReporterDataProvider { get; }
		/// <summary>
		/// Sheet and sheet tags use dedicated provider types that add a SheetFilterMode on top of
		/// the list data.
		/// </summary>
		ISheetFilterDataProvider IssueSheetDataProvider { get; }
		ISheetTagsFilterDataProvider IssueSheetTagsDataProvider { get; }
		IListFilterDataProvider<LocalizableData> IssueTagDataProvider { get; }
		IListFilterDataProvider<LocalizableData> IsClashDataProvider { get; }
		IListFilterDataProvider<UserData> IssueWatcherDataProvider { get; }
		IListFilterDataProvider<LocalizableData> LevelDataProvider { get; }
		IListFilterDataProvider<LocalizableData> ProcoreRFIDataProvider { get; }
		IListFilterDataProvider<LocalizableData> ProcoreRFIStatusDataProvider { get; }
		IListFilterDataProvider<LocalizableData> RoomDataProvider { get; }
		IListFilterDataProvider<LocalizableData> SourceFileDataProvider { get; }
		IListFilterDataProvider<LocalizableData> SpaceDataProvider { get; }
		IListFilterDataProvider<string> StampCategoryDataProvider { get; }
		IListFilterDataProvider<vim.ColorTypeEnum> StampColorDataProvider { get; }
		IListFilterDataProvider<StampData> StampDataProvider { get; }
		IListFilterDataProvider<LocalizableData> ZoneDataProvider { get; }
		/// <summary>
		/// CustomStatus? and CustomType? are nullable, so an item here can carry null as its
		/// payload.
		/// </summary>
		IListFilterDataProvider<vim.Marker.CustomStatus?> IssueStatusDataProvider { get; }
		IListFilterDataProvider<vim.Marker.CustomType?> IssueTypeDataProvider { get; }
		IListFilterDataProvider<LocalizableData> StatusCategoryDataProvider { get; }

		/// <summary>
		/// Takes a rule type and a set of ids and hands back the missing ones through an out set
		/// rather than a return value.
		/// </summary>
		void CheckIfFilterIdsHasMissings (IssueFilterRuleType type, HashSet<string> ids, out HashSet<string> missings);
	}
}
