/*
 * Applies the layout value as the height of an iGUI element.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
internal sealed class ui3BottomToolBar : LayoutChangable
{
    iGUIElement holder;
    /// <summary>
    /// Seeds _value from the element's current height, then assigns the toolbar height taken from
    /// the expander.
    /// </summary>
    void Awake()
    {
        holder = GetComponent<iGUIElement>();
        _value = (int)holder.positionAndSize.height;
        Value = MainBottomToolbarExpanderer.Instance.BottomToolbarHeight;
    }

    protected override void UpdateLayout()
    {
        Rect layoutVar = holder.positionAndSize;
        layoutVar.height = Value;
        holder.positionAndSize = layoutVar;
        // refreshRect makes the element apply the changed rectangle.
        holder.refreshRect();
    }
}
