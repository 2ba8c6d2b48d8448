/*
 * Filters markers by the tags of the sheets they belong to. Selected ids, including a "No tags"
 * pseudo-option, are checked against tags from SheetsTagsCollector. Whenever ConvertIds rebuilds
 * the selection, every sheet is compared with the selected tags and sorted into an AND set and an
 * OR set. MatchFilter reads only those precomputed sets, in CreatedOn or SeenOn mode, so the sets
 * are valid only after a rebuilding ConvertIds.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using ralveto;

namespace issue.filter.sheet
{

    public class SheetTagsCoreFilter : BaseCoreFilter, ISheetFilterDataAccessor, ISheetTagsFilterDataProvider
    {
        public event System.Action OnSelectedTagsHandled;
        public SheetFilterMode sheetFilterMode {get; private set;}

        /// <summary>
        /// Pseudo-tag id standing for sheets that have no tags; it is listed first in GetDatas.
        /// </summary>
        private const string noTagsOptionGUID = "349122a8-70e7-40c3-9647-3a432a14cb97";
        private const string noTagsOptionString = "No tags";
        private List<string> selectedTags = new List<string>();
        /// <summary>
        /// Untagged sheets are compared as if this pseudo-id were their only tag.
        /// </summary>
        private List<string> noTagsAsList = new List<string>() { noTagsOptionGUID };
        private SetsOfSheets setsOfSheets;

        /// <summary>
        /// Result of comparing the selected tags with one sheet's tags: all present, some present,
        /// or none present.
        /// </summary>
        private enum eAmount
        {
            All,
            Some,
            None
        }

        private SheetsTagsCollector tagsCollector;

        public SheetTagsCoreFilter()
        {
            setsOfSheets = SetsOfSheets.Create();
            tagsCollector = LSingleton<SheetsTagsCollector>.Instance;
            sheetFilterMode = SheetFilterMode.CreatedOn;
        }

        public void SetSheetFilterMode(SheetFilterMode mode)
        {
            sheetFilterMode = mode;
        }

        public override bool MatchFilter(vim.Marker marker)
        {
            // With no tags selected, every marker passes.
            if (selectedTags.Count == 0)
                return true;

            if (sheetFilterMode == SheetFilterMode.CreatedOn)
            {
                bool result = true;

                if (filterMode == IssueFilterMode.OR || filterMode == IssueFilterMode.AND)
                {
                    // OR uses sheets holding at least one selected tag; AND uses sheets holding
                    // every selected tag.
                    result = SheetFilterHelper.IsMatchCreatedOnFilter(marker, setsOfSheets.GetSet(filterMode));
                }
                else if (filterMode == IssueFilterMode.NOT)
                {
                    // NOT rejects markers on any sheet that shares at least one selected tag.
                    result = !SheetFilterHelper.IsMatchCreatedOnFilter(marker, setsOfSheets.GetSet(IssueFilterMode.OR));
                }

                return result;
            }
            else if (sheetFilterMode == SheetFilterMode.SeenOn)
            {
                bool result = true;

                if (filterMode == IssueFilterMode.OR || filterMode == IssueFilterMode.AND)
                {
                    result = SheetFilterHelper.IsMatchSeenOnFilter(marker, setsOfSheets.GetSet(filterMode));
                }
                else if (filterMode == IssueFilterMode.NOT)
                {
                    result = !SheetFilterHelper.IsMatchSeenOnFilter(marker, setsOfSheets.GetSet(IssueFilterMode.OR));
                }

                return result;
            }

            // Any other sheet mode passes everything.
            return true;
        }

        public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
        {
            var allTags = GetAllTags();

            // The pseudo-option is localized, while real tags are shown as stored.
            yield return new ListFilterData<LocalizableData>()
            {
                id = noTagsOptionGUID,
                orderString = char.MinValue.ToString(),
                isSelected = selectedTags.Contains(noTagsOptionGUID),
                specificData = new LocalizableData()
                {
                    caption = noTagsOptionString,
                    shouldLocalize = true
                }
            };

            foreach (var tag in allTags)
            {
                yield return new ListFilterData<LocalizableData>()
                {
                    id = tag,
                    orderString = tag,
                    isSelected = selectedTags.Contains(tag),
                    specificData = new LocalizableData()
                    {
                        caption = tag,
                        shouldLocalize = false
                    }
                };
            }
        }

        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();
            var allTags = GetAllTags();

            if (fillSelectedDataFromIds)
            {
                selectedTags.Clear();
                // The sheet sets are cleared with the tag list so that sheets matched by an
                // earlier selection do not linger.
                setsOfSheets.Clear();
            }

            foreach (var id in ids)
            {
                if (id == noTagsOptionGUID || allTags.Contains(id))
                {
                    existings.Add(id);

                    if (fillSelectedDataFromIds)
                        selectedTags.Add(id);
                }
                else
                    missings.Add(id);
            }

            if (fillSelectedDataFromIds)
            {
                // Raised before the sheet sets below are rebuilt.
                OnSelectedTagsHandled?.Invoke();

                if (selectedTags.Count > 0)
                {
                    using (SheetsHelper.GetSheetsPooled(out var sheets))
                    {
                        foreach (var sheet in sheets)
                        {
                            List<string> sheetTags = null;

                            if (sheet.tags != null && sheet.tags.Count > 0)
                                sheetTags = sheet.tags;
                            else
                                sheetTags = noTagsAsList;

                            // For selected {A, B}: a sheet tagged {A, B, C} is All and goes in
                            // both sets; a sheet tagged {B} is Some and goes in OR only; a sheet
                            // tagged {C} is None and goes in neither.
                            var amount = CompareSelectedTagsAndSheetTags(sheetTags);

                            if (amount == eAmount.All)
                            {
                                setsOfSheets.Add(sheet, IssueFilterMode.AND);
                                setsOfSheets.Add(sheet, IssueFilterMode.OR);
                            }
                            else if (amount == eAmount.Some)
                            {
                                setsOfSheets.Add(sheet, IssueFilterMode.OR);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first selected tag fixes All or None. Any later tag that disagrees turns the result
        /// into Some and stops the scan. With selected {No tags, A}, no sheet can be All, so the
        /// AND set stays empty.
        /// </summary>
        private eAmount CompareSelectedTagsAndSheetTags(List<string> sheetTags)
        {
            eAmount result = eAmount.None;
            bool firstValue = false;
            bool firstAction = true;

            foreach (var selectedTag in selectedTags)
            {
                var isContains = sheetTags.Contains(selectedTag);

                if (firstAction)
                {
                    firstValue = isContains;
                    result = isContains ? eAmount.All : eAmount.None;
                    firstAction = false;
                }
                else if (firstValue != isContains)
                {
                    result = eAmount.Some;
                    break;
                }
            }

            return result;
        }

        private IReadOnlyCollection<string> GetAllTags()
        {
            return tagsCollector.GetAll();
        }

        /// <summary>
        /// Struct holding two reference-type sets. A default instance has null sets, so it must
        /// come from Create before Clear, Add or GetSet are used.
        /// </summary>
        private struct SetsOfSheets
        {
            private HashSet<Project.Sheet> setOfMatchedANDModeSheets;
            private HashSet<Project.Sheet> setOfMatchedORModeSheets;

            public void Clear()
            {
                setOfMatchedANDModeSheets.Clear();
                setOfMatchedORModeSheets.Clear();
            }

            public HashSet<Project.Sheet> GetSet(IssueFilterMode mode)
            {
                switch (mode)
                {
                    case IssueFilterMode.AND:
                        return setOfMatchedANDModeSheets;
                    case IssueFilterMode.OR:
                        return setOfMatchedORModeSheets;
                }

                // NOT and any other mode have no set of their own; MatchFilter uses the OR set for
                // NOT.
                return null;
            }

            /// <summary>
            /// Modes other than AND and OR are silently ignored.
            /// </summary>
            public void Add(Project.Sheet sheet, IssueFilterMode mode)
            {
                switch (mode)
                {
                    case IssueFilterMode.AND:
                        setOfMatchedANDModeSheets.Add(sheet);
                        break;
                    case IssueFilterMode.OR:
                        setOfMatchedORModeSheets.Add(sheet);
                        break;
                }
            }

            public static SetsOfSheets Create()
            {
                return new SetsOfSheets {
                    setOfMatchedANDModeSheets = new HashSet<Project.Sheet>(),
                    setOfMatchedORModeSheets = new HashSet<Project.Sheet>()
                };
            }
        }
    }
}
