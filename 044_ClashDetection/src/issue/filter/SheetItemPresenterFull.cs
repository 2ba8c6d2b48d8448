/*
 * Shows one sheet row. It uses the sheet's own caption, except for the special current-sheet
 * entry, which takes a localized label instead.
 */
namespace issue.filter
{
    // SheetData
    public class SheetItemPresenterFull : ui6.ListItemPresenter6<DropdownItemSimple, ListFilterData<SheetData>>, IListFilterItemPresenter<SheetData>
    {
        public bool isExist { get; set; }
        /// <summary>
        /// 32 sits in the slot where UserItemPresenterFull passes its 44 elementHeight.
        /// </summary>
        public SheetItemPresenterFull(DropdownItemSimple prefab, ListFilterData<SheetData> data) : base(prefab, data, data.orderString, 32)
        {
        }

        public void RefreshFromData(ListFilterData<SheetData> data)
        {
            // Data and order are updated before RefreshLocale so the caption is rebuilt from the
            // new entry.
            this.data = data;
            this.orderInGroup = data.orderString;
            RefreshLocale();
        }

        protected override string GetCaption()
        {
            // This is matched by id, not by caption, so the current-sheet entry's label comes from
            // UserText and specificData.caption is never read for it.
            if (this.data.id == "_Current_Sheet_Key_")
            {
                return aux.UserText.CurrentSheet;
            }
            else
            {
                return this.data.specificData.caption;
            }
        }

        protected override void RefreshView()
        {
            if (!IsViewExist)
            {
                return;
            }

            // Height is applied before the view refresh, and the refresh is skipped above when
            // there is no view.
            View.overrideHeight = height;
            View.Refresh(Caption, IsSelected, IsToggled);
        }
    }
}
