/*
 * Holds the widgets of the location filter list. These are a header, a collapse toggle, the
 * collapsible body with one slot per location category, an add-filter dropdown and an empty-state
 * view. It makes no decisions of its own. The list controller sets every visibility flag, the
 * header text and the dropdown options. The only thing it reports back is a collapse toggle click,
 * through OnCollapse.
 */
using System;
using System.Collections.Generic;
using AppProfiler;
using aux;
using info;
using Evvirel.Clashes;
using ClashDetection.TestPanel;
using UnityEngine;
using UnityEngine.UI;
using UserText = aux.UserText;

namespace ClashDetection.IssueAutomation.Advanced.FilterByLocationTags
{
    public class LocationFiltersListView : MonoBehaviour
    {
        [SerializeField] private ZText headerText;
        [SerializeField] private ui6.ToggleButton6 collapseButton;
        [SerializeField] private RectTransform collapseButtonContainer;
        [SerializeField] private RectTransform collapseableContainer;
        [SerializeField] private RectTransform mainContainer;

        [Space]
        [SerializeField] public DropdownElement nameDropdownElement;
        [SerializeField] public LocationEditableInfo levelsInfo;
        [SerializeField] public LocationEditableInfo roomsInfo;
        [SerializeField] public LocationEditableInfo spacesInfo;
        [SerializeField] public LocationEditableInfo zonesInfo;
        [SerializeField] public LocationEditableInfo areasInfo;
        
        [Space]
        [SerializeField] private RectTransform addLocationFilterContainer;
        [SerializeField] private RectTransform emptyViewContainer;
        [SerializeField] private AppProfiler.Dropdown addLocationFilterDropdown;

        public event Action OnCollapse;

        private void Awake()
        {
            // Only the click is forwarded. The controller flips its own collapsed flag and then
            // calls SetCollapsed.
            collapseButton.OnClick.AddListener(() =>
            {
                OnCollapse?.Invoke();
            });
        }

        public void SetDropdownOptions(List<DropdownOptions> optionsList)
        {
            addLocationFilterDropdown.SetOptions(optionsList);
        }

        public void SetCollapsed(bool collapsed)
        {
            // The toggle's visual state is set to match the controller, and the body is hidden
            // while collapsed.
            collapseButton.SetState(collapsed);
            collapseableContainer.gameObject.SetActive(!collapsed);
        }

        public void UpdateHeaderText(int filtersCount)
        {
            // The toggle's current state is read here, and RefreshCollapse calls SetCollapsed
            // before this method. When the toggle is off the plain title shows. When it is on, the
            // count is formatted into the localized TitleCount text.
            if (!collapseButton.IsOn.Value)
            {
                headerText.text = UserText.GetLocalizedString("IssueAutomation.Advanced.LocationFilters.Title");
            }
            else
            {
                headerText.text = string.Format(UserText.GetLocalizedString("IssueAutomation.Advanced.LocationFilters.TitleCount"), filtersCount);
            }
        }

        public void SetVisible(bool visible)
        {
            // Hiding the main container hides the header, the rows and the dropdown together.
            mainContainer.gameObject.SetActive(visible);
        }

        public void SetCollapseButtonVisibility(bool visible)
        {
            collapseButtonContainer.gameObject.SetActive(visible);
        }

        public void SetFilterDropdownVisibility(bool visible)
        {
            addLocationFilterContainer.gameObject.SetActive(visible);
        }

        public void HideDropdown()
        {
            addLocationFilterDropdown.Hide();
        }

        public void SetEmptyViewVisibility(bool visible)
        {
            emptyViewContainer.gameObject.SetActive(visible);
        }
    }
}
