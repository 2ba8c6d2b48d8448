// Written from its callers: the rows a custom-height list shows (ElementsHolderCustom, RowHolder).
namespace ui6
{
    public interface IElementsHolderCustom : IElementsHolderGeneric<IDrawableCustomHeight>
    {
    }
}
