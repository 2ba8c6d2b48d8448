/*
 * List row presenter that adds a group id, an order-in-group string and a cached caption to the
 * selectable, toggleable base.
 */
using aux;
using ui.groups_list;

namespace ui6
{
    public abstract class ListItemPresenter<VIEW, DATA>: SelectableToggleablePresenter<VIEW, DATA>, IListItemPresenter<DATA>
        where VIEW : class, IViewPrefab, IHasHeight, IClickable
    {
        public string groupId { get; set; }
        public string orderInGroup { get; set; }

        public string Caption { get; private set; }

        protected abstract string GetCaption();

        public ListItemPresenter(VIEW prefab, DATA data, string orderInGroup, float height): base(data, prefab, height)
        {
            this.orderInGroup = orderInGroup;
            
            // GetCaption runs from this constructor, before any derived constructor body, so
            // overrides may rely only on what the base constructors set; groupId is still null
            // during this call.
            RefreshLocale();

            groupId = string.Empty;
        }

        public void RefreshLocale()
        {
            // Call again after a locale change to recompute the caption and redraw the view.
            Caption = GetCaption();
            
            RefreshView();
        }
    }
}
