/*
 * A generic filter over distinct values of type T, keyed by the display string that
 * ConvertValueToString produces. AddItem fills the dictionary. Selection is kept three ways at
 * once: the IsSelected flag on each ValueItem, the selectedItems set and selectedCount, and each
 * selection path updates all three. IsActive is true once any item is selected. OnChanged fires on
 * selection changes and when the attached filter mode component changes mode.
 */
namespace documents.v2.filtering
{
    using System.Collections.Generic;

    public abstract class SimpleSheetFilter<T> : SheetFilterBase
    {
        private readonly HashSet<string> selectedItems = new HashSet<string>();
        protected Dictionary<string, ValueItem> items = new Dictionary<string, ValueItem>();

        private int selectedCount;

        public override bool IsActive => selectedCount > 0;

        public IReadOnlyCollection<ValueItem> Items => items.Values;
        public ICollection<string> SelectedItems => selectedItems;
        public HasFilterModeComponent FilterModeComponent { get; protected set; }

        protected abstract int CompareItemsByValue(ValueItem a, ValueItem b);
        protected abstract string ConvertValueToString(T value);

        public void AddItem(T item)
        {
            var displayString = ConvertValueToString(item);
            // Values with the same display string collapse into one item, and the first one added
            // is kept.
            if (items.ContainsKey(displayString))
            {
                return;
            }

            var valueItem = new ValueItem
                            {
                                DisplayString = displayString,
                                Value = item
                            };
            items[displayString] = valueItem;
        }

        public void AddItems(IReadOnlyCollection<T> addItems)
        {
            foreach (var i in addItems)
            {
                AddItem(i);
            }
        }

        public void SetIsItemSelected(string itemDisplayString, bool value, bool silent = false)
        {
            // Unknown display strings and unchanged values are ignored with no event, which keeps
            // the count in step with the flags.
            if (!items.TryGetValue(itemDisplayString, out var item))
            {
                return;
            }

            if (item.IsSelected == value)
            {
                return;
            }

            item.IsSelected = value;
            if (value)
            {
                selectedCount += 1;
                selectedItems.Add(item.DisplayString);
            }
            else
            {
                selectedCount -= 1;
                selectedItems.Remove(item.DisplayString);
            }

            if (!silent)
            {
                DispatchOnChangeEvent();
            }
        }

        public void SetIsSelectedMany(IEnumerable<string> itemsDisplayString, bool value, bool silent = false)
        {
            // Each item is set silently, and one event is sent at the end unless silent, even if
            // no item changed.
            foreach (var i in itemsDisplayString)
            {
                SetIsItemSelected(i, value, true);
            }

            if (!silent)
            {
                DispatchOnChangeEvent();
            }
        }

        public void RefreshSelectedItems(List<string> items, bool silent = false)
        {
            // The old selection is dropped silently, and the new one is applied with a single
            // OnChanged event.
            ClearSelection(true);
            SetIsSelectedMany(items, true);
        }

        public override void Reset()
        {
            base.Reset();

            ClearSelection();
        }

        public override void Clear()
        {
            // Empties items and selection without raising OnChanged. FilterModeComponent must be
            // set beforehand, since its Clear is called directly.
            selectedCount = 0;
            selectedItems.Clear();
            items.Clear();
            FilterModeComponent.Clear();
        }

        public int EditorValuesComparer(ValueItem a, ValueItem b)
        {
            // Comparing false against true in reverse puts selected items ahead of unselected
            // ones. Ties fall back to the subclass value order.
            var result = b.IsSelected.CompareTo(a.IsSelected);
            if (result == 0)
            {
                result = CompareItemsByValue(a, b);
            }

            return result;
        }

        public override FilterModeEnum? TryGetFilterMode()
        {
            return FilterModeComponent?.FilterMode;
        }

        protected void SetFilterModeComponent(HasFilterModeComponent comp)
        {
            // Unsubscribing the old component first stops a replaced component from dispatching to
            // this filter. It also avoids a double subscription when the same component is set
            // again.
            if (FilterModeComponent != null)
            {
                FilterModeComponent.OnModeChanged -= DispatchOnChangeEvent;
            }

            FilterModeComponent = comp;
            if (FilterModeComponent != null)
            {
                FilterModeComponent.OnModeChanged += DispatchOnChangeEvent;
            }
        }

        private bool ClearSelection(bool silent = false)
        {
            // Returns whether anything was selected. An event is raised only in that case, and
            // only when not silent.
            var result = selectedCount > 0;
            selectedCount = 0;

            foreach (var item in selectedItems)
            {
                if (items.TryGetValue(item, out var valueItem))
                {
                    valueItem.IsSelected = false;
                }
            }

            selectedItems.Clear();

            if (result && !silent)
            {
                DispatchOnChangeEvent();
            }

            return result;
        }

        public class ValueItem
        {
            public bool IsSelected { get; set; }
            public string DisplayString { get; set; }
            public T Value { get; set; }
        }
    }
}
