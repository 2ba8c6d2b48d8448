// The documents gallery (DocumentsGallery2) as a context other parts hold; no line of the tree calls a
// member through it, so it declares none.
namespace documents.v2
{
    public interface IDocumentGalleryContext
    {
    }
}
