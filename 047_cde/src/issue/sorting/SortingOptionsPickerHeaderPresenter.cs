/*
 * Presenter for the picker header row. It stores the caption itself, so the caption can be set
 * before a view exists and is written into the view whenever RefreshView runs with one present.
 * The row height comes from the prefab.
 */
using ui6;

namespace issue.sorting
{
    public class SortingOptionsPickerHeaderPresenter<T> : CustomHeightPresenter<T>, ISortingOptionsPickerHeaderPresenter where T : class, ISortingOptionsPickerHeader
    {
        private string caption;

        public SortingOptionsPickerHeaderPresenter(T prefab): base(prefab, prefab.Height)
        {
        }

        public void SetCaption(string caption)
        {
            this.caption = caption;
            RefreshView();
        }
        
        /// <summary>
        /// Does nothing without a view; the stored caption is applied on a later refresh.
        /// </summary>
        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                View.SetCaption(caption);
            }
        }

        /// <summary>
        /// The header view raises no events, so there is nothing to hook.
        /// </summary>
        protected override void SubscribeForView()
        {
        }

        protected override void UnsubscribeFromView()
        {
        }
    }
}
