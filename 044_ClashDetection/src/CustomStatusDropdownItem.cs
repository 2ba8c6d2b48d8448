/*
 * Dropdown row that shows a custom status, with an auto-closed flag, beside its caption, then
 * applies the base row state.
 */
using UnityEngine;

public class CustomStatusDropdownItem : DropdownItemBase
{
    [SerializeField] private IssueStatusView statusView;

    public void Refresh(string customStatusName, string caption, bool isSelected, bool isToggled, bool isAutoClosedStatus = false, bool isPassive = false)
    {
        var value = customStatusName;
        statusView.Refresh(ref value, isAutoClosedStatus);
        Refresh(caption, isSelected, isToggled, isPassive);
    }
}
