using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PellaTia;
using Service.Common.Contracts;

namespace Evvirel
{
    /// <summary>
    /// Activate Evvirel Export Button
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ActivateCommand : IExternalCommand
    {
        /// <summary>
        /// Start function for Evvirel Export Button
        /// </summary>
        /// <param name="data">Input parameter from Revit</param>
        /// <param name="msg">Output message</param>
        /// <param name="elements">Amount of Revit ElementSets to show in message</param>
        /// <returns>Revit result to run or not to run Export</returns>
        public Result Execute(ExternalCommandData data,
            ref string msg, ElementSet elements)
        {
            // Every command fails quietly when the application instance is not initialised.
            if (MarkersApp.Instance == null)
            {
                return Result.Failed;
            }

            // Family documents are rejected with a dialog because the commands work only on
            // project documents.
            if (data.Application.ActiveUIDocument?.Document is {IsFamilyDocument: true})
            {
                TaskDialog.Show(Resources.IssueTracker, Resources.CannotOperateFamilyDocument);
                return Result.Failed;
            }

            // The current UIApplication is stored before dispatch so the handlers act on the
            // session that ran the command.
            ElveBex.InternalInstance.UiApp = data.Application;
            ElveBex.OnButtonActivate();

            return Result.Succeeded;
        }
    }
    /// <summary>
    /// Upload in Evvirel button.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ExportCommand : IExternalCommand
    {
        /// <summary>
        /// Start function for Export Button.
        /// </summary>
        /// <param name="data">Input parameter from Revit</param>
        /// <param name="msg">Output message</param>
        /// <param name="elements">Amount of Revit ElementSets to show in message</param>
        /// <returns>Revit result to run or not to run Export.</returns>
        public Result Execute(ExternalCommandData data,
            ref string msg, ElementSet elements)
        {
            if (MarkersApp.Instance == null)
            {
                return Result.Failed;
            }

            if (data.Application.ActiveUIDocument?.Document is {IsFamilyDocument: true})
            {
                TaskDialog.Show(Resources.Plugin_WindowTitle_Publishing, Resources.CannotOperateFamilyDocument);
                return Result.Failed;
            }

            ElveBex.InternalInstance.UiApp = data.Application;
            ElveBex.InternalInstance.OnButtonExport();

            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Project Linking button.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class LinkCommand : IExternalCommand
    {
        /// <summary>
        /// Start function for Project Linking Button.
        /// </summary>
        /// <param name="data">Input parameter from Revit</param>
        /// <param name="msg">Output message</param>
        /// <param name="elements">Amount of Revit ElementSets to show in message</param>
        /// <returns>Revit result to run or not to run.</returns>
        public Result Execute(ExternalCommandData data,
            ref string msg, ElementSet elements)
        {
            if (MarkersApp.Instance == null)
            {
                return Result.Failed;
            }

            if (data.Application.ActiveUIDocument?.Document is {IsFamilyDocument: true})
            {
                TaskDialog.Show(Resources.LinkSettings, Resources.CannotOperateFamilyDocument);
                return Result.Failed;
            }

            ElveBex.InternalInstance.UiApp = data.Application;
            ElveBex.OnButtonProjectLink();

            return Result.Succeeded;
        }
    }

    /// <summary>
    /// New issue button
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class NewIssueCommand : IExternalCommand
    {
        /// <summary>
        /// Start function for New issue Button.
        /// </summary>
        /// <param name="data">Input parameter from Revit</param>
        /// <param name="msg">Output message</param>
        /// <param name="elements">Amount of Revit ElementSets to show in message</param>
        /// <returns>Revit result to run or not to run.</returns>
        public Result Execute(ExternalCommandData data,
            ref string msg, ElementSet elements)
        {
            if (MarkersApp.Instance == null)
            {
                return Result.Failed;
            }

            if (data.Application.ActiveUIDocument?.Document is {IsFamilyDocument: true})
            {
                TaskDialog.Show(Resources.Menu_NewIssue, Resources.CannotOperateFamilyDocument);
                return Result.Failed;
            }

            ElveBex.InternalInstance.UiApp = data.Application;
            ElveBex.InternalInstance.OnButtonNewIssue();

            return Result.Succeeded;
        }
    }
}
