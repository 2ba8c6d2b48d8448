/*
 * Colors one Graphic from a list of per-style configs. RefreshStyle uses the first config whose
 * Style matches and applies that config's color for the given state. When no config matches, it
 * logs an error and retries once with the Normal style. If Normal is also missing, the call ends
 * after a second error and the color is left unchanged.
 */
using System;
using System.Collections.Generic;
using AppProfiler;
using aux;
using ui7.styles;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.dropdown
{
    public class DropdownElement7ColorController : MonoBehaviour
    {
        [SerializeField]
        private Graphic graphic;

        [SerializeField]
        private List<StyleConfig> configs = new List<StyleConfig>();

        public void RefreshStyle(StatesEnum state, DropdownOptions.StyleEnum style)
        {
            // Without a graphic or any configs the call does nothing, and it logs nothing either.
            if (graphic == null || configs.IsNullOrEmpty())
            {
                return;
            }

            for (int i = 0; i < configs.Count; i++)
            {
                // With duplicate styles in the list, the first match wins.
                if (configs[i].Style == style)
                {
                    graphic.color = configs[i].GetColor(state);
                    return;
                }
            }

            Debug.LogError($"Unhandled style : {style}");

            // This guard stops the retry from recursing when Normal itself has no config.
            if (style != DropdownOptions.StyleEnum.Normal)
            {
                RefreshStyle(state, DropdownOptions.StyleEnum.Normal);
            }
        }

        [Serializable]
        private struct StyleConfig
        {
            public DropdownOptions.StyleEnum Style;

            public SemanticLink NormalColor;
            public SemanticLink HoverColor;
            public SemanticLink DisabledColor;

            public Color GetColor(StatesEnum state)
            {
                // Any state without its own link, such as Selected, uses NormalColor.
                return state switch
                {
                    StatesEnum.Normal => SemanticHelper.GetColorWithFallback(NormalColor),
                    StatesEnum.Hover => SemanticHelper.GetColorWithFallback(HoverColor),
                    StatesEnum.Disabled => SemanticHelper.GetColorWithFallback(DisabledColor),
                    _ => SemanticHelper.GetColorWithFallback(NormalColor),
                };
            }
        }
    }
}
