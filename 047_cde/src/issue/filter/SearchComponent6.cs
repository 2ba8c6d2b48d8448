/*
 * Keeps the latest search text from a filter field and tests header captions against it, raising
 * OnValueChanged after each edit.
 */
using System;
using ui6;

namespace issue.filter
{
    public class SearchComponent6
    {
        public event Action OnValueChanged;

        private SimpleFilterViewImpl6 searchField;
        private string lastSearchField;

        public SearchComponent6(SimpleFilterViewImpl6 field)
        {
            searchField = field;
            searchField.OnFilterValueChanged += SearchFieldValueChangedHandler;
        }
        
        public bool HasMatch(IFilterHeaderPresenter header)
        {
            // Before any edit, or with empty search text, every header matches.
            if (string.IsNullOrEmpty(lastSearchField))
                return true;
            return aux.TypeHelperShared.ContainsCaseInsensitive(header.Caption, lastSearchField);
        }

        private void SearchFieldValueChangedHandler()
        {
            // The text is stored lowercased, and the match itself ignores case as well.
            lastSearchField = searchField.Value.ToLower();
            OnValueChanged?.Invoke();
        }
    }
}
