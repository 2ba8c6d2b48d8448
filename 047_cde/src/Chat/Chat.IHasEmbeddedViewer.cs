// Written from its callers: a chat item that may open an attachment in the embedded viewer
// (EmbeddedViewer collects the callers of an issue's comments).
using embedded_viewer;

namespace Chat
{
    public interface IHasEmbeddedViewer
    {
        IAttachmentViewerCaller TryGetEmbeddedViewerCaller();
    }
}
