/*
 * A group presenter that can refresh itself from a Group; the listed base interfaces repeat ones
 * ICommonPresenterInGroup already brings.
 */
using ui6;

namespace ui.groups_list
{
    public interface IDelimeterInGroup : ICommonPresenterInGroup, IDrawableCustomHeight, IFilterable, IHasHeight
    {
        void Refresh(Group group);
    }
}
