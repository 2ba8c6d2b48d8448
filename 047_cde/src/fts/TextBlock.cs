/*
 * Pairs an end index into extracted text with a VectorDocumentProcessor bounding box.
 */
namespace fts;

public struct TextBlock
{
    public int idxTextEnd;
    public VectorDocumentProcessor.BBox bbox;
}
