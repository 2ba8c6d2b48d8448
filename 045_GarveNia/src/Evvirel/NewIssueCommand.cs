/*
 * Starts a new issue from a Revit command. It fails silently without a MarkersApp instance and
 * with a dialog for family documents; otherwise it stores the UI application on the ElveBex
 * instance and calls OnButtonNewIssue.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evvirel
{
    [Transaction(TransactionMode.Manual)]
    public class NewIssueCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
        {
            if (MarkersApp.Instance == null)
                return Result.Failed;

            Document document = data.Application.ActiveUIDocument?.Document;
            // Without an open document this check passes and the command still proceeds.
            if (document is not null && document.IsFamilyDocument)
            {
                TaskDialog.Show(PellaTia.Resources.Menu_NewIssue, PellaTia.Resources.CannotOperateFamilyDocument);
                return Result.Failed;
            }

            // Assigned before the handler so it works on this call's application.
            ElveBex.InternalInstance.UiApp = data.Application;
            ElveBex.InternalInstance.OnButtonNewIssue();

            return Result.Succeeded;
        }
    }
}
