/*
 * Presents one color option in a filter list, with the localized color name as its caption and a
 * swatch made from the same enum value.
 */
namespace issue.filter
{
    // ColorTypeEnum
    public class ColorItemPresenterFull : ui6.ListItemPresenter6<ColorDropdownItem, ListFilterData<vim.ColorTypeEnum>>, IListFilterItemPresenter<vim.ColorTypeEnum>
    {
        public bool isExist { get; set; }
        /// <summary>
        /// The 32 sits in the base-constructor slot where UserItemPresenterFull passes its
        /// elementHeight of 44, and orderString becomes the in-group order.
        /// </summary>
        public ColorItemPresenterFull(ColorDropdownItem prefab, ListFilterData<vim.ColorTypeEnum> data) : base(prefab, data, data.orderString, 32)
        {
        }

        public void RefreshFromData(ListFilterData<vim.ColorTypeEnum> data)
        {
            // data and orderInGroup are replaced before RefreshLocale, so that call sees the new
            // entry.
            this.data = data;
            this.orderInGroup = data.orderString;
            RefreshLocale();
        }

        protected override string GetCaption()
        {
            return MarkersHelperShared.GetLocalizedColorName(this.data.specificData);
        }

        protected override void RefreshView()
        {
            // The method does nothing while no view exists, which keeps it safe to call before the
            // row has been drawn.
            if (!IsViewExist)
            {
                return;
            }

            View.overrideHeight = height;

            var type = this.data.specificData;
            // ColorsDef turns the enum into the actual color that is drawn next to the caption.
            View.Refresh(ColorsDef.ConvertToColor(type), Caption, IsSelected, IsToggled);
        }
    }
}
