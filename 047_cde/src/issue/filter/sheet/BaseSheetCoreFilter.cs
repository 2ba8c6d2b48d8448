/*
 * Filters markers by the sheet they were created on. ConvertIds turns ids into selectedSheets.
 * Ordinary ids are looked up by sheet UUID. The CURRENT_SHEET_ID placeholder resolves to whatever
 * currentSheet is at that moment. SetCurrentSheet keeps the list in step while that placeholder is
 * active. OnSelectedSheetsChanged fires after each rebuild, so a wrapper can react.
 */
using System;
using System.Collections.Generic;
using aux;
using ralveto;

namespace issue.filter.sheet
{

    public class BaseSheetCoreFilter : BaseCoreFilter
    {
        /// <summary>
        /// Placeholder id meaning whichever sheet is current, rather than a fixed sheet UUID.
        /// </summary>
        public const string CURRENT_SHEET_ID = "_Current_Sheet_Key_";

        public event Action OnSelectedSheetsChanged;

        public List<Project.Sheet> selectedSheets { get; private set; }
        public bool HasCurrentSheetFilter { get; private set; }
        public Project.Sheet currentSheet { get; private set; }

        public BaseSheetCoreFilter()
        {
            selectedSheets = new List<Project.Sheet>();
        }

        /// <summary>
        /// Only while the placeholder is selected does the list follow the current sheet. The old
        /// sheet is swapped out for the new one, and the Remove is a no-op if the old current sheet
        /// was null.
        /// </summary>
        public void SetCurrentSheet(Project.Sheet sheet)
        {
            if (HasCurrentSheetFilter)
            {
                selectedSheets.Remove(currentSheet);
                selectedSheets.Add(sheet);
            }

            currentSheet = sheet;
        }

        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();

            if (fillSelectedDataFromIds)
                selectedSheets.Clear();

            var hasCurrentSheetFilter = false;

            foreach (var id in ids)
            {
                var isMissing = false;

                // The placeholder always counts as existing, even when no sheet is current.
                if (id == CURRENT_SHEET_ID)
                {
                    if (fillSelectedDataFromIds)
                    {
                        hasCurrentSheetFilter = true;

                        // With no current sheet, the placeholder selects nothing but is still
                        // remembered through HasCurrentSheetFilter.
                        if (currentSheet != null)
                            selectedSheets.Add(currentSheet);
                    }
                }
                else
                {
                    var sheet = SheetsHelper.GetSheetDocByUUID(id);

                    if (sheet != null)
                    {
                        if (fillSelectedDataFromIds)
                            selectedSheets.Add(sheet);
                    }
                    else
                        isMissing = true;
                }

                if (isMissing)
                    missings.Add(id);
                else
                    existings.Add(id);
            }

            // The flag and the event change only when the selection was actually rebuilt.
            if (fillSelectedDataFromIds)
            {
                HasCurrentSheetFilter = hasCurrentSheetFilter;
                OnSelectedSheetsChanged?.Invoke();
            }
        }

        public ListFilterData<SheetData> GetCurrentSheetData()
        {
            var selectedIds = GetFoundIds();

            return new ListFilterData<SheetData>
            {
                id = CURRENT_SHEET_ID,
                orderString = char.MinValue.ToString(),
                isSelected = selectedIds.Contains(CURRENT_SHEET_ID),
                specificData = new SheetData
                {
                    caption = UserText.CurrentSheet,
                    tooltip = currentSheet == null ? UserText.None : currentSheet.GetFullName(),
                }
            };
        }

        public void SetFilterByCurrentSheet()
        {
            ToggleItemState(CURRENT_SHEET_ID, true, true, IssueFilterMode.OR);
        }

        /// <summary>
        /// There is no empty-selection shortcut here. With no selected sheets, OR returns false and
        /// NOT returns true, so callers wanting "no filter" must check the count first.
        /// </summary>
        public override bool MatchFilter(vim.Marker data)
        {
            var matchedSelected = SheetFilterHelper.IsMatchCreatedOnFilter(data, selectedSheets);

            return filterMode == IssueFilterMode.OR & matchedSelected
                   || filterMode == IssueFilterMode.NOT && !matchedSelected;
        }
    }
}
