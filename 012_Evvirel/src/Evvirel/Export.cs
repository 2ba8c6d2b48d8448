/*
 * Exports the open Tekla Structures model into a vimexp project, either as a native scene or as
 * IFC files, and can export sheets afterwards. DoExport creates an Export instance whose Init
 * opens the Project and creates the TeklaScene scene part; both are kept in static properties that
 * ExportIFC, the sheet step and Close read later. In the VIM path, objects come from the selection
 * or the view's work area, are grouped into assembly hierarchies and by runtime type, and are
 * added to the scene inside nested entities, followed by grids, levels and a preview image. Close
 * must run after DoExport, because it finishes the scene and commits the project that Init opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using M = Tekla.Structures.Model.Model;
using MO = Tekla.Structures.Model.ModelObject;
using UI = Tekla.Structures.Model.UI.View;

using amazon.lib;
using vim;
using PellaTia;

using vimexp;
using GridDef = vim.GridDef;

using AR = amazon.lib.Result;
using MAR = amazon.lib.ResultInfo;

namespace Evvirel
{
    /// <summary>
    /// All shared state lives in static properties, so a second DoExport call replaces the project,
    /// scene, progress bar and arguments of the first.
    /// </summary>
    class Export
    {
        M _model;
        /// <summary>
        /// Set by the storage callback that Init hands to Project.OpenProject; the scene's
        /// attribute exporter calls ExportEntityAttributes through it.
        /// </summary>
        TeklaEntityExport _nodesEntities;
        static List<Tekla.Structures.Model.ReferenceModel> ReferenceModels { get; set; }
        static List<string> ModelslikeIfc { get; set; }

        public static ProgressBar ExportProgress { get; set; }
        public static LinesExportMode LinesExportMode { get; set; }

        public static ExportArgs ExportArgs { get; set; }
        static long SceneUniqueId { get; set; }
        public static string SceneName { get; set; }
        static Project Project { get; set; }
        /// <summary>
        /// Init reads the previous value as the parent node of the new scene part before replacing
        /// it, so it is null on the first export.
        /// </summary>
        static TeklaScene CurrentScenePart { get; set; }
        /// <summary>
        /// Hash of the Tekla project GUID, passed to ViewPoints.ExportViewPoints as the scene id.
        /// </summary>
        static ulong EvvirelSceneUniqueId { get; set; }

        private Export(ExportArgs exportArgs) {
            ExportArgs = exportArgs;
            _model = new M();
            // When no mode is given, GetValueOrDefault yields the enum's default value.
            LinesExportMode = exportArgs.export_params.LinesExportMode.GetValueOrDefault();
        }

        public static bool DoExport(ExportArgs exportArgs, ProgressBar exportProgress) {
            ExportProgress = exportProgress;

            // Recreated on every call so that reference models and IFC paths from an earlier run
            // are not carried over; the VIM path and ExportIFC append to these lists.
            ReferenceModels = new List<Tekla.Structures.Model.ReferenceModel>();
            ModelslikeIfc = new List<string>();

            var exp = new Export(exportArgs);

            // Init has to run before either export branch, because it sets Project and
            // CurrentScenePart, which both branches use.
            exp.Init();

            var isCanceled = false;
            VSHEETS vSheets = null;
            var exportIFC = new ExportIFC(ExportArgs);

            // Viewpoints are exported before the model, and their VSHEETS is stored on
            // Project.planesExp so that the sheet step can continue from it; export types not
            // listed in the switch leave isCanceled false.
            if (exportArgs.export_params.model3d) {
                ViewPoints.SetRepresentation(ExportArgs.export_params.view);
                var currentView = ViewPoints.GetView(ExportArgs.export_params.view);
                vSheets = ViewPoints.ExportViewPoints(ExportArgs.export_params.view, EvvirelSceneUniqueId, Project, ExportArgs.export_params.views, currentView);
                Project.planesExp = vSheets;
                switch (exportArgs.export_params.export_type) {
                    case ExportType.VIM:
                        isCanceled = exp.ExportModel(currentView);
                        break;
                    case ExportType.IFC:
                        isCanceled = exportIFC.IFCExport();
                        break;
                    case ExportType.IFC4:
                        isCanceled = exportIFC.IFC4Export();
                        break;
                }
            }

            if (exportArgs.export_params.sheets && !isCanceled) {
                // Falls back to a new VSHEETS when planesExp does not hold one.
                vSheets = Project.planesExp as VSHEETS ?? new VSHEETS(Project);
                var teklaSheets = new Sheets(vSheets, CurrentScenePart.BindData);
                // The sheet export runs on a worker thread while this thread blocks on the event
                // until the worker signals, so the step finishes before previews are awaited.
                var syncEvent = new System.Threading.ManualResetEvent(false);
                var thread = new System.Threading.Thread(() =>
                {
                    vSheets = teklaSheets.Export(exportArgs.export_params, exportArgs.export_params.model3d);
                    Project.planesExp = vSheets;
                    syncEvent.Set();
                });
                thread.Start();
                syncEvent.WaitOne();
                MarkersApp.Instance.Previews_WaitUntilFinished(ExportProgress);
            }

            // Returns the progress bar's flag rather than the local, so a cancel during the sheet
            // step is reported as well.
            return exportProgress.isCanceled;
        }

        private void Init() {
            if (_model == null) {
                _model = new M();
            }

            // CadModelName is the model file name without its extension, and the same value later
            // becomes SceneName.
            var modelInfo = _model.GetInfo();
            Project.ExportContext projectInfo = new Project.ExportContext() {
                AuthoringToolName = TeklaStructuresInfo.GetCurrentProgramVersion(),
                CadModelFilePath = modelInfo.ModelPath,
                CadModelName = System.IO.Path.GetFileNameWithoutExtension(modelInfo.ModelName),
                ExportArgs = ExportArgs
            };

            var psParser = new ObneRen.ExternalPsParser();
            // The external property set is parsed only when the settings contain the key, and the
            // same parser is given to both the entity export and the scene.
            if (ExportArgs.export_params.settings_dictionary.TryGetValue("EXTERNAL_PROPERTY_SET", out string externalPsPath)) {
                psParser.ParseFile(externalPsPath);
            }

            Project = vimexp.Project.OpenProject(projectInfo, (storage) => _nodesEntities = TeklaEntityExport.Create(storage, new TeklaUnitInfo().Scale, psParser), null);

            // The scene GUID is the decimal string of a hash of the model name with seed 0, so the
            // same model name always gives the same GUID.
            var sceneGUID = vim.Hash.Long(modelInfo.ModelName, 0).ToString();
            var sceneStorageDesc = Project.CreateScenePart(sceneGUID, modelInfo.ModelPath, CurrentScenePart?.Node, vim.Transform_d.CreateIdentity(),
                System.IO.Path.GetFileNameWithoutExtension(modelInfo.ModelName), null,
                new DefaultModelAttributesExporter((nodeId) => _nodesEntities.ExportEntityAttributes(nodeId, _model)));
            // The node's unique id is stored as a signed long.
            SceneUniqueId = (long)sceneStorageDesc.node.unique_id;
            SceneName = projectInfo.CadModelName;

            
            
            CurrentScenePart = new TeklaScene(sceneStorageDesc, psParser);

            EvvirelSceneUniqueId = vim.Hash.Long(_model.GetProjectInfo().GUID, 0);

            // Available and custom positionings are written into the project database, and then
            // DoneEntity closes that entity before any model data is exported.
            Project.nodesEntities.SavePositioningsToDb(Utils.GetAvailablePositionings());
            Project.nodesEntities.SaveCustomPositioningsToDb(Utils.GetCustomPositionings());

            Project.nodesEntities.DoneEntity();
        }

        public static TeklaScene GetScene()
        {
            return CurrentScenePart;
        }

        public static List<Tekla.Structures.Model.ReferenceModel> GetReferenceModels()
        {
            return ReferenceModels;
        }

        public static List<string> GetIFCModels()
        {
            return ModelslikeIfc;
        }

        /// <summary>
        /// Returns Failed without touching the project when no scene exists. Otherwise the result
        /// starts as Succeded, becomes Ok when the scene closes cleanly, and becomes Error with the
        /// exception message if closing the scene throws.
        /// </summary>
        public static MAR Close(bool isCancel)
        {
            // The stopwatch label depends only on the isCancel value passed in.
            using (new ralveto.Utils.LogStopwatch(isCancel ? "Project.Cleanup" : "Project.Close", null, true, true, 10)) {
                var projectClose = new MAR(AR.Failed, null, null);

                var teklaScene = GetScene();
                if (teklaScene == null) {
                    return projectClose;
                }
                projectClose = new MAR(AR.Succeded, null, null);
                teklaScene.Done();

                try {
                    if (teklaScene.Close(isCancel).IsOk)
                        projectClose = MAR.Ok;
                } catch (Exception e) {
                    projectClose = new MAR(AR.Error, e.Message, null);
                    isCancel = true;
                }
                
                // The commit-progress handler is attached only while Project.Close runs and is
                // detached afterwards.
                Project.OnProgress += ExportProgress.updateCommitSceneMsg;
                ExportProgress.SetInfo(Resources.CommittingScenes, true);
                var projectClose2 = Project.Close(null);
                // A Project.Close failure replaces the result only when the scene itself closed
                // with an ok result, so an earlier scene error takes precedence.
                if (projectClose.IsOk && !projectClose2.IsOk) {
                    projectClose = projectClose2;
                }
                Project.OnProgress -= ExportProgress.updateCommitSceneMsg;
                return projectClose;
            }
        }

        private bool ExportModel(UI view) {

            var modelSelector = new Tekla.Structures.Model.UI.ModelObjectSelector();
            var objs = modelSelector.GetSelectedObjects();
            // get obj by view, if only selected parameter is set to false or no object selected
            if (objs.GetSize() == 0 || !ExportArgs.only_selected) {
                // Objects are taken from the selection only when only_selected is set and
                // something is selected; otherwise every object inside the view's work area box is
                // used.
                objs = modelSelector.GetObjectsByBoundingBox(view.WorkArea.MinPoint, view.WorkArea.MaxPoint, view);
            }
            var totalCount = objs.GetSize();
            var assemblyEnum = new M().GetModelObjectSelector().GetAllObjectsWithType(MO.ModelObjectEnum.ASSEMBLY);

            MarkersApp.exportProgress.Value = 0;
            // One progress step for each collected object and for each assembly in the whole
            // model; for example, 40 objects and 5 assemblies give a maximum of 45.
            MarkersApp.exportProgress.Maximum = totalCount + assemblyEnum.GetSize();
            ExportProgress.Begin("Creating a hierarchy");

            objs.SelectInstances = true;
            var assemblies = new Dictionary<string, HierarchyObj>();
            var sortedObjects = new Dictionary<Type, List<ModelObject>>();

            var idsInModel = new HashSet<int>();

            // Only the ids are kept, and SortObjectsByType later selects the objects from the
            // model again by these ids.
            while (objs.MoveNext())
            {
                if (objs.Current != null) idsInModel.Add((objs.Current as Tekla.Structures.Model.Object).Identifier.ID);
            }

            while (assemblyEnum.MoveNext()) {
                // PerformStep returning true ends the export early and returns the cancel flag.
                if (MarkersApp.exportProgress.PerformStep("Creating assemblies hierarchy")) {
                    return ExportProgress.isCanceled;
                }

                var assembly = assemblyEnum.Current as Assembly;

                // The mark is the assembly prefix followed by the start number, for example prefix
                // B and start number 1 give B1; assemblies that share a mark are merged into one
                // HierarchyObj that is filtered by the collected ids.
                var assemblyMark = assembly.AssemblyNumber.Prefix + assembly.AssemblyNumber.StartNumber;
                if (!assemblies.TryGetValue(assemblyMark, out HierarchyObj assemblyObj))
                    assemblies.Add(assemblyMark, new HierarchyObj(assembly, idsInModel));
                else
                    assemblyObj.Add(assembly, idsInModel);
            }

            ExportProgress.SetInfo("Start export", true);
            SortObjectsByType(idsInModel, sortedObjects);
            // ExportAssemblies returns true only when it was stopped, so ExportSortedObjects runs
            // after it in every other case.
            if (ExportAssemblies(assemblies, out bool exportModel)) return exportModel; //export by Assemblies

            // if no assemblies, export by primary part
            if (ExportSortedObjects(sortedObjects, objs, out bool exportSortedObjectsIsCanceled)) return exportSortedObjectsIsCanceled;

            // Every reference model in the model is added, whatever was selected.
            objs = _model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(Tekla.Structures.Model.ReferenceModel) });
            while (objs.MoveNext())
            {
                ReferenceModels.Add((Tekla.Structures.Model.ReferenceModel)objs.Current);
            }

            // grids export
            if (ExportArgs.export_params.grids) {
                var resultDefCollection = new GridDefCollection {
                    grids = new List<GridDef>()
                };
                List<LevelDef> levelList = new List<LevelDef>();
                var gridTypes = new Type[] { typeof(GridPlane) };

                objs = _model.GetModelObjectSelector().GetAllObjectsWithType(gridTypes);
                int i = 0;
                var scale = new TeklaUnitInfo().Scale;
                while (objs.MoveNext()) {
                    var gridPlane = objs.Current as GridPlane;
                    var normal = gridPlane.Plane.AxisX.Cross(gridPlane.Plane.AxisY).GetNormal();
                    // Keeps only grid planes whose normal is close to vertical, that is with an
                    // absolute Z above 0.9: a horizontal plane with normal (0,0,1) gives 0 and is
                    // kept, while a vertical plane gives 1 and is skipped.
                    if (1 - Math.Abs(normal.Z) >= 0.1) continue;

                    i++;
                    // Unlabeled planes are named by their position among the kept planes, for
                    // example the second kept unlabeled plane becomes Level 2.
                    var planeLevel = string.IsNullOrEmpty(gridPlane.Label) ? "Level " + i : gridPlane.Label;
                    levelList.Add(new LevelDef() {
                        id = planeLevel,
                        name = planeLevel,
                        elevation = (float)(gridPlane.Plane.Origin.Z / scale),
                    });
                    resultDefCollection = Grids.GridsExport(gridPlane, resultDefCollection);
                }

                // grids & levels export
                if (resultDefCollection.grids.Count > 0) {
                    var levelsDefCollection = new LevelDefCollection {
                        levels = levelList
                    };
                    GetScene()._entityExport.StoreLevels(GetScene().DisplayName, levelsDefCollection, resultDefCollection);
                }
            }

            MakePreview(_model);
            return ExportProgress.isCanceled;
        }

        /// <summary>
        /// Returns true only when progress asks it to stop, and then exportModel carries the cancel
        /// flag. Each assembly mark with content becomes an outer entity named after the mark and
        /// its first assembly, and each non-empty group from GetAssemblies becomes an inner entity
        /// that holds its reinforcements, parts and bolt arrays. Items of any other type are
        /// skipped.
        /// </summary>
        private static bool ExportAssemblies(Dictionary<string, HierarchyObj> assemblies, out bool exportModel) {
            exportModel = false;
            foreach (var assembly in assemblies.Where(pair => !pair.Value.IsEmpty())) {
                var scene = GetScene();
                scene._entityExport.StartEntity(assembly.Key + "- " + assembly.Value.Assemblies.Keys.ElementAt(0).Name);
                scene.Push();

                foreach (var ass in assembly.Value.GetAssemblies().Where(kap => kap.Value.Count > 0)) {
                    scene._entityExport.StartEntity(ass.Key);
                    scene.Push();

                    foreach (var item in ass.Value) {
                        switch (item) {
                            case Reinforcement rein:
                                if (ExportProgress.PerformStep("Export of " + rein.Name))
                                {
                                    exportModel = ExportProgress.isCanceled;
                                    return true;
                                }
                                CurrentScenePart.AddReinforcement(rein);
                                break;
                            case Part part:
                                if (MarkersApp.exportProgress.PerformStep("Export of " + part.Name))
                                {
                                    exportModel = ExportProgress.isCanceled;
                                    return true;
                                }
                                CurrentScenePart.AddPart(part);
                                break;
                            case BoltArray ba:
                                if (MarkersApp.exportProgress.PerformStep("Export of Bolt Array"))
                                {
                                    exportModel = ExportProgress.isCanceled;
                                    return true;
                                }
                                CurrentScenePart.AddBoltArray(ba);
                                break;
                        }
                    }
                    scene._entityExport.DoneEntity();
                }
                scene._entityExport.DoneEntity();
            }
            return false;
        }

        /// <summary>
        /// One entity is created for each runtime type. The cancel flag is checked before each
        /// item, and the method returns true with exportIsCanceled set when it stops; otherwise it
        /// returns false after all entities are done.
        /// </summary>
        private static bool ExportSortedObjects(Dictionary<Type, List<ModelObject>> sortedObjects, ModelObjectEnumerator objectEnum, out bool exportIsCanceled) {
            exportIsCanceled = false;
            foreach (var pair in sortedObjects) {
                GetScene()._entityExport.StartEntity(pair.Key);
                GetScene().Push();

                foreach (var item in pair.Value) {
                    if (ExportProgress.isCanceled) {
                        exportIsCanceled = true;
                        return true;
                    }

                    Log.Write("Export for {0} started, guid: {1}", item.GetType().ToString(), item.Identifier.GUID.ToString());
                    if (objectEnum.Current is ReferenceModel referenceModel)
                        ReferenceModels.Add(referenceModel);

                    switch (item)
                    {
                        case ReferenceModel model:
                            // Reference models that are not visible are skipped through continue,
                            // so they are not added at this point.
                            if (model.Visibility != ReferenceModel.VisibilityEnum.VISIBLE) continue;
                            ReferenceModels.Add(model);
                            break;
                        case Reinforcement reinforcement:
                            Log.Write("Reinforcement: {0}", reinforcement.Name);
                            CurrentScenePart.AddReinforcement(reinforcement);
                            break;
                        case Part part:
                            if (MarkersApp.exportProgress.PerformStep("Export of " + part.Name))
                            {
                                exportIsCanceled = ExportProgress.isCanceled;
                                return true;
                            }

                            Part mParts = part;
                            CurrentScenePart.AddPart(mParts);
                            break;
                        case BoltArray ba:
                            if (MarkersApp.exportProgress.PerformStep("Export of Bolt Array"))
                            {
                                exportIsCanceled = ExportProgress.isCanceled;
                                return true;
                            }

                            CurrentScenePart.AddBoltArray(ba);
                            break;
                        default:
                            break;
                    }


                }
                GetScene()._entityExport.DoneEntity();
            }
            return false;
        }

        /// <summary>
        /// Objects are grouped by their exact runtime type, so a subclass gets its own list. Ids
        /// that no longer resolve to an object are dropped, and for each part the bolts returned by
        /// GetBolts are grouped as well.
        /// </summary>
        void SortObjectsByType(IEnumerable<int> idsInModel, IDictionary<Type, List<ModelObject>> sortedObjects) {
            var allObjsInModel = idsInModel.Select(id => _model.SelectModelObject(new Identifier(id))).Where(mo => mo != null);
            foreach (var obj in allObjsInModel) {
                if (sortedObjects.TryGetValue(obj.GetType(), out var objectsLists)) {
                    objectsLists.Add(obj);
                }
                else {
                    sortedObjects.Add(obj.GetType(), new List<MO> { obj });
                }

                if (obj is Part part) {
                    try {
                        var objEnum = part.GetBolts();

                        while (objEnum.MoveNext()) {
                            if (!(objEnum.Current is ModelObject subObj)) continue;

                            if (sortedObjects.TryGetValue(subObj.GetType(), out var subObjectsLists)) {
                                subObjectsLists.Add(subObj);
                            }
                            else {
                                sortedObjects.Add(subObj.GetType(), new List<MO> { subObj });
                            }
                        }
                    }
                    catch (Exception ex) {
                        Log.Write("During sorting by TYPE of object exception occured: {0}", ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Looks for a thumbnail in the model folder and prefers the JPEG when both files exist.
        /// The image is scaled to 694 by 461, re-encoded as JPEG and written as the project
        /// preview. Any exception is logged and not rethrown.
        /// </summary>
        private static void MakePreview(M model) {
            try {
                if (null == model)
                    return;

                var modelInfo = model.GetInfo();
                var jpgPath = Path.Combine(modelInfo.ModelPath, "thumbnail.jpg");
                var pngPath = Path.Combine(modelInfo.ModelPath, "thumbnail.png");

                if (!File.Exists(jpgPath) && !File.Exists(pngPath))
                    return;

                var image = new System.Drawing.Bitmap(System.Drawing.Image.FromFile(File.Exists(jpgPath) ? jpgPath : pngPath), 694, 461);
                using (var stream = new MemoryStream()) {
                    image.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    Project.WritePreview(stream);
                }
            } catch (Exception e) {
                Log.Write($"On MakePreview exception: {e}");
            }
        }
    }
}
