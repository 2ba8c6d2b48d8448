// Written from its callers: the elements a same-height list draws (DrawableElementsHolder).
namespace ui6
{
    public interface IDrawableElementsHolder : IElementsHolderGeneric<IDrawable>
    {
    }
}
