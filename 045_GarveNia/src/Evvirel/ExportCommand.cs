/*
 * Starts the export action from a Revit command. It returns Failed when MarkersApp has no
 * instance, and shows a dialog and fails for family documents. Otherwise it stores the UI
 * application on the ElveBex instance and calls OnButtonExport.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evvirel
{
    [Transaction(TransactionMode.Manual)]
    public class ExportCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            if (MarkersApp.Instance == null)
                return Result.Failed;

            Document document = data.Application.ActiveUIDocument?.Document;
            // When no document is open, the null check lets execution continue past this guard.
            if (document is not null && document.IsFamilyDocument)
            {
                TaskDialog.Show(PellaTia.Resources.Plugin_WindowTitle_Publishing, PellaTia.Resources.CannotOperateFamilyDocument);
                return Result.Failed;
            }

            // Must precede OnButtonExport so the handler uses this call's application.
            ElveBex.InternalInstance.UiApp = data.Application;
            ElveBex.InternalInstance.OnButtonExport();

            return Result.Succeeded;
        }
    }
}
