/*
 * Adds a tooltip to Button7; its text and hotkey hint pass straight through to the tooltip
 * component.
 */
using UnityEngine;

namespace ui7
{
    public class Button7WithTooltip : Button7
    {
        [SerializeField] private StaticTooltip tooltipComponent;
        public string Tooltip {
            get => tooltipComponent.Text;
            set => tooltipComponent.Text = value;
        }
        
        public void SetHotkeyTooltip(string value)
        {
            tooltipComponent.SetHotkeys(value);
        }
    }
}
