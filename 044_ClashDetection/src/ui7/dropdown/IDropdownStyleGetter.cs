// Written from its callers: the component a dropdown element view passes its selection and style to (DropdownElementStyleController).
using AppProfiler;

namespace ui7.dropdown
{
    public interface IDropdownStyleGetter
    {
        void SetDropdownStyle(DropdownOptions.StyleEnum style);
        void SetSelected(bool isSelected);
    }
}
