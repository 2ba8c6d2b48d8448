/*
 * A group presenter that can be toggled and has a settable groupId string.
 */
using ui6;

namespace ui.groups_list
{
    public interface IToggleablePresenterInGroup : ICommonPresenterInGroup, IDrawableCustomHeight, IFilterable, IHasHeight, ITogglable
    {
        string groupId { get; set; }
    }
}
