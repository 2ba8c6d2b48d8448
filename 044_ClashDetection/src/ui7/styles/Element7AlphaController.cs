/*
 * Sets only the alpha of the Graphic's current color from three inspector values, chosen by the
 * stored state, and leaves red, green and blue as they are.
 */
using System;
using UnityEngine;

namespace ui7.styles
{
    /// <summary>
    /// Just change alpha value of a UI Image without changing color.
    /// </summary>
    public class Element7AlphaController : BaseStyleController
    {
        [SerializeField, Range(0f, 1f)] private float normalAlpha;
        [SerializeField, Range(0f, 1f)] private float hoverAlpha;
        [SerializeField, Range(0f, 1f)] private float disabledAlpha;

        protected override void RefreshColor()
        {
            // The color is read, edited and written back; only the write back applies the new
            // alpha.
            var color = graphic.color;
            color.a = GetAlpha();
            graphic.color = color;
        }

        private float GetAlpha()
        {
            switch (currentState)
            {
                case StatesEnum.Normal:
                    return normalAlpha;
                case StatesEnum.Hover:
                    return hoverAlpha;
                case StatesEnum.Disabled:
                    return disabledAlpha;
                // Selected and DisabledSafety have no case of their own, so they use the normal
                // alpha.
                default:
                    return normalAlpha;
            }
        }
    }
}
