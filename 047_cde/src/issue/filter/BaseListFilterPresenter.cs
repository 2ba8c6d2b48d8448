/*
 * Base presenter for a list-style filter editor: it mirrors the entries of an
 * IListFilterDataProvider as item presenters inside a GroupsListGeneric, and turns clicks, Enter
 * selections, mode changes and clear requests into events for its owner. The items list is built
 * at construction against a list builder proxy; a real view is attached by SetView and detached by
 * ClearView, which also add and remove the event subscriptions. Init must run before SetView,
 * because SetView reads from the data provider. Search text hides presenters whose caption fails a
 * wildcard pattern, and RefreshSelection reapplies the provider's selected ids without rebuilding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ui.groups_list;
using ui6;
using UnityEngine.Pool;

namespace issue.filter
{
    public abstract class BaseListFilterPresenter<SPECIFIC_DATA> : IListFilterPresenter<SPECIFIC_DATA>
    {
        /// <summary>
        /// At or above this count of incoming entries RefreshFromData drops all presenters and
        /// recreates them instead of matching them one by one.
        /// </summary>
        public const int Optimization_MaxGranularRefreshElementCount = 1000;

        public event Action<string> OnUserToggledSingleElement;
        public event Action<IEnumerable<string>,bool> OnUserToggledMultipleElements;
        public event Action<IssueFilterMode> OnUserChangedFilterMode;
        public event Action OnUserRequestedClear;
        public IssueFilterRuleType RuleType { get; }
        /// <summary>
        /// A view is attached only between SetView and ClearView.
        /// </summary>
        public bool IsShown => view != null;

        readonly IssueFilterSet availableFilterSet;
        /// <summary>
        /// Holds every item presenter; it is the source for search, selection refresh and locale
        /// refresh.
        /// </summary>
        protected List<IListFilterItemPresenter<SPECIFIC_DATA>> presenters;

        protected IListFilterView view;
        IListFilterDataProvider<SPECIFIC_DATA> dataProvider;
        CustomHeightListBuilderProxy listBuilderProxy;
        GroupsListGeneric<IListFilterItemPresenter<SPECIFIC_DATA>> itemsList;

        /// <summary>
        /// Kept across ClearView so the next SetView hands the previous search text to the new
        /// view.
        /// </summary>
        string lastFilterInput;
        IssueFilterMode currentFilterMode;
        /// <summary>
        /// Stays null unless a view is attached and the available filter set allows more than one
        /// mode.
        /// </summary>
        ITumblerValueAccessor<IssueFilterMode> filterModeControl;

        protected BaseListFilterPresenter(IssueFilterRuleType ruleType, IssueFilterSet filterSet)
        {
            RuleType = ruleType;
            availableFilterSet = filterSet;
            lastFilterInput = string.Empty;
            presenters = new List<IListFilterItemPresenter<SPECIFIC_DATA>>();
            CreateItemsList();
        }

        public void Init(IListFilterDataProvider<SPECIFIC_DATA> provider)
        {
            dataProvider = provider;
            currentFilterMode = provider.filterMode;
            // Without an active tumbler the mode is only stored; TryActivateFilterModeControl
            // later uses it for the starting index.
            if (filterModeControl != null)
                filterModeControl.SetSelectedValue(currentFilterMode);
            RefreshLocale();
        }

        protected virtual void Subscribe()
        {
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
        }

        protected virtual void Unsubscribe()
        {
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLocale;
        }

        protected void AddPresenterFor(ListFilterData<SPECIFIC_DATA> data)
        {
            var presenter = CreatePresenterFor(data);
            AddPresenterLocally(presenter, data.isSelected);
            if (itemsList != null)
                itemsList.Add(presenter, false);
        }

        protected void InsertPresenterInOrderFor(ListFilterData<SPECIFIC_DATA> data)
        {
            var presenter = CreatePresenterFor(data);
            AddPresenterLocally(presenter, data.isSelected);
            if (itemsList != null)
                itemsList.InsertInOrder(presenter);
        }

        void AddPresenterLocally(IListFilterItemPresenter<SPECIFIC_DATA> presenter, bool isToggled)
        {
            presenter.Toggle(isToggled);
            // The closure captures this presenter so its click reaches Presenter_OnClick with the
            // right item.
            presenter.OnClick += () =>
            {
                Presenter_OnClick(presenter);
            };
            presenters.Add(presenter);
        }

        protected void RemovePresentersFor(IEnumerable<string> idsSet)
        {
            // idsSet.Contains runs once per presenter, so passing a hash set keeps this cheap for
            // long lists.
            RemovePresenters(presenter => { return idsSet.Contains(presenter.data.id); });
        }

        bool RemovePresenters(Func<IListFilterItemPresenter<SPECIFIC_DATA>, bool> predicate)
        {
            var anyRemoved = false;

            // The pooled set goes back to the pool when the using block ends, so it must not be
            // kept past it.
            using (CollectionPool<HashSet<ICommonPresenterInGroup>, ICommonPresenterInGroup>.Get(out var _cachedPresentersToRemove))
            {
                // Walks backwards so RemoveAt does not shift indexes still to be visited.
                for (int i = presenters.Count - 1; i >= 0; --i)
                {
                    var presenter = presenters[i];
                    if (predicate(presenter))
                    {
                        presenters.RemoveAt(i);
                        _cachedPresentersToRemove.Add(presenter);
                    }
                }
            
                if (itemsList != null)
                    itemsList.Remove(_cachedPresentersToRemove, instantRefresh: true);
                anyRemoved = _cachedPresentersToRemove.Count != 0;
            }

            return anyRemoved;
        }

        bool RemoveAllPresenters()
        {
            var anyRemoved = presenters.Count != 0;
            presenters.Clear();
            // The now empty presenters list is passed as the full content, which clears the shown
            // list.
            itemsList?.FullRefresh(presenters, instantRefresh: true);
            return anyRemoved;
        }

        protected virtual bool CheckMatchesFilter(IListFilterItemPresenter<SPECIFIC_DATA> presenter, System.Text.RegularExpressions.Regex wildcardRegex)
        {
            // No search text means every presenter passes; otherwise the caption must match the
            // wildcard regex.
            return wildcardRegex == null || wildcardRegex.IsMatch(presenter.Caption);
        }

        protected virtual void RefreshFromData()
        {
            var datas = new List<ListFilterData<SPECIFIC_DATA>>(dataProvider.GetDatas());
            var presentersHaveValuesAndIncomindHaveValues = presenters.Count > 0 && datas.Count > 0;
            var dataPassesGranularCheckCriteria = datas.Count < Optimization_MaxGranularRefreshElementCount;
            // Matching happens only when both sides are non-empty and fewer than the limit arrive:
            // 50 presenters and 60 entries are matched one by one, while 0 presenters or 1000
            // entries take the rebuild branch.
            var createAndDelete = presentersHaveValuesAndIncomindHaveValues && dataPassesGranularCheckCriteria;
            if (createAndDelete)
            {
                // Presenters and entries are paired by id and each pair is refreshed from its
                // entry; the returned indexes point into datas at entries that still need a
                // presenter.
                var newDatasIndexes = UIHelperShared.CheckNewAndDeleted(presenters, datas,
                    (presenter, data) => { return IsSameValue(presenter, data); },
                    (presenter, data, index) =>
                    {
                        presenter.RefreshFromData(data);
                    });

                // Presenters whose isExist is false after the check are dropped before new ones
                // are appended.
                RemovePresenters(x => !x.isExist);

                foreach (var newDataIndex in newDatasIndexes)
                {
                    var data = datas[newDataIndex];
                    AddPresenterFor(data); // just append at the end, we'll reorder the whole list after
                }
            }
            else
            {
                RemoveAllPresenters();
                foreach (var data in datas)
                {
                    AddPresenterFor(data);
                }
            }

            // Reordering here moves the appended presenters to their sorted place.
            HandlePostRefresh(reorder: true);
        }

        public virtual void RefreshSelection()
        {
            // Only toggle states and the mode change here; no presenter is added or removed, so no
            // reorder is requested.
            var selectedIds = dataProvider.GetFoundIds();
            foreach (var presenter in presenters)
            {
                var isSelected = selectedIds.Contains(presenter.data.id);
                presenter.Toggle(isSelected);
            }
            RefreshMode();
            HandlePostRefresh(reorder: false);
        }

        protected void HandlePostRefresh(bool reorder)
        {
            if (reorder)
            {
                itemsList?.RefreshOrderOrGroups(true, itemsList.HasAnyGroups);
            }
            // The list builder is marked dirty whenever a view is attached, with or without a
            // reorder.
            view?.ListBuilder.SetDirty();
        }

        public void Show(IFilterEditViews views)
        {
            views.ShowListView(this);
        }

        public void SetView(IListFilterView view)
        {
            this.view = view;
            // Data is refreshed before the list builder and listeners are attached, so
            // dataProvider must already be set by Init.
            RefreshFromData();

            listBuilderProxy.SetListBuilder(view.ListBuilder);
            listBuilderProxy.IsActive = true;

            view.Activate(lastFilterInput);
            ActivateExtraControlsInView();
            view.FilterValueChanged += HandleFilterValueChanged;
            view.ClearClicked += HandleClearClicked;
            Subscribe();
        }

        protected virtual void ActivateExtraControlsInView()
        {
            TryActivateFilterModeControl();
        }

        public void ClearView()
        {
            // Undoes SetView: listeners are removed first, then the list builder and view are
            // released, and the mode control last.
            Unsubscribe();
            view.FilterValueChanged -= HandleFilterValueChanged;
            view.ClearClicked -= HandleClearClicked;
            listBuilderProxy.ReleaseListBuilder();
            listBuilderProxy.IsActive = false;
            view.Release();
            this.view = null;
            ReleaseExtraControlsInView();
        }

        protected virtual void ReleaseExtraControlsInView()
        {
            ReleaseFilterModeControl();
        }

        void TryActivateFilterModeControl()
        {
            var availableFilterModes = IssueFiltersHelper.GetPossibleModes(availableFilterSet);
            // With a single possible mode no tumbler is shown and filterModeControl stays null.
            if (availableFilterModes.Count > 1)
            {
                var tumblerValues = availableFilterModes.ConvertAll((x) =>
                {
                    return new TumblerRefreshData<IssueFilterMode>()
                    {
                        localizableCaption = IssueFiltersHelper.GetLocalizationKey(x),
                        value = x
                    };
                });
                // The starting index is the position of currentFilterMode among the possible
                // modes, or -1 if it is not among them.
                filterModeControl = view.ActivateTumblerFor(tumblerValues, availableFilterModes.IndexOf(currentFilterMode));
                filterModeControl.SelectedValueChanged += HandleFilterModeChanged;
            }
        }

        #region Filtering

        void ProcessToggle(List<ToggleDataStruct<IListFilterItemPresenter<SPECIFIC_DATA>>> toggledItems)
        {
            // A click or Enter that yields exactly one item raises the single-element event; any
            // other count, zero included, goes through the multi-element path.
            if (toggledItems.Count == 1)
            {
                ProcessSingleToggle(toggledItems[0].data);
            }
            else
            {
                ProcessMultiToggle(toggledItems);
            }
            LogUsageStat();
        }
        
        void ProcessSingleToggle(IListFilterItemPresenter<SPECIFIC_DATA> presenter)
        {
            OnUserToggledSingleElement?.Invoke(presenter.data.id);
        }

        void ProcessMultiToggle(List<ToggleDataStruct<IListFilterItemPresenter<SPECIFIC_DATA>>> toggledItems)
        {
            // The flag is true if any toggled item reports IsToggled, so toggling three items
            // where only one reports it still sends true for all three ids.
            var allToggled = toggledItems.Any(x=>x.IsToggled);

            OnUserToggledMultipleElements?.Invoke(toggledItems.ConvertAll(x => x.data.data.id), allToggled);
        }

        public abstract void LogUsageStat();
        #endregion

        #region Selection

        protected void SelectPresenterPassive(IListFilterItemPresenter<SPECIFIC_DATA> presenter)
        {
            itemsList.SelectSpecificPresenterPassive(presenter);
        }

        protected void DeselectPresenterPassive(IListFilterItemPresenter<SPECIFIC_DATA> presenter)
        {
            itemsList.DeselectSpecificPresenterPassive(presenter);
        }

        #endregion

        #region callbacks

        void Presenter_OnClick(IListFilterItemPresenter<SPECIFIC_DATA> presenter)
        {
            // The items list returns the items this click toggled, which may be more than one.
            var toggledItems = itemsList.Presenter_OnClick(presenter);
            ProcessToggle(toggledItems);
        }

        void ItemsList_OnSelectedByEnter(List<ToggleDataStruct<IListFilterItemPresenter<SPECIFIC_DATA>>> toggledItems)
        {
            ProcessToggle(toggledItems);
        }

        void ReleaseFilterModeControl()
        {
            if (filterModeControl != null)
            {
                filterModeControl.SelectedValueChanged -= HandleFilterModeChanged;
                filterModeControl = null;
            }
        }

        void RefreshLocale()
        {
            foreach (var item in presenters)
            {
                item.RefreshLocale();
            }
        }
        #endregion

        public void RefreshMode()
        {
            // The provider's mode wins over whatever the tumbler currently shows.
            currentFilterMode = dataProvider.filterMode;
            if (filterModeControl != null)
                filterModeControl.SetSelectedValue(currentFilterMode);
        }

        void HandleFilterModeChanged(IssueFilterMode value)
        {
            // Only an actual change raises OnUserChangedFilterMode; a report of the mode already
            // held is ignored.
            if (currentFilterMode != value)
            {
                currentFilterMode = value;
                OnUserChangedFilterMode?.Invoke(currentFilterMode);
            }
        }

        void HandleFilterValueChanged(string value)
        {
            // The text is stored before searching so it survives a later ClearView and SetView.
            lastFilterInput = value;
            ProcessSearch();
        }

        void ProcessSearch()
        {
            var anythingChanged = false;
            System.Text.RegularExpressions.Regex wildcardRegex = null;
            if (!string.IsNullOrEmpty(lastFilterInput))
            {
                wildcardRegex =
                    aux.TypeHelperShared.WildcardToRegex(lastFilterInput);
            }

            // Only a flip of at least one presenter's isFiltered leads to the reorder, focus and
            // passive selection below.
            for (int i = presenters.Count - 1; i >= 0; --i)
            {
                var presenter = presenters[i];
                var prevValue = presenter.isFiltered;
                presenter.isFiltered = !CheckMatchesFilter(presenter, wildcardRegex);
                anythingChanged |= (presenter.isFiltered != prevValue);
            }

            if (anythingChanged)
            {
                itemsList.RefreshOrderOrGroups(order: true, delimeters: itemsList.HasAnyGroups);
                itemsList.FocusOnFirstVisibleElem(0f, false, false, false);
                itemsList.SelectFirstPresenterPassive();
            }
        }

        void HandleClearClicked()
        {
            OnUserRequestedClear?.Invoke();
        }

        protected bool IsSameValue(IListFilterItemPresenter<SPECIFIC_DATA> presenter, ListFilterData<SPECIFIC_DATA> data)
        {
            // A presenter and an entry count as the same value exactly when their ids are equal as
            // strings.
            return IsSameValue(presenter, data.id);
        }

        protected bool IsSameValue(IListFilterItemPresenter<SPECIFIC_DATA> presenter, string id)
        {
            return presenter.data.id == id;
        }

        void CreateItemsList()
        {
            listBuilderProxy = new CustomHeightListBuilderProxy();

            // One natural-order comparer orders both the groups and the items inside each group.
            var transitionsComparer = aux.NaturalOrderComparer.Instance;
            itemsList = new GroupsListGeneric<IListFilterItemPresenter<SPECIFIC_DATA>>(
                listBuilderProxy,
                CreateDelimiter,
                groupsComparer: transitionsComparer,
                orderInGroupComparer: transitionsComparer
            );

            var groups = GetGroups();
            if (groups != null)
            {
                foreach (var group in groups)
                {
                    itemsList.SetGroup(group.order, group, false);
                }
            }

            itemsList.ToggleMultiOpertaions(true);
            // instantRefresh is false because no list builder is attached yet at construction
            // time.
            itemsList.FullRefresh(presenters, instantRefresh: false);
            itemsList.OnItemsSelectedByEnter += ItemsList_OnSelectedByEnter;
        }

        protected virtual ui.groups_list.IDelimeterInGroup CreateDelimiter() => null; // no delimiter rows unless a filter supplies its own

        /// <summary>
        /// Returning null leaves the list without groups.
        /// </summary>
        protected virtual IEnumerable<Group> GetGroups()
        {
            return null;
        }

        protected virtual bool CheckShouldShowDelimiterLine(string groupId)
        {
            return false;
        }
        #region abstract

        /// <summary>
        /// Subclasses build the item presenter for one entry; the base then applies its toggle
        /// state and click routing.
        /// </summary>
        protected abstract IListFilterItemPresenter<SPECIFIC_DATA> CreatePresenterFor(ListFilterData<SPECIFIC_DATA> data);

        #endregion
    }
}
