/*
 * Produces IFC files from the open model for the project export that Export starts: IFC2X3 by
 * inserting an ExportIFC plugin component, and IFC4 through the Operation IFC4 export calls. Both
 * methods write to a file in the temp folder named after the model, add all of the model's
 * reference models to Export's shared list and, on success, register the file path through
 * Export.GetIFCModels. Progress is indeterminate for the whole run and is stopped in finally. Each
 * method returns the progress bar's cancel flag, or false after a logged exception.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using Tekla.Structures.Model.UI;
using amazon.lib;
using vim;

namespace Evvirel
{
    class ExportIFC
    {
        readonly ExportArgs exportArgs;

        public ExportIFC(ExportArgs _exportArgs) {
            this.exportArgs = _exportArgs;
        }

        public bool IFCExport() {
            try {
                Export.ExportProgress.StartIndeterminateExport();
                Export.ExportProgress.SetInfo("Export IFC2X3", true);

                Model model = new Model();
                var objectEnum = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
                // CreateAll becomes 1 when nothing is selected or only_selected is off, and 0 when
                // only the selection should be exported.
                int export_components_only = (objectEnum.GetSize() == 0 || !exportArgs.only_selected) ? 1 : 0;

                ArrayList selectedObjects = new ArrayList();
                while (objectEnum.MoveNext()) {
                    var item = objectEnum.Current;
                    if (item != null)
                        selectedObjects.Add(item);
                }
                // The component input is a single origin point plus every selected object.
                var input = new ComponentInput();
                input.AddOneInputPosition(new Point(0, 0, 0));
                input.AddInputObjects(selectedObjects);
                

                // model path
                var modelInfo = model.GetInfo();
                // The path has no extension here, for example a model named Bridge.db1 gives
                // Bridge in the temp folder, and after a successful insert it is registered as
                // Bridge.ifc.
                var pathInTmpDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(modelInfo.ModelName));

                objectEnum = model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(ReferenceModel) });
                while (objectEnum.MoveNext())
                {
                    Export.GetReferenceModels().Add((ReferenceModel)objectEnum.Current);
                }


                var component = new Tekla.Structures.Model.Component(input);
                component.Name = "ExportIFC";
                component.Number = -100000;
                component.SetAttribute("OutputFile", pathInTmpDir);
                component.SetAttribute("OutputFile", pathInTmpDir);
                component.SetAttribute("Format", 0);
                component.SetAttribute("ExportType", 1);
                // Only the file name of the external property set is passed, and only when that
                // file exists.
                exportArgs.export_params.settings_dictionary.TryGetValue("EXTERNAL_PROPERTY_SET", out string externalPsPath);
                if (externalPsPath != null && File.Exists(externalPsPath)) {
                    component.SetAttribute("AdditionalPSets", Path.GetFileName(externalPsPath));
                }
                component.SetAttribute("CreateAll", export_components_only);
                component.SetAttribute("Assemblies", 1);
                component.SetAttribute("Bolts", 1);
                component.SetAttribute("Welds", 0);
                component.SetAttribute("SurfaceTreatments", 1);
                component.SetAttribute("BaseQuantities", 1);
                // Grid export follows the same grids option as the VIM path.
                component.SetAttribute("GridExport", exportArgs.export_params.grids ? 1 : 0);
                component.SetAttribute("ReinforcingBars", 1);
                component.SetAttribute("PourObjects", 1);
                component.SetAttribute("LayersNameAsPart", 1);
                component.SetAttribute("PLprofileToPlate", 1);
                component.SetAttribute("ExcludeSnglPrtAsmb", 0);
                component.SetAttribute("SpatialHierarchy", 1);
                int locationFromOrg = 0;
                component.SetAttribute("LocsFromOrganizer", locationFromOrg);

                Export.ExportProgress.Begin("Writing the IFC-Model");
                // A failed insert is only logged, no path is registered, and the method still
                // returns the cancel flag.
                if (!component.Insert()) {
                    Log.Write("Insert IFC export component failed");
                }
                else {
                    Export.GetIFCModels().Add(pathInTmpDir + ".ifc");
                    Export.ExportProgress.Begin("Export the IFC-Model finished");
                    Log.Write("Export the IFC-Model finished: {0}", pathInTmpDir + ".ifc");
                }
            }
            catch (System.Exception exc) {
                Log.Write(" Exception occurred during: Insert IFC export component {0}", exc.ToString());
                return false;
            }
            finally {
                Export.ExportProgress.StopIndeterminateExport();
            }

            return Export.ExportProgress.isCanceled;
        }

        public bool IFC4Export() {
            try {
                Export.ExportProgress.StartIndeterminateExport();
                Export.ExportProgress.SetInfo("Export IFC4", true);

                var model = new Model();
                var selector = new Tekla.Structures.Model.UI.ModelObjectSelector();
                var objectEnum = selector.GetSelectedObjects();
                // Selected-only export needs both a non-empty selection and only_selected, the
                // same rule as in IFCExport.
                bool exportSelectedObjects = (objectEnum.GetSize() != 0 && exportArgs.only_selected);
                if (exportSelectedObjects) {
                    Log.Write("Only selected objects will be exported. Count = {0}", objectEnum.GetSize());
                }


                // model path
                var modelInfo = model.GetInfo();
                var pathInTmpDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(modelInfo.ModelName));
                // Unlike IFCExport, this path already includes the extension and is registered as
                // it stands.
                pathInTmpDir += ".ifc";

                objectEnum = model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(ReferenceModel) });
                while (objectEnum.MoveNext())
                {
                    Export.GetReferenceModels().Add((ReferenceModel)objectEnum.Current);
                }


                var flags = new Operation.IFCExportFlags();
                flags.IsFlatBeamsAsPlates = false;
                flags.IsLocationFromOrganizer = false;
                flags.IsPoursEnabled = false;
                flags.IsLocationFromBuildingHierarchy = true;
                // Unlike the IFC2X3 path, the full path of the external property set is passed
                // here, and only when the file exists.
                var addPath = new List<string>();
                exportArgs.export_params.settings_dictionary.TryGetValue("EXTERNAL_PROPERTY_SET", out string externalPsPath);
                if (externalPsPath != null && File.Exists(externalPsPath))
                {
                    addPath.Add(externalPsPath);
                }

                bool exported;
                // Exports the whole model or only the selection, with the same view type, base
                // point and flags in both cases.
                if (!exportSelectedObjects) {
                    exported = Operation.CreateIFC4ExportFromAll(pathInTmpDir, Operation.IFCExportViewTypeEnum.DESIGN_TRANSFER_VIEW,
                        addPath, Operation.ExportBasePoint.MODEL_ORIGIN, "Name", "standart", flags, "");
                }
                else {
                    exported = Operation.CreateIFC4ExportFromSelected(pathInTmpDir, Operation.IFCExportViewTypeEnum.DESIGN_TRANSFER_VIEW,
                        addPath, Operation.ExportBasePoint.MODEL_ORIGIN, "Name", "standart", flags, "");
                }

                // A failed operation is only logged and no path is registered.
                if (!exported) {
                    Log.Write("IFC4 export operation failed");
                }
                else {
                    Export.GetIFCModels().Add(pathInTmpDir);
                    Export.ExportProgress.Begin("Export the IFC4-Model finished");
                    Log.Write("Export the IFC4-Model finished: {0}", pathInTmpDir + ".ifc");
                }
            }
            catch (System.Exception exc) {
                Log.Write(" Exception occurred during: Insert IFC4 export component {0}", exc.ToString());
                return false;
            }
            finally {
                Export.ExportProgress.StopIndeterminateExport();
            }

            return Export.ExportProgress.isCanceled;
        }

    }
}
