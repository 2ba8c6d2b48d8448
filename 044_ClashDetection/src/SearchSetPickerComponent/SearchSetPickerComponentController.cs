/*
 * Drives a search-set picker. Refresh turns a flat list of marker search sets into presenters,
 * nests each one under its parent by GUID, and sorts them. Selection is handled by
 * SelectionController, text search by SearchFilter and row virtualization by ListBuilder. All
 * three share the one presenters list, which holds only top-level rows once BuildHierarchy has
 * run. While the component is active, Update ticks the list builder and the content height
 * observer. The main checkbox selects or clears everything. In ViewOnly mode, rows, the checkbox
 * and input handling are all disabled.
 */
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SearchSetPickerComponent
{
    public class SearchSetPickerComponentController : MonoBehaviour, IConsumer
    {
        private List<string> openedSearchSets = new List<string>();

        [SerializeField] SearchSetPickerComponentView view;

        public event Action                 OnSelectionChanged;

        /// <summary>
        /// This same list instance is held by SelectionController, ListBuilder and SearchFilter. It
        /// is therefore cleared and refilled, never replaced.
        /// </summary>
        List<SearchSetPresenter>            presenters;
        SelectionController                 selectionData;

        /// Elements builders
        ListBuilder listBuilder;

        /// Find logic. Only Sets refresher
        SearchFilter findController;

        TextGenerationSettings              presenterNameSettings;
        HeightChangeObserver                mainScrollContentHeightObj;
        
        private bool                        isActive;
        SearchSetPresenter.Context          presenterContext;
        MultistateCheckbox.eCheckboxState   mainCheckboxState;

        eMode currentMode;

        Func<SearchSetPresenter, bool> IsBrokenSetChecker;

        public enum eMode
        {
            Default,
            ViewOnly,
        }

        /// <summary>
        /// Runs when Unity instantiates the component, so presenters and selectionData exist before
        /// Awake and before any public method is called.
        /// </summary>
        private SearchSetPickerComponentController() 
        {
            presenters      = new List<SearchSetPresenter>();
            selectionData   = new SelectionController(presenters);
        }

        void Awake()
        {
            selectionData.OnSelectionStateChanged           += OnSelectionChangedHandler;
            selectionData.OnMarkListBuilderAsDirtyRequested += Selection_MarkListBuilderAsDirtyRequestHandler;
            selectionData.EnterToMultiSelectMode();

            // ListBuilder is created before SearchFilter, because the filter marks this builder
            // dirty whenever its result changes.
            listBuilder                             = new ListBuilder(view.MainScroll, presenters);

            findController = new SearchFilter(view.Filter, presenters, listBuilder);

            listBuilder.SetDirty();

            presenterNameSettings       = view.SetMainViewPrefab.GetTextGeneratorSettings(new Vector2(0f, HelperV5.UIElementHeight));
            mainScrollContentHeightObj  = new HeightChangeObserver(view.MainScroll.content);
            mainScrollContentHeightObj.OnChanged    += MainScrollContentHeightChanged_Handler;

            view.MainCheckbox.OnClick               += MainCheckbox_OnClickHandler;

            presenterContext = new SearchSetPresenter.Context()
            {
                MainViewParent      = view.MainScroll.content,
                MainViewPrefab      = view.SetMainViewPrefab,
                IconViewPrefab      = view.SetIconViewPrefab,
                IconViewParent      = view.IconScroll.content,
                ToggleViewPrefab    = view.ToggleViewPrefab,
                ToggleParent        = view.ToggleScroll.content
            };
            // Presenters spawned before Awake had no context yet, so they get it here. Presenters
            // spawned later get it in SpawnPresenter.
            foreach(var presenter in presenters)
            {
                presenter.SetContext(presenterContext);
            }
        }

        void Update()
        {
            if(isActive)
            {
                listBuilder.Tick();
                mainScrollContentHeightObj.Tick();
            }
        }
        
        /// <summary>
        /// The checker replaces the status-based broken test in SpawnPresenter. It only affects
        /// presenters spawned after it is set.
        /// </summary>
        public void SetCustomIsSetBrokenChecker(Func<SearchSetPresenter, bool> checker)
        {
            IsBrokenSetChecker = checker;
        }

        public void SetSelectionModeToMultiselect()
        {
            view.ToggleScroll.gameObject.SetActive(true);
            view.MainCheckboxContent.SetActive(true);

            selectionData?.EnterToMultiSelectMode();
        }

        public void SetSelectionModeToToggleableSingleSelect()
        {
            view.ToggleScroll.gameObject.SetActive(false);
            view.MainCheckboxContent.SetActive(false);

            selectionData.EnterToToggledSingleSelectMode();
        }

        public void SetIsActive(bool value)
        {
            isActive = value;
            if(value)
            {
                // Turning the picker on scrolls all linked columns back to the top.
                view.LinkedScrolls.SetContentTopOffset(0f);
            }
        }

        public void SetListDirty()
        {
            listBuilder.SetDirty();
        }

        /// <summary>
        /// Clears the selection, then selects each presenter whose set is in the list and expands
        /// that presenter's ancestors. The selection is refreshed once at the end. sets.Contains is
        /// a linear search, so the cost grows as the number of sets times the number of presenters.
        /// </summary>
        public void SelectSearchSets(List<vim.MarkerSearchSet> sets)
        {
            selectionData.ClearSelection(false);
            foreach (var p in selectionData.GetEnumerationOfAll())
            {
                if (sets.Contains(p.MarkerSearchSet))
                {
                    selectionData.ToggleIsPresenterSelected(p,  false);
                    OpenPath(p);
                }
            }

            selectionData.RefreshSelection();
        }

        /// <remarks><inheritdoc cref="IdsBasedSearchSetPicker.SelectSearchSets(List{vim.MarkerSearchSet})" path="remarks"/></remarks>
        public void SelectSearchSets(List<ralveto.Project.Props5.Search.SetRef> sets)
        {
            // References that GetLoaded cannot resolve are left out of the selection without any
            // error.
            var converted = new List<vim.MarkerSearchSet>(sets.Count);
            foreach(var ssr in sets)
            {
                var loadedSet = vim.Marker.api.SearchSets.GetLoaded(ssr);
                if (loadedSet != null)
                {
                    converted.Add(loadedSet);
                }
            }

            SelectSearchSets(converted);
        }

        /// <remarks><inheritdoc cref="IdsBasedSearchSetPicker.SelectSearchSets(List{vim.MarkerSearchSet})" path="remarks"/></remarks>
        public void SelectSearchSets(List<Evvirel.Clashes.SSearchSetRef> sets)
        {
            var converted = new List<vim.MarkerSearchSet>();
            foreach (var ssr in sets)
            {
                var loadedSet = vim.Marker.api.SearchSets.GetLoaded(ssr);
                if (loadedSet != null)
                {
                    converted.Add(loadedSet);
                }
            }

            SelectSearchSets(converted);
        }

        public void ClearSelection()
        {
            selectionData.ClearSelection();
        }
        
        /// <summary>
        /// Expands every ancestor so the row becomes reachable. The presenter's own expansion state
        /// is not changed.
        /// </summary>
        void OpenPath(SearchSetPresenter presenter)
        {
            var parent = presenter.Parent;
            while(parent != null)
            {
                parent.SetIsExpanded(true, false);
                parent = parent.Parent;
            }
        }

        public List<vim.MarkerSearchSet> GetSelectedSets()
        {
            List<vim.MarkerSearchSet> selected = new List<vim.MarkerSearchSet>();
            foreach(var row in GetEnumerationOfAllSelectedSets())
            {
                selected.Add(row.MarkerSearchSet);
            }

            return selected;
        }

        /// <summary>
        /// Yields only non-folder presenters that are selected, so a selected folder never appears
        /// in GetSelectedSets.
        /// </summary>
        IEnumerable<SearchSetPresenter> GetEnumerationOfAllSelectedSets()
        {
            foreach(var row in presenters)
            {
                var childsEnumerator = GetEnumerationOfSelfOrSetsInChilds(row);
                foreach(var child in childsEnumerator)
                {
                    if (child.IsSelected) yield return child;
                }
            }
        }
        IEnumerable<SearchSetPresenter> GetEnumerationOfSelfOrSetsInChilds(SearchSetPresenter set)
        {
            if(set.IsFolder)
            {
                foreach (var child in set.children)
                {
                    var childsEnumerator = GetEnumerationOfSelfOrSetsInChilds(child);
                    foreach(var childChild in childsEnumerator)
                    {
                        yield return childChild;
                    }
                }
            }
            else
            {
                yield return set;
            }
        }

        /// <summary>
        /// Clear first releases the old views and clears the search. The hierarchy is built only
        /// after all presenters are spawned, because parents are looked up by GUID among every
        /// presenter.
        /// </summary>
        public void Refresh(List<vim.MarkerSearchSet> sets)
        {
            Clear();

            view.LinkedScrolls.SetContentTopOffset(0f);

            foreach (var set in sets)
            {
                SpawnPresenter(set);            
            }

            BuildHierarchy();
        }
        
        /// <summary>
        /// The mode is applied to nested presenters too. Presenters spawned later read currentMode
        /// in SpawnPresenter.
        /// </summary>
        public void SetMode(eMode mode)
        {
            currentMode = mode;

            for(int i = 0; i < presenters.Count; i++)
            {
                presenters[i].RunActionRecursive(p => p.SetIsInteractable(mode == eMode.Default));
            }
            view.MainCheckbox.SetIsInteractable(mode == eMode.Default);
        }

        public void Clear()
        {
            // Views are released before the list is emptied, because after Clear the presenters
            // can no longer be reached.
            presenters.ForEach(p => p.Release());
            presenters.Clear();

            ClearSearch();

            RefreshMainCheckbox(MultistateCheckbox.eCheckboxState.None);
        }

        public void TryFocusSearch()
        {
            findController?.TryFocus();
        }

        public void ClearSearch()
        {
            findController?.ClearFinding();
        }

        void BuildHierarchy()
        {
            if(presenters == null) return;

            // Parents are rebound before sorting, so this sort only orders the roots. Each root's
            // Sort orders its own children.
            RebindParents(presenters);

            presenters.Sort((presenter, setPresenter) =>
            {
                return SearchSetController.SearchSetComparer(presenter, setPresenter);
            });

            foreach (var presenter in presenters)
            {
                presenter?.Sort();
            }
        }

        void RebindParents(List<SearchSetPresenter> list)
        {
            // ToDictionary throws if two presenters share a GUID.
            var allPresentersMap = selectionData.GetEnumerationOfAll().ToDictionary(x => x.MarkerSearchSet.GUID, presenter => presenter);
            // Iterates backwards, so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                SearchSetPresenter presenter = list[i];

                if (presenter?.MarkerSearchSet == null)
                {
                    list.RemoveAt(i);
                    continue;
                }

                // Rows with an empty ParentGUID stay as roots. So do rows whose parent GUID
                // matches no presenter.
                if (presenter.MarkerSearchSet.ParentGUID == Guid.Empty) continue;

                if (allPresentersMap.TryGetValue(presenter.MarkerSearchSet.ParentGUID, out var realItemParentPresenter))
                {
                    realItemParentPresenter.AddChild(presenter);
                    list.RemoveAt(i);

                    // set hierarchy broken status to the top
                    if (!presenter.IsBroken) continue;
                    // A broken row marks every ancestor broken. Example: broken leaf C under B
                    // under A sets both B and A as broken.
                    for (; realItemParentPresenter != null; realItemParentPresenter = realItemParentPresenter.Parent)
                    {
                        realItemParentPresenter.SetIsBroken(true);
                    }
                }
            }
        }

        SearchSetPresenter SpawnPresenter(vim.MarkerSearchSet set)
        {
            SearchSetPresenter p = new SearchSetPresenter(set, presenterNameSettings);
            // A custom checker, if one is set, decides. Otherwise a set counts as broken when its
            // status is anything but OK.
            p.SetIsBroken(IsBrokenSetChecker?.Invoke(p) ?? (set.Status != vim.MarkerSearchSet.SearchSetStatus.OK));
            p.SetIsInteractable(currentMode == eMode.Default);

            p.OnExpandClicked   += () => Presenter_OnExpandClickHandler(p);
            p.OnClick           += () => Presenter_OnClickHandler(p);
            p.OnToggleButtonClicked += () => Presenter_OnToggleClickHandler(p);

            // Sets listed in openedSearchSets start expanded.
            if(openedSearchSets.Contains(set.guid))
            {
                p.SetIsExpanded(true, true);
            }

            presenters.Add(p);

            // presenterContext is null before Awake. In that case Awake assigns the context later.
            if(presenterContext != null)
            {
                p.SetContext(presenterContext);
            }
            listBuilder?.SetDirty();

            return p;
        }

        void Presenter_OnExpandClickHandler(SearchSetPresenter presenter)
        {
            // Passes true, unlike the filter and OpenPath, because this expansion comes from a
            // user click.
            presenter.SetIsExpanded(!presenter.IsExpanded, true);
            listBuilder.SetDirty();
        }

        void Presenter_OnClickHandler(SearchSetPresenter presenter)
        {
            selectionData.ClickOnPresenter(presenter);
        }

        void Presenter_OnToggleClickHandler(SearchSetPresenter presenter)
        {
            selectionData.ToggleIsPresenterSelected(presenter, true);
        }

        void OnSelectionChangedHandler(MultistateCheckbox.eCheckboxState state)
        {
            RefreshMainCheckbox(state);

            OnSelectionChanged?.Invoke();
        }

        void RefreshMainCheckbox(MultistateCheckbox.eCheckboxState state)
        {
            view.MainCheckbox.Refresh(state);
            mainCheckboxState = state;
        }

        void Selection_MarkListBuilderAsDirtyRequestHandler()
        {
            listBuilder.SetDirty();
        }

        void MainCheckbox_OnClickHandler()
        {
            // If everything is selected, a click deselects everything. In the None or Some state,
            // it selects everything. Example: Some becomes select all.
            bool value = mainCheckboxState != MultistateCheckbox.eCheckboxState.All;

            for(int i = 0; i < presenters.Count; i++)
            {
                selectionData.ToggleIsPresenterSelected(presenters[i], false, value);
            }
            // The loop passes false, and the selection is refreshed once after all roots have been
            // toggled.
            selectionData.RefreshSelection();
        }

        void MainScrollContentHeightChanged_Handler()
        {
            // Copies the main scroll's content height to the linked icon and toggle columns. It
            // then reapplies the current top offset so all columns stay aligned.
            float height = view.MainScroll.content.rect.height;
            view.LinkedScrolls.SetContentHeight(height);
            view.LinkedScrolls.SetContentTopOffset(view.LinkedScrolls.GetContentTopOffset());
        }

        public void Consume(IReusableData inputData)
        {
            // In ViewOnly mode all input is ignored, so keyboard or pointer input cannot change
            // the selection.
            if(currentMode != eMode.Default) return;

            selectionData.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Search set picker component");
        }
    }
}
