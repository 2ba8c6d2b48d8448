namespace ui6
{
    /// <summary>
    /// A list item that is built on demand and takes its own height in the list.
    /// </summary>
    public interface IDrawableCustomHeight : IDrawable, IHasHeight
    {
    }

    /// <summary>
    /// A list item that is built on demand and takes its own width and height, e.g. a cell of a row.
    /// </summary>
    public interface IDrawableCustomSize : IDrawable, IHasWidth, IHasHeight
    {
    }
}
