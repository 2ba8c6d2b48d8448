/*
 * Colors a Graphic from a set of semantic color links per layer, with one link for each of the
 * normal, hover, disabled and selected states. Each link turns into a color through
 * GetColorWithFallback.
 */
using ui7;
using UnityEngine;

namespace ui7.styles
{
    /// <summary>
    /// <para>Layers:</para>
    /// <para>0..n - Layers for elements that can wear different colors by state, like Toast, Button, Slider,
    /// Switcher</para>
    /// </summary>
    public class Element7AdvancedColorController : BaseStyleController<Element7AdvancedColorController.Layer>
    {
        protected override Color GetColor(StatesEnum state, Layer layer)
        {
            switch (state)
            {
                case StatesEnum.Normal:
                    return layer.normalColor.GetColorWithFallback();
                case StatesEnum.Hover:
                    return layer.hoverColor.GetColorWithFallback();
                case StatesEnum.Selected:
                    return layer.selectedColor.GetColorWithFallback();
                case StatesEnum.Disabled:
                    return layer.disabledColor.GetColorWithFallback();
                // DisabledSafety shares the disabled link, and any state without its own case
                // falls back to the normal link.
                case StatesEnum.DisabledSafety:
                    return layer.disabledColor.GetColorWithFallback();
                default:
                    return layer.normalColor.GetColorWithFallback();
            }
        }

        /// <summary>
        /// Serializable, so each layer's four links can be set in the inspector as one element of
        /// the base class's layers array.
        /// </summary>
        [System.Serializable]
        public struct Layer
        {
            public SemanticLink normalColor;
            public SemanticLink hoverColor;
            public SemanticLink disabledColor;
            public SemanticLink selectedColor;
        }
    }
}
