/*
 * Shows one priority row. The caption is looked up from the entry's localization key, and the view
 * also receives the priority value itself.
 */
namespace issue.filter
{
    // IssuePriorityData
    public class PriorityItemPresenterFull : ui6.ListItemPresenter6<PriorityDropdownItem, ListFilterData<IssuePriorityData>>, IListFilterItemPresenter<IssuePriorityData>
    {
        public bool isExist { get; set; }
        /// <summary>
        /// 32 fills the slot where UserItemPresenterFull passes its elementHeight of 44, and
        /// orderString becomes the in-group order.
        /// </summary>
        public PriorityItemPresenterFull(PriorityDropdownItem prefab, ListFilterData<IssuePriorityData> data) : base(prefab, data, data.orderString, 32)
        {
        }

        public void RefreshFromData(ListFilterData<IssuePriorityData> data)
        {
            // The new data is stored before RefreshLocale so that call works on it.
            this.data = data;
            this.orderInGroup = data.orderString;
            RefreshLocale();
        }

        protected override string GetCaption()
        {
            // The caption text is never taken from the data directly; it always goes through
            // UserText by key.
            return aux.UserText.GetLocalizedString(this.data.specificData.localizationKey);
        }

        protected override void RefreshView()
        {
            if (!IsViewExist)
            {
                return;
            }
            
            View.overrideHeight = height;
            // The priority value is handed to the view separately from the caption.
            View.Refresh(this.data.specificData.priority, Caption, IsSelected, IsToggled);
        }
    }
}
