/*
 * Base presenter for a list-type filter. Activate spawns a header and a dropdown from shared
 * prefabs, and Deactivate returns both to their pool. Between those calls the dropdown's list view
 * is fed by a CustomListPresenter, which builds item presenters through the subclass's
 * CreatePresenterFor and filters them with CheckPresenterMatchesSearch. Items and selection arrive
 * from outside through RefreshItems and RefreshSelection, and selection requests raised by the
 * list are forwarded unchanged through OnChangeSelectItemsRequested. Each refresh updates the
 * header and, while the dropdown is open, resizes it. Input goes to the list presenter first and
 * then to an Escape trigger that collapses the dropdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using input2;
using ui6;
using UnityEngine;

namespace ClashDetection
{
    public abstract class ListFilterPresenter<VIEW, DATA, PRESENTER> : IListFilterPresenter<DATA>, IFilterPresenter, IInteractableConsumer, IToggleConsumer, IConsumer
        where VIEW : class, IClickable, IViewPrefab, IHasHeight
        where PRESENTER : class, IListItemPresenter6<DATA>
    {
        private FilterDropdownHeader headerPrefab;
        private ListFilterDropdown dropdownPrefab;

        private CustomListPresenter<VIEW, DATA, PRESENTER> listPresenter;
        /// <summary>
        /// These are the spawned instances. Both are null while the filter is inactive, and
        /// Activate and Deactivate check this so views are not spawned or recycled twice.
        /// </summary>
        private FilterDropdownHeader header;
        private ListFilterDropdown dropdown;
        /// <summary>
        /// Stores the side picked by the last full layout. A later size-only refresh measures free
        /// space on that same side.
        /// </summary>
        private DropdownHelper.PositioningSide lastDropdownPositioning;
        /// <summary>
        /// Radio groups outlive the views. Each one gets a view every time the dropdown is spawned.
        /// </summary>
        private List<IFilterRadioGroupPresenter> radioGroupPresenters = new List<IFilterRadioGroupPresenter>();
        /// <summary>
        /// Holds the content height used by the last size-only refresh. Expanding sets it to -1, so
        /// the next refresh with any non-negative height counts as growth.
        /// </summary>
        private float cachedPreferredDropdownContentHeight;

        /// <summary>
        /// While this is true, the preferred height leaves out the list and the radio groups.
        /// </summary>
        private bool isLoading;
        public abstract string Title { get; }
        /// <summary>
        /// AllowDeactivate shows the header's close button. AllowSearchItems shows the search field
        /// and clears it on collapse. AllowClearSelection is passed to the list presenter.
        /// </summary>
        protected abstract bool AllowDeactivate { get; }
        protected abstract bool AllowSearchItems { get; }
        protected abstract bool AllowClearSelection { get; }
        protected int CurrentItemsCount => listPresenter.AllPresenters.Count;

        public event Action OnInteracted;
        public event Action OnDeactivateRequested;
        /// <summary>
        /// Carries the items and the requested state whenever the list asks for a selection change.
        /// This class forwards the request without applying it.
        /// </summary>
        public event Action<IEnumerable<DATA>, bool> OnChangeSelectItemsRequested;
        public event Action OnSelectionCompleted;
        
        public ListFilterPresenter(VIEW itemPrefab, FiltersPanel.Prefabs commonPrefabs)
        {
            headerPrefab = commonPrefabs.header;
            dropdownPrefab = commonPrefabs.listFilterCommon.dropdown;
            listPresenter = new CustomListPresenter<VIEW, DATA, PRESENTER>(AllowClearSelection, CreatePresenterFor, CheckPresenterMatchesSearch, itemPrefab, commonPrefabs.listFilterCommon.delimiter);
            // Hotkey triggers are built once here, not on each Activate.
            InitHotkeys();
        }

        protected abstract PRESENTER CreatePresenterFor(DATA item, VIEW itemPrefab);

        /// <summary>
        /// Does nothing if views already exist. Otherwise it spawns the views and pushes the stored
        /// title, selection, toggle and loading state into them. It then creates radio-group views
        /// and binds the list view, and it subscribes to events last.
        /// </summary>
        public void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            if (header == null && dropdown == null)
            {
                header = headerPrefab.Spawn(headerHolder);
                dropdown = dropdownPrefab.Spawn(dropdownHolder);
                RefreshTitleCaption();
                RefreshSelectionCaption();
                RefreshHeaderToggleState();
                RefreshLoadingStateView();
                header.SetCloseFilterAvailable(AllowDeactivate);
                dropdown.SetSearchAvailable(AllowSearchItems);
                foreach (IFilterRadioGroupPresenter radioGroupPresenter in radioGroupPresenters)
                {
                    radioGroupPresenter.CreateView(dropdown);
                }
                listPresenter.SetView(dropdown.ListView);
                Subscribe();
            }
        }

        /// <summary>
        /// The flag is stored even when no views exist, so Activate can apply it later. Loading
        /// changes the preferred height, which is why the layout is refreshed.
        /// </summary>
        public virtual void RefreshLoadingState(bool isLoading)
        {
            this.isLoading = isLoading;
            RefreshLoadingStateView();
            TryRefreshDropdownLayout();
        }

        /// <summary>
        /// Each refresh updates the selection caption, the header toggle and, if the dropdown is
        /// open, its size.
        /// </summary>
        public virtual void RefreshItems(IEnumerable<DATA> items, IEnumerable<DATA> selectedItems)
        {
            listPresenter.RefreshItems(items, selectedItems);
            RefreshSelectionCaption();
            RefreshHeaderToggleState();
            TryRefreshDropdownLayout();
        }

        public virtual void RefreshSelection(IEnumerable<DATA> selectedItems, bool reGroup)
        {
            listPresenter.RefreshSelection(selectedItems, reGroup);
            RefreshSelectionCaption();
            RefreshHeaderToggleState();
            TryRefreshDropdownLayout();
        }

        public void RefreshLocale()
        {
            foreach (IFilterRadioGroupPresenter radioGroupPresenter in radioGroupPresenters)
            {
                radioGroupPresenter.RefreshLocale();
            }
            listPresenter.RefreshLocale();
            RefreshTitleCaption();
            RefreshSelectionCaption();
        }

        /// <summary>
        /// Handlers are removed before the views are released and recycled. Both references are
        /// then nulled so a later Activate can spawn again.
        /// </summary>
        public void Deactivate()
        {
            if (header != null && dropdown != null)
            {
                Unsubscribe();
                foreach (IFilterRadioGroupPresenter radioGroupPresenter in radioGroupPresenters)
                {
                    radioGroupPresenter.ReleaseView();
                }
                listPresenter.ReleaseView();
                header.Recycle(true);
                header = null;
                dropdown.Recycle(true);
                dropdown = null;
            }
        }

        private void Subscribe()
        {
            header.OnCloseFilterClick += Header_OnCloseFilterClick;
            header.OnToggleExpandedClick += Header_OnToggleExpandedClick;
            dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
            dropdown.OnSearchViewValueChanged += Dropdown_OnSearchViewValueChanged;
            listPresenter.OnChangeSelectItemsRequested += ListPresenter_OnChangeSelectItemsRequested;
        }

        private void Unsubscribe()
        {
            header.OnCloseFilterClick -= Header_OnCloseFilterClick;
            header.OnToggleExpandedClick -= Header_OnToggleExpandedClick;
            dropdown.OnExpandedChanged -= Dropdown_OnExpandedChanged;
            dropdown.OnSearchViewValueChanged -= Dropdown_OnSearchViewValueChanged;
            listPresenter.OnChangeSelectItemsRequested -= ListPresenter_OnChangeSelectItemsRequested;
        }
        
        /// <summary>
        /// A group added after Activate gets its view at once and the open dropdown is resized.
        /// Otherwise the view is created on the next Activate.
        /// </summary>
        protected void AddRadioGroup(IFilterRadioGroupPresenter radioGroup)
        {
            radioGroupPresenters.Add(radioGroup);
            if (dropdown != null)
            {
                radioGroup.CreateView(dropdown);
                TryRefreshDropdownLayout();
            }
        }

        protected IReadOnlyCollection<PRESENTER> GetAllPresenters()
        {
            return listPresenter.AllPresenters;
        }

        /// <summary>
        /// Filtering changes the list height, so the open dropdown is resized afterwards.
        /// </summary>
        private void ProcessSearch(string searchStr)
        {
            listPresenter.ProcessSearch(searchStr, true);
            TryRefreshDropdownLayout();
        }

        /// <summary>
        /// Check if presenter should by visible or filtered when search state was changed
        /// </summary>
        /// <param name="presenter">Object item</param>
        /// <param name="wildcardRegex">Search pattern</param>
        /// <returns>False if it should be filtered out from list view</returns>
        protected virtual bool CheckPresenterMatchesSearch(PRESENTER presenter, Regex wildcardRegex) => 
            wildcardRegex == null || wildcardRegex.IsMatch(presenter.Caption);

        /// <summary>
        /// Runs only while the dropdown is expanded. It resizes when the dropdown was last placed
        /// below the header, or when content grew past the cached height; above the header the
        /// dropdown only grows. For example, with a cache of 300 and top placement, a new height of
        /// 250 does nothing, while 320 resizes the dropdown and sets the cache to 320.
        /// </summary>
        private void TryRefreshDropdownLayout()
        {
            if (dropdown != null && dropdown.Expanded) // directed height
            {
                bool wasBottomPositioning = lastDropdownPositioning.IsBottom();
                float newContentHeight = GetPreferredDropdownContentHeight();
                bool shouldRefreshSize = cachedPreferredDropdownContentHeight < newContentHeight;
                if (wasBottomPositioning || shouldRefreshSize)
                {
                    RefreshDropdownLayout(false);
                    cachedPreferredDropdownContentHeight = newContentHeight;
                }
            }
        }
        
        /// <summary>
        /// Free space above and below the header is measured first. With updatePosition, the side
        /// with more room wins (a tie goes below), and the height is the smaller of that room and
        /// the content. For example, top 400, bottom 200 and content 500 gives a height of 400
        /// above. Without updatePosition, the side stays the same and only the height is clamped
        /// again.
        /// </summary>
        private void RefreshDropdownLayout(bool updatePosition)
        {
            float requiredHeight = GetPreferredDropdownContentHeight();
            RectTransform headerRect = header.RectTransform;
            RectTransform dropdownRect = dropdown.RectTransform;
            DropdownOpener.EvalFreeVerticalSpaceAtButton(headerRect, null, out int topSpace, out int bottomSpace);
            if (updatePosition)
            {
                if (bottomSpace < topSpace)
                {
                    dropdownRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(topSpace, requiredHeight));
                    lastDropdownPositioning = DropdownOpener.UpdatePositionByRectButtonPreferTop(dropdownRect, headerRect);    
                }
                else
                {
                    dropdownRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(bottomSpace, requiredHeight));
                    lastDropdownPositioning = DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRect, headerRect);    
                }
            }
            else
            {
                int freeSpace = lastDropdownPositioning.IsBottom() ? bottomSpace : topSpace;
                dropdownRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(freeSpace, requiredHeight));
            }
        }

        /// <summary>
        /// Starts from the dropdown's base height. When not loading, it adds the list content
        /// height and the height of every radio group.
        /// </summary>
        private float GetPreferredDropdownContentHeight()
        {
            float radioGroupsContentHeight = dropdown.GetBasePreferredContentHeight();
            if (!isLoading) // with list view
            {
                float listContentHeight = listPresenter.ContentHeight;
                float radioGroupsHeight = radioGroupPresenters.Sum(x => x.height);
                return radioGroupsContentHeight + listContentHeight + radioGroupsHeight;
            }
            return radioGroupsContentHeight;
        }

        protected virtual void RefreshTitleCaption()
        {
            if (header != null)
            {
                string titleCaption = GetTitleCaption();
                header.SetTitle(titleCaption);
            }
        }

        protected void RefreshSelectionCaption()
        {
            if (header != null)
            {
                string selectionCaption = GetSelectionCaption();
                header.SetValueCaption(selectionCaption);
            }
        }

        /// <summary>
        /// The header shows as toggled while the dropdown is open or any item is selected.
        /// </summary>
        private void RefreshHeaderToggleState()
        {
            if (header != null)
            {
                bool toggled = (dropdown != null && dropdown.Expanded) || listPresenter.CheckHasAnySelection();
                header.SetToggled(toggled);
            }
        }

        private void RefreshLoadingStateView()
        {
            if (dropdown != null)
            {
                dropdown.SetIsLoading(isLoading);
            }
        }

        protected virtual string GetTitleCaption()
        {
            return Title;
        }

        protected virtual string GetSelectionCaption()
        {
            return listPresenter.GetSelectionCaption();
        }

        protected bool CheckHasAnySelection()
        {
            return listPresenter.CheckHasAnySelection();
        }

        protected bool CheckHasOnlyOneItemSelected()
        {
            return listPresenter.CheckHasOnlyOneItemSelected();
        }

        private void Header_OnToggleExpandedClick()
        {
            dropdown.Expanded = !dropdown.Expanded;
        }
        
        private void Dropdown_OnSearchViewValueChanged(string searchStr)
        {
            ProcessSearch(searchStr);
        }
        
        /// <summary>
        /// On open, the cache is reset, a full layout picks the side, and OnInteracted fires. On
        /// close, if search is allowed, the search text is cleared and the list is re-filtered with
        /// no search string; OnSelectionCompleted then fires.
        /// </summary>
        private void Dropdown_OnExpandedChanged()
        {
            RefreshHeaderToggleState();
            if (dropdown.Expanded)
            {
                cachedPreferredDropdownContentHeight = -1;
                RefreshDropdownLayout(true);
                OnInteracted?.Invoke();
            }
            else
            {
                if (AllowSearchItems)
                {
                    dropdown.ClearSearch();
                    ProcessSearch(null);
                }
                OnSelectionCompleted?.Invoke();
            }
        }
        
        private void Header_OnCloseFilterClick()
        {
            OnDeactivateRequested?.Invoke();
        }
        
        private void ListPresenter_OnChangeSelectItemsRequested(IEnumerable<DATA> items, bool state)
        {
            OnChangeSelectItemsRequested?.Invoke(items, state);
        }

        /// <summary>
        /// Adds the dropdown's blocking rects. It adds nothing when the dropdown is not spawned.
        /// </summary>
        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            dropdown?.GetActiveGesturesBlockers(list);
        }

        /// <summary>
        /// True only when the dropdown is spawned, expanded and the list presenter reports active.
        /// </summary>
        public bool IsActive => dropdown != null && dropdown.Expanded && listPresenter.IsActive;

        #region Hotkeys
        private List<TriggerData> triggers;

        /// <summary>
        /// Defines a single trigger: Escape collapses the dropdown.
        /// </summary>
        private void InitHotkeys()
        {
            triggers = new List<TriggerData>
            {
                new TriggerData("Esc", HandleEscapeHotkey, new HotKeyConfig(KeyCode.Escape))
            };
        }

        private void HandleEscapeHotkey()
        {
            dropdown.Expanded = false;
        }
        #endregion
        
         #region hotkeys
        /// <summary>
        /// The list presenter sees the input before the Escape trigger does.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            listPresenter.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }

        /// <summary>
        /// Logs the title, then the list presenter's entries indented one tab, then the hotkey
        /// triggers.
        /// </summary>
        public void Fill(Input2Log log)
        {
            log.Add(Title);
            log.AddTab();
            listPresenter.Fill(log);
            log.RemoveTab();
            UIHelperShared.Fill(log, triggers, true);
        }
        #endregion
    }
}
