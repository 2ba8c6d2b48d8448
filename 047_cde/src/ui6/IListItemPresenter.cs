/*
 * Bundles list item roles and adds a method to refresh localized text.
 */
using ui.groups_list;

namespace ui6
{

    public interface IListItemPresenter:IToggleablePresenterInGroup, IDrawableCustomHeight, ISelectable, IHasCaption,IClickable
    {
        void RefreshLocale();
    }

}
