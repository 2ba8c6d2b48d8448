/*
 * Represents one zone in a dropdown list. The zone string is both the data and the caption, and
 * the view refresh is skipped while no view is bound.
 */
using ui6;

namespace ClashDetection.ResultsPanel
{
    public class ZoneFilterItemPresenter : ListItemPresenter6<DropdownItemSimple, string>
    {
        public ZoneFilterItemPresenter(DropdownItemSimple prefab, string data, string orderInGroup)
            : base(prefab, data, orderInGroup, -1f)
        {
        }

        protected override string GetCaption() => data;
        protected override void RefreshView()
        {
            if (View != null)
                View.Refresh(Caption, IsSelected, IsToggled);
        }
    }
}
