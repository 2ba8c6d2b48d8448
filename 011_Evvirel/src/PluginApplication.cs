/*
 * Registers AutoCAD commands that hand off to the shared AutocadToBeldelin instance reached
 * through MarkersApp.Instance. Each command returns silently when that instance is null or when
 * operations are not allowed, which happens only in Plant3D with no project open. Export and night
 * schedule also stop on an unsaved document outside Plant3D. Export, project link and issue
 * creation send the current document's info to the service before calling their button handler.
 */
using System.Windows;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Colors;
using DorviLin;

namespace Evvirel
{
    /// <summary>
    /// Class with main commands and settins
    /// </summary>
    public class MarkersApp
    {
        /// <summary>
        /// Forwards to AutocadToBeldelin.Instance on every read, so commands see null until that
        /// instance exists.
        /// </summary>
        static public AutocadToBeldelin Instance
        {
            get { return AutocadToBeldelin.Instance; }
        }
    }
    /// <summary>
    /// Export entrance point
    /// Evvirel 5 plugin commands
    /// </summary>
    public class CommandsAutocad5
    {
        /// <summary>
        /// Only the Plant3D family is restricted, and only to having a Plant3D project open; every
        /// other family is allowed.
        /// </summary>
        private bool IsOperationsAllowed()
        {
            switch (Export.CadFamily)
            {
                case CadFamily.Plant3D:
                    {
                        return P3DUtils.IsPlant3DProjectOpened();
                    }
            }
            return true;
        }
        [CommandMethod("EvvirelExport5", CommandFlags.Redraw)]
        public void EvvirelExport5()
        {
            // Outside Plant3D the document must be saved before export; in Plant3D the saved check
            // is skipped.
            if (MarkersApp.Instance == null || !IsOperationsAllowed() || (Export.CadFamily!= CadFamily.Plant3D &&  Utils.IsDocumentUnsaved()))
            {
                return;
            }
            MarkersApp.Instance.SendDocumentInfoToService(AcadApp.DocumentManager.CurrentDocument);
            MarkersApp.Instance.OnButtonExport();
        }

        [CommandMethod("ProjectLink5", CommandFlags.Redraw)]
        public void ProjectLink5()
        {
            if (MarkersApp.Instance == null || !IsOperationsAllowed())
            {
                return;
            }
            MarkersApp.Instance.SendDocumentInfoToService(AcadApp.DocumentManager.CurrentDocument);
            MarkersApp.Instance.OnButtonProjectLink();
        }

        [CommandMethod("CreateIssue5", CommandFlags.Redraw)]
        public void CreateIssue5()
        {
            if (MarkersApp.Instance == null || !IsOperationsAllowed())
            {
                return;
            }
            MarkersApp.Instance.SendDocumentInfoToService(AcadApp.DocumentManager.CurrentDocument);
            // The issue is tied to the implied pick-first selection. When the prompt has no value,
            // the marker selection is set to null rather than to an empty array.
            PromptSelectionResult prompt = AcadApp.DocumentManager.MdiActiveDocument.Editor.SelectImplied();
            MarkersApp.Instance.MarkerSelection = prompt.Value == null ? null : prompt.Value.GetObjectIds();
            MarkersApp.Instance.OnButtonNewIssue();
        }

        [CommandMethod("SHOWISSUESTRACKER5", CommandFlags.Redraw)]
        public void SHOWISSUESTRACKER5()
        {
            if (MarkersApp.Instance == null || !IsOperationsAllowed())
            {
                return;
            }
            // Activates the issues tracker through the service client's app master, which this
            // command expects to be an AppCadMasterClient.
            var m = ServiceClient.Singleton.appMaster as AppCadMasterClient;
            m.CmdActivate();
        }

        [CommandMethod("UNDOISOLATE5", CommandFlags.Redraw)]
        public void UNDOISOLATE5()
        {
            if (MarkersApp.Instance == null || !IsOperationsAllowed())
            {
                return;
            }
            MarkersApp.Instance.OnButtonUndoIsolate();
        }
        /// <summary>
        /// Registered as transparent, so AutoCAD can run it while another command is active. It
        /// follows the same saved-document rule as export.
        /// </summary>
        [CommandMethod("NightSchedule5", CommandFlags.Transparent)]
        public void NightSchedule5()
        {
            if (MarkersApp.Instance == null || !IsOperationsAllowed() || (Export.CadFamily != CadFamily.Plant3D && Utils.IsDocumentUnsaved()))
            {
                return;
            }
            MarkersApp.Instance.OnButtonNight();
        }

    }
}
