/*
 * Dropdown row that shows a color swatch next to its caption, then applies the base row state.
 */
using UnityEngine;

public class ColorDropdownItem : DropdownItemBase
{
    [SerializeField] private ColorView colorView;

    public void Refresh(Color color, string caption, bool isSelected, bool isToggled, bool isPassive = false)
    {
        colorView.Refresh(color);
        Refresh(caption, isSelected, isToggled, isPassive);
    }
}
