/*
 * Dropdown row that shows a stamp built from an abbreviation and color beside its caption, then
 * applies the base row state.
 */
using UnityEngine;
using Mobile.ui;

public class StampDropdownItem : DropdownItemBase
{
    [SerializeField] private StampView stampView;

    public void Refresh(string abbr, Color color, string caption, bool isSelected, bool isToggled, bool isPassive = false)
    {
        stampView.Refresh(abbr, color);
        Refresh(caption, isSelected, isToggled, isPassive);
    }
}
