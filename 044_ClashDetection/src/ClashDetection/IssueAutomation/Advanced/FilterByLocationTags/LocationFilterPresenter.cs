/*
 * Manages one location filter category row, such as levels or rooms, for the list controller. It
 * holds the category's current SLocationFilter and the clash test used to look up the project's
 * location tags. Refresh hides the row when there is no value. Otherwise it fills the view and
 * adds a warning string built from the selected tags. The edit button reopens the tag selection
 * popup and raises OnFilterEdited when the popup calls back. The remove button clears the
 * presenter's state and raises OnFilterRemoved. The controller rebuilds the whole list in response
 * to both events.
 */
using System;
using System.Linq;
using AppProfiler;
using aux;
using Evvirel.Clashes;
using ClashDetection.TestPanel;
using info;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.FilterByLocationTags
{
    public class LocationFilterPresenter
    {
        public readonly LocationFilterCategoryName filterCategoryName;
        public readonly LocationFilterLocalizations.Texts localizations;

        private readonly LocationEditableInfo view;
        private SLocationFilter filterValue;
        private ClashTestDataWrapper clashTest;
        
        public event Action OnFilterEdited;
        public event Action OnFilterRemoved;

        public LocationFilterPresenter(LocationFilterLocalizations.Texts localizations, LocationEditableInfo view, 
            LocationFilterCategoryName filterCategoryName)
        {
            this.localizations = localizations;
            this.view = view;
            this.filterCategoryName = filterCategoryName;
        }

        public bool IsActive
        {
            get => view.gameObject.activeSelf;
            set => view.gameObject.SetActive(value);
        }

        /// <summary>
        /// The option shows this category's localized name, and choosing it passes this presenter
        /// back to the controller.
        /// </summary>
        public DropdownOptions CreateDropdownOption(Action<LocationFilterPresenter> actionOnSelect)
        {
            return new DropdownOptions(localizations.localizedName, action: () =>
            {
                actionOnSelect.Invoke(this);
            });
        }
        
        public SLocationFilter CollectValue()
        {
            return filterValue;
        }
        

        public void SetFilterDataValue(SLocationFilter sLocationFilter)
        {
            filterValue = sLocationFilter;
        }

        public void SetClashTestValue(ClashTestDataWrapper clashTestDataWrapper)
        {
            clashTest = clashTestDataWrapper;
        }

        public void Refresh(bool isViewOnly)
        {
            // A null value means the category is not used, so the row is hidden and no lookup
            // happens.
            if (filterValue == null)
            {
                IsActive = false;
                return;
            }

            var levelModel = ClashTestHelper.GetCustomLevelModel(clashTest);
            var locationTags = LocationTagsHelper.FormWarningsForSelectedData(filterValue, filterCategoryName, levelModel);
            // The warning caption is empty when the helper returns null or nothing, and otherwise
            // is the tags joined as a quoted list.
            var warningStringTransferred = locationTags != null && locationTags.Any() 
                ? ListUtil.FormStringWithQuotes(locationTags) 
                : string.Empty;
            
            // The row is editable only outside view-only mode. It never shows as selected or as
            // being edited.
            view.Refresh(new LocationFilterInfoData
            {
                localizations = localizations,
                operation = filterValue.Operation,
                locations = filterValue.Values,
                removeHandler = RemoveBtn_OnClick,
                baseData = new IssueInfoData.BaseView
                {
                    isEditable = !isViewOnly,
                    EditHandler = EditBtn_OnClick,
                    showSelectionBackground = false,
                    isEditingNow = false,
                    warningCaption = warningStringTransferred
                }
            });
        }


        private void EditBtn_OnClick(RectTransform sourceTransform)
        {
            // The popup receives this presenter, the clash test, the category and the current
            // value. The callback only raises OnFilterEdited, which the list controller uses to
            // recollect values and redraw.
            Singleton<SelectLocationTagsPopup>.Instance.Show(this, () =>
            {
                OnFilterEdited?.Invoke();
            }, clashTest, filterCategoryName, filterValue);
        }

        private void RemoveBtn_OnClick(RectTransform sourceTransform)
        {
            // The state is cleared before the event fires, so when the controller collects values
            // this category reports null and drops out of the filters.
            Reset();
            OnFilterRemoved?.Invoke();
        }

        public void Reset()
        {
            filterValue = null;
            clashTest = null;
        }

        /// <summary>
        /// The controller uses this to decide whether a category with no filter should appear in
        /// the "add filter" dropdown. It is true only when the project's level model has at least
        /// one tag for this category.
        /// </summary>
        public bool ProjectHasAnyMatchingLocations()
        {
            var parsedTagsForCategory = LocationTagsHelper.GetLocationTagsForCategory(filterCategoryName, ClashTestHelper.GetCustomLevelModel(clashTest));
            return parsedTagsForCategory != null && parsedTagsForCategory.Any();
        }
    }
}
