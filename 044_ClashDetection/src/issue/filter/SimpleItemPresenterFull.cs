/*
 * Shows a filter row whose data is a plain string, used directly as the caption with no
 * localization.
 */
namespace issue.filter
{
    // string
    public class SimpleItemPresenterFull : ui6.ListItemPresenter6<DropdownItemSimple, ListFilterData<string>>, IListFilterItemPresenter<string>
    {
        public bool isExist { get; set; }
        /// <summary>
        /// 32 sits where UserItemPresenterFull passes its 44 elementHeight, and orderString sets
        /// the in-group order.
        /// </summary>
        public SimpleItemPresenterFull(DropdownItemSimple prefab, ListFilterData<string> data) : base(prefab, data, data.orderString, 32)
        {
        }

        public void RefreshFromData(ListFilterData<string> data)
        {
            // Fields are replaced before RefreshLocale, so that call sees the new string.
            this.data = data;
            this.orderInGroup = data.orderString;
            RefreshLocale();
        }

        protected override string GetCaption()
        {
            return this.data.specificData;
        }

        protected override void RefreshView()
        {
            if (!IsViewExist)
            {
                return;
            }

            View.overrideHeight = height;
            // Unlike the color and priority rows, the view gets only the caption and its selected
            // and toggled state.
            View.Refresh(Caption, IsSelected, IsToggled);
        }
    }
}
