/*
 * Export button that copies the file at pathProp to a location chosen in a save-as dialog. The
 * button's enabled flag requires both the caller's flag and a standalone run. hasDocumentPath
 * tracks whether the path is non-empty. An optional statistic is recorded after each export.
 */
using aux;
using System.Text.Json.Nodes;
using vim;

namespace embedded_viewer
{
    public class ExportIsCopyModule : IExportModule
    {
        public IconButtonConnection conection { get; private set; }

        private IGetEventedProperty<bool> isEnabled;
        private IGetEventedProperty<string> pathProp;
        private IGetEventedProperty<string> defaultFileName;

        private EventedProperty<bool> hasDocumentPath;

        private StatActionType? stat;

        public ExportIsCopyModule(IGetEventedProperty<bool> isEnabled, IGetEventedProperty<string> pathProp, IGetEventedProperty<string> defaultFileName)
        {
            this.pathProp = pathProp;
            this.isEnabled = new AllTrueProps(isEnabled, RuntimePropertiesShared.IsStandalone);
            this.defaultFileName = defaultFileName;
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

            // Hooks HandlePathChanged to pathProp so hasDocumentPath follows the path.
            TypeHelperShared.SetHandlerAndCall(pathProp, HandlePathChanged);
        }

        private void HandlePathChanged(string path)
        {
            hasDocumentPath.Value = !string.IsNullOrEmpty(path);
        }

        private void HandleExport()
        {
            // Reads the path and name at click time, not at construction.
            TypeHelperShared.ShowSaveAsDialogueAndCopy(pathProp.Value, defaultFileName.Value);

            if (stat.HasValue)
            {
                Statistics.AddStat(stat.Value);
            }
        }
    }
}
