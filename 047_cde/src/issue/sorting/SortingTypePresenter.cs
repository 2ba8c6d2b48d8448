/*
 * Toggleable list item for one sorting type; it shows the toggle state and the type's localized
 * caption whenever a view exists.
 */
using ui6;

namespace issue.sorting
{
    public class SortingTypePresenter : ToggleablePresenter<ISortingTypeView, SortingType>
    {
        public string Caption { get; private set; }
        public SortingTypePresenter(SortingType data, ISortingTypeView prefab, float height) :
            base(data, prefab, height)
        {
            // Caption is filled here so the factory can sort the new items by it at once.
            RefreshLocale();
        }
        
        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                View.SetState(IsToggled);
                View.SetText(Caption);
            }
        }

        /// <summary>
        /// Recomputes the caption for the current language and redraws the view if one exists.
        /// </summary>
        public void RefreshLocale()
        {
            Caption = data.GetCaption();
            RefreshView();
         }
    }
}
