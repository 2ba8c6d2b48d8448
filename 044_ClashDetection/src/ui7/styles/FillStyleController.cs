/*
 * Gives the generic style base a color for each state of one layer, from three semantic links.
 * Normal, Hover and Disabled use their own links, and Error_Disabled reuses the disabled link.
 * Every other state, including Selected, Focused and Error, falls back to the normal link.
 */
using System;
using AppProfiler;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.styles
{
    public class FillStyleController : BaseStyleController<FillStyleController.Layer>
    {
        [Serializable]
        public struct Layer
        {
            public SemanticLink normalColor;
            public SemanticLink hoverColor;
            public SemanticLink disabledColor;
        }

        protected override Color GetColor(StatesEnum state, Layer layer)
        {
            return state switch
            {
                StatesEnum.Normal => SemanticHelper.GetColorWithFallback(layer.normalColor),
                StatesEnum.Hover => SemanticHelper.GetColorWithFallback(layer.hoverColor),
                StatesEnum.Disabled => SemanticHelper.GetColorWithFallback(layer.disabledColor),
                StatesEnum.Error_Disabled => SemanticHelper.GetColorWithFallback(layer.disabledColor),

                _ => SemanticHelper.GetColorWithFallback(layer.normalColor),
            };
        }
    }
}
