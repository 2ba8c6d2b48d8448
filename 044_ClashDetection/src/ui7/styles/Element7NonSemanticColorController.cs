/*
 * Works like the semantic color controller, but each layer stores plain inspector colors for the
 * normal, hover and disabled states.
 */
using System;
using ui7;
using UnityEngine;

namespace ui7.styles
{
    /// <summary>
    /// <para>Layers:</para>
    /// <para>0..n - Layers for elements that can wear different colors by state, like Toast, Button, Slider,
    /// Switcher</para>
    /// </summary>
    public class Element7NonSemanticColorController : BaseStyleController<Element7NonSemanticColorController.Layer>
    {
        protected override Color GetColor(StatesEnum state, Layer layer)
        {
            switch (state)
            {
                case StatesEnum.Normal:
                    return layer.NormalColor;
                case StatesEnum.Hover:
                    return layer.HoverColor;
                case StatesEnum.Disabled:
                    return layer.DisabledColor;
                // DisabledSafety reuses the disabled color. Selected, and any other state, drops
                // to the default and gets the normal color.
                case StatesEnum.DisabledSafety:
                    return layer.DisabledColor;
                default:
                    return layer.NormalColor;
            }
        }

        /// <summary>
        /// Serializable so each layer's three colors can be edited in the inspector as one element
        /// of the layers array.
        /// </summary>
        [System.Serializable]
        public struct Layer
        {
            public Color NormalColor;
            public Color HoverColor;
            public Color DisabledColor;
        }
    }
}
