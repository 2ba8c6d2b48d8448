/*
 * One row in the issue type list at a fixed height of 32. It shows the possibly localized name of
 * the custom type found for its string.
 */
using info;
using ui6;

namespace issue.status
{
    public sealed class IssueTypePresenter : ListItemPresenter6<CustomTypeDropdownItem, string>
    {
        public const int VIEW_HEIGHT = 32;

        public IssueTypePresenter(CustomTypeDropdownItem prefab, string data, string order) : base(prefab, data, order, VIEW_HEIGHT)
        {
        }

        protected override string GetCaption()
        {
            // An unknown type name gives a null caption.
            if (CustomStatusHelper.GetCustomTypeByName(data) is not { } customType)
            {
                return null;
            }
                
            return CustomStatusHelper.GetNameLocalizedIfNeeded(ref customType);
        }

        protected override void RefreshView()
        {
            if (View != null)
            {
                // The view receives the presenter's height before it shows the name and selection.
                View.overrideHeight = height;
                View.Refresh(data, IsSelected);
            }
        }
    }
}
