/*
 * A presenter in a grouped list that is drawable, filterable, has a height, and gives its order in
 * the group as a string.
 */
using ui6;

namespace ui.groups_list
{
    public interface ICommonPresenterInGroup: IDrawableCustomHeight, IFilterable, IHasHeight
    {
        string orderInGroup { get; }
    }
}
