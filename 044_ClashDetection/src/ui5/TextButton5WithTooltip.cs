/*
 * A text button whose StaticTooltip text and hotkey hint are set through it.
 */
using ui;
using UnityEngine;

namespace ui5
{
    public class TextButton5WithTooltip : TextButton5
    {
        [SerializeField] private StaticTooltip tooltipComponent;
        public string Tooltip
        {
            get => tooltipComponent.Text;
            set => tooltipComponent.Text = value;
        }

        public void SetHotkeyTooltip(string value)
        {
            tooltipComponent.SetHotkeys(value);
        }
    }
}
