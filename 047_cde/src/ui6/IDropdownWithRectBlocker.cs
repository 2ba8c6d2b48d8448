/*
 * Exposes a dropdown's blocker RectTransform and whether the dropdown is visible.
 */
using UnityEngine;

namespace ui6
{
    public interface IDropdownWithRectBlocker
    {
        RectTransform BlockerRt { get; }
        bool IsVisible { get; }
        
        
    }
}
