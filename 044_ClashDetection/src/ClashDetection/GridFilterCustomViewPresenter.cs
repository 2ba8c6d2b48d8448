/*
 * Shows a grid filter as two lists that share one search box: grids for which
 * ClashDetectionDataHelper.IsGridXLine is true go to the left list, and all others go to the
 * right. The constructor builds both list presenters and the arrow hotkeys. CreateView binds the
 * lists to a spawned view and subscribes to the search box, and ReleaseView undoes this. Selection
 * requests from either list are passed on unchanged. The presenter itself tracks only which list
 * receives keyboard input. After each change that can alter the lists, the height of the shared
 * lists holder is recomputed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using aux;
using input2;

namespace ClashDetection
{
    public class GridFilterCustomViewPresenter
        : IFilterCustomViewPresenter
        , IToggleConsumer
    {        
        private GridFilterCustomView prefab;
        private GridFilterCustomView view;
        private CustomListPresenter<DropdownItemSimple, SceneBuilder.GridMem, GridFilterItemPresenter> leftListPresenter;
        private CustomListPresenter<DropdownItemSimple, SceneBuilder.GridMem, GridFilterItemPresenter> rightListPresenter;
        /// <summary>
        /// The list that gets forwarded input and passive selection; InitHotkeys sets it to the
        /// left list, and afterwards only SetCurrentListConsumer changes it.
        /// </summary>
        private ICustomListPresenter currentListConsumer;
        /// <summary>
        /// Left and right arrow triggers, checked on every Consume call after the current list has
        /// handled the input.
        /// </summary>
        private List<TriggerData> triggers;

        public event Action<IEnumerable<SceneBuilder.GridMem>, bool> OnChangeSelectItemsRequested;

        public GridFilterCustomViewPresenter(FiltersPanel.Prefabs prefabs)
        {
            prefab = prefabs.customFilters.gridView;

            var itemPrefab = prefabs.listFilterItems.simpleItem;
            var delimiterPrefab = prefabs.listFilterCommon.delimiter;

            // X
            leftListPresenter = new CustomListPresenter<DropdownItemSimple, SceneBuilder.GridMem, GridFilterItemPresenter>(true,
                CreatePresenter,
                CheckPresenterMatchSearch,
                itemPrefab,
                delimiterPrefab);


            // Y
            rightListPresenter = new CustomListPresenter<DropdownItemSimple, SceneBuilder.GridMem, GridFilterItemPresenter>(true,
                CreatePresenter,
                CheckPresenterMatchSearch,
                itemPrefab,
                delimiterPrefab);

            leftListPresenter.OnChangeSelectItemsRequested += ListPresenter_OnChangeSelectItemsRequested;
            // Interacting with a list makes it the input target but passes no focus flag, so it
            // gets no passive selection.
            leftListPresenter.OnInteracted += () => SetCurrentListConsumer(leftListPresenter);

            rightListPresenter.OnChangeSelectItemsRequested += ListPresenter_OnChangeSelectItemsRequested;
            rightListPresenter.OnInteracted += () => SetCurrentListConsumer(rightListPresenter);

            // Besides the triggers, this sets the left list as the first input target.
            InitHotkeys();
        }

        public void CreateView(CustomFilterDropdown dropdown)
        {
            view = dropdown.SpawnCustomView(prefab);
            leftListPresenter.SetView(view.leftList);
            rightListPresenter.SetView(view.rightList);

            // RefreshContentHeight does nothing while view is null, so the height can only be
            // applied once the view has been spawned.
            RefreshContentHeight();

            view.filterView.OnFilterValueChanged += FilterView_OnFilterValueChanged;
        }

        public void SetListsActive(bool active)
        {
            if (view != null)
            {
                // Both lists are switched together; with no view there is nothing to switch.
                view.leftList.ListBuilder.IsActive = active;
                view.rightList.ListBuilder.IsActive = active;
            }
        }

        public void RefreshItems(IEnumerable<SceneBuilder.GridMem> allItems, IEnumerable<SceneBuilder.GridMem> selectedItems)
        {
            List<SceneBuilder.GridMem> allLeft = new List<SceneBuilder.GridMem>();
            List<SceneBuilder.GridMem> allRight = new List<SceneBuilder.GridMem>();
            foreach (var gridDef in allItems)
            {
                // Divide grids to groups by axis.
                if (ClashDetectionDataHelper.IsGridXLine(gridDef))
                {
                    allLeft.Add(gridDef);
                }
                else
                {
                    allRight.Add(gridDef);
                }
            }

            // Each list gets only its own axis's grids but the whole selected set.
            leftListPresenter.RefreshItems(allLeft, selectedItems);
            rightListPresenter.RefreshItems(allRight, selectedItems);

            RefreshContentHeight();

        }

        public void RefreshSelection(IEnumerable<SceneBuilder.GridMem> selectedItems, bool reGroup)
        {
            leftListPresenter.RefreshSelection(selectedItems, reGroup);
            rightListPresenter.RefreshSelection(selectedItems, reGroup);

            RefreshContentHeight();           
        }

        public void RefreshLocale()
        {
            leftListPresenter.RefreshLocale();
            rightListPresenter.RefreshLocale();
        }

        public bool CheckHasAnySelection()
        {
            return leftListPresenter.CheckHasAnySelection() || rightListPresenter.CheckHasAnySelection();
        }

        public void TryFocusSearch()
        {
            if (view != null)
            {
                view.filterView.Focus();
            }
        }

        public void ClearSearch()
        {
            if (view != null)
            {
                // The search text is reset through ValueSilent, and both lists' searches are then
                // cleared directly with a null query.
                view.filterView.ValueSilent = null;
            }
            leftListPresenter.ProcessSearch(null);
            rightListPresenter.ProcessSearch(null);

            // Focus goes back to the left list, but only if it has visible items and is not
            // already the target.
            SetCurrentListConsumer(leftListPresenter, true);
            RefreshContentHeight();
        }

        /// <summary>
        /// With no selection the caption is UserText.All. If only one axis has selected grids,
        /// their names are listed. Otherwise one grid string is built for every pair of differently
        /// named grids. Example: X = {A, B}, Y = {1} gives allSelected A, B, 1 and pairs (A, B),
        /// (A, 1), (B, 1), so pairs from the same axis are included too.
        /// </summary>
        public string GetSelectionCaption()
        {
            if (CheckHasAnySelection())
            {
                var selectedX = leftListPresenter.AllPresenters.Where(x => x.IsToggled)
                                                               .Select(x => x.data)
                                                               .ToList();
                // Natural order puts a name containing 2 before one containing 10; X names come
                // first in allSelected, then Y names.
                selectedX.Sort((x, y) => NaturalOrderComparer.Instance.Compare(x.name, y.name));

                var selectedY = rightListPresenter.AllPresenters.Where(x => x.IsToggled)
                                                                .Select(x => x.data)
                                                                .ToList();
                selectedY.Sort((x, y) => NaturalOrderComparer.Instance.Compare(x.name, y.name));

                var allSelected = new List<SceneBuilder.GridMem>();
                allSelected.AddRange(selectedX);
                allSelected.AddRange(selectedY);

                // With selections on one axis only, no X–Y pairs are possible, so names are
                // listed: one name alone, or several joined by ListUtil.FormStringGeneric.
                if (!selectedX.Any() || !selectedY.Any())
                {
                    if (allSelected.Count == 1)
                    {
                        return allSelected[0].name;
                    }

                    return ListUtil.FormStringGeneric(allSelected, null, gridDef => gridDef.name);
                }


                var resultStrings = new List<string>();
                for (int firstIndex = 0; firstIndex < allSelected.Count; firstIndex++)
                {
                    for (int secondIndex = firstIndex + 1; secondIndex < allSelected.Count; secondIndex++)
                    {
                        var firstName = allSelected[firstIndex].name;
                        var secondName = allSelected[secondIndex].name;

                        // Intersection grids has the same names and we does not want to show intersection grid with itself.
                        if (firstName != secondName)
                        {
                            var gridString = MarkersHelperShared.BuildGridString(firstName, secondName);
                            resultStrings.Add(gridString);
                        }
                    }
                }

                return ListUtil.FormString(resultStrings);
            }
            
            return UserText.All;
        }

        public void ReleaseView()
        {
            if (view != null)
            {
                leftListPresenter.ReleaseView();
                rightListPresenter.ReleaseView();

                view.leftList.ListBuilder.IsActive = false;
                view.rightList.ListBuilder.IsActive = false;

                // Unsubscribing before Recycle means the recycled view stops calling back into
                // this presenter.
                view.filterView.OnFilterValueChanged -= FilterView_OnFilterValueChanged;
                view.Recycle();
                view = null;
            }
        }

        private GridFilterItemPresenter CreatePresenter(SceneBuilder.GridMem data, DropdownItemSimple itemPrefab)
        {
            return new GridFilterItemPresenter(itemPrefab, data, data.name);
        }

        private bool CheckPresenterMatchSearch(GridFilterItemPresenter presenter, Regex wildcardRegex)
        {
            // A null regex matches every item; otherwise only the item's caption is tested.
            return wildcardRegex == null || wildcardRegex.IsMatch(presenter.Caption);
        }

        private void ListPresenter_OnChangeSelectItemsRequested(IEnumerable<SceneBuilder.GridMem> items, bool state)
        {
            OnChangeSelectItemsRequested?.Invoke(items, state);
        }

        private void FilterView_OnFilterValueChanged()
        {
            var text = view.filterView.Value;
            // Both lists apply the same text; the second argument is true only for the list that
            // currently has input.
            leftListPresenter.ProcessSearch(text, leftListPresenter == currentListConsumer);
            rightListPresenter.ProcessSearch(text, rightListPresenter == currentListConsumer);

            // If the search hides every item in the current list, input moves to the other list.
            // SetCurrentListConsumer accepts the switch only when that list still shows items.
            if (!currentListConsumer.AnyItemsVisible)
            {
                
                if (currentListConsumer == leftListPresenter)
                {
                    SetCurrentListConsumer(rightListPresenter, true);
                }
                else if(currentListConsumer == rightListPresenter)
                {
                    SetCurrentListConsumer(leftListPresenter, true);
                }
            }
            
            RefreshContentHeight();
        }

        private void RefreshContentHeight()
        {
            if (view != null)
            {
                // Find max height.
                float height = Mathf.Max(leftListPresenter.ContentHeight, rightListPresenter.ContentHeight, HelperV5.UIElementHeight);

                // Limit max height.                
                height = Mathf.Min(height, view.maxListsHolderHeight);

                // Set content height.
                view.listsHolderLayout.minHeight = view.listsHolderLayout.preferredHeight = height;
            }
        }

        public bool IsActive => view != null;

        private void InitHotkeys()
        {
            currentListConsumer = leftListPresenter;

            triggers = new List<TriggerData>()
            {
                new TriggerData("LeftArrow",
                                HandleLeftArrow,
                                new HotKeyConfig(KeyCode.LeftArrow, HotkeyOptions.ArrowLike)),
                new TriggerData("RightArrow",
                                HandleRightArrow,
                                new HotKeyConfig(KeyCode.RightArrow, HotkeyOptions.ArrowLike))
            };
        }

        private void SetCurrentListConsumer(ICustomListPresenter listPresenter, bool focus = false)
        {
            // Nothing changes when the requested list is already the target or has no visible
            // items, so input never moves to an empty list.
            if (listPresenter != currentListConsumer && listPresenter.AnyItemsVisible)
            {
                // The previous target loses its passive selection before the switch.
                currentListConsumer?.PassiveSelectClear();

                currentListConsumer = listPresenter;

                // focus is false for pointer interaction and true for arrow keys, search changes
                // and ClearSearch.
                if (focus)
                {
                    currentListConsumer.PassiveSelectSet();
                }
            }
        }

        private void HandleLeftArrow()
        {
            SetCurrentListConsumer(leftListPresenter, true);
        }

        private void HandleRightArrow()
        {
            SetCurrentListConsumer(rightListPresenter, true);
        }

        public void Consume(IReusableData inputData)
        {
            // The current list sees the input only while it is active; the arrow triggers are
            // checked on the same input afterwards.
            if (currentListConsumer != null && currentListConsumer.IsActive)
            {
                currentListConsumer.Consume(inputData);
            }

            Strategy.Consume(inputData, triggers);            
        }
        
        public void Fill(Input2Log log)
        {
            // The log gets the current list's entries first, then the arrow triggers.
            currentListConsumer?.Fill(log);

            UIHelperShared.Fill(log, triggers, true);
        }
    }
}
