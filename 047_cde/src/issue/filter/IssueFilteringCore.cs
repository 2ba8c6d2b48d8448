/*
 * Combines many separate issue filters into one object that decides whether an issue marker passes
 * all of them, and hands each filter out through typed data-provider properties. CreateFilters
 * builds every filter once. Each filter goes into the ordered list used for matching; those driven
 * by rules are also indexed by rule type, and the dictionary each goes into decides which list or
 * date calls it accepts. Presets are read with GetCurrentRules, written with ApplyPreset and
 * compared with IsCurrentPreset, all over the rule-type dictionary. Most mutating calls can report
 * the rule types they touched to an optional IChangeAccumulator. The search, specific-issue and
 * 3D-stamp filters sit outside that dictionary, so presets do not carry them.
 */
using issue.filter.custom;
using issue.filter.date;
using issue.filter.procore;
using issue.filter.sheet;
using System;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project;
using vim;
using ralveto;

namespace issue.filter
{
    /// <summary>
    /// The properties below return the live filter instances, so a caller reading a provider sees
    /// state changed by later calls on this object.
    /// </summary>
    public class IssueFilteringCore : IIssueFilteringDataProvider
    {
        /// <summary>
        /// This filter, the specific-issue filter and the 3D-stamps filter are added only to the
        /// matching list. Presets, resets and clears never reach them, so the copy constructor
        /// copies their state by hand.
        /// </summary>
        private SearchCustomCoreFilter searchFilter;

        private SpecificIssuesCustomCoreFilter specificIssueFilter;

        private Stamps3DOnlyCustomCoreFilter stamps3DFilter;

        private CreatedFromCoreFilter createdFromFilter;

        private TypeCoreFilter typeFilter;

        private AssigneeCoreFilter assigneeFilter;

        private AssigneeCompanyCoreFilter assigneeCompanyFilter;

        private AssigneeDepartmentCoreFilter assigneeDepartmentFilter;

        private AssigneeLocationCoreFilter assigneeLocationFilter;

        private SheetCoreFilter sheetsFilter;

        private SheetTagsCoreFilter sheetTagsFilter;

        private PriorityCoreFilter priorityFilter;

        private ReporterCoreFilter reporterFilter;

        private WatcherCoreFilter watcherFilter;

        private TagCoreFilter tagFilter;

        private PrivacyCoreFilter privacyFilter;

        private StatusCoreFilter statusFilter;

        private IssueTypeFilterCore issueTypeFilter;

        private StatusCategoryFilterCore statusCategoryFilter;

        private ColorCoreFilter stampColorFilter;

        private CategoryCoreFilter stampCategoryFilter;

        private StampCoreFilter stampFilter;

        /// <summary>
        /// All eleven property filters share one class and differ only by the Marker.PropEnum
        /// handed to CreatePropertyFilter.
        /// </summary>
        private PropertyCoreFilter clashDisciplineFilter;

        private PropertyCoreFilter clashCategoryFilter;

        private PropertyCoreFilter sourceFileFilter;

        private PropertyCoreFilter clashTestFilter;

        private PropertyCoreFilter levelFilter;

        private PropertyCoreFilter zoneFilter;

        private PropertyCoreFilter areaFilter;

        private PropertyCoreFilter roomFilter;

        private PropertyCoreFilter spaceFilter;

        private PropertyCoreFilter gridXFilter;

        private PropertyCoreFilter gridYFilter;

        private ProcoreRFICoreFilter procoreRFIFilter;

        private ProcoreRFIStatusCoreFilter procoreRFIStatusFilter;

        private AttachedDocsCoreFilter attachedDocsFilter;

        private DeadlineCoreFilter deadlineFilter;

        private CreatedDateCoreFilter createdDateFilter;

        private ClosedDateCoreFilter closedDateFilter;

        /// <summary>
        /// Filters in creation order; MatchFilter walks this list and stops at the first filter
        /// that rejects an issue.
        /// </summary>
        private List<ICoreFilter> filters = new List<ICoreFilter>();

