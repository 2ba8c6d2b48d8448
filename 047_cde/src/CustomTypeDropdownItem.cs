// Written from its callers: the dropdown row of an issue type picker (IssueTypePresenter refreshes it
// with the type's name); IssueTypeView draws the type's caption and icon.
using UnityEngine;

public class CustomTypeDropdownItem : DropdownItemBase
{
    [SerializeField] private IssueTypeView issueTypeView;

    public void Refresh(string customTypeName, bool isSelected)
    {
        issueTypeView.Refresh(customTypeName);
        Refresh(customTypeName, isSelected, false);
    }
}
