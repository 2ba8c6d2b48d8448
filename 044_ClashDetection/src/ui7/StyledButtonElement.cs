/*
 * A single coloured graphic inside a StyledButton: it stores the Config that matches its Type and
 * sets graphic.color from that config and the inherited current state.
 */
using ui7.styles;
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class StyledButtonElement : BaseStyleController
    {
        [System.Serializable]
        public struct Styles
        {
            public SemanticLink Normal;
            public SemanticLink Hover;
            public SemanticLink Disabled;

            public void RefreshByStyleConfig(StyledButtonStyleSO.Config styleCfg)
            {
                Normal = styleCfg.NormalColor;
                Hover = styleCfg.HoverColor;
                Disabled = styleCfg.DisableColor;
            }

            public Color GetColor(StatesEnum state)
            {
                return state switch
                {
                    StatesEnum.Normal => Normal.GetColorWithFallback(),
                    StatesEnum.Hover => Hover.GetColorWithFallback(),
                    StatesEnum.Disabled => Disabled.GetColorWithFallback(),
                    _ => Normal.GetColorWithFallback(),
                };
            }
        }

        /// <summary>
        /// Matched against Config.Type when StyledButton looks up this element's config.
        /// </summary>
        public StyledButtonElementType Type;


        private StyledButtonStyleSO.Config currentStyle = default;

        public void ApplyStyle(StyledButtonStyleSO.Config styleCfg)
        {
            // Stored so later state changes can recolour without a new lookup.
            currentStyle = styleCfg;

            RefreshColor();
        }

        protected override void RefreshColor()
        {
            graphic.color = currentStyle.GetColor(currentState);
        }
    }
}