        /// <summary>
        /// One rule-based filter per rule type. Presets, Clear, Reset and Refresh go through this
        /// map, and Dictionary.Add throws on a repeated key, so each rule type may be registered
        /// only once.
        /// </summary>
        private Dictionary<IssueFilterRuleType, IRuleBasedCoreFilter> ruleBasedFilters = new Dictionary<IssueFilterRuleType, IRuleBasedCoreFilter>();

        /// <summary>
        /// Rule types whose filter takes mode and element toggles. The date rule types are absent,
        /// so list calls with them throw KeyNotFoundException.
        /// </summary>
        private Dictionary<IssueFilterRuleType, IListFilterDataAccessor> listFilters = new Dictionary<IssueFilterRuleType, IListFilterDataAccessor>();

        /// <summary>
        /// Only the deadline, created-date and closed-date rule types are registered here;
        /// SetFilterByDate throws for any other type.
        /// </summary>
        private Dictionary<IssueFilterRuleType, IDateFilterDataAccessor> dateFilters = new Dictionary<IssueFilterRuleType, IDateFilterDataAccessor>();

        /// <summary>
        /// Forwards to the sheet filter, which exists only after CreateFilters has run in a
        /// constructor.
        /// </summary>
        public List<Sheet> currentSelectedSheets => sheetsFilter.selectedSheets;

        public Sheet currentSheet => sheetsFilter.currentSheet;

        public bool HasCurrentSheetFilter => sheetsFilter.HasCurrentSheetFilter;

        public SheetFilterMode SheetFilterMode => sheetsFilter.sheetFilterMode;

        public IListFilterDataProvider<string> IssuePrivacyDataProvider => privacyFilter;

        public IListFilterDataProvider<LocalizableData> IsClashDataProvider => typeFilter;

        public IListFilterDataProvider<LocalizableData> IssueCreatedFromDataProvider => createdFromFilter;

        public IListFilterDataProvider<UserData> IssueAssigneeDataProvider => assigneeFilter;

        public IListFilterDataProvider<LocalizableData> IssueAssigneeCompanyDataProvider => assigneeCompanyFilter;

        public IListFilterDataProvider<LocalizableData> IssueAssigneeDepartmentDataProvider => assigneeDepartmentFilter;

        public IListFilterDataProvider<LocalizableData> IssueAssigneeLocaltionDataProvider => assigneeLocationFilter;

        public IListFilterDataProvider<IssuePriorityData> IssuePriorityDataProvider => priorityFilter;

        public IListFilterDataProvider<Marker.CustomStatus?> IssueStatusDataProvider => statusFilter;

        public IListFilterDataProvider<UserData> IssueReporterDataProvider => reporterFilter;

        public IListFilterDataProvider<UserData> IssueWatcherDataProvider => watcherFilter;

        public IListFilterDataProvider<LocalizableData> IssueTagDataProvider => tagFilter;

        public IListFilterDataProvider<ColorTypeEnum> StampColorDataProvider => stampColorFilter;

        public IListFilterDataProvider<string> StampCategoryDataProvider => stampCategoryFilter;

        public IListFilterDataProvider<StampData> StampDataProvider => stampFilter;

        public IListFilterDataProvider<Marker.CustomType?> IssueTypeDataProvider => issueTypeFilter;

        public IListFilterDataProvider<LocalizableData> StatusCategoryDataProvider => statusCategoryFilter;

        public ISheetFilterDataProvider IssueSheetDataProvider => sheetsFilter;

        public ISheetTagsFilterDataProvider IssueSheetTagsDataProvider => sheetTagsFilter;

        public IListFilterDataProvider<LocalizableData> ClashDisciplineDataProvider => clashDisciplineFilter;

        public IListFilterDataProvider<LocalizableData> ClashCategoryDataProvider => clashCategoryFilter;

        public IListFilterDataProvider<LocalizableData> LevelDataProvider => levelFilter;

        public IListFilterDataProvider<LocalizableData> AreaDataProvider => areaFilter;

        public IListFilterDataProvider<LocalizableData> RoomDataProvider => roomFilter;

        public IListFilterDataProvider<LocalizableData> SpaceDataProvider => spaceFilter;

        public IListFilterDataProvider<LocalizableData> ZoneDataProvider => zoneFilter;

