// Written from its callers: the editor a markup edit mode works in (IContext, GUICreateIssueMarkup);
// HoverCursorComponent finds the markup under the mouse through it.
namespace markup.create
{
    public interface IManagerEditMode<T> : IMarkupMouseTransformer, IGetFrontMarkup<T> where T : class, IDrawbleMarkup
    {
    }
}
