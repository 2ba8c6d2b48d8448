/*
 * Shows a list of DATA items as a grouped, searchable list with an optional select-all toggle.
 * Each item gets a presenter from the supplied factory, kept in allPresenters, and presenters are
 * split into a toggled group and a normal group whenever the selection is applied with regrouping.
 * Clicks, Enter and select-all never set the selection here; they raise
 * OnChangeSelectItemsRequested, and toggle state changes only through RefreshSelection or
 * RefreshItems. SetView builds the items list and subscribes events, and ProcessSearch needs it to
 * have run first. Input is passed on to the items list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using aux;

namespace ClashDetection
{
    public class CustomListPresenter<VIEW, DATA, PRESENTER> : ICustomListPresenter, input2.IInteractableConsumer, input2.IToggleConsumer, input2.IConsumer where VIEW : class, ui6.IClickable, ui6.IViewPrefab, ui6.IHasHeight
                                                                                                  where PRESENTER : class, ui6.IListItemPresenter6<DATA>
    {
        /// <summary>
        /// Group ids: on regrouping, presenters whose data is selected go to ToggledGroupId and the
        /// rest to NormalGroupId; the delimiter line is drawn only for NormalGroupId.
        /// </summary>
        private const string ToggledGroupId = "_T";
        private const string NormalGroupId = "N";

        /// <summary>
        /// When false, the select-all row is hidden and GetSelectionState always returns Off.
        /// </summary>
        private bool allowToggleSelectAll;
        private Func<DATA, VIEW, PRESENTER> createPresenterFunc;
        /// <summary>
        /// Called by ProcessSearch with the wildcard regex; returning false filters the presenter
        /// out unless it is toggled.
        /// </summary>
        private Func<PRESENTER, Regex, bool> checkPresenterMatchSearchFunc;

        private VIEW itemPrefab;
        private SceneScreen5Delimiter itemDelimiterPrefab;

        /// <summary>
        /// Null until SetView runs and again after ReleaseView, which is why most callers
        /// null-check it.
        /// </summary>
        private ui.groups_list.GroupsListGeneric<PRESENTER> itemsList;
        private CustomListView view;

        public event Action OnInteracted;
        public event Action<IEnumerable<DATA>, bool> OnChangeSelectItemsRequested;


        public CustomListPresenter(bool allowToggleSelectAll, Func<DATA, VIEW, PRESENTER> createPresenterFunc, Func<PRESENTER, Regex, bool> checkPresenterMatchSearchFunc, VIEW itemPrefab, SceneScreen5Delimiter itemDelimiterPrefab)
        {
            this.allowToggleSelectAll = allowToggleSelectAll;
            this.createPresenterFunc = createPresenterFunc;
            this.checkPresenterMatchSearchFunc = checkPresenterMatchSearchFunc;

            this.itemPrefab = itemPrefab;
            this.itemDelimiterPrefab = itemDelimiterPrefab;
        }
        /// <summary>
        /// Recomputed only when RefreshView runs with refreshContentHeight true while a view is
        /// set; otherwise it keeps its last value.
        /// </summary>
        public float ContentHeight { get; private set; }
        public bool AnyItemsVisible { get; private set; }

        public IReadOnlyCollection<PRESENTER> AllPresenters => allPresenters;

        private List<PRESENTER> allPresenters = new List<PRESENTER>();


        /// <summary>
        /// One instance per closed generic type, shared by every presenter of that type;
        /// GetSelectionCaption clears it before each use.
        /// </summary>
        private static readonly System.Text.StringBuilder StringBuilder = new();


        #region ICustomListPresenter impl.
        /// <summary>
        /// Empties allPresenters and pushes the empty collection to the list before new presenters
        /// are built, then applies the selection with regrouping and pushes the full collection.
        /// Old presenters are simply dropped from the collection.
        /// </summary>
        public void RefreshItems(IEnumerable<DATA> items, IEnumerable<DATA> selectedItems)
        {
            allPresenters.Clear();
            itemsList?.FullRefresh(allPresenters, true);
            foreach (var item in items)
            {
                AddPresenterFor(item);
            }

            RefreshSelection(selectedItems, reGroup: true);

            itemsList?.FullRefresh(allPresenters, true);
        }

        public void RefreshSelection(IEnumerable<DATA> selectedItems, bool reGroup)
        {
            foreach (var presenter in allPresenters)
            {
                // An ICollection is searched with its own Contains, for example a HashSet lookup;
                // any other sequence goes through LINQ Contains and is enumerated again for each
                // presenter, so 100 presenters can enumerate a lazy sequence up to 100 times.
                var selected = (selectedItems is ICollection<DATA> selectedItemsCollection) ? selectedItemsCollection.Contains(presenter.data)
                                                                                            : (selectedItems.Contains(presenter.data));
                presenter.Toggle(selected);

                // Without regrouping, only the toggle state changes and the item keeps its group
                // and position.
                if (reGroup)
                {
                    presenter.groupId = selected ? ToggledGroupId : NormalGroupId;
                }
            }

            if (reGroup)
            {
                itemsList?.ReOrder();
            }

            // reGroup doubles as refreshContentHeight, so the content height is recomputed only
            // when regrouping.
            RefreshView(reGroup);
        }

        /// <summary>
        /// Releasing first unsubscribes from any previous view; Subscribe comes last because it
        /// needs both the view and the new items list.
        /// </summary>
        public void SetView(CustomListView view)
        {
            ReleaseView();

            this.view = view;
            CreateItemsList();
            RefreshView(refreshContentHeight: true);

            Subscribe();
        }

        /// <summary>
        /// Does nothing when no view is set. Unsubscribe runs before the fields are nulled because
        /// it dereferences both view and itemsList.
        /// </summary>
        public void ReleaseView()
        {
            if (view != null)
            {
                Unsubscribe();
                view.Release();
                view = null;
                itemsList = null;
            }
        }

        /// <summary>
        /// A null or empty string clears the filter on every presenter. Toggled presenters are
        /// never filtered out, so a selected item stays visible even when it does not match.
        /// itemsList is used without a null check, so a view must already be set.
        /// </summary>
        public void ProcessSearch(string searchStr, bool focus = true)
        {
            var hasSearchStr = !string.IsNullOrEmpty(searchStr);

            Regex regexp = null;
            if (hasSearchStr)
            {
                regexp = TypeHelperShared.WildcardToRegex(searchStr, RegexOptions.IgnoreCase);
            }

            foreach (var presenter in allPresenters)
            {
                // Example: with a search string, an untoggled presenter that fails the match
                // becomes filtered; a toggled one, or any presenter when the string is empty,
                // stays visible.
                presenter.isFiltered = hasSearchStr && !presenter.IsToggled && !checkPresenterMatchSearchFunc(presenter, regexp);
            }
            RefreshView(refreshContentHeight: true);

            // Reordered after the filter flags change so the list shows only the remaining items.
            itemsList.ReOrder();
            if (focus)
            {
                itemsList.FocusOnFirstVisibleElem(0f, true, true, false);
                itemsList.SelectFirstPresenterPassive();
            }
        }

        public void RefreshLocale()
        {
            foreach (var presenter in allPresenters)
            {
                presenter.RefreshLocale();
            }
        }
        #endregion


        #region ICustomListSelection impl.
        /// <summary>
        /// Joins the captions of toggled presenters in list order with ", "; for example, toggled A
        /// and C give "A, C". With nothing toggled it returns UserText.All instead of an empty
        /// string.
        /// </summary>
        public string GetSelectionCaption()
        {
            bool areThereAnySelected = false;
            StringBuilder.Clear();
            foreach (var presenter in allPresenters)
            {
                if (presenter.IsToggled)
                {
                    if (areThereAnySelected)
                    {
                        StringBuilder.Append(',');
                        StringBuilder.Append(' ');
                    }
                    StringBuilder.Append(presenter.Caption);
                    areThereAnySelected = true;
                }
            }

            if (!areThereAnySelected)
            {
                return UserText.All;
            }
            else
            {
                return StringBuilder.ToString();
            }
        }

        public bool CheckHasAnySelection()
        {
            return allPresenters.Any(x => x.IsToggled);
        }

        /// <summary>
        /// Stops at the second toggled presenter: toggles on items 1 and 3 return false on reaching
        /// item 3, and no toggles return false.
        /// </summary>
        public bool CheckHasOnlyOneItemSelected()
        {
            int selectedCount = 0;
            foreach (var presenter in allPresenters)
            {
                if (presenter.IsToggled)
                {
                    selectedCount++;
                    if (selectedCount > 1)
                    {
                        return false;
                    }
                }
            }
            return selectedCount == 1;
        }

        public void PassiveSelectSet()
        {
            itemsList?.SelectFirstPresenterPassive();
        }

        public void PassiveSelectClear()
        {
            itemsList?.ClearAllPassiveSelected();
        }

        /// <summary>
        /// Goes through RefreshItems, so the view is also refreshed into its empty state.
        /// </summary>
        public void Clear()
        {
            RefreshItems(Array.Empty<DATA>(), Array.Empty<DATA>());
        }
        #endregion


        #region Private methods
        private void Subscribe()
        {
            view.OnToggleSelectAllClick += View_OnToggleSelectAllClick;
            itemsList.OnItemsSelectedByEnter += ItemsList_OnSelectedByEnter;
        }

        private void Unsubscribe()
        {
            view.OnToggleSelectAllClick -= View_OnToggleSelectAllClick;
            itemsList.OnItemsSelectedByEnter -= ItemsList_OnSelectedByEnter;
        }

        /// <summary>
        /// Each handler is a closure over its presenter, so the shared handlers know which item
        /// raised the event.
        /// </summary>
        private void AddPresenterFor(DATA item)
        {
            var presenter = createPresenterFunc(item, itemPrefab);
            presenter.OnClick += () => Presenter_OnClick(presenter);
            presenter.OnBeginHover += () => Presenter_OnBeginHover(presenter);
            presenter.OnEndHover += () => Presenter_OnEndHover(presenter);
            allPresenters.Add(presenter);
        }

        /// <summary>
        /// The requested state is true if any item in the batch is toggled, and the data of every
        /// item in the batch is sent with it. x.data is the presenter and x.data.data its DATA.
        /// </summary>
        private void ProcessToggle(List<ui.groups_list.ToggleDataStruct<PRESENTER>> toggledItems)
        {
            var areThereAnySelected = toggledItems.Any(x => x.IsToggled);

            OnChangeSelectItemsRequested?.Invoke(toggledItems.Select(x => x.data.data), areThereAnySelected);

            OnInteracted?.Invoke();
        }



        /// <summary>
        /// Counts visible and toggled visible presenters in a single pass over the lazy
        /// visiblePresenters. With no view it only clears AnyItemsVisible and leaves ContentHeight
        /// unchanged.
        /// </summary>
        private void RefreshView(bool refreshContentHeight = true)
        {
            if (view != null)
            {
                int visiblePresenterCount = 0;
                int toggledVisiblePresenterCount = 0;
                foreach (var presenter in visiblePresenters)
                {
                    visiblePresenterCount++;
                    if (presenter.IsToggled)
                    {
                        toggledVisiblePresenterCount++;
                    }
                }

                // anyItemsFilteredOut tells the view whether an empty list means "no matches" (for
                // example 0 of 5 visible) or "no items" (0 of 0).
                CustomListView.RefreshData refreshData = new CustomListView.RefreshData
                {
                    allowToggleSelectAll = allowToggleSelectAll,
                    anyItemsVisible = visiblePresenterCount > 0,
                    anyItemsFilteredOut = visiblePresenterCount < allPresenters.Count,
                    selectionState = GetSelectionState(visiblePresenterCount, toggledVisiblePresenterCount)
                };

                view.Refresh(refreshData);

                if (refreshContentHeight)
                {
                    RefreshContentHeight(visiblePresenterCount, toggledVisiblePresenterCount);
                }

                AnyItemsVisible = visiblePresenterCount > 0;
            }
            else
            {
                AnyItemsVisible = false;
            }
        }

        /// <summary>
        /// The delimiter height is added only when visible items fall into both toggled and
        /// untoggled sets: 5 visible with 2 toggled adds it, while 5 with 0 or 5 with 5 does not.
        /// Item height comes from the first presenter, or from the prefab when there are none.
        /// </summary>
        private void RefreshContentHeight(int visiblePresenterCount, int toggledVisiblePresenterCount)
        {
            if (view != null)
            {
                float delimiterHeight = 0f;
                if (visiblePresenterCount > 0 && toggledVisiblePresenterCount > 0 && toggledVisiblePresenterCount < visiblePresenterCount)
                {
                    delimiterHeight = GetDelimiterHeight(NormalGroupId);
                }

                var itemHeight = allPresenters.FirstOrDefault()?.height ?? itemPrefab.height;
                ContentHeight = view.GetPreferredHeight(visiblePresenterCount, itemHeight) + delimiterHeight;
            }
        }

        /// <summary>
        /// Example with select-all allowed: 4 visible and 4 toggled give On, 0 toggled give Off, 2
        /// toggled give Multiple. If select-all is disallowed or nothing is visible, the state is
        /// Off.
        /// </summary>
        private CustomListView.SelectionState GetSelectionState(int visiblePresenterCount, int toggledVisiblePresenterCount)
        {
            CustomListView.SelectionState selectionState;
            if (allowToggleSelectAll && visiblePresenterCount > 0)
            {
                if (toggledVisiblePresenterCount == visiblePresenterCount)
                {
                    selectionState = CustomListView.SelectionState.On;
                }
                else if (toggledVisiblePresenterCount == 0)
                {
                    selectionState = CustomListView.SelectionState.Off;
                }
                else
                {
                    selectionState = CustomListView.SelectionState.Multiple;
                }
            }
            else
            {
                selectionState = CustomListView.SelectionState.Off;
            }

            return selectionState;
        }


        private void Presenter_OnBeginHover(PRESENTER presenter)
        {
            itemsList.SelectSpecificPresenterPassive(presenter);
            OnInteracted?.Invoke();
        }

        private void Presenter_OnEndHover(PRESENTER presenter)
        {
            itemsList.DeselectSpecificPresenterPassive(presenter);
            OnInteracted?.Invoke();
        }

        private void Presenter_OnClick(PRESENTER presenter)
        {
            var toggled = itemsList.Presenter_OnClick(presenter);
            ProcessToggle(toggled);
        }

        private void ItemsList_OnSelectedByEnter(List<ui.groups_list.ToggleDataStruct<PRESENTER>> toggledItems)
        {
            ProcessToggle(toggledItems);
        }

        /// <summary>
        /// Works only on visible presenters. If any of them is toggled, it requests that all
        /// visible items be deselected; otherwise it requests that all be selected. Example: 3
        /// visible with 1 toggled requests false for all 3.
        /// </summary>
        private void View_OnToggleSelectAllClick()
        {
            var areThereAnySelected = visiblePresenters.Any(x => x.IsToggled);
            var anyItemExpected = !areThereAnySelected;

            OnChangeSelectItemsRequested?.Invoke(visiblePresenters.Select(x => x.data), anyItemExpected);

            OnInteracted?.Invoke();
        }

        /// <summary>
        /// Lazy filter, evaluated again on each enumeration, so it always reflects the current
        /// isFiltered flags.
        /// </summary>
        private IEnumerable<PRESENTER> visiblePresenters => allPresenters.Where(x => !x.isFiltered);

        /// <summary>
        /// Natural ordering is used for both comparers. Both groups are registered before
        /// FullRefresh so presenters created before SetView land in them.
        /// </summary>
        private void CreateItemsList()
        {
            var comparer = NaturalOrderComparer.Instance;

            itemsList = new ui.groups_list.GroupsListGeneric<PRESENTER>(view.ListBuilder, GetDelimiter, comparer, comparer, false);
            itemsList.SetGroup(ToggledGroupId, new ui.groups_list.Group(ToggledGroupId, null), false, false);
            itemsList.SetGroup(NormalGroupId, new ui.groups_list.Group(NormalGroupId, null), false, false);
            itemsList.ToggleMultiOpertaions(true);
            itemsList.FullRefresh(allPresenters, true);
            itemsList.IsActive = true;
        }

        /// <summary>
        /// Factory called by the items list; each delimiter gets CheckShouldShowDelimiterLine to
        /// decide its line per group.
        /// </summary>
        private ui.groups_list.IDelimeterInGroup GetDelimiter()
        {
            return new SceneScreen5DelimiterPresenter(itemDelimiterPrefab, CheckShouldShowDelimiterLine);
        }

        /// <summary>
        /// Measured with stickySelected fixed to false, matching the estimate used in
        /// RefreshContentHeight.
        /// </summary>
        private float GetDelimiterHeight(string groupId)
        {
            bool stickySelected = false;
            bool showLine = CheckShouldShowDelimiterLine(groupId);
            return itemDelimiterPrefab.GetHeightByState(stickySelected, showLine);
        }

        private bool CheckShouldShowDelimiterLine(string groupId)
        {
            return groupId == NormalGroupId;
        }
        #endregion


        #region ipc::IInputReceiverCentral realization
        /// <summary>
        /// True while a view is set, since itemsList exists only between SetView and ReleaseView.
        /// </summary>
        public bool IsActive => itemsList != null;

        /// <summary>
        /// If the items list is not an input consumer, Consume and Fill do nothing.
        /// </summary>
        private input2.IConsumer itemsListConsumer => itemsList as input2.IConsumer;
        public void Consume(input2.IReusableData inputData) => itemsListConsumer?.Consume(inputData);
        public void Fill(input2.Input2Log log) => itemsListConsumer?.Fill(log);
        #endregion
    }
}
