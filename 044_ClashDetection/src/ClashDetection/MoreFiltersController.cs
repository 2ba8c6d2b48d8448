/*
 * Drives a dropdown that lists every filter controller it was given and activates or deactivates a
 * filter when its item is clicked or picked with Enter. Each filter gets an item presenter placed
 * either in a toggled group or in a normal group, and both groups are ordered with a natural-order
 * comparer. Group membership and toggle marks are re-read from each filter's IsActive whenever the
 * dropdown opens. Typing in the search field hides untoggled items that don't match and resizes
 * the view, and closing the dropdown clears the search and unhides everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using aux;
using input2;
using ui.groups_list;
using ui6;
using UnityEngine;
using Group = ui.groups_list.Group;

namespace ClashDetection
{
    public class MoreFiltersController : IInteractableConsumer, IToggleConsumer, IConsumer
    {
        public event Action OnInteracted;
        
        #region ItemPresenter
        /// <summary>
        /// Each item shows its filter's title. The view receives the caption together with the
        /// selected and toggled states.
        /// </summary>
        private class ItemPresenter : ListItemPresenter6<DropdownItemSimple, IFilterController>
        {
            public ItemPresenter(DropdownItemSimple prefab, IFilterController data) : base(prefab, data, data.Title, -1) { }

            protected override string GetCaption()
            {
                return this.data.Title;
            }

            protected override void RefreshView()
            {
                if (View != null)
                {
                    View.Refresh(Caption, IsSelected, IsToggled);
                }
            }
        }
        #endregion

        /// <summary>
        /// These are the group ids. RecentGroupId is checked only when measuring delimiter height.
        /// </summary>
        private const string ToggledGroupId = "__T";
        private const string RecentGroupId = "_R";
        private const string NormalGroupId = "N";
        private RectTransform headersHolder;
        private RectTransform overlaysHolder;
        private DropdownItemSimple itemPrefab;
        private SceneScreen5Delimiter delimiterPrefab;
        private MoreFiltersDropdown view;
        private List<ItemPresenter> allPresenters = new List<ItemPresenter>();
        private GroupsListGeneric<ItemPresenter> itemsList;
        
        public MoreFiltersController(IEnumerable<IFilterController> filters, MoreFiltersDropdown view, DropdownItemSimple itemPrefab, SceneScreen5Delimiter delimiterPrefab,
            RectTransform headersHolder, RectTransform overlaysHolder)
        {
            this.view = view;
            this.itemPrefab = itemPrefab;
            this.delimiterPrefab = delimiterPrefab;
            this.headersHolder = headersHolder;
            this.overlaysHolder = overlaysHolder;

            this.view.OnExpandedChanged += View_OnExpandedChanged;
            this.view.OnSearchViewValueChanged += View_OnSearchViewValueChanged;
            
            foreach (IFilterController filter in filters)
            {
                AddPresenterFor(filter);
            }
            var naturalOrderComparer = new NaturalOrderComparer();
            // The same comparer orders both groups and items. Both groups are registered up front
            // and multi operations are turned off before the first full refresh.
            itemsList = new GroupsListGeneric<ItemPresenter>(view.ListBuilder, GetDelimiter, naturalOrderComparer, naturalOrderComparer);
            itemsList.SetGroup(ToggledGroupId, new Group(ToggledGroupId), false);
            itemsList.SetGroup(NormalGroupId, new Group(NormalGroupId), false);
            itemsList.ToggleMultiOpertaions(false);
            itemsList.FullRefresh(allPresenters);

            itemsList.OnItemsSelectedByEnter += ItemsList_OnSelectedByEnter;
        }

        /// <summary>
        /// The caption is recomputed from the filter title and copied into orderInGroup, so
        /// re-sorting follows the translated text.
        /// </summary>
        public void RefreshLocale()
        {
            foreach (ItemPresenter presenter in allPresenters)
            {
                presenter.RefreshLocale();
                presenter.orderInGroup = presenter.Caption;
            }
            itemsList.ReOrder();
        }
        
        /// <summary>
        /// groupId changes only here and in AddPresenterFor. An item toggled while the list is open
        /// therefore stays in its old group until the next open.
        /// </summary>
        private void RefreshSelectionState()
        {
            foreach (ItemPresenter presenter in allPresenters)
            {
                bool toggled = presenter.data.IsActive;
                presenter.Toggle(toggled);
                presenter.groupId = toggled ? ToggledGroupId : NormalGroupId;
            }
            itemsList.ReOrder();
            itemsList.FocusOnFirstVisibleElem(0f, true, true, false);
        }

        /// <summary>
        /// Each lambda captures its presenter, so the handler knows which item raised the event.
        /// </summary>
        private void AddPresenterFor(IFilterController item)
        {
            bool isActive = item.IsActive;
            var presenter = new ItemPresenter(itemPrefab, item)
            {
                groupId = isActive ? ToggledGroupId : NormalGroupId
            };
            presenter.Toggle(isActive);
            presenter.OnClick += () => Presenter_OnClick(presenter);
            presenter.OnBeginHover += () => Presenter_OnBeginHover(presenter);
            presenter.OnEndHover += () => Presenter_OnEndHover(presenter);
            allPresenters.Add(presenter);
        }

        /// <summary>
        /// Only the first entry is handled. Toggling on activates the filter into the header and
        /// overlay holders, and toggling off deactivates it; the item's group is not changed here.
        /// </summary>
        private void ProcessToggle(List<ToggleDataStruct<ItemPresenter>> toggledItems)
        {
            if (toggledItems.Any())
            {
                ToggleDataStruct<ItemPresenter> toggledItem = toggledItems[0];
                ItemPresenter presenter = toggledItem.data;
                IFilterController filter = presenter.data;
                bool toggled = toggledItem.IsToggled;
                presenter.Toggle(toggled);
                
                if (toggled)
                {
                    filter.Activate(headersHolder, overlaysHolder);
                }
                else
                {
                    filter.Deactivate();
                }
            }
        }

        /// <summary>
        /// A null or empty search hides nothing. Otherwise an item is hidden only when it is
        /// untoggled and its caption fails the case-insensitive wildcard, so toggled items stay
        /// visible. Height, order, focus and the passive selection of the first item are then
        /// refreshed.
        /// </summary>
        private void ProcessSearch(string searchStr)
        {
            bool needCheck = !string.IsNullOrEmpty(searchStr);
            Regex wildcardRegex = null;
            if (needCheck)
            {
                wildcardRegex = TypeHelperShared.WildcardToRegex(searchStr ?? string.Empty, RegexOptions.IgnoreCase);
            }
            foreach (ItemPresenter presenter in allPresenters)
            {
                presenter.isFiltered = needCheck && !presenter.IsToggled && wildcardRegex?.IsMatch(presenter.Caption) == false;
            }
            RefreshContentHeight();
            itemsList.ReOrder();
            itemsList.FocusOnFirstVisibleElem(0f, true, true, false);
            itemsList.SelectFirstPresenterPassive();
        }

        /// <summary>
        /// Counts visible items and visible toggled items. Delimiter height is added only when both
        /// groups have visible items: 5 visible with 2 toggled adds it, while 5 visible with 0 or 5
        /// toggled does not. List height assumes every item has the prefab's height.
        /// </summary>
        private void RefreshContentHeight()
        {
            int itemsCount = 0; 
            int toggledItemsCount = 0;
            foreach (ItemPresenter presenter in allPresenters)
            {
                if (!presenter.isFiltered)
                {
                    itemsCount++;
                    if (presenter.IsToggled)
                    {
                        toggledItemsCount++;
                    }
                }
            }
            float delimiterHeight = 0;
            if (itemsCount > 0 && toggledItemsCount > 0 && toggledItemsCount < itemsCount) // if not filtered and 2 groups has been set and non of them is empty
            {
                delimiterHeight = GetDelimiterHeight(NormalGroupId);
            }
            float preferredListItemsHeight = view.ListBuilder.GetHeightForXElementsSameHeight(itemsCount, itemPrefab.height);
            float height = preferredListItemsHeight + delimiterHeight;
            view.SetPreferredContentHeight(height);
        }

        /// <summary>
        /// Hover highlights the item passively, without toggling it.
        /// </summary>
        private void Presenter_OnBeginHover(ItemPresenter presenter)
        {
            itemsList.SelectSpecificPresenterPassive(presenter, false);
        }
        
        private void Presenter_OnEndHover(ItemPresenter presenter)
        {
            itemsList.DeselectSpecificPresenterPassive(presenter);
        }

        /// <summary>
        /// The groups list decides which items change state, and ProcessToggle applies the result
        /// to the filters.
        /// </summary>
        private void Presenter_OnClick(ItemPresenter presenter)
        {
            List<ToggleDataStruct<ItemPresenter>> toggledItems = itemsList.Presenter_OnClick(presenter);
            ProcessToggle(toggledItems);
        }


        private void ItemsList_OnSelectedByEnter(List<ToggleDataStruct<ItemPresenter>> toggledItems)
        {
            ProcessToggle(toggledItems);
        }

        private void View_OnSearchViewValueChanged(string searchStr)
        {
            ProcessSearch(searchStr);
        }

        /// <summary>
        /// On open, this resyncs with the filters, sizes the content and raises OnInteracted. On
        /// close, the search is cleared silently by default and ProcessSearch(null) unhides every
        /// item.
        /// </summary>
        private void View_OnExpandedChanged()
        {
            if (view.Expanded)
            {
                RefreshSelectionState();
                RefreshContentHeight();
                OnInteracted?.Invoke();
            }
            else
            {
                view.ClearSearch();
                ProcessSearch(null);
            }
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            view?.GetActiveGesturesBlockers(list);
        }

        /// <summary>
        /// This factory is given to the groups list. Each delimiter asks
        /// CheckShouldShowDelimiterLine about its group.
        /// </summary>
        private IDelimeterInGroup GetDelimiter()
        {
            return new SceneScreen5DelimiterPresenter(delimiterPrefab, CheckShouldShowDelimiterLine);
        }

        /// <summary>
        /// Uses the same line rule as the delimiters created by GetDelimiter.
        /// </summary>
        private float GetDelimiterHeight(string groupId)
        {
            bool isRecent = groupId == RecentGroupId;
            bool needShowLine = CheckShouldShowDelimiterLine(groupId);
            return delimiterPrefab.GetHeightByState(isRecent, needShowLine);
        }

        /// <summary>
        /// A line is shown only for the normal group.
        /// </summary>
        private bool CheckShouldShowDelimiterLine(string groupId)
        {
            return groupId == NormalGroupId;
        }

        /// <summary>
        /// Depends only on whether the view is open.
        /// </summary>
        public bool IsActive => view != null && view.Expanded;
        
        #region IConsumer
        /// <summary>
        /// Exposes itemsList through its IConsumer interface, so input and logging are forwarded
        /// unchanged.
        /// </summary>
        private IConsumer itemsListConsumer => itemsList;

        public void Consume(IReusableData inputData)
        {
            itemsListConsumer?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            itemsListConsumer?.Fill(log);
        }
        #endregion
    }
}
