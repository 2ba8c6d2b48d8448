/*
 * Dropdown entry that adds an issue type view to the base item. A null isToggled hides the toggle
 * and passes false to the base Refresh.
 */
using UnityEngine;

namespace issue.type
{
    public sealed class IssueTypeDropdownItem : DropdownItemBase
    {
        [Space]
        [SerializeField]
        private GameObject toggleHolder = null;
        
        [SerializeField]
        private IssueTypeView issueTypeView = null;

        public void Refresh(string title, vim.Marker.CustomType? customType, bool isSelected, bool? isToggled)
        {
            issueTypeView.Refresh(customType, "");
            toggleHolder.SetActive(isToggled.HasValue);
            Refresh(title, isSelected, isToggled ?? default, false);
        }
    }
}
