/*
 * Simple dropdown row whose warning icon appears only when the warning caption is non-empty. The
 * tooltip text is set either way.
 */
using UnityEngine;
public class DropdownItemSimpleWithWarning : DropdownItemSimple
{
    [SerializeField] private GameObject warningHolder;
    [SerializeField] private StaticTooltip warningTooltip;

    public void Refresh(string value, bool isSelected, bool isToggled, string warningCaption = null)
    {
        base.Refresh(value, isSelected, isToggled);
        warningHolder.SetActive(!string.IsNullOrEmpty(warningCaption));
        warningTooltip.SetText(warningCaption);
    }
}
