/*
 * Multi-select form of the list picker: it builds a grouped list sorted with natural order for
 * groups and in-group order, with multi operations on, and turns toggles into a request event
 * instead of changing selection itself. Callers push the resulting selection back through
 * RefreshSelection.
 */
using aux;
using ui.groups_list;
using ui6;
using System;
using System.Collections.Generic;
using System.Linq;

namespace info
{
    public abstract class ListInfoMultiPickerPresenter<VIEW, DATA, PRESENTER> : ListInfoPickerPresenter<VIEW, DATA, PRESENTER> 
        where PRESENTER : class, IListItemPresenter6<DATA>
        where VIEW : class, IClickable, IViewPrefab, IHasHeight
    {
        public event Action<IEnumerable<DATA>, bool> OnChangeSelectItemsRequested;

        protected override GroupsListGeneric<PRESENTER> CreateItemsList()
        {
            var comparer = NaturalOrderComparer.Instance;
            var itemsList = new GroupsListGeneric<PRESENTER>(
                dropdown.ListBuilder,
                null,
                groupsComparer: comparer,
                orderInGroupComparer: comparer);

            itemsList.ToggleMultiOpertaions(true);

            return itemsList;
        }

        protected override void ProcessToggle(List<ToggleDataStruct<PRESENTER>> toggledItems)
        {
            // wasSelect is true when any item in the batch ended toggled, and every item's data is
            // passed whatever its state; toggling one on and one off reports both with true.
            bool wasSelect = toggledItems.Any(x => x.IsToggled);
            OnChangeSelectItemsRequested?.Invoke(toggledItems.ConvertAll(x => x.data.data), wasSelect);
        }

        /// <summary>
        /// Each presenter is toggled on exactly when some selected item matches it by IsSameData;
        /// null clears all. Cost grows with presenters times selected items.
        /// </summary>
        public virtual void RefreshSelection(IEnumerable<DATA> selectedItems)
        {
            foreach (PRESENTER presenter in this.allPresenters)
            {
                bool selected = selectedItems != null && selectedItems.Any(x => IsSameData(x, presenter.data));
                presenter.Toggle(selected);
            }
        }

        protected abstract bool IsSameData(DATA a, DATA b);
    }
}
