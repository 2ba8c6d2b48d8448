/*
 * Opens a sheet revision in the embedded viewer with the given view type. Its name is the cde
 * entry's name, or the sheet document's full name when that is null.
 */
using aux;
using ralveto;

namespace embedded_viewer
{
    public class Sheet2dViewerCaller : IViewerCaller
    {
        private NN<SheetRevision> data;
        private SheetViewType viewType;

        public Sheet2dViewerCaller(NN<SheetRevision> data, SheetViewType viewType)
        {
            this.data = data;
            this.viewType = viewType;
        }

        public string DocumentName => data.nn.cde?.GetName() ?? data.nn.sheetDoc.nn.GetFullName();

        void IViewerCaller.ShowIn(IEmbeddedViewer viewer)
        {
            viewer.OpenSheet(data, default, viewType);
        }
    }
}
