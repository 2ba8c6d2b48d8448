/*
 * Stamp list item contract that adds a category getter to several interfaces.
 */
using ui6;
using static UIHelperShared;

public interface IManageStampListElement : IStampListElement, IDrawable, ui6.IFilterable, ITogglable, IHasToggleState, IExist, IHasMultiSelectedState
{

    StampsCategory GetCategory();
}
