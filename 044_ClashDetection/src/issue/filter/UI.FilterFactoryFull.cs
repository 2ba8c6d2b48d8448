/*
 * Builds the full set of issue filters and registers each one on a FilteringComponent.
 * CreateFilters first stores the element prefabs, because the list, sheet and sheet-tag helpers
 * hand them to every filter they create. Each helper constructs a filter, supplies the prefabs
 * where the filter needs them, initializes it from the matching provider of the core data source
 * and returns it. The component receives the filters in the order of the calls, with list filters
 * interleaved with date, sheet and sheet-tag filters.
 */
using issue.filter.sheet;
using System;

namespace issue.filter
{
    public class FilterFactoryFull
    {
        /// <summary>
        /// Assigned at the start of CreateFilters and read by the private helpers, so it must be
        /// set before any of them runs.
        /// </summary>
        FilterElementPrefabs elementFactory;

        public void CreateFilters(IIssueFilteringDataProvider core, FilteringComponent component,
            FilterElementPrefabs elementFactory)
        {
            // This has to come before the first helper call, or the filters would receive a null
            // factory.
            this.elementFactory = elementFactory;

            // list filters
            component.AddListFilter(CreateListFilter<IsClashFilterFull, LocalizableData>(core.IsClashDataProvider));
            // Each line pairs a filter type with its provider's item type. The generic constraint
            // requires the filter to implement IListFilterPresenter for that item type, so a
            // mismatched pair does not compile.
            component.AddListFilter(CreateListFilter<stamp.StampFilterFull, StampData>(core.StampDataProvider));
            component.AddListFilter(CreateListFilter<CreatedFromFilterFull, LocalizableData>(core.IssueCreatedFromDataProvider));
            component.AddListFilter(CreateListFilter<AssigneeFilterFull, UserData>(core.IssueAssigneeDataProvider));
            component.AddListFilter(CreateListFilter<AssigneeCompanyFilterFull, LocalizableData>(core.IssueAssigneeCompanyDataProvider));
            component.AddListFilter(CreateListFilter<AssigneeDepartmentFilterFull, LocalizableData>(core.IssueAssigneeDepartmentDataProvider));
            component.AddListFilter(CreateListFilter<AssigneeLocationFilterFull, LocalizableData>(core.IssueAssigneeLocaltionDataProvider));
            component.AddListFilter(CreateListFilter<PriorityFilterFull, IssuePriorityData>(core.IssuePriorityDataProvider));
            // The issue type and status filters work with nullable marker types as their items.
            component.AddListFilter(CreateListFilter<IssueTypeFilterPresenter, vim.Marker.CustomType?>(core.IssueTypeDataProvider));
            component.AddListFilter(CreateListFilter<StatusFilterFull, vim.Marker.CustomStatus?>(core.IssueStatusDataProvider));
            component.AddListFilter(CreateListFilter<StatusCategoryFilterPresenter, LocalizableData>(core.StatusCategoryDataProvider));

            // date filters
            component.AddDateFilter(CreateDateFilter<date.DeadlineFilter>(core.DeadlineDateDataProvider));
            // Date filters go through CreateDateFilter, which gives them no element factory.
            component.AddDateFilter(CreateDateFilter<date.CreatedDateFilter>(core.CreatedDateDataProvider));
            component.AddDateFilter(CreateDateFilter<date.ClosedDateFilter>(core.ClosedDateDataProvider));

            // Registration returns to list filters after the three date filters.
            component.AddListFilter(CreateListFilter<ReporterFilterFull, UserData>(core.IssueReporterDataProvider));
            component.AddListFilter(CreateListFilter<WatcherFilterFull, UserData>(core.IssueWatcherDataProvider));
            component.AddListFilter(CreateListFilter<TagFilterFull, LocalizableData>(core.IssueTagDataProvider));
            component.AddListFilter(CreateListFilter<stamp.CategoryFilterFull, string>(core.StampCategoryDataProvider));
            component.AddListFilter(CreateListFilter<stamp.ColorFilterFull, vim.ColorTypeEnum>(core.StampColorDataProvider));
            component.AddListFilter(CreateListFilter<PrivacyFilterFull, string>(core.IssuePrivacyDataProvider));
            // Sheet and sheet-tag filters use dedicated helpers because they need an extra
            // specifics step after Init.
            component.AddSheetFilter(CreateSheetFilter(core.IssueSheetDataProvider));
            component.AddSheetTagsFilter(CreateSheetTagsFilter(core.IssueSheetTagsDataProvider));
            // The property filters all use LocalizableData providers.
            component.AddListFilter(CreateListFilter<property.DisciplineFilterFull, LocalizableData>(core.ClashDisciplineDataProvider));
            component.AddListFilter(CreateListFilter<property.CategoryFilterFull, LocalizableData>(core.ClashCategoryDataProvider));
            component.AddListFilter(CreateListFilter<property.LevelFilterFull, LocalizableData>(core.LevelDataProvider));
            component.AddListFilter(CreateListFilter<property.AreaFilterFull, LocalizableData>(core.AreaDataProvider));
            component.AddListFilter(CreateListFilter<property.RoomFilterFull, LocalizableData>(core.RoomDataProvider));
            component.AddListFilter(CreateListFilter<property.SpaceFilterFull, LocalizableData>(core.SpaceDataProvider));
            component.AddListFilter(CreateListFilter<property.ZoneFilterFull, LocalizableData>(core.ZoneDataProvider));
            component.AddListFilter(CreateListFilter<property.SourceFileFilterFull, LocalizableData>(core.SourceFileDataProvider));
            component.AddListFilter(CreateListFilter<property.ClashTestFilterFull, LocalizableData>(core.ClashTestDataProvider));
            component.AddListFilter(CreateListFilter<property.GridXFilterFull, LocalizableData>(core.ClashGridXDataProvider));
            component.AddListFilter(CreateListFilter<property.GridYFilterFull, LocalizableData>(core.ClashGridYDataProvider));
            component.AddListFilter(CreateListFilter<procore.ProcoreRFIFilterFull, LocalizableData>(core.ProcoreRFIDataProvider));
            component.AddListFilter(CreateListFilter<procore.ProcoreRFIStatusFilterFull, LocalizableData>(core.ProcoreRFIStatusDataProvider));
            // String is System.String, so this filter is typed the same as the string-based
            // filters above.
            component.AddListFilter(CreateListFilter<AttachedDocsFilterFull, String>(core.AttachedDocsDataProvider));


        }

