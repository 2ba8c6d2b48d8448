/*
 * Shows one issue-type row. Its caption is the type's name, localized where the type calls for it,
 * and the view is also handed the raw type value.
 */
using issue.type;
namespace issue.filter
{
    // Marker.CustomType
    public class IssueTypeItemPresenterFull : ui6.ListItemPresenter6<IssueTypeDropdownItem, ListFilterData<vim.Marker.CustomType?>>, IListFilterItemPresenter<vim.Marker.CustomType?>
    {
        public bool isExist { get; set; }
        /// <summary>
        /// 32 is passed where UserItemPresenterFull passes its 44 elementHeight, and orderString
        /// sets the in-group order.
        /// </summary>
        public IssueTypeItemPresenterFull(IssueTypeDropdownItem prefab, ListFilterData<vim.Marker.CustomType?> data) : base(prefab, data, data.orderString, 32)
        {
        }

        public void RefreshFromData(ListFilterData<vim.Marker.CustomType?> data)
        {
            // data and orderInGroup are set before RefreshLocale so the refresh uses the new
            // entry.
            this.data = data;
            this.orderInGroup = data.orderString;
            RefreshLocale();
        }

        protected override string GetCaption()
        {
            // When specificData is null, the ?. operator makes the caption null.
            return this.data.specificData?.GetNameLocalizedIfNeeded();
        }

        protected override void RefreshView()
        {
            if (!IsViewExist)
            {
                return;
            }

            // Height is applied before Refresh, so the row uses the size given at construction.
            View.overrideHeight = height;
            View.Refresh(Caption, this.data.specificData, IsSelected, IsToggled);
        }
    }
}
