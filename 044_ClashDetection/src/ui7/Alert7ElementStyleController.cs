/*
 * Maps an alert style and the current interaction state to a color on one graphic.
 * Inspector-edited entries pair each alert style with a normal color and a hover color. Refresh
 * stores the style and recolors the graphic, and OnValidate does the same whenever the inspector
 * changes.
 */
using System;
using System.Collections.Generic;
using ui7.styles;
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class Alert7ElementStyleController : BaseStyleController
    {
        [Serializable]
        private struct StyleConfig
        {
            public AlertStyle Style;
            public SemanticLink Color;
            public SemanticLink HoverColor;

            /// <summary>
            /// Only Hover picks the hover color; Default and every other state use the normal
            /// color.
            /// </summary>
            public Color GetColor(StatesEnum state)
            {
                return state switch
                {
                    StatesEnum.Default => Color.GetColorWithFallback(),
                    StatesEnum.Hover => HoverColor.GetColorWithFallback(),
                    _ => Color.GetColorWithFallback()
                };
            }
        }
        
        [SerializeField] private List<StyleConfig> stylesConfigs;
        [SerializeField] private AlertStyle style;

        private void OnValidate()
        {
            Refresh(style);
        }

        public void Refresh(AlertStyle style)
        {
            this.style = style;

            RefreshColor();
        }

        protected override void RefreshColor()
        {
            if (graphic == null)
            {
                return;
            }

            graphic.color = GetColor(style);
        }

        /// <summary>
        /// Find returns the first entry with a matching style, so a later entry with the same style
        /// is never used.
        /// </summary>
        private Color GetColor(AlertStyle style)
        {
            return stylesConfigs.Find(cfg => cfg.Style == style).GetColor(currentState);
        }
    }
}
