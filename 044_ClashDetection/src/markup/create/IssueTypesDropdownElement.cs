/*
 * A toggle-button row of the issue type dropdown that draws its type through an embedded
 * IssueTypeView.
 */
using iGUI;
using ui.common;
using UnityEngine;
using vim;

namespace markup.create
{
public class IssueTypesDropdownElement : ToggleButton
{
    [SerializeField] private IssueTypesDropdown.IssueTypeView view;

    public void Refresh(in Marker.CustomType type)
    {
        view.Refresh(in type);
    }
}
}
