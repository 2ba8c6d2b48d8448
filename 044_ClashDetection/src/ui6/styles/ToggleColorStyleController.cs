/*
 * Colors a Graphic from toggledScheme when on or defaultScheme when off, then picks Passive when
 * not interactable, else Hover or Default. Nothing is stored, so each call fully determines the
 * color.
 */
using issueTracker;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.styles
{
    public class ToggleColorStyleController : ToggleStyleController
    {
        [SerializeField] private Graphic graphic;
        [SerializeField] private ColorSchemeSO defaultScheme;
        [SerializeField] private ColorSchemeSO toggledScheme;
        
        public override void Refresh(bool isHover, bool isInteractable, bool isToggled)
        {
            Color color;
            
            ColorSchemeSO scheme = isToggled ? toggledScheme : defaultScheme;
            
            if (!isInteractable)
            {
                color = scheme.Passive;
            }
            else if (isHover)
            {
                color = scheme.Hover;
            }
            else
            {
                color = scheme.Default;
            }

            graphic.color = color;
        }
    }
}