        public IListFilterDataProvider<LocalizableData> SourceFileDataProvider => sourceFileFilter;

        public IListFilterDataProvider<LocalizableData> ClashTestDataProvider => clashTestFilter;

        public IListFilterDataProvider<LocalizableData> ClashGridXDataProvider => gridXFilter;

        public IListFilterDataProvider<LocalizableData> ClashGridYDataProvider => gridYFilter;

        public IListFilterDataProvider<string> AttachedDocsDataProvider => attachedDocsFilter;

        public IListFilterDataProvider<LocalizableData> ProcoreRFIDataProvider => procoreRFIFilter;

        public IListFilterDataProvider<LocalizableData> ProcoreRFIStatusDataProvider => procoreRFIStatusFilter;

        public IDateFilterDataProvider DeadlineDateDataProvider => deadlineFilter;

        public IDateFilterDataProvider CreatedDateDataProvider => createdDateFilter;

        public IDateFilterDataProvider ClosedDateDataProvider => closedDateFilter;

        /// <summary>
        /// Raised when the sheet filter raises its own selection event, through the handler
        /// subscribed in CreateFilters.
        /// </summary>
        public event Action OnSelectedSheetsChanged;

        /// <summary>
        /// Builds and registers every filter with no rules applied.
        /// </summary>
        public IssueFilteringCore()
        {
            CreateFilters();
        }

        /// <summary>
        /// Builds an independent set of filters and copies the rule state and custom-filter state
        /// of other into it.
        /// </summary>
        public IssueFilteringCore(IssueFilteringCore other)
        {
            // Must run before ApplyPreset, which indexes ruleBasedFilters by each preset key and
            // would throw on an empty map.
            CreateFilters();
            // The snapshot holds only rule-based filters that currently return a non-null rule, so
            // filters without one end up reset by ApplyPreset.
            var preset = other.GetCurrentRules();
            ApplyPreset(preset);

            // The current sheet, the 3D-stamps flag, the search settings and the issue guids are
            // copied straight from other's filters rather than through the preset.
            sheetsFilter.SetCurrentSheet(other.sheetsFilter.currentSheet);
            stamps3DFilter.SetActive(other.stamps3DFilter.IsActive);

            searchFilter.GetSettingFromOther(other.searchFilter);
            specificIssueFilter.SetIssueGuids(other.specificIssueFilter.Guids);
        }

