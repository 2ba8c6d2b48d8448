/*
 * Extends a canvas dropdown so that each time it is expanded, its list is repositioned next to the
 * button area and kept within the constraint rect. Collapsing only goes through the base setter.
 */
using UnityEngine;
using ui6;

/// <summary>
/// Helper-component, that allow to auto-position dropdoen list according to parent dropdown.
/// </summary>
public class AutoPosDropdown : ui6.DropdownWithCanvas
{
    [ Header("auto positioning")]
    [ SerializeField] private RectTransform buttonAreaRT;
    [ SerializeField] private RectTransform dropdownRT;
    [ SerializeField] private RectTransform constraintRT;


    #region Properties

    public  override bool Expanded
    {
        get => base.Expanded;
        set
        {
            base.Expanded = value;
            // Positioning runs after the base setter has expanded the list, and only for true.
            if (value) OnExpand();
        }
    }

    #endregion
    
    #region Private methods
    
    private void OnExpand()
    {
        DropdownOpener.UpdatePositionBySquareButton
        (
            dropdownRT,
            buttonAreaRT,
            constraintRT,
            2,
            0
        );
    }
    
    #endregion
}
