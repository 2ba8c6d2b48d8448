/*
 * Gives the generic style base a color for each state of an input field layer, from six semantic
 * links. Beyond normal, hover and disabled, it has links for focus, error and
 * error-while-disabled. Each link resolves through SemanticHelper.GetColorWithFallback.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.styles
{
    public class InputField7ElementStyleController : BaseStyleController<InputField7ElementStyleController.Layer>
    {
        [Serializable]
        public struct Layer
        {
            public SemanticLink normalColor;
            public SemanticLink hoverColor;
            public SemanticLink disabledColor;
            public SemanticLink focusedColor;
            public SemanticLink errorColor;
            public SemanticLink errorDisabledColor;
        }

        /// <summary>
        /// Error_Disabled has its own link here, while FillStyleController reuses the disabled
        /// color for it. States without an entry, such as Selected, fall back to the normal color.
        /// </summary>
        protected override Color GetColor(StatesEnum state, Layer layer)
        {
            return state switch
            {
                StatesEnum.Normal => SemanticHelper.GetColorWithFallback(layer.normalColor),
                StatesEnum.Hover => SemanticHelper.GetColorWithFallback(layer.hoverColor),
                StatesEnum.Disabled => SemanticHelper.GetColorWithFallback(layer.disabledColor),

                StatesEnum.Error => SemanticHelper.GetColorWithFallback(layer.errorColor),
                StatesEnum.Focused => SemanticHelper.GetColorWithFallback(layer.focusedColor),
                StatesEnum.Error_Disabled => SemanticHelper.GetColorWithFallback(layer.errorDisabledColor),
                _ => SemanticHelper.GetColorWithFallback(layer.normalColor),
            };
        }
    }
}
