/*
 * Two Revit commands share one flow: each fails when no exporter instance exists, refuses family
 * documents with a dialog, then stores the calling UI application on the shared ElveBex instance
 * and runs one of its button handlers (new issue or night export). MarkersApp exposes that same
 * static instance through the ICadExporter interface, which the commands use as their readiness
 * check.
 */
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using DorviLin;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using View = Autodesk.Revit.DB.View;
using PellaTia;
using Element = Autodesk.Revit.DB.Element;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using Transaction = Autodesk.Revit.DB.Transaction;

namespace Evvirel
{
   /// <summary>
   ///   Command to create a new issue
   /// </summary>
   [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
   public class NewIssueCommand : IExternalCommand
   {
      public Result Execute(ExternalCommandData data, ref string msg,
                            ElementSet elements)
      {
         if (MarkersApp.Instance == null)
            return Result.Failed;

         // With no open document this is null, and the check below then lets the command proceed
         // to the handler.
         var activeDoc = data.Application.ActiveUIDocument?.Document;

         if (activeDoc != null && activeDoc.IsFamilyDocument)
         {
            TaskDialog.Show(Resources.Menu_NewIssue, Resources.CannotOperateFamilyDocument);
            return Result.Failed;
         }

         // UiApp is assigned before the handler runs so it works against the application passed in
         // this call.
         ElveBex.InternalInstance.UiApp = data.Application;
         ElveBex.InternalInstance.OnButtonNewIssue();
         return Result.Succeeded;
      }
   }

   /// <summary>
   ///   Command to create a night export
   /// </summary>
   [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
   public class NightCommand : IExternalCommand
   {
      public Result Execute(ExternalCommandData data, ref string msg,
                            ElementSet elements)
      {
         if (MarkersApp.Instance == null)
            return Result.Failed;

         var activeDoc = data.Application.ActiveUIDocument?.Document;

         if (activeDoc != null && activeDoc.IsFamilyDocument)
         {
            TaskDialog.Show(Resources.ExportScheduler, Resources.CannotOperateFamilyDocument);
            return Result.Failed;
         }

         ElveBex.InternalInstance.UiApp = data.Application;
         ElveBex.InternalInstance.OnButtonNightExport();
         return Result.Succeeded;
      }
   }

   public class MarkersApp : ElveBex
   {
      public static ICadExporter Instance
      {
         get
         {
            // Returns the inherited static instance unchanged; the commands treat null here as not
            // ready.
            return (InternalInstance);
         }
      }
   }
}
