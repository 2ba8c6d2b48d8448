/*
 * Shows a list of data items inside a dropdown. Each item is wrapped in a presenter, and a grouped
 * list handles ordering, selection and keyboard input. Subclasses supply the list, the view setup,
 * one presenter per item and the reaction to toggles; the single-pick variant reports the first
 * toggled item's data. RefreshItems can rebuild the presenters before or after SetView, and
 * SetView and ReleaseView attach and detach the dropdown and its event handlers. Search text from
 * the dropdown flags non-matching, untoggled presenters as filtered, and the height and empty
 * caption are then recomputed from the unfiltered count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using aux;
using input2;
using ui;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace info
{
    /// <summary>
    /// VIEW is the item prefab whose height sizes the list rows, DATA is the item type and
    /// PRESENTER wraps one item.
    /// </summary>
    public abstract class ListInfoPickerPresenter<VIEW, DATA, PRESENTER> : IInteractableConsumer, IToggleConsumer where VIEW : class, IClickable, IViewPrefab, IHasHeight
        where PRESENTER : class, IListItemPresenter6<DATA>
    {        
        /// <summary>
        /// Raised whenever the dropdown reports that it has become expanded.
        /// </summary>
        public event Action OnInteracted;
        /// <summary>
        /// Raised after a collapse has cleared the search text and every filter flag.
        /// </summary>
        public event Action OnDropdownCollapsed;
        /// <summary>
        /// Raised when Escape arrives with no active search and no Unity input cancel pending; the
        /// dropdown is then collapsed.
        /// </summary>
        public event Action OnCancelByEscape;
        public event Action OnResetClicked;
        
        protected VIEW itemPrefab;
        protected ListInfoPickerDropdown dropdown;
        protected GroupsListGeneric<PRESENTER> itemsList;
        
        /// <summary>
        /// Holds custom presenters followed by data presenters. Searching only sets their
        /// isFiltered flags and never removes entries.
        /// </summary>
        protected readonly List<PRESENTER> allPresenters = new List<PRESENTER>();
        
        protected abstract GroupsListGeneric<PRESENTER> CreateItemsList();
        protected abstract void ConfigureView();
        protected abstract PRESENTER CreatePresenterFor(DATA item);
        protected abstract void ProcessToggle(List<ToggleDataStruct<PRESENTER>> toggledPresenters);
        
        /// <summary>
        /// True while the last search string was non-empty; it gates filtering and picks the
        /// empty-view caption.
        /// </summary>
        private bool hasAnyActiveSearch;
        /// <summary>
        /// Set from the dropdown's search callback. While true, an Escape with no active search
        /// neither raises OnCancelByEscape nor collapses; HandleEscapeHotkey clears it after every
        /// Escape.
        /// </summary>
        private bool wasSearchCanceledByUnitySinceLastEscape;

        private List<TriggerData> triggers;

        /// <summary>
        /// Hotkeys are built here, so Consume and Fill can use triggers even before a view is
        /// attached.
        /// </summary>
        public ListInfoPickerPresenter()
        {
            InitHotkeys();
        }

        /// <summary>
        /// The fields are assigned first because ConfigureView and CreateItemsList read dropdown.
        /// The list is filled with any presenters built by earlier RefreshItems calls before
        /// Subscribe, which needs both dropdown and itemsList.
        /// </summary>
        public void SetView(ListInfoPickerDropdown dropdown, VIEW itemPrefab)
        {
            this.dropdown = dropdown;
            this.itemPrefab = itemPrefab;
            
            ConfigureView();
            
            itemsList = CreateItemsList();
            
            itemsList.FullRefresh(allPresenters);

            hasAnyActiveSearch = false;
            wasSearchCanceledByUnitySinceLastEscape = false;
            
            Subscribe();
            
            RefreshEmptyView();
            RefreshLayout();
        }

        /// <summary>
        /// Unsubscribe dereferences dropdown and itemsList, so it runs only while a view is
        /// attached; a second call finds dropdown null and does nothing. allPresenters is kept, so
        /// a later SetView shows the same items again.
        /// </summary>
        public void ReleaseView()
        {
            if (dropdown != null)
            {
                dropdown.ListBuilder.Release();
                
                Unsubscribe();
            }
            
            itemsList = null;
            
            dropdown = null;
            itemPrefab = default;
        }

        /// <summary>
        /// Rebuilds every presenter from scratch, with custom presenters registered ahead of data
        /// presenters. Without a view, only allPresenters changes.
        /// </summary>
        public void RefreshItems(IEnumerable<DATA> items, bool instantRefresh = true)
        {
            allPresenters.Clear();

            foreach (PRESENTER customPresenter in GetCustomPresenters())
            {
                RegisterPresenter(customPresenter);
            }
            
            foreach (DATA item in items)
            {
                AddPresenterFor(item);
            }

            if (dropdown != null)
            {
                RefreshEmptyView();
                RefreshLayout();
            }
            
            // With no view attached, only the presenter list is rebuilt. SetView refreshes the
            // empty view and layout once a view is attached.
            itemsList?.FullRefresh(allPresenters, instantRefresh);
        }
        
        /// <summary>
        /// Needs an attached view, because RefreshEmptyView and RefreshLayout use dropdown without
        /// a null check.
        /// </summary>
        public void RefreshLocale()
        {
            foreach (PRESENTER presenter in allPresenters)
            {
                presenter.RefreshLocale();
            }
            
            RefreshEmptyView();
            RefreshLayout();
        }

        /// <summary>
        /// Handlers added in an override must be removed in the matching Unsubscribe override,
        /// which ReleaseView calls.
        /// </summary>
        protected virtual void Subscribe()
        {
            dropdown.OnResetClicked += Dropdown_OnResetClicked;
            dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
            
            dropdown.OnSearchViewValueChanged += Dropdown_OnSearchViewValueChanged;
            
            itemsList.OnItemsSelectedByEnter += ItemsList_OnSelectedByEnter;
        }

        protected virtual void Unsubscribe()
        {
            dropdown.OnResetClicked -= Dropdown_OnResetClicked;
            dropdown.OnExpandedChanged -= Dropdown_OnExpandedChanged;
            
            dropdown.OnSearchViewValueChanged -= Dropdown_OnSearchViewValueChanged;
            
            itemsList.OnItemsSelectedByEnter -= ItemsList_OnSelectedByEnter;
        }

        /// <summary>
        /// Every visible row is assumed to have this height when the content height is computed.
        /// </summary>
        protected virtual float GetPreferredItemHeight()
        {
            return itemPrefab.height;
        }
        
        private void AddPresenterFor(DATA item)
        {
            PRESENTER presenter = CreatePresenterFor(item);
            RegisterPresenter(presenter);
        }

        /// <summary>
        /// Each lambda captures its own presenter, so the shared handlers know which item raised
        /// the event.
        /// </summary>
        private void RegisterPresenter(PRESENTER presenter)
        {
            presenter.OnClick += () => Presenter_OnClick(presenter);
            presenter.OnBeginHover += () => Presenter_OnBeginHover(presenter);
            presenter.OnEndHover += () => Presenter_OnEndHover(presenter);
            
            allPresenters.Add(presenter);
        }
        
        /// <summary>
        /// A null or empty string means no search; otherwise the wildcard pattern becomes a
        /// case-insensitive regex. After the flags change, the caption and height are refreshed,
        /// the list is reordered, focus moves to the first visible element and the first presenter
        /// is passively selected.
        /// </summary>
        private void ProcessSearch(string searchStr, bool wasCanceledByUnity)
        {
            hasAnyActiveSearch = !string.IsNullOrEmpty(searchStr);
            wasSearchCanceledByUnitySinceLastEscape = wasCanceledByUnity;
            
            Regex wildcardRegex = null;
            if (hasAnyActiveSearch)
            {
                wildcardRegex = TypeHelperShared.WildcardToRegex(searchStr, RegexOptions.IgnoreCase);
            }
            
            foreach (PRESENTER presenter in allPresenters)
            {
                presenter.isFiltered = IsPresenterMustBeFiltered(presenter, wildcardRegex);
            }

            RefreshEmptyView();
            RefreshLayout();

            itemsList.ReOrder();
            itemsList.FocusOnFirstVisibleElem(0f, true, true, false);
            itemsList.SelectFirstPresenterPassive();
        }

        /// <summary>
        /// Toggled presenters always stay visible. For example, with search "abc" a toggled
        /// presenter captioned "xyz" is shown, and an untoggled one is hidden.
        /// </summary>
        protected virtual bool IsPresenterMustBeFiltered(PRESENTER presenter, Regex wildcardRegex)
        {
            return hasAnyActiveSearch
                   && presenter.IsToggled == false
                   && !CheckPresenterMatchesSearch(presenter, wildcardRegex);
        }

        protected virtual bool CheckPresenterMatchesSearch(PRESENTER presenter, Regex wildcardRegex)
        {
            // A null regex means no search, so every presenter counts as a match.
            return wildcardRegex == null || wildcardRegex.IsMatch(presenter.Caption);
        }

        protected virtual void RefreshLayout()
        {
            RefreshContentHeight();
        }

        /// <summary>
        /// Counts unfiltered presenters and asks the list builder for the height of that many equal
        /// rows; for example, 5 visible rows of height 30 call GetHeightForXElementsSameHeight(5,
        /// 30).
        /// </summary>
        private void RefreshContentHeight()
        {
            int visibleElementsCount = 0;
            foreach (PRESENTER item in allPresenters)
            {
                if (item.isFiltered == false)
                {
                    visibleElementsCount++;
                }
            }

            float elementHeight = GetPreferredItemHeight();
            float contentHeight = dropdown.ListBuilder.GetHeightForXElementsSameHeight(visibleElementsCount, elementHeight);
            dropdown.RefreshHeight(contentHeight);
        }

        /// <summary>
        /// True when at least one presenter, filtered or not, is toggled.
        /// </summary>
        protected bool CheckHasAnySelection()
        {
            return allPresenters.Any(x => x.IsToggled);
        }
        
        /// <summary>
        /// The caption is null when any presenter is visible. When none is visible, it is
        /// NoMatchesLabel during a search and NoItemsLabel otherwise.
        /// </summary>
        private void RefreshEmptyView()
        {
            string emptyViewCaption = null;
            
            bool hasAnyVisibleItems = allPresenters.Any(x => x.isFiltered == false);
            if (hasAnyVisibleItems == false)
            {
                if (hasAnyActiveSearch)
                {
                    emptyViewCaption = NoMatchesLabel;
                }
                else
                {
                    emptyViewCaption = NoItemsLabel;
                }
            }
            
            dropdown.SetEmptyViewCaption(emptyViewCaption);
        }

        /// <summary>
        /// Null-safe, so subclasses may call it before a view is attached.
        /// </summary>
        protected void ReOrderItems()
        {
            itemsList?.ReOrder();
        }
        
        protected virtual string NoMatchesLabel => UserText.NoMatchesFound;
        protected virtual string NoItemsLabel => UserText.NoItems;
        
        /// <summary>
        /// Presenters returned here are registered ahead of the data presenters on every
        /// RefreshItems; the default returns none.
        /// </summary>
        protected virtual IEnumerable<PRESENTER> GetCustomPresenters()
        {
            return Array.Empty<PRESENTER>();
        }

        /// <summary>
        /// Passive selection follows the pointer and is removed when hovering ends.
        /// </summary>
        private void Presenter_OnBeginHover(PRESENTER presenter)
        {
            itemsList.SelectSpecificPresenterPassive(presenter, false);
        }

        private void Presenter_OnEndHover(PRESENTER presenter)
        {
            itemsList.DeselectSpecificPresenterPassive(presenter);
        }

        /// <summary>
        /// The list decides which toggles a click causes; the subclass reacts to that outcome.
        /// </summary>
        private void Presenter_OnClick(PRESENTER presenter)
        {
            List<ToggleDataStruct<PRESENTER>> toggledPresenters = itemsList.Presenter_OnClick(presenter);
            ProcessToggle(toggledPresenters);
        }

        private void ItemsList_OnSelectedByEnter(List<ToggleDataStruct<PRESENTER>> toggledItems)
        {
            ProcessToggle(toggledItems);
        }

        private void Dropdown_OnResetClicked()
        {
            OnResetClicked?.Invoke();
        }

        private void Dropdown_OnSearchViewValueChanged(string searchStr, bool wasCanceledByUnity)
        {
            ProcessSearch(searchStr, wasCanceledByUnity);
        }

        /// <summary>
        /// Collapsing clears the search text and calls ProcessSearch(null, false), which unfilters
        /// all presenters and resets the Unity-cancel flag before OnDropdownCollapsed is raised.
        /// </summary>
        private void Dropdown_OnExpandedChanged()
        {
            if (dropdown.Expanded)
            {
                OnInteracted?.Invoke();
            }
            else
            {
                dropdown.ClearSearch(true);
                ProcessSearch(null, false);
                
                OnDropdownCollapsed?.Invoke();
            }
        }

        public bool IsActive => dropdown != null && dropdown.Expanded;

        /// <summary>
        /// Null while no view is attached, so Consume and Fill then skip the list.
        /// </summary>
        private IConsumer itemsListConsumer => itemsList;
        
        // hotkeys
        private void InitHotkeys()
        {
            triggers = new List<TriggerData>()
            {
                new TriggerData(
                    "Esc",
                    HandleEscapeHotkey,
                    new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)
                )
            };
        }
        
        /// <summary>
        /// With an active search, Escape only clears it and passes the pending cancel flag on. With
        /// no search and no pending Unity cancel, it cancels and collapses. Otherwise it does
        /// nothing. The flag is reset in every case.
        /// </summary>
        private void HandleEscapeHotkey()
        {
            if (hasAnyActiveSearch)
            {
                dropdown.ClearSearch(true);
                ProcessSearch(null, wasSearchCanceledByUnitySinceLastEscape);
            }
            else if (wasSearchCanceledByUnitySinceLastEscape == false)
            {
                OnCancelByEscape?.Invoke();
                dropdown.Expanded = false;
            }
            
            wasSearchCanceledByUnitySinceLastEscape = false;
        }
        
        /// <summary>
        /// The list sees input before the Escape trigger does.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            itemsListConsumer?.Consume(inputData);
            
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            itemsListConsumer?.Fill(log);
            
            UIHelperShared.Fill(log, triggers);
        }
    }
    
    
    /// <summary>
    /// Picker that reports one item's data per click or Enter selection instead of keeping a
    /// multi-selection.
    /// </summary>
    public abstract class ListInfoSinglePickerPresenter<VIEW, DATA, PRESENTER> : ListInfoPickerPresenter<VIEW, DATA, PRESENTER> where VIEW : class, IClickable, IViewPrefab, IHasHeight where PRESENTER : class, IListItemPresenter6<DATA>
    {
        public event Action<DATA> OnItemClicked;
        
        protected abstract bool IsSameData(DATA a, DATA b);
        
        protected override GroupsListGeneric<PRESENTER> CreateItemsList()
        {
            // The same natural-order comparer instance is passed for both comparer arguments.
            NaturalOrderComparer comparer = NaturalOrderComparer.Instance;
            GroupsListGeneric<PRESENTER> list = new GroupsListGeneric<PRESENTER>(dropdown.ListBuilder, null, comparer, comparer);
            list.ToggleMultiOpertaions(false);
            
            return list;
        }

        protected override void ConfigureView()
        {
            dropdown.SetClearSelectionButtonActive(false);
            dropdown.SetBottomBarButtonsActive(true, false, false);
        }

        /// <summary>
        /// Uses only the first toggle entry's data, so the list must report at least one entry.
        /// </summary>
        protected override void ProcessToggle(List<ToggleDataStruct<PRESENTER>> toggledItems)
        {
            DATA toggledData = toggledItems[0].data.data;
            OnItemClicked?.Invoke(toggledData);
        }
        
        /// <summary>
        /// Toggles on every presenter whose data IsSameData matches and turns off all others; when
        /// nothing matches, all are off.
        /// </summary>
        public virtual void RefreshSelection(DATA selection)
        {
            foreach (PRESENTER presenter in allPresenters)
            {
                bool isCurrentPresenterSelected = IsSameData(presenter.data, selection);
                presenter.Toggle(isCurrentPresenterSelected);
            }
        }
    }
}
