/*
 * Wraps a BaseSheetCoreFilter and adds a choice between two modes: markers created on the selected
 * sheets (CreatedOn) or markers seen on them (SeenOn). The mode travels inside rule ids as
 * CREATED_ON_MODE_GUID. ApplyRule, MultiToggle, TestConvertIds and IsCurrentOriginalRule strip
 * that id before the wrapped filter sees the ids, and GetCurrentRule appends it while CreatedOn is
 * active. The selection, current sheet and filter mode all live in the wrapped filter, whose
 * change event is re-raised. GetDatas and the Add, Change and Remove methods build list entries
 * keyed by SheetFilterWrapper ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ralveto;

namespace issue.filter.sheet
{

    public class SheetCoreFilter : IRuleBasedCoreFilter, ISheetFilterDataAccessor, ISheetFilterDataProvider
    {
        /// <summary>
        /// Mode flag carried in id sets alongside sheet ids; it is never treated as a sheet.
        /// </summary>
        public const string CREATED_ON_MODE_GUID = "f7866d11-a54d-4d30-8ced-71d9127fc0b1";

        /// <summary>
        /// Backing list for Modes, in the order CreatedOn then SeenOn.
        /// </summary>
        private static readonly List<SheetFilterMode> _modes = new()
        {
            SheetFilterMode.CreatedOn,
            SheetFilterMode.SeenOn
        };
        
        private BaseSheetCoreFilter baseFilter;

        public static List<SheetFilterMode> Modes => _modes;
        
        public event Action OnSelectedSheetsChanged;

        public List<Project.Sheet> selectedSheets => baseFilter.selectedSheets;
        public Project.Sheet currentSheet => baseFilter.currentSheet;
        public IssueFilterMode filterMode => baseFilter.filterMode;
        public bool HasCurrentSheetFilter => baseFilter.HasCurrentSheetFilter;
        public SheetFilterMode sheetFilterMode { get; set; }

        public SheetCoreFilter()
        {
            baseFilter = new BaseSheetCoreFilter();
            baseFilter.OnSelectedSheetsChanged += HandleBaseSelectedSheetsChanged;
            // Starts in SeenOn, while SheetTagsCoreFilter starts in CreatedOn.
            sheetFilterMode = SheetFilterMode.SeenOn;
        }

        private void HandleBaseSelectedSheetsChanged() {
            OnSelectedSheetsChanged?.Invoke();
        }
        
        public void SetSheetFilterMode(SheetFilterMode mode)
        {
            sheetFilterMode = mode;
        }

        /// <summary>
        /// The pooled sheet collection is held for the whole enumeration and released when it
        /// finishes or the enumerator is disposed. The current-sheet placeholder entry comes after
        /// all real sheets.
        /// </summary>
        public IEnumerable<ListFilterData<SheetData>> GetDatas()
        {
            using (SheetsHelper.GetSheetsPooled(out var sheets))
            {
                var selectedIds = GetFoundIds();

                foreach (var sheet in sheets)
                {
                    var id = ConvertToId(sheet);
                    var isSelected = selectedIds.Contains(id);
                    var data = CreateData(sheet, isSelected, id);

                    yield return data;
                }

                yield return GetCurrentSheetData();
            }
        }

        /// <summary>
        /// Newly added sheets always start unselected.
        /// </summary>
        public IEnumerable<ListFilterData<SheetData>> AddDatas(IReadOnlyCollection<Project.Sheet> sheets)
        {
            foreach (var sheet in sheets)
            {
                var data = CreateData(sheet, false);

                yield return data;
            }
        }

        public IEnumerable<ListFilterData<SheetData>> ChangeDatas(IReadOnlyCollection<Project.Sheet> sheets)
        {
            var selectedIds = GetFoundIds();

            foreach (var sheet in sheets)
            {
                var id = ConvertToId(sheet);
                var isSelected = selectedIds.Contains(id);
                var data = CreateData(sheet, isSelected, id);

                yield return data;
            }
        }

        /// <summary>
        /// Removal only needs ids, so no entry data is built.
        /// </summary>
        public IEnumerable<string> RemoveDatas(IReadOnlyCollection<Project.Sheet> sheets)
        {
            foreach (var sheet in sheets)
            {
                var id = ConvertToId(sheet);

                yield return id;
            }
        }

        private ListFilterData<SheetData> CreateData(Project.Sheet sheet, bool isSelected, string sheetId = null)
        {
            // Callers that already computed the id pass it in to avoid a second conversion.
            sheetId ??= ConvertToId(sheet);
            var caption = sheet.GetFullName();

            return new ListFilterData<SheetData>
            {
                id = sheetId,
                orderString = caption,
                isSelected = isSelected,
                specificData = new SheetData
                {
                    caption = caption,
                    tooltip = caption,
                }
            };
        }
        
        /// <summary>
        /// Builds a new rule from a copied, stripped id set, so the caller's rule keeps its mode
        /// marker.
        /// </summary>
        private IFilteringRule FilterRule(IFilteringRule rule, out bool hasCreatedOnModeInIds)
        {
            return new FilteringRule(FilterIds(rule.ids, out hasCreatedOnModeInIds), rule.filterMode);
        }

        private HashSet<string> FilterIds(IEnumerable<string> ids)
        {
            return FilterIds(ids, out _);
        }
        
        private HashSet<string> FilterIds(IEnumerable<string> ids, out bool hasCreatedOnModeInIds)
        {
            var filteredIds = new HashSet<string>(ids);
            // HashSet.Remove reports presence. For example {"a", CREATED_ON_MODE_GUID} becomes
            // {"a"} with true, and {"a"} stays {"a"} with false.
            hasCreatedOnModeInIds = filteredIds.Remove(CREATED_ON_MODE_GUID);

            return filteredIds;
        }
        
        public static string ConvertToId(Project.Sheet sheet) => SheetFilterWrapper.GetId(sheet);
        
        public ListFilterData<SheetData> GetCurrentSheetData()
        {
            return baseFilter.GetCurrentSheetData();
        }

        public void SetFilterByCurrentSheet()
        {
            baseFilter.SetFilterByCurrentSheet();
        }
        public void SetFilterMode(IssueFilterMode mode)
        {
            baseFilter.SetFilterMode(mode);
        }

        public HashSet<string> GetFoundIds()
        {
            return baseFilter.GetFoundIds();
        }

        public int GetSelectedCount()
        {
            return baseFilter.GetSelectedCount();
        }

        public void SetCurrentSheet(Project.Sheet sheet)
        {
            baseFilter.SetCurrentSheet(sheet);
        }

        public bool IsOriginalIdsAny()
        {
            return baseFilter.IsOriginalIdsAny();
        }

        public void Refresh()
        {
            baseFilter.Refresh();
        }

        public bool Reset()
        {
            return baseFilter.Reset();
        }
        
        public bool Clear()
        {
            return baseFilter.Clear();
        }
        
        public void ApplyRule(IFilteringRule rule)
        {
            IFilteringRule filterRule = FilterRule(rule, out var hasCreatedOnModeInIds);
            
            // A rule whose only id is the mode marker, or that has no ids, is ignored. Both mode
            // and selection stay as they were.
            if (filterRule.ids.Count == 0)
                return;
            
            // An absent marker means SeenOn, which mirrors GetCurrentRule adding the marker only
            // in CreatedOn.
            SetSheetFilterMode(hasCreatedOnModeInIds ? SheetFilterMode.CreatedOn : SheetFilterMode.SeenOn);
            
            baseFilter.ApplyRule(filterRule);
        }
        
        public void Toggle(string id)
        {
            // The mode marker is not a selectable item, so toggling it does nothing.
            if (id == CREATED_ON_MODE_GUID)
                return;
            
            baseFilter.Toggle(id);
        }
        
        public void MultiToggle(HashSet<string> ids, bool state)
        {
            HashSet<string> filteredIds = FilterIds(ids);
            baseFilter.MultiToggle(filteredIds, state);
        }

        public bool MatchFilter(vim.Marker data)
        {
            // Empty selection passes everything in both modes. Without this check, CreatedOn in OR
            // mode would reject every marker.
            if (baseFilter.selectedSheets.Count == 0)
                return true;

            switch (sheetFilterMode)
            {
                case SheetFilterMode.CreatedOn:
                    return baseFilter.MatchFilter(data);
                case SheetFilterMode.SeenOn:
                    // SeenOn repeats the wrapped filter's OR/NOT combination, but with the seen-on
                    // membership test.
                    var matchedSelected = SheetFilterHelper.IsMatchSeenOnFilter(data, baseFilter.selectedSheets);

                    return filterMode == IssueFilterMode.OR & matchedSelected
                           || filterMode == IssueFilterMode.NOT && !matchedSelected;
                default:
                    return true;
            }
        }
        
        public IFilteringRule GetCurrentRule()
        {
            IFilteringRule rule = baseFilter.GetCurrentRule();

            // The marker is added only for a non-empty CreatedOn rule. An empty rule therefore
            // stays empty, and SeenOn needs no marker.
            if (rule != null && rule.ids.Count != 0 && sheetFilterMode == SheetFilterMode.CreatedOn)
                rule.ids.Add(CREATED_ON_MODE_GUID);

            return rule;
        } 
        
        public bool IsCurrentOriginalRule(IFilteringRule rule)
        {
            IFilteringRule filterRule = FilterRule(rule, out var hasCreatedOnModeInIds);
            
            // With sheet ids present, the mode implied by the marker must also match the current
            // mode. Without sheet ids, only the wrapped filter's comparison counts.
            return filterRule.ids.Count > 0
                ? hasCreatedOnModeInIds == (sheetFilterMode == SheetFilterMode.CreatedOn)
                  && baseFilter.IsCurrentOriginalRule(filterRule)
                : baseFilter.IsCurrentOriginalRule(filterRule);
        }
        
        public void TestConvertIds(HashSet<string> ids, out HashSet<string> existings, out HashSet<string> missings)
        {
            // The marker is stripped first so it is never reported as a missing sheet.
            HashSet<string> filteredIds = FilterIds(ids);
            baseFilter.TestConvertIds(filteredIds, out existings, out missings);
        }    
    }
}
