/*
 * Wraps a Revit document for sheet export and closes it: CloseAndActivatePlaceholder can first
 * open and activate a placeholder file, then relinquishes the document, closes it and sets
 * NeedReload, which stays true afterwards while Document keeps the closed reference.
 */
using Autodesk.Revit.DB;

namespace GarveNia.Sheets.PlansExport
{
    class DocHelper
    {
        public Document Document { get; set; }
        public bool NeedReload { get; private set; }
        public bool IsValid => Document != null && Document.IsValidObject;
        public string DocId => CommonUtils.GetDocId(Document);
        public string DocName => CommonUtils.GetDocName(Document);

        public void CloseAndActivatePlaceholder(string rvtEmptyFile)
        {
            if (!string.IsNullOrEmpty(rvtEmptyFile))
            {
                CommonUtils.UiApplication.OpenAndActivateDocument(rvtEmptyFile);
            }
            
            CommonUtils.RelinquishDocument(Document);
            // Passing false closes the document without saving changes.
            Document.Close(false);
            NeedReload = true;
        }

        public void Close()
        {
            CloseAndActivatePlaceholder(null);
        }
    }
}
