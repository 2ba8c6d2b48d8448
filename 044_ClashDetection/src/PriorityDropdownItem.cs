/*
 * Dropdown row that shows an issue priority beside its caption, then applies the base row state.
 */
using UnityEngine;
using vim;

public class PriorityDropdownItem : DropdownItemBase
{
    [SerializeField] private IssuePriorityView priorityView;

    public void Refresh(Marker.PriorityEnum priority, string caption, bool isSelected, bool isToggled, bool isPassive = false)
    {
        priorityView.Refresh(priority);
        Refresh(caption, isSelected, isToggled, isPassive);
    }
}
