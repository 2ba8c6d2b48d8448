/*
 * Shows one stamp row made of an abbreviation badge, a color and a caption. One fixed abbr value
 * marks a catch-all entry, which gets a localized caption and the "..." badge.
 */
namespace issue.filter
{
    // StampData
    public class StampItemPresenterFull : ui6.ListItemPresenter6<StampDropdownItem, ListFilterData<StampData>>, IListFilterItemPresenter<StampData>
    {
        public bool isExist { get; set; }
        private const string AnyStampAbbr = "...";
        
        /// <summary>
        /// 32 sits where UserItemPresenterFull passes its 44 elementHeight, and orderString sets
        /// the in-group order.
        /// </summary>
        public StampItemPresenterFull(StampDropdownItem prefab, ListFilterData<StampData> data) : base(prefab, data, data.orderString, 32)
        {
        }

        public void RefreshFromData(ListFilterData<StampData> data)
        {
            // Data and order are replaced before RefreshLocale so the caption follows the new
            // stamp.
            this.data = data;
            this.orderInGroup = data.orderString;
            RefreshLocale();
        }

        protected override string GetCaption()
        {
            var text = this.data.specificData.text;
            // Either test is enough to localize the caption: the text equals "<Any stamp>", or
            // abbr equals the fixed value. Any other stamp text is shown as written.
            return text == "<Any stamp>" || this.data.specificData.abbr == "78f63fa3-0bfa-44ec-928f-5c92bab647f2"
                ? aux.UserText.GetLocalizedString(text)
                : text;
        }

        protected override void RefreshView()
        {
            if (!IsViewExist)
            {
                return;
            }

            View.overrideHeight = height;

            var abbreviation = this.data.specificData.abbr;

            // The same fixed abbr value is checked as in GetCaption; that entry shows AnyStampAbbr
            // rather than its raw abbr.
            if (abbreviation == "78f63fa3-0bfa-44ec-928f-5c92bab647f2")
            {
                abbreviation = AnyStampAbbr;
            }
            
            // Stamps with no color fall back to ColorsDef.wb_def, so the view always receives a
            // color.
            var color = this.data.specificData.color != null
                ? ColorsDef.ConvertToColor(this.data.specificData.color.Value)
                : ColorsDef.wb_def;
            View.Refresh(abbreviation, color, Caption, IsSelected, IsToggled);
        }
    }
}