        /// <summary>
        /// For each filter: create it, add it to the matching list, then register it by rule type
        /// in ruleBasedFilters and in either listFilters or dateFilters. Both constructors call
        /// this once; a second call would throw on the duplicate dictionary keys.
        /// </summary>
        private void CreateFilters()
        {
            // The three custom filters come first in the matching list and get no rule-type entry.
            searchFilter = new SearchCustomCoreFilter();
            filters.Add(searchFilter);

            specificIssueFilter = new SpecificIssuesCustomCoreFilter();
            filters.Add(specificIssueFilter);

            stamps3DFilter = new Stamps3DOnlyCustomCoreFilter();
            filters.Add(stamps3DFilter);

            {
                typeFilter = new TypeCoreFilter();
                filters.Add(typeFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByType3, typeFilter);
                listFilters.Add(IssueFilterRuleType.ByType3, typeFilter);
            }

            {
                createdFromFilter = new CreatedFromCoreFilter();
                filters.Add(createdFromFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByCreatedFrom, createdFromFilter);
                listFilters.Add(IssueFilterRuleType.ByCreatedFrom, createdFromFilter);
            }

            {
                assigneeFilter = new AssigneeCoreFilter();
                filters.Add(assigneeFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByAssigne, assigneeFilter);
                listFilters.Add(IssueFilterRuleType.ByAssigne, assigneeFilter);
            }

            {
                assigneeCompanyFilter = new AssigneeCompanyCoreFilter();
                filters.Add(assigneeCompanyFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByAssigneeCompany, assigneeCompanyFilter);
                listFilters.Add(IssueFilterRuleType.ByAssigneeCompany, assigneeCompanyFilter);
            }

            {
                assigneeDepartmentFilter = new AssigneeDepartmentCoreFilter();
                filters.Add(assigneeDepartmentFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByAssigneeDepartment, assigneeDepartmentFilter);
                listFilters.Add(IssueFilterRuleType.ByAssigneeDepartment, assigneeDepartmentFilter);
            }

            {
                assigneeLocationFilter = new AssigneeLocationCoreFilter();
                filters.Add(assigneeLocationFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByAssigneeLocation, assigneeLocationFilter);
                listFilters.Add(IssueFilterRuleType.ByAssigneeLocation, assigneeLocationFilter);
            }

            {
                priorityFilter = new PriorityCoreFilter();
                filters.Add(priorityFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByPriority, priorityFilter);
                listFilters.Add(IssueFilterRuleType.ByPriority, priorityFilter);
            }

            {
                statusFilter = new StatusCoreFilter();
                filters.Add(statusFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByCustomStatus, statusFilter);
                listFilters.Add(IssueFilterRuleType.ByCustomStatus, statusFilter);
            }

            {
                statusCategoryFilter = new StatusCategoryFilterCore();
                filters.Add(statusCategoryFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByStatusCategory, statusCategoryFilter);
                listFilters.Add(IssueFilterRuleType.ByStatusCategory, statusCategoryFilter);

            }

            {
                issueTypeFilter = new IssueTypeFilterCore();
                filters.Add(issueTypeFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByCustomType, issueTypeFilter);
                listFilters.Add(IssueFilterRuleType.ByCustomType, issueTypeFilter);
            }

            {
                reporterFilter = new ReporterCoreFilter();
                filters.Add(reporterFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByReporter, reporterFilter);
                listFilters.Add(IssueFilterRuleType.ByReporter, reporterFilter);
            }

            {
                watcherFilter = new WatcherCoreFilter();
                filters.Add(watcherFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByWatchers, watcherFilter);
                listFilters.Add(IssueFilterRuleType.ByWatchers, watcherFilter);
            }

            {
                tagFilter = new TagCoreFilter();
                filters.Add(tagFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByTag, tagFilter);
                listFilters.Add(IssueFilterRuleType.ByTag, tagFilter);
            }

            {
                privacyFilter = new PrivacyCoreFilter();
                filters.Add(privacyFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByPrivacy, privacyFilter);
                listFilters.Add(IssueFilterRuleType.ByPrivacy, privacyFilter);
            }

            {
                sheetsFilter = new SheetCoreFilter();
                filters.Add(sheetsFilter);
                // Without this subscription OnSelectedSheetsChanged on this class would never
                // fire.
                sheetsFilter.OnSelectedSheetsChanged += SheetsFilter_OnSelectedSheetsChanged;
                ruleBasedFilters.Add(IssueFilterRuleType.BySheets, sheetsFilter);
                listFilters.Add(IssueFilterRuleType.BySheets, sheetsFilter);
            }

            {
                sheetTagsFilter = new SheetTagsCoreFilter();
                filters.Add(sheetTagsFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.BySheetTags, sheetTagsFilter);
                listFilters.Add(IssueFilterRuleType.BySheetTags, sheetTagsFilter);
            }

            {
                stampFilter = new StampCoreFilter();
                filters.Add(stampFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByStamp2, stampFilter);
                listFilters.Add(IssueFilterRuleType.ByStamp2, stampFilter);
            }

            {
                stampCategoryFilter = new CategoryCoreFilter();
                filters.Add(stampCategoryFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByStampCategory, stampCategoryFilter);
                listFilters.Add(IssueFilterRuleType.ByStampCategory, stampCategoryFilter);
            }

            {
                stampColorFilter = new ColorCoreFilter();
                filters.Add(stampColorFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByStampColor, stampColorFilter);
                listFilters.Add(IssueFilterRuleType.ByStampColor, stampColorFilter);
            }

            // Property filters are registered in all three places by the helper, so their lines
            // need no block.
            clashDisciplineFilter = CreatePropertyFilter(Marker.PropEnum.Discipline, IssueFilterRuleType.ByDiscipline);

            clashCategoryFilter = CreatePropertyFilter(Marker.PropEnum.Category, IssueFilterRuleType.ByCategory);

            levelFilter = CreatePropertyFilter(Marker.PropEnum.Level, IssueFilterRuleType.ByLevel);

            zoneFilter = CreatePropertyFilter(Marker.PropEnum.Zone, IssueFilterRuleType.ByZone);

            areaFilter = CreatePropertyFilter(Marker.PropEnum.Area, IssueFilterRuleType.ByArea);

            roomFilter = CreatePropertyFilter(Marker.PropEnum.Room, IssueFilterRuleType.ByRoom);

            spaceFilter = CreatePropertyFilter(Marker.PropEnum.Space, IssueFilterRuleType.BySpace);

            sourceFileFilter = CreatePropertyFilter(Marker.PropEnum.SourceFile, IssueFilterRuleType.BySourceFile);

            clashTestFilter = CreatePropertyFilter(Marker.PropEnum.Test, IssueFilterRuleType.ByTest);

            // GridLine1 feeds the X grid filter and GridLine2 the Y grid filter; SetFilterByGrids
            // relies on this pairing.
            gridXFilter = CreatePropertyFilter(Marker.PropEnum.GridLine1, IssueFilterRuleType.ByGridX);

            gridYFilter = CreatePropertyFilter(Marker.PropEnum.GridLine2, IssueFilterRuleType.ByGridY);

            {
                procoreRFIFilter = new ProcoreRFICoreFilter();
                filters.Add(procoreRFIFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByProcoreRFIType, procoreRFIFilter);
                listFilters.Add(IssueFilterRuleType.ByProcoreRFIType, procoreRFIFilter);
            }

            {
                procoreRFIStatusFilter = new ProcoreRFIStatusCoreFilter();
                filters.Add(procoreRFIStatusFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByProcoreRFIStatus, procoreRFIStatusFilter);
                listFilters.Add(IssueFilterRuleType.ByProcoreRFIStatus, procoreRFIStatusFilter);
            }

            {
                attachedDocsFilter = new AttachedDocsCoreFilter();
                filters.Add(attachedDocsFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByAttachedDocs, attachedDocsFilter);
                listFilters.Add(IssueFilterRuleType.ByAttachedDocs, attachedDocsFilter);
            }

            {
                // Date filters go into dateFilters instead of listFilters, so they accept date
                // rules but no mode or toggle calls.
                deadlineFilter = new DeadlineCoreFilter();
                filters.Add(deadlineFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByDeadline, deadlineFilter);
                dateFilters.Add(IssueFilterRuleType.ByDeadline, deadlineFilter);
            }

            {
                createdDateFilter = new CreatedDateCoreFilter();
                filters.Add(createdDateFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByCreatedDate, createdDateFilter);
                dateFilters.Add(IssueFilterRuleType.ByCreatedDate, createdDateFilter);
            }

            {
                closedDateFilter = new ClosedDateCoreFilter();
                filters.Add(closedDateFilter);
                ruleBasedFilters.Add(IssueFilterRuleType.ByClosedDate, closedDateFilter);
                dateFilters.Add(IssueFilterRuleType.ByClosedDate, closedDateFilter);
            }
        }

