/*
 * Shows the selected item's texture and title on the expand button, clearing both when nothing is
 * selected; it does nothing if the button is not an Element.
 */
namespace ui.common
{
    public class ElementComboBox : CompactComboBox
    {
        protected override void RefreshExpandButton()
        {
            base.RefreshExpandButton();

            var elem = expandButton as Element;
            if (elem == null) return;

            var selectedItem = Items.SelectedItemView as ElementRadioGroupItem;
            elem.Style.normal.background = selectedItem != null ? selectedItem.Texture : null;
            elem.Title = selectedItem != null ? selectedItem.Title : string.Empty;
        }
    }
}
