/*
 * Shows one status row. The caption is the status name, localized where needed, and the raw status
 * name is passed to the view as well.
 */
namespace issue.filter
{
    // Marker.CustomStatus
    public class StatusItemPresenterFull : ui6.ListItemPresenter6<CustomStatusDropdownItem, ListFilterData<vim.Marker.CustomStatus?>>, IListFilterItemPresenter<vim.Marker.CustomStatus?>
    {
        public bool isExist { get; set; }
        /// <summary>
        /// 32 sits where UserItemPresenterFull passes its 44 elementHeight.
        /// </summary>
        public StatusItemPresenterFull(CustomStatusDropdownItem prefab, ListFilterData<vim.Marker.CustomStatus?> data) : base(prefab, data, data.orderString, 32)
        {
        }

        public void RefreshFromData(ListFilterData<vim.Marker.CustomStatus?> data)
        {
            // Data and order are stored before RefreshLocale so the new status is used.
            this.data = data;
            this.orderInGroup = data.orderString;
            RefreshLocale();
        }

        protected override string GetCaption()
        {
            // A null status yields a null caption through the ?. operator.
            return this.data.specificData?.GetNameLocalizedIfNeeded();
        }

        protected override void RefreshView()
        {
            if (!IsViewExist)
            {
                return;
            }

            View.overrideHeight = height;
            // For a null status, the ?. operator passes a null Name to the view, alongside the
            // possibly localized caption.
            View.Refresh(this.data.specificData?.Name, Caption, IsSelected, IsToggled);
        }
    }
}