        /// <summary>
        /// Creates a property filter for one marker property and registers it for matching, presets
        /// and list operations under the given rule type.
        /// </summary>
        private PropertyCoreFilter CreatePropertyFilter(Marker.PropEnum prop, IssueFilterRuleType type)
        {
            PropertyCoreFilter propFilter = new PropertyCoreFilter(prop);
            filters.Add(propFilter);
            ruleBasedFilters.Add(type, propFilter);
            listFilters.Add(type, propFilter);
            return propFilter;
        }

        /// <summary>
        /// True only if every rule-based filter agrees with the preset. A filter whose type has a
        /// rule must report IsCurrentOriginalRule for it, and a filter whose type has none must
        /// have no original ids. Preset keys with no registered filter are never looked at, and the
        /// custom filters are ignored. Example: a preset holding only a tag rule returns false if
        /// the priority filter still has original ids.
        /// </summary>
        public bool IsCurrentPreset(IFilteringPreset preset)
        {
            var rules = preset.GetRules();
            foreach (var pair in ruleBasedFilters)
            {
                if (rules.ContainsKey(pair.Key))
                {
                    if (!pair.Value.IsCurrentOriginalRule(rules[pair.Key]))
                    {
                        return false;
                    }
                }
                else
                {
                    if (pair.Value.IsOriginalIdsAny())
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Resets every rule-based filter first so that types absent from the preset end up
        /// unfiltered, then applies each preset rule. A reset type is reported only if Reset says
        /// it changed, but every preset type is reported unconditionally, so one type may reach the
        /// accumulator twice. A preset key with no registered filter throws KeyNotFoundException.
        /// Custom filters are left untouched.
        /// </summary>
        public void ApplyPreset(IFilteringPreset preset, IChangeAccumulator changeAccumulator = null)
        {
            foreach (var pair in ruleBasedFilters)
            {
                var type = pair.Key;
                var filter = pair.Value;
                ResetRuleBasedFilter(filter, type, changeAccumulator);
            }

            foreach (var pair in preset.GetRules())
            {
                ruleBasedFilters[pair.Key].ApplyRule(pair.Value);
                changeAccumulator?.AddRuleTypeChange(pair.Key);
            }
        }

        /// <summary>
        /// Collects a rule from each rule-based filter and skips those returning null, so the
        /// preset holds only types that currently carry a rule.
        /// </summary>
        public IFilteringPreset GetCurrentRules()
        {
            var preset = new FilteringPreset();
            foreach (var pair in ruleBasedFilters)
            {
                var rule = pair.Value.GetCurrentRule();
                if (rule != null)
                {
                    preset.Add(pair.Key, rule);
                }
            }
            return preset;
        }

        /// <summary>
        /// Only rule-based filters are refreshed; the three custom filters are not in
        /// ruleBasedFilters.
        /// </summary>
        public void RefreshAllFilters()
        {
            foreach (var filter in ruleBasedFilters.Values)
            {
                filter.Refresh();
            }
        }

        /// <summary>
        /// An issue passes only if every filter in the list accepts its Marker data, custom filters
        /// included. A null component or null data is rejected outright.
        /// </summary>
        public bool MatchFilter(MarkerComponent issue)
        {
            if (issue == null || issue.data == null)
            {
                return false;
            }

            Marker issueData = issue.data;

            foreach (ICoreFilter coreFilter in filters)
            {
                if (!coreFilter.MatchFilter(issueData))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only the ids that could not be converted reach the caller; the converted set is
        /// discarded. An unregistered rule type throws KeyNotFoundException.
        /// </summary>
        public void CheckIfFilterIdsHasMissings(IssueFilterRuleType type, HashSet<string> ids, out HashSet<string> missings)
        {
            ruleBasedFilters[type].TestConvertIds(ids, out HashSet<string> convertedIds, out missings);
        }

        /// <summary>
        /// Resets only the sheet filter and reports BySheets only when Reset says something
        /// changed.
        /// </summary>
        public void ResetSheetFilter(IChangeAccumulator changeAccumulator = null)
        {
            ResetRuleBasedFilter(sheetsFilter, IssueFilterRuleType.BySheets, changeAccumulator);
        }

        /// <summary>
        /// Reports the rule type only when Clear returns true, unlike the setters below, which
        /// always report.
        /// </summary>
        public void ClearFilter(IssueFilterRuleType ruleType, IChangeAccumulator changeAccumulator = null)
        {
            bool changed = ruleBasedFilters[ruleType].Clear();
            if (changed)
            {
                changeAccumulator?.AddRuleTypeChange(ruleType);
            }
        }

        /// <summary>
        /// Only the three date rule types are valid here; any other type throws from the
        /// dateFilters indexer.
        /// </summary>
        public void SetFilterByDate(IssueFilterRuleType ruleType, Date.Filter.IDateFilterRule rule, IChangeAccumulator changeAccumulator = null)
        {
            dateFilters[ruleType].ApplyRule(rule);
            changeAccumulator?.AddRuleTypeChange(ruleType);
        }

        /// <summary>
        /// Valid only for rule types in listFilters; the type is reported whether or not the mode
        /// actually changed.
        /// </summary>
        public void SetListFilterMode(IssueFilterRuleType ruleType, IssueFilterMode mode, IChangeAccumulator changeAccumulator = null)
        {
            listFilters[ruleType].SetFilterMode(mode);
            changeAccumulator?.AddRuleTypeChange(ruleType);
        }

        /// <summary>
        /// Toggles one element on the list filter for the type and always reports the type.
        /// </summary>
        public void ToggleListFilterSingleElement(IssueFilterRuleType ruleType, string element, IChangeAccumulator changeAccumulator = null)
        {
            listFilters[ruleType].Toggle(element);
            changeAccumulator?.AddRuleTypeChange(ruleType);
        }

        /// <summary>
        /// The elements are copied into a set first, so duplicates collapse and the sequence is
        /// enumerated exactly once before MultiToggle receives it.
        /// </summary>
        public void ToggleListFilterMultiElements(IssueFilterRuleType ruleType, IEnumerable<string> elements, bool isToggled, IChangeAccumulator changeAccumulator = null)
        {
            HashSet<string> elementsSet = new HashSet<string>(elements);
            listFilters[ruleType].MultiToggle(elementsSet, isToggled);
            changeAccumulator?.AddRuleTypeChange(ruleType);
        }

        /// <summary>
        /// Changes only the sheet filter's mode and always reports BySheets.
        /// </summary>
        public void SetSheetFilterMode(SheetFilterMode mode, IChangeAccumulator changeAccumulator = null)
        {
            sheetsFilter.SetSheetFilterMode(mode);
            changeAccumulator?.AddRuleTypeChange(IssueFilterRuleType.BySheets);
        }

        /// <summary>
        /// Same as SetSheetFilterMode but for the sheet-tags filter, reporting BySheetTags.
        /// </summary>
        public void SetSheetTagsFilterMode(SheetFilterMode mode, IChangeAccumulator changeAccumulator = null)
        {
            sheetTagsFilter.SetSheetFilterMode(mode);
            changeAccumulator?.AddRuleTypeChange(IssueFilterRuleType.BySheetTags);
        }

        /// <summary>
        /// Only stores the sheet on the sheet filter; no change is reported, since no accumulator
        /// is taken.
        /// </summary>
        public void SetCurrentSheet(Sheet sheet)
        {
            sheetsFilter.SetCurrentSheet(sheet);
        }

        /// <summary>
        /// Filters by whatever sheet SetCurrentSheet last stored and always reports BySheets.
        /// </summary>
        public void SetFilterByCurrentSheet(IChangeAccumulator changeAccumulator = null)
        {
            sheetsFilter.SetFilterByCurrentSheet();
            changeAccumulator?.AddRuleTypeChange(IssueFilterRuleType.BySheets);
        }

        /// <summary>
        /// Only the search and specific-issue filters count here; the 3D-stamps toggle is left out.
        /// </summary>
        public bool HasResetableCustomFilters()
        {
            return searchFilter.IsActive || specificIssueFilter.IsActive;
        }

        public bool HasSpecificIssueFilterActive()
        {
            return specificIssueFilter.IsActive;
        }

        /// <summary>
        /// Passes through the bool returned by the 3D-stamps filter's SetActive.
        /// </summary>
        public bool Toggle3dStampsOnlyFilter(bool state)
        {
            return stamps3DFilter.SetActive(state);
        }

        /// <summary>
        /// Passes through the bool returned by the search filter's SetSearchString.
        /// </summary>
        public bool SetCustomSearchString(string value)
        {
            return searchFilter.SetSearchString(value);
        }

        public bool SetCustomSelectedIssues(HashSet<Guid> issueGuids)
        {
            return specificIssueFilter.SetIssueGuids(issueGuids);
        }

        /// <summary>
        /// Resets all seven location filters, grids included, so that only one location criterion
        /// remains, then toggles the value on the filter for the given type. An unknown type logs
        /// an error after the reset has already cleared those filters.
        /// </summary>
        public void SetFilterByIssueLocation(info.IssueLocationPropType type, string value, IChangeAccumulator changeAccumulator = null)
        {
            ResetIssueLocationFilters(changeAccumulator);

            switch (type)
            {
                case info.IssueLocationPropType.Level:
                    levelFilter.Toggle(value);
                    changeAccumulator?.AddRuleTypeChange(IssueFilterRuleType.ByLevel);
                    break;
                case info.IssueLocationPropType.Room:
                    roomFilter.Toggle(value);
                    changeAccumulator?.AddRuleTypeChange(IssueFilterRuleType.ByRoom);
                    break;
                case info.IssueLocationPropType.Space:
                    changeAccumulator?.AddRuleTypeChange(IssueFilterRuleType.BySpace);
                    spaceFilter.Toggle(value);
                    break;
                case info.IssueLocationPropType.Area:
                    changeAccumulator?.AddRuleTypeChange(IssueFilterRuleType.ByArea);
                    areaFilter.Toggle(value);
                    break;
                case info.IssueLocationPropType.Zone:
                    changeAccumulator?.AddRuleTypeChange(IssueFilterRuleType.ByZone);
                    zoneFilter.Toggle(value);
                    break;
                default:
                    Debug.LogErrorFormat("Cannot filter - unknown issue location type: {0}", type);
                    break;
            }
        }

        /// <summary>
        /// Resets the location filters, then toggles each grid value that is neither null nor
        /// empty. Example: gridX "A" with gridY "" toggles only the X grid filter, and two empty
        /// values leave only the reset.
        /// </summary>
        public void SetFilterByGrids(string gridX, string gridY, IChangeAccumulator changeAccumulator = null)
        {
            ResetIssueLocationFilters(changeAccumulator);

            if (!String.IsNullOrEmpty(gridX))
            {
                gridXFilter.Toggle(gridX);
                changeAccumulator?.AddRuleTypeChange(IssueFilterRuleType.ByGridX);
            }

            if (!String.IsNullOrEmpty(gridY))
            {
                gridYFilter.Toggle(gridY);
                changeAccumulator?.AddRuleTypeChange(IssueFilterRuleType.ByGridY);
            }
        }

        /// <summary>
        /// Covers level, zone, area, room, space and both grid filters; each type is reported only
        /// if its Reset changed something.
        /// </summary>
        private void ResetIssueLocationFilters(IChangeAccumulator changeAccumulator)
        {
            ResetRuleBasedFilter(levelFilter, IssueFilterRuleType.ByLevel, changeAccumulator);
            ResetRuleBasedFilter(zoneFilter, IssueFilterRuleType.ByZone, changeAccumulator);
            ResetRuleBasedFilter(areaFilter, IssueFilterRuleType.ByArea, changeAccumulator);
            ResetRuleBasedFilter(roomFilter, IssueFilterRuleType.ByRoom, changeAccumulator);
            ResetRuleBasedFilter(spaceFilter, IssueFilterRuleType.BySpace, changeAccumulator);
            ResetRuleBasedFilter(gridXFilter, IssueFilterRuleType.ByGridX, changeAccumulator);
            ResetRuleBasedFilter(gridYFilter, IssueFilterRuleType.ByGridY, changeAccumulator);
        }

        /// <summary>
        /// Shared reset step: calls Reset and passes the rule type to the accumulator only when
        /// Reset returns true.
        /// </summary>
        private void ResetRuleBasedFilter(IRuleBasedCoreFilter filter, IssueFilterRuleType ruleType, IChangeAccumulator changeAccumulator)
        {
            bool changed = filter.Reset();
            if (changed)
            {
                changeAccumulator?.AddRuleTypeChange(ruleType);
            }
        }

        /// <summary>
        /// Relays the sheet filter's selection event to subscribers of this class.
        /// </summary>
        private void SheetsFilter_OnSelectedSheetsChanged()
        {
            OnSelectedSheetsChanged?.Invoke();
        }

        /// <summary>
        /// Receives the rule types a call touched; callers pass null to skip reporting, and one
        /// call may add the same type more than once.
        /// </summary>
        public interface IChangeAccumulator
        {
            void AddRuleTypeChange(IssueFilterRuleType ruleType);
        }
    }
}
