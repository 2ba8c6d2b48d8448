/*
 * Shows the selected item's title on the expand button, or an empty title with no selection, when
 * that button is an Element.
 */
using UnityEngine;

namespace ui.common
{
    public class TextComboBox : CompactComboBox
    {
        protected override void RefreshExpandButton()
        {
            base.RefreshExpandButton();

            var elem = expandButton as Element;
            if (elem == null) return;

            var selectedItem = Items.SelectedItemView;
            elem.Title = selectedItem?.Title ?? string.Empty;
        }
    }
}
