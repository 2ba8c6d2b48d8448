/*
 * Export button that opens the file at pathProp through a temporary copy, using the given filename
 * with extension. Unlike ExportIsCopyModule, it uses the caller's enabled flag as is.
 * hasDocumentPath tracks whether the path is non-empty, and an optional statistic is recorded
 * after each open.
 */
using System.Text.Json.Nodes;
using vim;
using aux;

namespace embedded_viewer
{
    public class ExportIsOpenNative : IExportModule
    {
        public IconButtonConnection conection { get; private set; }

        private IGetEventedProperty<bool> isEnabled;
        private IGetEventedProperty<string> pathProp;
        private IGetEventedProperty<string> filenameWithExtension;

        private EventedProperty<bool> hasDocumentPath;

        private StatActionType? stat;

        public ExportIsOpenNative(IGetEventedProperty<bool> isEnabled, IGetEventedProperty<string> pathProp, IGetEventedProperty<string> filenameWithExtension)
        {
            this.pathProp = pathProp;
            this.isEnabled = isEnabled;
            this.filenameWithExtension = filenameWithExtension;
            Init();
        }

        public void SetStat(StatActionType stat)
        {
            this.stat = stat;
        }

        private void Init()
        {
            hasDocumentPath = new EventedProperty<bool>();
            conection = new IconButtonConnection(isEnabled, hasDocumentPath, HandleExport);

            TypeHelperShared.SetHandlerAndCall(pathProp, HandlePathChanged);
        }

        private void HandlePathChanged(string path)
        {
            hasDocumentPath.Value = !string.IsNullOrEmpty(path);
        }

        private void HandleExport()
        {
            // Reads the path and filename at click time.
            DocumentHelperShared.TryOpenFileViaCDETmp(pathProp.Value, filenameWithExtension.Value);

            if (stat.HasValue)
            {
                Statistics.AddStat(stat.Value);
            }
        }
    }
}
