/*
 * Color combo box that can show a "none" state: with no selection it shows the none line and none
 * color instead of a swatch.
 */
using UnityEngine;

namespace ui.common
{
    public class ColorComboBoxWithNone : ColorComboBox
    {
        [SerializeField] Element noneLine;
        [SerializeField] Color noneColor;
        
        protected override void RefreshExpandButton()
        {
            // -1 means no item is selected.
            if (Items.SelectedItem == -1)
            {
                noneLine.enabled = true;
                expandButtonBackground.backgroundColor = noneColor;
            }
            else
            {
                noneLine.enabled = false;
                base.RefreshExpandButton();
            }
        }
    }
}
