/*
 * Lets the embedded viewer open a markup config as an image, named by the issue title, or an empty
 * string when that is null.
 */
namespace embedded_viewer
{
    public class MarkupViewerItem : IViewerCaller
    {
        private MarkupConfig data;

        public MarkupViewerItem(MarkupConfig data)
        {
            this.data = data;
        }

        public string DocumentName => data.issue.data.Title ?? string.Empty;

        public void ShowIn(IEmbeddedViewer viewer)
        {
            viewer.OpenImg(data, default);
        }
    }
}
