// Written from its callers: filters a list's items by the text typed into its filter input (SelectSheetList).
using System;
using System.Collections.Generic;

namespace ui6
{
    public class FilterListByNames<T> where T : IStringFilterable
    {
        private readonly List<T> items;
        private readonly SimpleFilterViewImpl5 filterInput;

        public event Action OnFilterInputChanged;

        public FilterListByNames(List<T> items, SimpleFilterViewImpl5 filterInput)
        {
            this.items = items;
            this.filterInput = filterInput;
            filterInput.OnFilterValueChanged += FilterInputChanged;
        }

        /// <summary>
        /// Hides the items whose filterString does not hold the typed text (any case); empty text shows all.
        /// </summary>
        public void RefilterAllItems()
        {
            var text = filterInput.Value ?? string.Empty;
            foreach (var item in items)
            {
                item.isFiltered = text.Length > 0 && (item.filterString ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0;
            }
        }

        private void FilterInputChanged()
        {
            RefilterAllItems();
            OnFilterInputChanged?.Invoke();
        }
    }
}
