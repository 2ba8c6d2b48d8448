/*
 * Extends CustomHeightListBuilder5 with settable padding and spacing. Each setter writes the
 * inherited field, and each getter still reads the base property. GroupsComponent sets PaddingTop
 * to make room for its add button.
 */
using ui6;

namespace ClashDetection.GroupingPopupComponents
{
    public class CustomHeightListBuilder5WithEditableOffsets : CustomHeightListBuilder5
    {
        public new int PaddingTop
        {
            get { return base.PaddingTop; }
            set { top = value; }
        }

        public new int PaddingBottom
        {
            get { return base.PaddingBottom; }
            set { bottom = value; }
        }

        public new int Spacing
        {
            get { return base.Spacing; }
            set { spacing = value; }
        }
    }
}
