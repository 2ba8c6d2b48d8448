/*
 * A compact combo box whose items are color swatches. Awake fills items from the markup color
 * table, and RefreshExpandButton paints the expand button with the selected color.
 */
using UnityEngine;

using vim;
using Color = UnityEngine.Color;

namespace ui.common
{
    public class ColorComboBox : CompactComboBox
    {
        [SerializeField] protected Element expandButtonBackground;
        [SerializeField] bool fillColorsFromData = true;
        [SerializeField] bool allowWhiteColor = true;

        protected override void Awake()
        {
            base.Awake();
            if (fillColorsFromData)
            {
                // Items are looked up by the color type's integer value, so the radio group's
                // views must be ordered like the enum; types without a matching
                // ColorRadioGroupItem are skipped.
                foreach (var (type, value) in ColorsDef.markupColors)
                {
                    var markupType = type;
                    var color = value;
                    var idx = (int) markupType;

                    var colorRadioGroupItem = Items.GetView(idx) as ColorRadioGroupItem;
                    if (colorRadioGroupItem == null)
                        continue;

                    colorRadioGroupItem.ColorValue = color;

                    if (markupType == ColorTypeEnum.White && !allowWhiteColor)
                    {
                        colorRadioGroupItem.holder.setEnabled(false);
                    }
                }
            }
        }

        protected override void RefreshExpandButton()
        {
            base.RefreshExpandButton();

            var colorRadioGroupItem = Items.SelectedItemView as ColorRadioGroupItem;
            // Falls back to black when nothing is selected or the selected view is not a color
            // item.
            expandButtonBackground.backgroundColor =
                colorRadioGroupItem != null ? colorRadioGroupItem.ColorValue : Color.black;
        }
    }
}
