/*
 * Prepares the shared tooltip text during repaint. Before child items draw, it takes
 * Element.TooltipCache, runs it through RTLConvert at maxTooltipWidth with the tip style's font,
 * and gives the result to the iGUI root. After they draw, the cache is cleared, so a tooltip shows
 * only while some element sets it again in that frame.
 */
using application.logic;
using aux;
using iGUI;
using UnityEngine;
using RTL;

namespace ui.common
{
    public sealed class TooltipRenderer : Area
    {
        public const float maxTooltipWidth = 512f;
        private UnityFontInfo fontInfo = new UnityFontInfo();

        protected override void beforeDrawItems()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            Event e = iGUI.iGUIElement.e;
            if (e.type != EventType.Repaint)
            {
                return;
            }

            iGUIRoot instance = iGUIRoot.instance;
            instance.tooltip = AddLineBreaks(Element.TooltipCache, instance.tipStyle);
        }

        protected override void afterDrawItems()
        {
            Element.TooltipCache = string.Empty;
        }

        private string AddLineBreaks(string value, GUIStyle style)
        {
            // Word wrap on the style is turned off because the width limit is applied here. Empty
            // text, or text with right-to-left enabled, passes through unchanged, and null becomes
            // an empty string.
            if (!string.IsNullOrEmpty(value) && !UnityHelpersShared.IsRTLEnabled) {
                style.wordWrap = false;
                fontInfo.Font = style.font;
                fontInfo.FontSize = style.fontSize;
                fontInfo.FontStyle = style.fontStyle;
                value = UnityHelpersShared.RTLConvert(value, maxTooltipWidth, fontInfo, true);
            }
            return value ?? string.Empty;
        }
    }
}
