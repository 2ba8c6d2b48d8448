/*
 * Shows a filter row for LocalizableData, whose caption is either used as it stands or treated as
 * a localization key, depending on the entry's flag.
 */
namespace issue.filter
{
    // LocalizableData
    public class SimpleLocalizableItemPresenterFull : ui6.ListItemPresenter6<DropdownItemSimple, ListFilterData<LocalizableData>>, IListFilterItemPresenter<LocalizableData>
    {
        public bool isExist { get; set; }
        /// <summary>
        /// 32 sits where UserItemPresenterFull passes its 44 elementHeight.
        /// </summary>
        public SimpleLocalizableItemPresenterFull(DropdownItemSimple prefab, ListFilterData<LocalizableData> data) : base(prefab, data, data.orderString, 32)
        {
        }

        public void RefreshFromData(ListFilterData<LocalizableData> data)
        {
            // Data is swapped before RefreshLocale so the caption can be re-derived from it.
            this.data = data;
            this.orderInGroup = data.orderString;
            RefreshLocale();
        }

        protected override string GetCaption()
        {
            var specificData = this.data.specificData;
            // When shouldLocalize is true, caption is a key passed to UserText; when it is false,
            // the same field is displayed as it stands.
            return specificData.shouldLocalize ? aux.UserText.GetLocalizedString(specificData.caption) : specificData.caption;
        }

        protected override void RefreshView()
        {
            if (!IsViewExist)
            {
                return;
            }

            View.overrideHeight = height;
            // Only the caption and its selected and toggled state reach the view.
            View.Refresh(Caption, IsSelected, IsToggled);
        }
    }
}
