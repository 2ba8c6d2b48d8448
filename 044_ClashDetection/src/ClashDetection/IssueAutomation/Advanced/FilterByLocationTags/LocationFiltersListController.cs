/*
 * Builds and maintains the list of location filters for an automation rule. It uses five
 * presenters, one each for levels, rooms, spaces, zones and areas, each bound to its slot in the
 * view. Refresh loads incoming data into the presenters. RefreshInternal then rebuilds everything
 * from what the presenters hold: categories with a value are shown as rows, and categories without
 * one are offered in the add dropdown if the project has matching tags. Edits, removals and
 * dropdown picks all lead to RecollectDataAndRefresh, which redraws and raises
 * OnFilterListChanged. CollectLocationFilterValues gives callers the current result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppProfiler;
using aux;
using Evvirel.Clashes;
using ClashDetection.TestPanel;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.FilterByLocationTags
{
    public class LocationFiltersListController
    {
        private readonly LocationFiltersListView view;
        private SLocationFilters locationFiltersData;
        private bool isViewOnly;
        private bool collapsed;
        private ClashTestDataWrapper clashTest;
        
        /// <summary>
        /// The list order sets the order of options in the add dropdown.
        /// </summary>
        private readonly List<LocationFilterPresenter> filtersPresenters = new List<LocationFilterPresenter>();
        public LocationFiltersListController(LocationFiltersListView view, ClashTestDataWrapper clashTest)
        {
            this.clashTest = clashTest;
            this.view = view;

            this.view.OnCollapse += ToggleCollapse;
            
            // Event subscriptions are made once here, so the presenters must outlive this
            // controller's use.
            InitFilters();
        }

        private void ToggleCollapse()
        {
            // Collapse state lives here. The view only raises the click event and shows whatever
            // state it is given.
            collapsed = !collapsed;
            RefreshCollapse();
        }

        private void RefreshCollapse()
        {
            view.SetCollapsed(collapsed);
            // The header shows how many category rows are visible, which RefreshInternal sets
            // before calling this.
            view.UpdateHeaderText(filtersPresenters.Count(x => x.IsActive));
        }

        public event Action OnFilterListChanged;
        public void Refresh(SLocationFilters locationFilters, ClashTestDataWrapper clashTestDataWrapper, bool isViewOnlyMode)
        {
            clashTest = clashTestDataWrapper;
            locationFiltersData = locationFilters;
            
            foreach (var locationFilterPresenter in filtersPresenters)
            {
                // Each presenter is cleared first, so a category missing from the new data, or all
                // categories when the data is null, ends up with no value.
                locationFilterPresenter.Reset();
                locationFilterPresenter.SetClashTestValue(clashTest);

                if (locationFiltersData != null)
                {
                    var dataForFilterName = LocationTagsHelper.GetData(locationFilters, locationFilterPresenter.filterCategoryName);
                    locationFilterPresenter.SetFilterDataValue(dataForFilterName);
                }
            }

            isViewOnly = isViewOnlyMode;
            
            RefreshInternal();
        }

        public SLocationFilters CollectLocationFilterValues()
        {
            // A new container is filled on every call, and each category's value, including null,
            // is written under its own category name.
            var s = new SLocationFilters();
            foreach (var locationFilterPresenter in filtersPresenters)
            {
                var resultFilterForPresenter = locationFilterPresenter.CollectValue();
                LocationTagsHelper.SetData(s, resultFilterForPresenter, locationFilterPresenter.filterCategoryName);
            }

            return s;
        }

        private void RefreshInternal()
        {
            // The shown state is rebuilt from the presenters' values rather than from the data
            // last passed to Refresh. Whatever each presenter holds now decides what appears.
            locationFiltersData = CollectLocationFilterValues();
            
            HideAllFilters();
            
            bool filterDataExistsForAtLeastOneFilter = false;
            bool atLeastOneCategoryHasAvailableFilters = false;

            var dropdownOptions = new List<DropdownOptions>();

            foreach (var locationFilterPresenter in filtersPresenters)
            {
                locationFilterPresenter.SetClashTestValue(clashTest);

                var dataForFilterName = GetDataForFilterName(locationFilterPresenter.filterCategoryName);
                if (dataForFilterName != null)
                {
                    filterDataExistsForAtLeastOneFilter = true;
                    locationFilterPresenter.IsActive = true;
                    locationFilterPresenter.SetFilterDataValue(dataForFilterName);
                    locationFilterPresenter.Refresh(isViewOnly);
                }
                else
                {
                    // A category with no value and no matching tags in the project is neither
                    // shown nor offered.
                    if (!locationFilterPresenter.ProjectHasAnyMatchingLocations())
                        continue;
                    
                    atLeastOneCategoryHasAvailableFilters = true;
                    dropdownOptions.Add(locationFilterPresenter.CreateDropdownOption(DropdownOptionClicked));
                }
            }

            if (!filterDataExistsForAtLeastOneFilter)
            {
                // Once no filter is left, the collapse state resets, so the next filter added
                // appears expanded.
                collapsed = false;
            }
            
            RefreshCollapse();

            // The root is hidden only in view-only mode when no filter is set but some category
            // has tags. For example, view-only with no filters and no tags anywhere still shows,
            // so that the empty view is visible.
            var shouldShowRootElement = !isViewOnly || filterDataExistsForAtLeastOneFilter || !atLeastOneCategoryHasAvailableFilters;
            
            view.SetVisible(shouldShowRootElement);
            if (!shouldShowRootElement)
                return;

            // The empty view appears only when nothing is set and nothing can be added.
            view.SetEmptyViewVisibility(!atLeastOneCategoryHasAvailableFilters && !filterDataExistsForAtLeastOneFilter);
            // The add dropdown appears only outside view-only mode and only when some category can
            // be offered.
            view.SetFilterDropdownVisibility(!isViewOnly & atLeastOneCategoryHasAvailableFilters);
            view.SetCollapseButtonVisibility(filterDataExistsForAtLeastOneFilter);
            // When the list is empty, the options are left as they were. The visibility check
            // above already hides the dropdown in that case.
            if (dropdownOptions.Count > 0)
            {
                view.SetDropdownOptions(dropdownOptions);
            }
        }

        private SLocationFilter GetDataForFilterName(LocationFilterCategoryName categoryName)
        {
            return LocationTagsHelper.GetData(locationFiltersData, categoryName);
        }

        private void HideAllFilters()
        {
            foreach (var locationFilterPresenter in filtersPresenters)
            {
                locationFilterPresenter.IsActive = false;
            }

            // These defaults hold only until RefreshInternal sets the final visibility further on.
            view.SetCollapseButtonVisibility(false);
            view.SetFilterDropdownVisibility(true);
        }

        private void DropdownOptionClicked(LocationFilterPresenter filterPresenter)
        {
            // No current value is passed, so the popup starts a new filter for this category.
            Singleton<SelectLocationTagsPopup>.Instance.Show(filterPresenter, RecollectDataAndRefresh, clashTest, filterPresenter.filterCategoryName);
        }

        private void RecollectDataAndRefresh()
        {
            // The list is redrawn and its data recollected before listeners are told, so a
            // listener calling CollectLocationFilterValues sees the new state.
            RefreshInternal();
            OnFilterListChanged?.Invoke(); 
        }

        private void InitFilters()
        {
            filtersPresenters.Add(new LocationFilterPresenter(LocationFilterLocalizations.Levels, view.levelsInfo, LocationFilterCategoryName.Levels));
            filtersPresenters.Add(new LocationFilterPresenter(LocationFilterLocalizations.Rooms, view.roomsInfo, LocationFilterCategoryName.Rooms));
            filtersPresenters.Add(new LocationFilterPresenter(LocationFilterLocalizations.Spaces, view.spacesInfo, LocationFilterCategoryName.Spaces));
            filtersPresenters.Add(new LocationFilterPresenter(LocationFilterLocalizations.Zones, view.zonesInfo, LocationFilterCategoryName.Zones));
            filtersPresenters.Add(new LocationFilterPresenter(LocationFilterLocalizations.Areas, view.areasInfo, LocationFilterCategoryName.Areas));

            foreach (var locationFilterPresenter in filtersPresenters)
            {
                locationFilterPresenter.OnFilterRemoved += RecollectDataAndRefresh;
                locationFilterPresenter.OnFilterEdited += RecollectDataAndRefresh;
            }
        }
    }
}
