/*
 * A drawable part carries an Id and writes its render data into a MarkupData passed by ref.
 */
namespace markup
{
    public interface IVectorMarkupDrawablePart
    {
        int  Id { get; }
        void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data);
    }
}