        /// <summary>
        /// The new() constraint lets the helper construct any list filter type, and
        /// IListFilterPresenterFull supplies InitElementFactory. The element factory is set before
        /// Init(dataProvider).
        /// </summary>
        private IListFilterPresenter<SPECIFIC_DATA> CreateListFilter<FILTER_MODEL, SPECIFIC_DATA>(
            IListFilterDataProvider<SPECIFIC_DATA> dataProvider)
            where FILTER_MODEL : IListFilterPresenter<SPECIFIC_DATA>, IListFilterPresenterFull, new()
        {
            var filter = new FILTER_MODEL();
            filter.InitElementFactory(elementFactory);
            filter.Init(dataProvider);
            return filter;
        }

        /// <summary>
        /// Calls InitSheetSpecifics with the same provider after Init, so the sheet-specific setup
        /// runs on an already initialized filter.
        /// </summary>
        private ISheetFilterPresenter CreateSheetFilter(ISheetFilterDataProvider dataProvider)
        {
            var filter = new SheetFilterFull();
            filter.InitElementFactory(elementFactory);
            filter.Init(dataProvider);
            filter.InitSheetSpecifics(dataProvider);
            return filter;
        }

        private ISheetTagsFilterPresenter CreateSheetTagsFilter(ISheetTagsFilterDataProvider dataProvider)
        {
            // Same steps as the sheet filter, ending with InitSheetTagsSpecifics.
            var filter = new sheet.SheetTagsFilterFull();
            filter.InitElementFactory(elementFactory);
            filter.Init(dataProvider);
            filter.InitSheetTagsSpecifics(dataProvider);
            return filter;
        }

        /// <summary>
        /// Date filters only need their provider; no element factory is involved.
        /// </summary>
        private date.IDateFilterPresenter CreateDateFilter<FILTER_MODEL>(date.IDateFilterDataProvider dataProvider)
            where FILTER_MODEL : date.IDateFilterPresenter, new()
        {
            var filter = new FILTER_MODEL();
            filter.Init(dataProvider);
            return filter;
        }
    }
}
