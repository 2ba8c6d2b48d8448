/*
 * Colors a Graphic from a ColorSchemeSO: Passive when not interactable regardless of hover,
 * otherwise Hover or Default.
 */
using issueTracker;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.styles
{
    public class ColorStyleController : StyleController
    {
        [SerializeField]
        private Graphic graphic;
        [SerializeField]
        private ColorSchemeSO colorScheme;
        
        /// <summary>
        /// The last flags are kept so SetColorScheme can repaint with the new scheme without
        /// waiting for the next state change.
        /// </summary>
        private bool isHover;
        private bool isInteractable;
        
        public override void Refresh(bool isHover, bool isInteractable)
        {
            this.isHover = isHover;
            this.isInteractable = isInteractable;

            Color color;
            if (!isInteractable)
            {
                color = colorScheme.Passive;
            }
            else if (isHover)
            {
                color = colorScheme.Hover;
            }
            else
            {
                color = colorScheme.Default;
            }

            graphic.color = color;
        }

        public void SetColorScheme(ColorSchemeSO scheme)
        {
            colorScheme = scheme;
            Refresh(isHover, isInteractable);
        }
    }
}
