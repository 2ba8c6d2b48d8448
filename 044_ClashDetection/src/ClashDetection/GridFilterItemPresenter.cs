/*
 * A list entry for one grid: its caption is the grid's name, and its view shows caption, selected
 * and toggled state together.
 */
using ui6;

namespace ClashDetection
{
    public class GridFilterItemPresenter
        : ListItemPresenter6<DropdownItemSimple, SceneBuilder.GridMem>
    {
        public GridFilterItemPresenter(DropdownItemSimple prefab, SceneBuilder.GridMem data, string orderInGroup) : base(prefab, data, orderInGroup)
        { }

        protected override string GetCaption() => data.name;

        protected override void RefreshView()
        {
            if (View != null)
            {
                View.Refresh(Caption, IsSelected, IsToggled);
            }
        }        
    }
}
