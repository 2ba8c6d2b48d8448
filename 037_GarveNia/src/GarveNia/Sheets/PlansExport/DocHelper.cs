/*
 * Wraps a Revit document for the export steps. IsValid, DocId and DocName read from the held
 * Document. Closing it discards unsaved changes, releases it through
 * CommonUtils.RelinquishDocument and sets NeedReload, which tells the caller the Document
 * reference can no longer be used.
 */
using Autodesk.Revit.DB;
using GarveNia;

namespace GarveNia.Sheets.PlansExport
{
    internal class DocHelper
    {
        public Document Document { get; set; }
        public bool NeedReload { get; private set; }

        public bool IsValid => Document is { IsValidObject: true };

        public string DocId => CommonUtils.GetDocId(Document);

        public string DocName => CommonUtils.GetDocName(Document);

        /// <summary>
        /// When a placeholder path is given, it is opened and activated first, so the document
        /// being closed is no longer the active one. Close passes null and skips that step.
        /// </summary>
        public void CloseAndActivatePlaceholder(string rvtEmptyFile)
        {
            if (!string.IsNullOrEmpty(rvtEmptyFile)) CommonUtils.UiApplication.OpenAndActivateDocument(rvtEmptyFile);
            CommonUtils.RelinquishDocument(Document);
            Document.Close(false);
            NeedReload = true;
        }

        public void Close()
        {
            CloseAndActivatePlaceholder(null);
        }
    }
}
