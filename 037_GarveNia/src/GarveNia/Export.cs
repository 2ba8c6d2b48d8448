/*
 * Walks a Revit 3D view as an IExportContext and writes its elements, instances, linked models,
 * materials, meshes, lines and RPC content into the scene that DocumentStack holds for the current
 * document. Revit calls Start, then OnViewBegin, then nested OnElementBegin, OnInstanceBegin and
 * OnLinkBegin with OnMaterial, OnFaceBegin, OnPolymesh and OnRPC inside them, each Begin matched
 * by an End, and finally Finish. Per-node state travels on _elementStack: Begin callbacks push an
 * ElementInfo, material, mesh and RPC callbacks write into the top entry, and End callbacks pop it
 * and hand it to FinishElement, which stores node data in the scene. Static members such as
 * ProgressBar, TreeFlags and WriteSubMeshAsNode are set by the constructor and read by the static
 * helpers and by other classes. ExpandSelection and GetSelection build the element set that the
 * constructor later receives as its selection.
 */
#define POINT_CLOUD

using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Forms;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

using amazon.lib;

using SystemException = System.SystemException;
using Task = System.Threading.Tasks.Task;
using ralveto.db;
using static ralveto.Utils;

using ElementId = Autodesk.Revit.DB.ElementId;
using vimexp;
using vim;
using Guid = vimexp.Guid;
using Document = Autodesk.Revit.DB.Document;
using Color = Autodesk.Revit.DB.Color;

namespace GarveNia
{
    /// <summary>
    /// Fields hold state for one view pass; static members carry the settings and progress bar of
    /// the most recently constructed instance, so a later construction replaces them for every
    /// reader.
    /// </summary>
    public class Export : IExportContext, IDisposable
    {
        /// <summary>
        /// Upper bound on UV entries in one open mesh, 1024*1024*128 = 134,217,728; OnPolymesh
        /// closes the current mesh before adding a face set that would push UV0 past it, counting
        /// six entries per facet.
        /// </summary>
        const int MaxUvCount = 1024 * 1024 * 128;
        /// <summary>
        /// Parameter read from the family symbol in OnRPC and passed on to CreateRpc; it is built
        /// from a raw integer because it is addressed by value rather than by a named enum member.
        /// </summary>
        private const BuiltInParameter RpcDescriptionParameter = (BuiltInParameter)(-1005195);

        /// <summary>
        /// Read from GlobalConfig in the constructor, falling back to 7 when no value is
        /// configured; its bits switch hierarchy, instancing and duplicate-check behaviour
        /// throughout the callbacks.
        /// </summary>
        internal static TreeFlags TreeFlags { get; private set; }
        /// <summary>
        /// True when either the tree flag or the persistent export option asks for it; GetLines
        /// then switches the current material to the line material, and OnPolymesh keeps the
        /// general mesh open after a split.
        /// </summary>
        internal static bool WriteSubMeshAsNode { get; private set; }
        /// <summary>
        /// Same value as WriteSubMeshAsNode; in OnInstanceBegin it makes a nested instance get its
        /// own "Instance" node instead of hanging off its parent's entity.
        /// </summary>
        internal static bool ExtendedInstanceHierarchy => WriteSubMeshAsNode;
        /// <summary>
        /// Holds the last IOException that CheckIoException saw, so code outside the callbacks can
        /// tell a disk failure apart from a user cancel.
        /// </summary>
        internal static IOException IoException { get; private set; }
        private static bool ProcessGeomInst => GlobalConfig.SettingsInstance.ProcessGeomInst;
        private static CultureInfo CultureInfo { get; } = CultureInfo.InvariantCulture;
        /// <summary>
        /// One entry per open element or instance; the top entry is where OnMaterial, OnPolymesh,
        /// OnFaceBegin and OnRPC put their data, and each End callback pops the entry its Begin
        /// pushed.
        /// </summary>
        private readonly Stack<ElementInfo> _elementStack = new Stack<ElementInfo>();
        private readonly HashSet<Type> _dbgElemTypes = new HashSet<Type>();
        /// <summary>
        /// Element entries that have had more than one mesh-less instance; once an entry is here,
        /// OnInstanceEnd keeps its NoMeshInstanceId null. OnElementEnd removes the entry so the set
        /// does not outlive the element.
        /// </summary>
        private readonly HashSet<ElementInfo> _multiNoMeshParents = new HashSet<ElementInfo>();
        /// <summary>
        /// Fallback parameters tried in this order by GetElementLevel when an element's LevelId is
        /// invalid; the first one holding a valid ElementId wins.
        /// </summary>
        private static readonly BuiltInParameter[] BinLevels =
            {
                                                BuiltInParameter.SCHEDULE_LEVEL_PARAM,
                                                BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
                                                BuiltInParameter.FAMILY_LEVEL_PARAM,
                                                BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
                                                BuiltInParameter.FAMILY_BASE_LEVEL_PARAM,
                                                BuiltInParameter.NURBS_SPLINE_SKETCH_START_LEVEL,
                                                BuiltInParameter.NURBS_SPLINE_SKETCH_END_LEVEL,
                                            };
        /// <summary>
        /// Counts, per fallback parameter, how many elements carried it; only printed by
        /// PrintElementLevelsStats.
        /// </summary>
        private readonly Dictionary<BuiltInParameter, int> _binLevelsMap = BinLevels.ToDictionary(k => k, s => 0);

        /// <summary>
        /// Static so SetProgress, IsCancelled and GetProgressMsg can reach it from static code such
        /// as the mesh splitter's progress callback.
        /// </summary>
        private static Evvirel.ProgressBar ProgressBar { get; set; }
        private readonly HashSet<ElementId> _selection;
        private readonly ExportArgs _exportArgs;
        /// <summary>
        /// Created anew for each view in OnViewBegin; OnMaterial consults it only when render
        /// appearance is off.
        /// </summary>
        private ColorOverrides _colorOverrides { get; set; }
        private readonly Document _baseDocument;
        /// <summary>
        /// Document and transform of the link that OnLinkBegin refused to push; OnLinkEnd compares
        /// against it to recognise the matching end and avoid popping a document that was never
        /// pushed. A null Key means no link is being skipped.
        /// </summary>
        private KeyValuePair<Document, Transform> _currentSkipLink;
        private readonly Project _project;
        private ElementInfo.Flags _logFlags;
        /// <summary>
        /// Used in OnElementBegin as the multiplier of current/total elements, e.g. scale 0.6 with
        /// 30 of 120 elements done reports 0.15.
        /// </summary>
        private readonly float _sceneProgressScale; // 3d scene is thw last of stages, add this values to calculate rest of stages progress
        /// <summary>
        /// Filter text interpreted by SelectionTest; null or empty disables filtering.
        /// </summary>
        private readonly string _dbgObjFilter;
        /// <summary>
        /// Type of the last face that OnFaceBegin let Revit tessellate; only read for the material
        /// log line in OnPolymesh.
        /// </summary>
        private Type _faceType;
        /// <summary>
        /// Created on the first OnViewBegin and reused for every get_Geometry call, so all geometry
        /// queries share the view and its detail level.
        /// </summary>
        private Options _geomOption;
        /// <summary>
        /// Incremented per OnPolymesh and OnMaterial call and logged once by PrintNumMeshes in
        /// Finish.
        /// </summary>
        private int _numPolymeshes, _numMaterials;

        public Export(Project project, Document document, IEnumerable<ElementId> selection, ExportArgs exportArgs, Evvirel.ProgressBar progressBar)
        {
            // exportArgs is checked first so a null fails before any static state is changed.
            _exportArgs = exportArgs ?? throw new ArgumentNullException(nameof(exportArgs));
            ProgressBar = progressBar;

            _sceneProgressScale = project.progressSettings.tm_3d;

            var w = Stopwatch.StartNew();
            {
                _baseDocument = document;
                // Copied into a HashSet so SelectionTest is a constant-time lookup and duplicate
                // ids collapse; an empty set means every element is exported.
                _selection = new HashSet<ElementId>(selection);
                _project = project;
                CommonUtils.ReinitUnits();
                _logFlags = (ElementInfo.Flags) GlobalConfig.SettingsInstance.RevitLogFlags;
                // Static, so every later reader, including ExpandSelection's own copy of this same
                // lookup, sees the configured flags or the fallback 7.
                TreeFlags = (TreeFlags) (GlobalConfig.SettingsInstance.RevitTreeFlags ?? 7);
                WriteSubMeshAsNode = TreeFlags.HasFlag(GarveNia.TreeFlags.WriteSubmeshAsNode) ||
                                     exportArgs.export_params.persistent_options?.write_submeshes_as_nodes == true;
                // Scene.DefferedMeshId is static and is turned on unless the NoDefferedMeshId tree
                // flag is set.
                Scene.DefferedMeshId = !TreeFlags.HasFlag(GarveNia.TreeFlags.NoDefferedMeshId);

                // RPC logging follows the LogRpc element log flag.
                Archvision.WriteLog = _logFlags.HasFlag(ElementInfo.Flags.LogRpc);
                using (LogStopwatch.New(""))
                {
                    if(TreeFlags!=0)
                        Log.Write($"treeFlags    : '{TreeFlags}'");
                    if(_logFlags!=0)
                        Log.Write($"revitlogFlags: '{_logFlags}'");
                    // True only when the persistent option did not request sub-meshes as nodes but
                    // the tree flag did, so the log line below names the settings file as the
                    // source.
                    var fromGlobalConfig = exportArgs.export_params.persistent_options?.write_submeshes_as_nodes != true&& TreeFlags.HasFlag(GarveNia.TreeFlags.WriteSubmeshAsNode);
                    Log.Write( $"WriteSubMeshAsNode: {WriteSubMeshAsNode} {(fromGlobalConfig ? "(from globalSettings.txt)" : "")}");
                    Log.Write(($"DefferedMeshId: {Scene.DefferedMeshId}"));
                }

                _dbgObjFilter = GlobalConfig.SettingsInstance.RevitObjectsFilter;
                // Mirrored-object attributes are written by FinishElementCore only when the
                // Transforms log flag is on.
                AddMirroredProps = (_logFlags & ElementInfo.Flags.Transforms)!=0;
            }
        }

        public amazon.lib.ResultInfo ResultInfo { get; private set; }

        private static bool AddMirroredProps { get; set; }

        /// <summary>
        /// Pushes the message without forcing a redraw and returns the cancel state, which lets
        /// callers such as SplitMesh stop early; with no progress bar it reports not cancelled.
        /// </summary>
        internal static bool SetProgress(string msg)
        {
            if (ProgressBar != null)
            {
                ProgressBar.SetInfo(msg,false);
                return ProgressBar.isCanceled;
            }
            return false;
        }
        /// <summary>
        /// False when no progress bar is set.
        /// </summary>
        internal static bool IsCancelled => ProgressBar?.isCanceled ?? false;

        /// <summary>
        /// Returns an empty string when no progress bar is set.
        /// </summary>
        internal static string GetProgressMsg()
        {
            if (ProgressBar != null)
                return ProgressBar.GetInfo();
            return string.Empty;
        }

        /// <summary>
        /// Lets only IOExceptions escape a callback: they are recorded in IoException and rethrown,
        /// while any other exception returns to the caller's catch, which has logged it and carries
        /// on.
        /// </summary>
        private static void CheckIoException(Exception e)
        {
            if (e is IOException)
            {
                IoException = e as IOException;
                // Marking the bar cancelled first makes Finish close DocumentStack with cancel
                // set.
                if (ProgressBar != null) ProgressBar.isCanceled = true; // avoid MsgBox
                throw e;
            }
        }

        /// <summary>
        /// Nothing is held that needs releasing; the scene is closed in Finish.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Clears the temporary texture folder before anything is written and returns true so Revit
        /// continues the export.
        /// </summary>
        public bool Start()
        {
            CommonUtils.RemoveTemTextureFolder();
            ProgressBar.Begin(PellaTia.Resources.Export3DSceneStarted);
            return true;
        }

        /// <summary>
        /// Closes the export: logs mesh and material counts, adds a placeholder object when only
        /// grids would otherwise be written, then closes DocumentStack and keeps its result in
        /// ResultInfo.
        /// </summary>
        public void Finish()
        {
            this.PrintNumMeshes();

            Scene sceneToClose = DocumentStack.GetCurrentScene();
            // Fires only when grids export is on and the current scene is empty yet has children
            // and grids, so the grids are not left in a scene without content.
            if (_exportArgs.export_params.grids
                && sceneToClose != null && sceneToClose.IsEmpty && sceneToClose.HasChildren() && sceneToClose.HasGrids)
            {
                Log.Write($"grids exists, but no scene content, creating fake obj");
                CommonUtils.CreateFakeObject();
            }

            // Passing the cancel state lets DocumentStack.Close handle a cancelled export; a
            // failed result is logged but not thrown.
            ResultInfo = DocumentStack.Close(cancel: ProgressBar.isCanceled);
            if (!ResultInfo.IsSucceeded)
            {
                Log.WriteError($"{nameof(DocumentStack)}.{nameof(DocumentStack.Close)} {ResultInfo}");
            }

            
            Log.Write("\nScene export finished: " + DateTime.Now.ToString("F", CultureInfo));
        }

        /// <summary>
        /// Polled by Revit between nodes; returning true stops the traversal.
        /// </summary>
        public bool IsCanceled()
        {
            return ProgressBar.isCanceled;
        }

        /// <summary>
        /// Sets up the view pass: DocumentStack is initialised with the base document before
        /// anything reads GetCurrentDocument, and the base document is pushed with an identity
        /// transform so the PopDocument in OnViewEnd has a match.
        /// </summary>
        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            DocumentStack.Init(doc: _baseDocument, viewId: node.ViewId,
                noNestedLinkInstansing: _exportArgs.export_params.persistent_options?.rvt_no_nested_link_instancing??false);
            CommonUtils.SearchingAdditionalTexturePaths();
            _colorOverrides = new ColorOverrides(node.ViewId, ProgressBar);
            DocumentStack.PushDocument(DocumentStack.GetCurrentDocument(), Transform.Identity);

            // Colour overrides are computed only when render appearance is off, which is the only
            // case where OnMaterial reads them.
            if (!_exportArgs.export_params.render_appearance)
                _colorOverrides.Calculate();

            // ComputeReferences and the active view are set so get_Geometry returns the geometry
            // of that view at its detail level.
            if (_geomOption == null)
            {
                _geomOption = DocumentStack.GetCurrentDocument().Application.Create.NewGeometryOptions();

                if (_geomOption != null)
                {
                    _geomOption.ComputeReferences = true;
                    _geomOption.View = DocumentStack.GetCurrentDocument().ActiveView;
                    Log.Write($"View detail level: {_geomOption.DetailLevel}");
                }
            }

            // Sets the progress total: with no selection it is the elements of the view in the
            // base document plus the model-category, non-type, view-independent elements of each
            // distinct linked document; with a selection it is the selection size.
            if (_selection.Count == 0)
            {
                //quick-n-dirty calc of total elements of current document and links
                int linked_elems = 0;
                // Keyed by GetDocId so a document linked several times is counted once.
                var docs = new HashSet<string>();
                CommonUtils.TraverseDocs(DocumentStack.GetCurrentDocument(), doc =>
                {
                    //count elements of links only, since we've calculated rvt_doc elemetns count in CalculateEleentsCount
                    if (doc != DocumentStack.GetCurrentDocument())
                    {
                        try
                        {
                            var title = CommonUtils.GetDocId(doc);
                            if (docs.Contains(title))
                                return true;

                            docs.Add(title);
                            using (var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                                .WhereElementIsViewIndependent())
                            {
                                // Only Model categories count; elements with a null Category are
                                // left out by the null-conditional compare.
                                linked_elems += collector.Count(el => el.Category?.CategoryType == CategoryType.Model);
                            }
                        }
                        catch (Exception e)
                        {
                            // A link that fails to count is logged and the traversal continues
                            // with the other documents.
                            Log.WriteError(nameof(OnViewBegin) + ".traverseDocs", e);
                        }
                    }
                    return true;
                });
                using (var collector = new FilteredElementCollector(DocumentStack.GetCurrentDocument(), node.ViewId))
                {
                    // Counted from the view-scoped collector on the base document, so only
                    // elements visible in this view are included.
                    ProgressBar.m_elements_count = collector.ToElements().Count;
                }
                ProgressBar.m_elements_count += linked_elems;
            }
            else
            {
                ProgressBar.m_elements_count = _selection.Count;
            }

            // Rooms, areas and point clouds of the base document are written here; OnLinkBegin
            // does the same for each linked document the first time its scene begins.
            if (_exportArgs.export_params.rooms)
                Rooms.ExportRoomsFromCurrentDocument();
            if (_exportArgs.export_params.areas)
                Rooms.ExportAreasFromCurrentDocument();

            if (_exportArgs.export_params.point_cloud)
                PointCloudUtils.Process(DocumentStack.GetCurrentDocument(), Transform.Identity);

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Writes levels and grids for the base scene and pops the document that OnViewBegin
        /// pushed; a failure in the export is logged so the pop still happens.
        /// </summary>
        public void OnViewEnd(ElementId elementId)
        {
            try
            {
                ExportLevelsAndGrids();
            }
            catch (Exception e)
            {
                Log.WriteError(nameof(OnViewEnd) + " ", e);
            }

            ProgressBar.SetInfo(string.Empty, true);
            DocumentStack.PopDocument();
        }

        /// <summary>
        /// Adds line geometry to the element's mesh data: a CurveElement is tessellated into a line
        /// surface coloured by its line style, any other element has its geometry walked by
        /// ProcessGeomElement with the lines argument true. Elapsed time goes into TmProcessLines.
        /// </summary>
        void GetLines(Element element, ElementInfo elemInfo)
        {
            RevitMeshData meshData = elemInfo.MeshData;
            Scene scene = DocumentStack.GetCurrentScene();
            var t = scene.stats._sw.ElapsedMilliseconds;
            CurveElement curveElement = element as CurveElement;

            // Supplies the mesh data that line output is written into; a current mesh whose
            // topology is neither triangles nor lines is closed first, so line output starts in a
            // different mesh.
            vim.Vimexp2.MeshData LineMeshData(vim.Vimexp2.SceneMaterial mat)
            {
                if (WriteSubMeshAsNode)
                {
                    // With sub-meshes written as nodes, the current material becomes the line
                    // material, or Guid.Empty and a null name when none was made, so the lines
                    // form their own sub-mesh.
                    meshData.CurrentMaterialId = mat?.Id ?? Guid.Empty;
                    meshData.CurrentMaterialName = mat != null ? mat.data.name : null;
                }

                MeshComponent current = meshData.Mesh;
                if (current != null
                    && current.data.topology != MeshDesc.TopologyType.Triangles
                    && current.data.topology != MeshDesc.TopologyType.Lines)
                {
                    Scene currentScene = DocumentStack.GetCurrentScene();
                    // Close and UpdateExtraMeshes run under the scene lock, the same lock
                    // CloseMesh in OnPolymesh takes.
                    lock (currentScene)
                        if (current.Close(currentScene.MaxFarSceneDistScaledSquared))
                            meshData.UpdateExtraMeshes(current);
                    meshData.Mesh = null;
                }

                // The public mesh field is synced with the Mesh property, so it is null when the
                // mesh was just closed.
                meshData.mesh = meshData.Mesh;
                return meshData;
            }

            if (curveElement != null)
            {
                // Scratch vector handed by reference to ToSVector3d for each tessellated point.
                vim.Vector3d v = default;
                IList<XYZ> tessellate = curveElement.GeometryCurve. Tessellate();
                Color c = Scene.GetColor(curveElement.LineStyle);
                vim.Vector3 c2 = c.ToVector3();
                // The line colour becomes a material named "line"; c2 is also passed by reference
                // to AddLineSurface.
                var mat = scene.CreateMaterial("line", 0f, c2);
                LineMeshData(mat).AddLineSurface<MeshComponent, XYZ>(scene, tessellate, ref c2, p => CommonUtils.ToSVector3d(p, ref v));
            }
            else
            {
                var geomElem = element.get_Geometry(_geomOption);
                scene.ProcessGeomElement(geomElem, elemInfo, LineMeshData,true);
            }
            scene.RevitStats.TmProcessLines+= scene.stats._sw.ElapsedMilliseconds - t;
        }
        

        /// <summary>
        /// Runs only when line export is on and the id is valid; any failure is logged so the
        /// caller still finishes the element.
        /// </summary>
        void TryGetLines(ElementId elementId, ElementInfo elemInfo)
        {
            if (_exportArgs.export_params.lines && elementId != ElementId.InvalidElementId)
            {
                try
                {
                    Document doc = DocumentStack.GetCurrentDocument();
                    Element element = doc.GetElement(elementId);
                    GetLines(element, elemInfo);
                }
                catch (Exception e)
                {
                    Log.WriteError(nameof(TryGetLines)+" ", e);
                }
            }
        }

        /// <summary>
        /// Decides whether Revit descends into an element and registers the element, its level,
        /// category, family and type with the scene. The ElementInfo is pushed before the skip
        /// checks so a Skip return still leaves an entry for OnElementEnd to pop; Proceeded is set
        /// only once every step has passed.
        /// </summary>
        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Skips elements in two categories compared by integer id, PartMaker elements, and
            // elements that have associated parts while the parts category is visible in the
            // scene.
            bool SkipElement(Element el, Scene gs)
            {
                if (el.Category != null)
                    if (el.Category.Id.IntegerValue == -2000500 ||
                        el.Category.Id.IntegerValue == -2000192)
                        return true;
                if (el is PartMaker)
                {
                    if ((_logFlags & ElementInfo.Flags.Elements) != 0)
                        Log.Write($"skipped PartMaker '{el.Name}'[{el.Id}]");
                    return true;
                }
                if (gs.IsPartsCategoryVisible && PartUtils.HasAssociatedParts(el.Document, el.Id))
                {
                    if ((_logFlags & ElementInfo.Flags.Elements) != 0)
                        Log.Write($"skipped '{el.Name}'[{el.Id}]: hasParts");
                    return true;
                }
                return false;
            }

            ElementInfo elemInfo;
            try
            {
                
                Document doc = DocumentStack.GetCurrentDocument();
                Element element = doc.GetElement(elementId);
                if (CommonUtils.IsLinkedIfcModel(doc))
                {
                    // For a linked IFC model the IFC_GUID parameter, possibly null, is kept on the
                    // ElementInfo.
                    var p = element.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString();
                    elemInfo = new ElementInfo(ElementInfo.Flags.Elements, elementId, p);
                }
                else elemInfo = new ElementInfo(ElementInfo.Flags.Elements, elementId);
                _elementStack.Push(elemInfo);
                // The filter is applied after the push, so a filtered element still has an entry
                // for OnElementEnd.
                if (!SelectionTest(elementId))
                    return RenderNodeAction.Skip;


                if (ProgressBar.isCanceled)
                    return RenderNodeAction.Skip;


                if (element is RevitLinkInstance linkInstance)
                {
                    // Recorded so OnLinkBegin can find the link instance on top of the stack when
                    // nested link instancing is off; Proceeded stays false, so OnElementEnd only
                    // saves hierarchy nodes for it.
                    elemInfo.RevitLinkElementId = elementId;/*Element which contain Revit Link (RvtLink that contains given element)*/ 

                    string linkDocName;
                    linkDocName = CommonUtils.GetLinkInstanceFileName(linkInstance);
                    var num = CommonUtils.GetLinkInstanceNum(linkInstance);
                    Log.Write("OnElementBegin : RevitLinkInstance '{0}:{1}'", linkDocName, num);

                    return RenderNodeAction.Proceed;//terminate - rvt_link has been handled
                }

                Scene scene = DocumentStack.GetCurrentScene();
                // extract the host element from a part, if requested
                void TryUseHostElement(Autodesk.Revit.DB.Part partElem)
                {
                    while (partElem != null)
                    {
                        var sourceIds = partElem.GetSourceElementIds();
                        if (sourceIds == null)
                            break;

                        // Cleared so the loop ends unless a deeper Part is found below.
                        partElem = null;

                        if (sourceIds.Count > 1)
                            Log.WriteOnce(1, "part.GetSourceElementIds > 1");
                        foreach (var sourceId in sourceIds)
                        {
                            if (sourceId.HostElementId != ElementId.InvalidElementId)
                                if (doc.GetElement(sourceId.HostElementId) is Autodesk.Revit.DB.Part nextPartElem)
                                {
                                    partElem = nextPartElem; // go one level deeper
                                    break;
                                }
                                else
                                {
                                    if ((_logFlags & ElementInfo.Flags.Elements) != 0)
                                        Log.Write($"use element [{sourceId.HostElementId}] for part [{elementId}]");
                                    elementId = sourceId.HostElementId;
                                    element = doc.GetElement(elementId);
                                    scene.CurrentElementId = elementId;
                                    break;
                                }
                        }
                    }
                }
                // An element whose id already has node data in the scene is skipped, unless the
                // DontCheckExistingElementId flag turns the check off.
                if (!TreeFlags.HasFlag(GarveNia.TreeFlags.DontCheckExistingElementId)&&scene.ExistNodeDataIdByInstanceHash(elementId.IntegerValue))
                {
                    Log.WriteOnce($"element {elementId.IntegerValue} already exported.");
                    return RenderNodeAction.Skip;
                }

                scene.CurrentElementId = elementId;
                if (element != null)
                {
                    if (SkipElement(element, scene))
                        return RenderNodeAction.Skip;

                    // With empty objects skipped, the element's geometry is fetched with the
                    // shared options and tested by HasValidGeometry; failures are counted in
                    // SkippedNoGeometry.
                    if (GlobalConfig.SkipEmptyObjects())
                    {
                        GeometryElement geomElem = element.get_Geometry(_geomOption);
                        elemInfo.HasGeometry = HasValidGeometry(geomElem);
                        if (!elemInfo.HasGeometry)
                        {
                            scene.RevitStats.SkippedNoGeometry++;
                            return RenderNodeAction.Skip;
                        }
                    }

                    Autodesk.Revit.DB.Part partElem = element as Autodesk.Revit.DB.Part;
                    // Parts excluded from their part maker are skipped.
                    if (partElem?.Excluded==true)
                    {
                        if ((_logFlags & ElementInfo.Flags.Elements) != 0)
                            Log.Write($"skipped excluded part:'{element.Name}'[{element.Id}]");
                        return RenderNodeAction.Skip;
                    }

                    // This PushIndent is undone by PopIndent in OnElementEnd's finally, which runs
                    // when the element proceeded and the same flag is set.
                    if ((_logFlags & ElementInfo.Flags.Elements)!=0)
                    {
                        Log.Write($"OnElementBegin '{element.Name}'[{elementId}]");
                        Log.PushIndent();
                    }

                    {
                        if (partElem != null)
                        {
                            TryUseHostElement(partElem);
                        }
                    }




                    {
                        // Counts elements that reach this point; the fraction is scaled by
                        // _sceneProgressScale, and Step's return value becomes the cancel flag.
                        // The label falls back to the category name when the element has no name.
                        ProgressBar.m_current_element++;
                        if (ProgressBar.m_elements_count != 0)
                        {
                            var name = element.Name;
                            if (string.IsNullOrEmpty(name))
                                if (element.Category != null)
                                    name = element.Category.Name;
                            ProgressBar.isCanceled = ProgressBar.Step(
                                _sceneProgressScale * ProgressBar.m_current_element / ProgressBar.m_elements_count,
                                name);
                        }
                    }

                    ElementId levelId = GetElementLevel(element);
                    // Level and category infos are created now but stored later, once their guid
                    // is known.
                    LevelInfo levelInfo = scene.TryAddLevel(levelId,  elemInfo);//levlInfo will be stored later, once we know guid

                    CategoryInfo categoryInfo = null;
                    if (element.Category != null)
                    {
                        categoryInfo = scene.TryAddCategory(levelInfo, element.Category, elemInfo);//categoryInfo will be stored later, once we know guid
                    }
                    else
                    {
                        // An element without a category clears the scene's current category and is
                        // skipped after its level has been registered.
                        scene.ClearCurrentCategory();
                        Log.WriteOnce("OnElementBegin: skipped element with Category == null ({0} #{1})", element, elementId);
                        return RenderNodeAction.Skip;
                    }
                    
                    Element elemType = null;
                    ElementId elemTypeId =  null;
                    string familyName= null;
                    string typeName = null;

                    
                    // Type lookup in three cases: a FamilyInstance uses its symbol and family
                    // name, any Element subclass uses GetTypeId (or its own name when the id is
                    // invalid), and a plain Element uses its name as family and its category name
                    // as type.
                    if ( element is FamilyInstance instance)
                    {
                        var symb = instance.Symbol;
                        elemType = symb;
                        elemTypeId = symb.Id;
                        typeName = symb.Name;
                        familyName = instance.Symbol.FamilyName;
                    }
                    else if (element.GetType()!= typeof(Element))
                    {
                        elemTypeId = element.GetTypeId();

                        if (elemTypeId != null && elemTypeId != ElementId.InvalidElementId)
                        {
                            elemType = doc.GetElement(elemTypeId);
                            typeName = elemType.Name;
                        }
                        else
                            typeName = element.Name;
                    }
                    else //element.GetType()== typeof(Element)
                    {   //DirectShapeType is inherited from Element and have no TypeId/SymbolId
                        //  thus family-category must be used
                        familyName = element.Name;
                        typeName = element.Category.Name;
                    }

                        

                    if (elemType != null)
                    {
                        // When a type element exists the family name is replaced by the scene's
                        // family name, which may be null.
                        var family = scene.TryAddFamily(elemType, categoryInfo, elemInfo);//familyInfo will be stored later, once we know guid

                        familyName = family?.Name;

                        scene.TryAddType(elemTypeId, typeName, family, elemInfo);
                    }
                    else
                    {
                        Log.WriteOnce("element w/o typeId ({0})", element.GetType());
                    }

                    // Parts get no family name, even when TryUseHostElement switched to the host.
                    if(partElem!=null)
                        familyName = null;

                    // The node is started for the original Part when there is one; level, category
                    // and type above were taken from the host element when TryUseHostElement found
                    // it.
                    elemInfo.InstanceExists =
                        scene.StartElement(partElem ?? element, false, familyName, typeName, path: elemInfo.Path, sym:elemType, entityId: out elemInfo.entityId);
                }
                else
                {
                    if ((_logFlags & ElementInfo.Flags.Elements) != 0)
                        Log.Write($"OnElementBegin element is null [{elementId}]");
                }

                // Also reached when the element is null, so OnElementEnd still finishes an empty
                // entry.
                elemInfo.Proceeded = true;
            }
            catch (Exception e)
            {
                // Any failure skips the element; an IOException is rethrown by CheckIoException.
                Log.WriteError(nameof(OnElementBegin)+" ", e);
                CheckIoException(e);
                return RenderNodeAction.Skip;
            }
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Pops the entry pushed by OnElementBegin; unproceeded entries only save their hierarchy
        /// nodes, others get lines, an instance-mesh check, stored parameters and a FinishElement
        /// call before saving hierarchy nodes.
        /// </summary>
        public void OnElementEnd(ElementId elementId)
        {
            string elementName;
            int meshesCount=0, numFaces = 0, numLinePoints = 0;
            bool proceeded=false;
            ElementInfo curElemInfo = null;
            Transform elemTransform = null;
            try
            {
                curElemInfo = _elementStack.Pop();
                _multiNoMeshParents.Remove(curElemInfo);
                Scene scene = DocumentStack.GetCurrentScene();
                if (!curElemInfo.Proceeded)
                {
                    curElemInfo.SaveHierNodes(scene);
                    return;
                }
                
                proceeded = true;
                
                TryGetLines(elementId, curElemInfo);
                // Starts from the static ElementInfo.ElementTransform; CheckInstanceMesh may
                // replace it through the ref argument.
                elemTransform = ElementInfo.ElementTransform;
                RevitMeshData instanceMeshData = scene.CheckInstanceMesh(curElemInfo, elementId, ref elemTransform);
                
                HierarchyNodeType nodeType;
                
                // An element becomes an Instance node when the scene found an instance mesh or
                // OnInstanceEnd counted instances under it; composite or RPC-carrying elements
                // become CompositeElementWithGeometry, all others Element.
                if (instanceMeshData != null || curElemInfo.InstancesCount>0)
                    nodeType = HierarchyNodeType.Instance;
                else
                    nodeType = curElemInfo.IsComposite || curElemInfo.HasRpc
                        ? HierarchyNodeType.CompositeElementWithGeometry
                        : HierarchyNodeType.Element;

                // The discipline comes from the entry's node category id cast to BuiltInCategory.
                var discipline = Discipline.FromBuiltInCategory((BuiltInCategory)curElemInfo.nodes_category.elementId);
                var isIFC = scene.IsLinkedIfcModel;
                string authoringToolId, ifcGuid;
                (authoringToolId, ifcGuid) = CommonUtils.GetAuthoringToolIdAndIfcGuid(elementId, isIFC, scene._elementLastIFCSeed);
                scene.EntityStorage.StoreEvvirelParams(curElemInfo.entityId, nodeType, authoringToolId, ifcGuid,
                    curElemInfo.Path, discipline, isIFC);

                MeshInfo meshInfo;
                (numFaces, numLinePoints) = (instanceMeshData ?? curElemInfo.MeshData).GetMeshInfo();
                meshInfo = FinishElement(elementId, instanceMeshData, curElemInfo, elemTransform);

                // A MeshInfo with no count logs as zero meshes.
                meshesCount = meshInfo.MeshCount.GetValueOrDefault();
                curElemInfo.SaveHierNodes(scene);
            }
            catch (Exception e)
            {
                Log.WriteError(nameof(OnElementEnd)+" ", e);
                CheckIoException(e);
            }
            finally
            {
                var scene = DocumentStack.GetCurrentScene();
                // Logging runs only for elements that proceeded, matching the PushIndent done in
                // OnElementBegin under the same flag.
                if (proceeded && (_logFlags & ElementInfo.Flags.Elements) != 0)
                {
                    var element = DocumentStack.GetCurrentDocument().GetElement(elementId);
                    elementName = element.Name;
                    if (elementName != null)
                    {
                        Log.PopIndent();
                        Log.Write(sb =>
                        {
                            sb.AppendFormat($"OnElementEnd   '{elementName}'[{elementId}]");
                            AppendMeshInfo(sb, meshesCount, numFaces, numLinePoints);
                            // The transform is appended only when the try block got far enough to
                            // set it.
                            if (curElemInfo != null && elemTransform != null)
                                sb.Append($" [{elemTransform.Origin}, dir:{elemTransform.BasisX}]");
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Pushes an ElementInfo for a symbol instance under the current top entry. A nested
        /// instance gets a node instance under its parent, optionally behind its own "Instance"
        /// node; an instance directly under an element or geometry gets its own scene element, plus
        /// a node instance unless DbgNoMeshHier is set.
        /// </summary>
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            try
            {
                ElementId symbolId = node.GetSymbolGeometryId().SymbolId;

                if ((_logFlags & ElementInfo.Flags.Instances)!=0)
                {
                    Log.Write($"Instance {symbolId} {{");
                    Log.PushIndent();
                }


                Scene scene = DocumentStack.GetCurrentScene();
                Element symbElem = DocumentStack.GetCurrentDocument().GetElement(symbolId);

                // Peek throws on an empty stack, which the catch turns into Skip.
                ElementInfo parentInfo = _elementStack.Peek();
                ElementInfo instInfo = new ElementInfo(ElementInfo.Flags.Instances, symbolId, parentInfo);
                _elementStack.Push(instInfo);

                if (parentInfo.info == ElementInfo.Flags.Instances && !TreeFlags.HasFlag(GarveNia.TreeFlags.DbgNoMeshHier))
                {
                    if (ExtendedInstanceHierarchy)
                    {
                        // In extended hierarchy the new node becomes this instance's parent
                        // entity; otherwise the parent's current entity is used.
                        scene.StartNode(symbElem.Name, "Instance", null, instInfo.Path, out instInfo.entityId, 0, HierarchyNodeType.Instance);
                        instInfo.parentEntityId = instInfo.entityId;
                    }
                    else
                        instInfo.parentEntityId = parentInfo.currentEntityId;


                    instInfo.InstanceExists = scene.StartNodeInstance(symbElem, false, out instInfo.nodeInstanceId);
                }
                else
                {
                    string name;
                    // Instances directly under an element are named "Instance", all others
                    // "Geometry".
                    name = parentInfo.info == ElementInfo.Flags.Elements ? "Instance" : "Geometry";

                    string familyName = null;
                    if (symbElem is ElementType type)
                    {
                        familyName = type.FamilyName;
                        // The symbol name replaces the family name when the family name is empty,
                        // or when the UseElementNameForInstance flag is set and the symbol has a
                        // name.
                        if (string.IsNullOrEmpty(familyName) ||
                            !string.IsNullOrEmpty(symbElem.Name) && TreeFlags.HasFlag(GarveNia.TreeFlags.UseElementNameForInstance))
                            //override, seems to be a bug in a bim360-generated .rvt files
                            familyName = symbElem.Name;
                    }

                    instInfo.InstanceExists = scene.StartElement(symbElem, false, familyName, name, entityId:out instInfo.entityId);

                    if (!TreeFlags.HasFlag(GarveNia.TreeFlags.DbgNoMeshHier))
                        scene.StartNodeInstance(symbElem, false, out instInfo.nodeInstanceId);


                }
                // The transform is stored before Proceeded is set, so OnInstanceEnd only finishes
                // fully initialised entries.
                instInfo.InstanceTransform = node.GetTransform();
                instInfo.Proceeded = true;
            }
            catch (Exception e)
            {
                // An IOException is rethrown before it reaches the error log here.
                CheckIoException(e);
                Log.WriteError(nameof(OnInstanceBegin)+" ", e);
                return RenderNodeAction.Skip;
            }
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Pops the instance entry, updates its parent element's instance bookkeeping, adds lines,
        /// stores parameters and finishes the instance with or without its transform; the finally
        /// block logs the transform kind.
        /// </summary>
        public void OnInstanceEnd(InstanceNode node)
        {
            ElementId simbId;
            int meshesCount = 0, numFaces = 0, numLinePoints = 0;
            bool storePos = false;
            try
            {
                ElementInfo instInfo = _elementStack.Pop();
                if (!instInfo.Proceeded)
                    return;

                Scene scene = DocumentStack.GetCurrentScene();
                ElementId instSymbolId = node.GetSymbolGeometryId().SymbolId;
                ElementInfo pInfo = _elementStack.Peek();
                // Under an element the instance raises InstancesCount, which makes OnElementEnd
                // emit an Instance node, and leaves its transform on the parent.
                if (pInfo.info == ElementInfo.Flags.Elements)
                {
                    pInfo.InstancesCount++;
                    pInfo.InstanceTransform = node.GetTransform();
                    // Mesh-less instances: the first sets NoMeshInstanceId, a second clears it and
                    // adds the parent to _multiNoMeshParents so it stays null. E.g. A, B, C
                    // without meshes: after A it holds A, after B and C it is null.
                    if (instInfo.MeshData.mesh == null)
                        if(pInfo.NoMeshInstanceId==null && !_multiNoMeshParents.Contains(pInfo))
                            pInfo.NoMeshInstanceId = instSymbolId;
                        else
                        {
                            pInfo.NoMeshInstanceId = null;
                            _multiNoMeshParents.Add(pInfo);

                        }
                }
                TryGetLines(instSymbolId, instInfo);

                meshesCount = instInfo.MeshData.MeshesCount;
                (numFaces, numLinePoints) = instInfo.MeshData.GetMeshInfo();
                // The transform is stored unless StoreInstancePosToElem is set and the parent is
                // an element; nested instances always store it.
                storePos = !TreeFlags.HasFlag(GarveNia.TreeFlags.StoreInstancePosToElem) || pInfo.info == ElementInfo.Flags.Instances;
                var nodeType = instInfo.IsComposite || instInfo.HasRpc ? HierarchyNodeType.CompositeElementWithGeometry : HierarchyNodeType.Element;
                var isIFC = scene.IsLinkedIfcModel;
                string authoringToolId, ifcGuid;
                (authoringToolId, ifcGuid) = CommonUtils.GetAuthoringToolIdAndIfcGuid(instSymbolId, isIFC, scene._elementLastIFCSeed);
                scene.EntityStorage.StoreEvvirelParams(instInfo.entityId, nodeType,
                    authoringToolId, ifcGuid, instInfo.Path, 0, isIFC);

                FinishElement(instSymbolId, null, instInfo, storePos ? node.GetTransform() : null);
                // Cleared so the next instance starts a new mesh.
                instInfo.MeshData.mesh = null;
            }
            catch (Exception e)
            {
                Log.WriteException(nameof(OnInstanceEnd)+" ", e);
                CheckIoException(e);
            }
            finally
            {
                // Read from the node again because the try block may have returned or thrown
                // before simbId was set.
                simbId = node.GetSymbolGeometryId().SymbolId;
                if ((_logFlags & ElementInfo.Flags.Instances) != 0)
                {
                    Log.PopIndent();
                    Log.Write(sb =>
                    {
                        sb.Append($"}}  {simbId} ");
                        AppendMeshInfo(sb, meshesCount, numFaces, numLinePoints);
                        if (!storePos)
                        {
                            sb.Append("transform not stored");
                            return;
                        }
                        // Logs null, identity, or the origin, then notes a non-conformal transform
                        // or prints a scale other than 1 with three decimals.
                        Transform a = node.GetTransform();
                        if (a == null)
                            sb.Append("transform is null");
                        else if (a.IsIdentity)
                            sb.Append("(identity)");
                        else
                        {
                            sb.Append($"{a?.Origin}");
                            if (!a.IsConformal)
                                sb.Append(" transform is not conformal");
                            else
                            {
                                var scale = a.Scale;
                                if (scale != 1)
                                    sb.Append($" scale={scale:f3}");
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Writes nothing for zero meshes; with several meshes the counts get "&gt;=" because they
        /// are lower bounds. E.g. 3 meshes with 120 faces gives " 3 mesh, faces: &gt;=120 ". Line
        /// points are shown only when line export is on.
        /// </summary>
        void AppendMeshInfo(StringBuilder sb, int meshesCount, int numFaces, int numLinePoints)
        {
            if (meshesCount == 0) 
                return;

            sb.Append($" {meshesCount} mesh");
            var more = meshesCount > 1 ? ": >=" : ": ";
            if (numFaces > 0 || meshesCount > 1)
                sb.Append($", faces{more}{numFaces} ");
            if (_exportArgs.export_params.lines)
                if (numLinePoints > 0 || meshesCount > 1)
                    sb.Append($", linePoints{more}{numLinePoints} ");
        }

        /// <summary>
        /// Lights are not exported; the callback does nothing.
        /// </summary>
        public void OnLight(LightNode node)
        {
        }

        /// <summary>
        /// Pushes the linked document onto DocumentStack; when nested link instancing is off, the
        /// link instance recorded by OnElementBegin on the top entry is passed along.
        /// </summary>
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            try
            {
                RevitLinkInstance link = null;
                if (_exportArgs.export_params.persistent_options?.rvt_no_nested_link_instancing??false)
                {
                    var peek = _elementStack.Peek();
                    link = DocumentStack.GetCurrentDocument().GetElement(peek.RevitLinkElementId) as RevitLinkInstance;
                }


                // PushDocument returns false for a link that is not to be pushed; the link is
                // remembered so OnLinkEnd skips its pop, and Revit skips its content.
                if (!DocumentStack.PushDocument(node.GetDocument(), node.GetTransform(), link))
                {
                    _currentSkipLink = new KeyValuePair<Document, Transform>(node.GetDocument(), node.GetTransform());
                    Log.Write( "OnLinkBegin : skip existing scene [{0}]", CommonUtils.GetDocName(node.GetDocument()));
                    return RenderNodeAction.Skip;
                }
                else
                {
                    // LinkBegun makes rooms, areas, levels, grids and point clouds of a linked
                    // scene be written once even if the link is entered again; the point cloud
                    // uses this link's transform.
                    if (!DocumentStack.GetCurrentScene().LinkBegun)
                    {
                        DocumentStack.GetCurrentScene().LinkBegun = true;

                        if (_exportArgs.export_params.rooms)
                            Rooms.ExportRoomsFromCurrentDocument();
                        if (_exportArgs.export_params.areas)
                            Rooms.ExportAreasFromCurrentDocument();

                        ExportLevelsAndGrids();

                        if (_exportArgs.export_params.point_cloud)
                            PointCloudUtils.Process(DocumentStack.GetCurrentDocument(), node.GetTransform());
                    }
 
                }

                return RenderNodeAction.Proceed;
            }
            catch (Exception e)
            {
                Log.WriteError(nameof(OnLinkBegin)+" ", e);
                CheckIoException(e);

                return RenderNodeAction.Skip;
            }
        }

        /// <summary>
        /// Pops the linked document unless this end matches the skipped link by document name and
        /// nearly equal transform, in which case nothing was pushed and the marker is just reset.
        /// </summary>
        public void OnLinkEnd(LinkNode node)
        {
            try
            {
                if (_currentSkipLink.Key!=null 
                    && CommonUtils.GetDocName(_currentSkipLink.Key) == CommonUtils.GetDocName(node.GetDocument())
                    && node.GetTransform().AlmostEqual(_currentSkipLink.Value))
                {
                    _currentSkipLink = new KeyValuePair<Document, Transform>(null, null);
                    return; 
                }
                DocumentStack.PopDocument();
            }
            catch (Exception e)
            {
                Log.WriteError(nameof(OnLinkEnd)+" ", e);
                CheckIoException(e);
            }
        }

        /// <summary>
        /// Makes the scene material for a node. Without a usable override, or with an override that
        /// has neither colour nor transparency, the node's material is used; a transparency-only
        /// override keeps the node's colour with the override transparency; a colour-only override
        /// takes the node's transparency when it is above zero; otherwise the override is used as
        /// is.
        /// </summary>
        public void OnMaterial(MaterialNode node)
        {
            try
            {
                MaterialDesc material = _exportArgs.export_params.render_appearance
                        ? null
                        : _colorOverrides.TryFindOverrides(DocumentStack.GetCurrentDocument());

                if (material == null || (!material.HasSurfaceColor && !material.HasTransparency))
                {
                    material = new MaterialDesc(node, _exportArgs.export_params.render_appearance);
                }
                else if (material.HasTransparency && !material.HasSurfaceColor)
                {
                    material = new MaterialDesc(node, _exportArgs.export_params.render_appearance, material.data.transparency);
                }
                else if (!material.HasTransparency && node.Transparency > 0)
                {
                    material = new MaterialDesc(material, node.Transparency);
                }
                    
                DocumentStack.GetCurrentScene().Add(material);
                // The material becomes current on the top entry's mesh data, so following
                // polymeshes are tagged with it.
                RevitMeshData meshData = _elementStack.Peek().MeshData;
                meshData.CurrentMaterialId = material.Id;
                meshData.CurrentMaterialName = material.data.name;
            }
            catch (Exception e)
            {
                Log.WriteError(nameof(OnMaterial)+" ", e);
                CheckIoException(e);
            }
            // Counted even when the material failed.
            _numMaterials++;
        }
        /// <summary>
        /// Adds a tessellated face set to the top entry's mesh data. Very large sets are split
        /// across meshes; otherwise the open mesh is closed if the set would overflow it, a new
        /// mesh is opened when needed, and the faces and any pending decal are added. Time goes to
        /// timings.meshes in the finally block.
        /// </summary>
        public void OnPolymesh(PolymeshTopology node)
        {
            _numPolymeshes++;
            var scene = DocumentStack.GetCurrentScene();
            var t = scene.stats._sw.ElapsedMilliseconds;
            MeshComponent m;
            try
            {
                RevitMeshData meshData = _elementStack.Peek().MeshData;

                // Closes a mesh under the scene lock and registers it as an extra mesh when Close
                // succeeds.
                void CloseMesh(vim.Vimexp2.vMesh nv)
                {
                    lock (scene) //we might want add isLocked to Scene
                        if (nv.Close(scene.MaxFarSceneDistScaledSquared))
                            meshData.UpdateExtraMeshes(nv);
                }

                m = meshData.Mesh;
                if ((_logFlags & ElementInfo.Flags.MatManipulations) != 0)
                {
                    var matIndex = 0;
                    scene.GetMaterialId(ref meshData.CurrentMaterialId, out matIndex);
                    Log.Write($"OnPolymesh: {_faceType?.Name} mat:{matIndex} faces:{node.NumberOfFacets}");
                }

                // Over a million points or over MaxFacesPerMesh facets goes to SplitMesh, which
                // receives CloseMesh to close full parts and SetProgress to report and check
                // cancelling.
                if (node.NumberOfPoints > 1000000 || node.NumberOfFacets > MeshComponent.MaxFacesPerMesh)
                {
                    // big mesh, split mesh
                    meshData.SplitMesh<MeshComponent>(node.NumberOfFacets, new ExportMeshSource()
                    {
                        Node = node,
                        CurrentMaterialId = meshData.CurrentMaterialId,
                    }, _exportArgs.export_params.render_appearance, scene.MaxFarSceneDistScaledSquared, CloseMesh, SetProgress);
                    // Unless sub-meshes are written as nodes, the general mesh is closed and
                    // dropped after a split.
                    if (!WriteSubMeshAsNode)
                        if(meshData.mesh!=null)
                        {
                            CloseMesh(meshData.mesh);
                            meshData.mesh = null; // the Mesh has been splitted, don't use general-mesh
                        }
                    }
                else
                {
                    // Checks both limits against what the set would add. E.g. with 30 indexes left
                    // below MaxFacesPerMesh*3, a set of 11 facets adds 33 and closes the mesh
                    // first.
                    if (m != null)
                        if (m.Indexes.Count + node.NumberOfFacets * 3 > MeshComponent.MaxFacesPerMesh * 3
                            || m.UV0.Count + node.NumberOfFacets * 6 > MaxUvCount)
                        {
                            Log.WriteOnce("closing big mesh");
                            CloseMesh(m);
                            meshData.mesh = null; // closes mesh
                        }


                    // A new mesh is made when none exists or the current one is closed.
                    if (meshData.Mesh == null || meshData.Mesh.IsClosed)
                        meshData.Mesh = meshData.CreateMesh<MeshComponent>();
                    {
                        // When AddSurface reports nothing added the method returns; the finally
                        // block still records the time.
                        if (!meshData.AddSurface(node, _exportArgs.export_params.render_appearance))
                            return;

                        // Four decal points mean a quad; with a decal texture id set, a material
                        // for it is added to the top mesh data and the decal state is cleared so
                        // it is used once.
                        if (scene.CurrentDecal.Count == 4) // decal quad - 2 triangle
                        {
                            var decaltexId = scene.CurrentDecalTextureId;
                            if (!decaltexId.IsEmpty())
                            {
                                // add decal mesh
                                MaterialDesc mat = new MaterialDesc(scene.CurrentDecalTextureId);

                                RevitMeshData meshData2 = _elementStack.Peek().MeshData;
                                decaltexId = mat.Id;
                                meshData2.AddMaterial(ref decaltexId);
                                scene.CurrentDecalTextureId = Guid.Empty;
                                scene.CurrentDecal.Clear();
                            }

                        }
                       
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError(nameof(OnPolymesh)+" ", e);
            }
            finally
            {
                scene.stats.timings.meshes += scene.stats._sw.ElapsedMilliseconds - t;
            }
        }

        /// <summary>
        /// Unless DontUseAnalytic is set, a cylindrical face is added to the mesh directly and
        /// Revit is told to skip it, so no polymesh arrives for it. With render appearance on and a
        /// textured current material, the analytic path is skipped and counted, and Revit
        /// tessellates the face as usual.
        /// </summary>
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            Face face = node.GetFace();

            if (!TreeFlags.HasFlag(GarveNia.TreeFlags.DontUseAnalytic))
            {
                if (face is CylindricalFace cylindricalFace)
                {
                    RevitMeshData meshData = _elementStack.Peek().MeshData;

                    if (meshData.Mesh == null)
                        meshData.Mesh = meshData.CreateMesh<MeshComponent>();

                    int numSegments;
                    bool hasTexture = false;

                    #region TextureHandling
                    if (_exportArgs.export_params.render_appearance)
                    {
                        Guid matId = meshData.CurrentMaterialId;
                        if (DocumentStack.GetCurrentScene().IsMaterialTextured(matId))
                        {
                            ++DocumentStack.GetCurrentScene().RevitStats.CylindricalStats.SkippedHasTexture;
                            hasTexture = true;
                        }
                    }
                    #endregion
                    if (!hasTexture)
                    {
                        bool success = meshData.Mesh.AddSurface(cylindricalFace, out numSegments);
                        if (success)
                        {
                            // The current material is recorded for the analytic surface.
                            meshData.AddCurrentMaterial();
                            if ((_logFlags & ElementInfo.Flags.MatManipulations) != 0)
                                Log.Write($"OnFaceBegin : {face.GetType().Name} {numSegments}");
                            return RenderNodeAction.Skip;
                        }
                    }
                }
            }
            // Only faces that Revit will tessellate get here; their type is kept for OnPolymesh
            // logging.
            _faceType = face.GetType();
            return RenderNodeAction.Proceed;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        /// <summary>
        /// Writes an RPC object for the current element unless the NoRpc log flag is set. CreateRpc
        /// is tried first and EasyRPC only when nothing was written; the result marks the top
        /// entry, which makes it a composite node with geometry.
        /// </summary>
        public void OnRPC(RPCNode node)
        {
            if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.NoRpc)) return;

            Scene scene = DocumentStack.GetCurrentScene();
            var t = scene.stats._sw.ElapsedMilliseconds;
            node.GetAsset();
            if (_logFlags.HasFlag(ElementInfo.Flags.LogRpc))
                Log.Write($"OnRPC");
            var doc = DocumentStack.GetCurrentDocument();
            try
            {
                // An element that is not a FamilyInstance gives null here, and the following
                // dereference ends up in the catch.
                var familyInstance = doc.GetElement(scene.CurrentElementId) as FamilyInstance;
                var rpcGeoDescriptionPar = familyInstance.Symbol.get_Parameter(RpcDescriptionParameter);
                ElementInfo rpcElemInfo =
                    new ElementInfo(ElementInfo.Flags.Elements, scene.CurrentElementId);
                bool written = Archvision.CreateRpc(scene, rpcElemInfo, node, rpcGeoDescriptionPar);
                if (!written)
                {
                    written = new EasyRPC(scene, node, doc.GetElement(scene.CurrentElementId), rpcElemInfo).ExportRPC();
                }
                
                if(!written)
                    amazon.lib.Log.Warning($"RPC {node.NodeName} for scene {scene.SceneName} wasn't created");
                _elementStack.Peek().HasRpc = written;
            }
            catch (Exception e)
            {
                Log.WriteError($"{nameof(OnRPC)}", e);
                CheckIoException(e);
            }
            // Time is added unless an IOException was rethrown.
            scene.stats.timings.rpc += scene.stats._sw.ElapsedMilliseconds - t;
        }

        /// <summary>
        /// Grows a selection in place: loaded link instances add all non-type elements of their
        /// document when expandLinks is true; assemblies and fabrication parts add their
        /// dependents, minus themselves; family instances add their subcomponents; host objects add
        /// dependent family instances unless DontExpandHostObject is set. Ids that no longer
        /// resolve add nothing.
        /// </summary>
        internal static void ExpandSelection(Document document, ICollection<ElementId> selection, bool expandLinks)
        {
            // Additions are buffered and added after the loop because a collection cannot change
            // while it is being enumerated.
            List<ElementId> addLink = new List<ElementId>();
            List<ElementId> deps = new List<ElementId>();

            var treeFlags = (TreeFlags) (GlobalConfig.SettingsInstance.RevitTreeFlags ?? 7);
            // Despite its name, this holds the DontExpandHostObject flag; host objects are
            // expanded only when it is false.
            var expandAssembly = treeFlags.HasFlag(GarveNia.TreeFlags.DontExpandHostObject);


            foreach (var selecteId in selection)
            {
                var elem = document.GetElement(selecteId);
                var container = elem as RevitLinkInstance;
                if (container != null)
                {
                    if (expandLinks && container.GetLinkDocument() != null){
                        FilteredElementCollector linkElements = 
                            new FilteredElementCollector(((RevitLinkInstance) container).GetLinkDocument()).WhereElementIsNotElementType();
                        addLink.AddRange(linkElements.ToElementIds());}
                    continue;
                }


                if (elem is AssemblyInstance a)
                {
                    var list = a.GetDependentElements(null);

                    if (list == null)
                        continue;
                    deps.AddRange(list.Where(elId => elId != elem.Id));
                    continue;
                }
                if (elem is FabricationPart fp)
                {
                    var list = fp.GetDependentElements(null);
                    if (list == null)
                        continue;
                    deps.AddRange(list.Where(elId => elId != elem.Id));
                    continue;
                }
                if (elem is FamilyInstance hostObj)
                {
                    var ids = hostObj.GetSubComponentIds();
                    if (ids == null)
                        continue;
                    deps.AddRange(ids);

                    continue;
                }

                if (elem is HostObject)
                {
                    if (!expandAssembly)
                    {
                        var p = elem?.GetDependentElements(new ElementClassFilter(typeof(FamilyInstance)));
                        if (p != null)
                            deps.AddRange(p.Where(elId => elId != elem.Id));    
                    }
                    
                    continue;
                }

            }

            // Whether duplicates collapse depends on the collection passed in.
            foreach (var elementId in addLink)
                selection.Add(elementId);

            foreach (var dep in deps)
                selection.Add(dep);
        }

        /// <summary>
        /// Returns an empty list when nothing is selected; otherwise expands the collection from
        /// GetElementIds in place, with links included, and logs the growth, e.g. 3 items expanding
        /// to 10.
        /// </summary>
        public static IEnumerable<ElementId> GetSelection(Document document, UIDocument uiDocument)
        {
            var selection = uiDocument.Selection.GetElementIds();
            if (selection==null || selection.Count <= 0) 
                return new List<ElementId>();

            {
                var selectionCount = selection.Count;
                ExpandSelection(document, selection, true);
                Log.Write(
                    $"=== export selected {selectionCount} items{(selectionCount != selection.Count ? $", expands to({selection.Count} items" : "")}");
                return selection;
            }
        }
        
        /// <summary>
        /// A composite element first gets one "Solid" child node per surface source from
        /// ProcessSurfaceSources, named by its material and finished without an element id, then
        /// the element itself is finished from its own mesh data; other elements go straight to
        /// FinishElementCore with the given arguments.
        /// </summary>
        internal static MeshInfo FinishElement(ElementId elementId, RevitMeshData meshData, ElementInfo elemInfo, Transform transform = null, MeshInfo meshInfo = null)
        {
            if (elemInfo.IsComposite)
            {
                meshData= elemInfo.MeshData;
                Scene scene = DocumentStack.GetCurrentScene();
                foreach (var md in meshData.ProcessSurfaceSources())
                {
                    bool instancing = true;

                    ElementInfo curElemInfo = new ElementInfo(ElementInfo.Flags.Elements, null, elemInfo, md.CurrentMaterialName)
                    {
                        InstanceExists = instancing && 
                            scene.StartNodeInstance(null, false, out var nodeInstanceId)
                    };
                    if (instancing)
                    {
                        scene.StartNode(md.CurrentMaterialName, "Solid", null, curElemInfo.Path, out curElemInfo.entityId, 0, HierarchyNodeType.Element);
                    }
                    FinishElementCore(null, md, curElemInfo);
                }
                // The meshInfo argument is not passed on in the composite path.
                return FinishElementCore(elementId, null, elemInfo, transform);

            }

            return FinishElementCore(elementId, meshData, elemInfo, transform, meshInfo);
        }
        
        /// <summary>
        /// Ends the open entity or node instance, builds NodeData from the transform and the mesh
        /// state, and adds it to the scene. A mesh that was already closed with meshes recorded
        /// takes the deferred path; an open mesh, or a caller-supplied meshData or meshInfo, takes
        /// the store path.
        /// </summary>
        private static MeshInfo FinishElementCore(ElementId elementId, RevitMeshData meshData=null, ElementInfo elemInfo=null, Transform transform = null, MeshInfo meshInfo=null)
        {
            bool outputInstance = false;
            Scene scene = DocumentStack.GetCurrentScene();

            // An element with an entity id closes that entity; otherwise a node instance id of
            // zero or more closes the node instance.
            if (elemInfo.entityId > 0)
                scene.DoneEntity(elemInfo.currentNodeId);
            else if(elemInfo.nodeInstanceId>=0) // extrusion with mat assumes each mesh to be a node 
                scene.DoneNodeInstance();

            // A caller-supplied meshData (an instance mesh) or meshInfo must stay open for later
            // users, so it is neither closed nor cleared here.
            bool dontClose = meshData!=null || meshInfo!=null;


            vimexp.NodeData nodedata = new vimexp.NodeData { transform = CommonUtils.GetTransform(transform) };
            // A conformal transform with reflection tags the entity as mirrored once, tracked
            // through MirroredEntityIds, when AddMirroredProps is on.
            if (transform?.IsConformal == true && transform.HasReflection && AddMirroredProps)
            {
                var id = elemInfo.entityId > 0 ? elemInfo.entityId : elemInfo.currentEntityId;
                if (!scene.MirroredEntityIds.Contains(id))
                {
                    scene.MirroredEntityIds.Add(id);
                    scene.EntityStorage.AddAttribute(id, EntityAttributes.EvvirelMirroredObjectAttrib, 1);
                }
            }

            if (meshData==null)
                meshData = elemInfo.MeshData;

            // Deferred path: the mesh was closed earlier but meshes exist, so the scene updates
            // the mesh data deferred and stores the skin; a stored offset longer than 0.01
            // (squared 0.0001) goes into geometryTransform.
            if (meshData.mesh == null && meshData.MeshesCount > 0 && !meshData.IsComposite)
            {
                if (meshInfo != null) Log.WarningOnce(1, "meshInfo != null");
                scene.UpdateMeshDataDeffered(meshData);
                scene.StoreSkinData(meshData.skinMaterials, out var skinId);
                if (meshData.vOffset.HasValue)
                {
                    vim.Vector3d v = meshData.vOffset.Value;
                    if (v.LenghtSquared > 0.0001)
                    {
                        nodedata.geometryTransform = CommonUtils.GetTransform(transform, meshData.vOffset.Value);
                    }
                }

                nodedata.meshId = meshData.meshId;
                nodedata.skinId = skinId;
                nodedata.meshCount = meshData.MeshesCount;
                outputInstance = true;
            }


            if (meshData.mesh != null || meshInfo != null)
            {
                // if dontClose, we're probably writing extusion via (meshInfo != null) , and when RevitMeshData (meshData) is still accumulating
                if (dontClose || !meshData.mesh.IsClosed &&
                    meshData.mesh.Close(scene.MaxFarSceneDistScaledSquared, GlobalConfig.IsRevitCheckInstances()))
                {
                    outputInstance = true;
                    if (meshData.mesh != null)
                    {
                        { //transform-offset
                            // The mesh offset is scaled by the transform scale before it goes into
                            // the node transform, e.g. offset (2,0,0) with scale 0.5 gives
                            // (1,0,0).
                            if (meshData.mesh.vOffset.LenghtSquared > 0.0001)
                            {
                                var size = meshData.mesh.vOffset;
                                if (transform != null)
                                {
                                    var sc = transform.Scale;
                                    size.x *= sc;
                                    size.y *= sc;
                                    size.z *= sc;
                                }
                                nodedata.transform = CommonUtils.GetTransform(transform, size);
                            }
                        }
                        meshData.CheckMats();

                        scene.StoreMeshData(meshData, out var meshId, out var skinId);
                        {
                            // A mesh id already set on the mesh data wins; a negative one means
                            // the id from StoreMeshData is used.
                            nodedata.meshId = meshData.meshId < 0 ? meshId : meshData.meshId;
                            nodedata.skinId = skinId;
                            nodedata.meshCount = meshData.MeshesCount;
                        }
                    }
                    else
                    {
                        // With only meshInfo, the node reuses an already stored mesh and skin.
                        nodedata.meshId = meshInfo.MeshId;
                        nodedata.skinId = meshInfo.SkinId;
                        nodedata.meshCount = meshInfo.MeshCount;
                    }
                }

                // Cleared so the next instance starts its own mesh.
                if (!dontClose)
                    meshData.mesh = null; //use diff mesh for the next instance
            }

            // Node data is written unless empty objects are skipped and there is neither mesh
            // output nor a transform.
            if (!GlobalConfig.SkipEmptyObjects()|| outputInstance || transform!=null)
            {
                // Only element entries with an id get their integer id; instances and surface
                // children get 0.
                var eId = elemInfo.info == ElementInfo.Flags.Elements && elementId != null ? elementId.IntegerValue : 0;
                var currentEntityId = elemInfo.entityId > 0 ? elemInfo.entityId : elemInfo.currentEntityId;

                scene.AddNodeData(eId, currentEntityId, nodedata, elemInfo.nodeInstanceId);

            }

            return new MeshInfo()
            {
                MeshId = nodedata.meshId,
                MeshCount = nodedata.meshCount,
                SkinId = nodedata.skinId
            };
        }

        /// <summary>
        /// Compiled in only when DEBUG_LEVEL_STATS is defined; calls to it vanish otherwise.
        /// </summary>
        [Conditional("DEBUG_LEVEL_STATS")]
        private void PrintElementLevelsStats()
        {
            using (LogStopwatch.New("printElementLevelsStats"))
                foreach (var binLevel in _binLevelsMap)
                    Log.Write($"{binLevel.Key,-32} : {binLevel.Value}");
        }

        /// <summary>
        /// DEBUG-only dump of an element's parameters with a value, leaving out the render
        /// appearance entry; a null filter prints every parameter, otherwise names are matched by
        /// case-insensitive substring, and a value that throws prints "???".
        /// </summary>
        [Conditional("DEBUG")] 
        private static void DbgPrintParams(Element element, string filter)
        {
            Log.Write("");
            foreach (Parameter param in element.Parameters)
            {
                if (!param.HasValue)
                    continue;
                if (param.Definition.Name == "Render Appearance Properties")
                    continue;
                if (filter == null || param.Definition.Name.IndexOf(filter,StringComparison.OrdinalIgnoreCase)!=-1)
                {
                    try
                    {
                        Log.Write(param.Definition.Name + "= " + param.AsValueString());
                    }
                    catch
                    {
                        Log.Write(param.Definition.Name + "= ???");
                    }
                }
            }
        }

        /// <summary>
        /// Uses the element's LevelId when valid; otherwise walks BinLevels in order, counts each
        /// parameter found, takes only ElementId-typed values, and stops at the first valid id.
        /// Returns InvalidElementId when nothing matches.
        /// </summary>
        private ElementId GetElementLevel(Element element)
        {
            ElementId levelId = element.LevelId;

            if (levelId == ElementId.InvalidElementId)
            {
                Parameter levelParameter = null;

                foreach (BuiltInParameter builtInParameter in BinLevels)
                {
                    levelParameter = element.get_Parameter(builtInParameter);
                    if (levelParameter != null)
                    {
                        _binLevelsMap[builtInParameter]++;

                        if (levelParameter == null && element.LookupParameter("Level") != null)
                            Log.WriteOnce("levelParam2 != null");


                        if (levelParameter != null && StorageType.ElementId == levelParameter.StorageType)
                            levelId = levelParameter.AsElementId();
                        if (levelId != ElementId.InvalidElementId)
                            break;
                    }
                }
            }

            return levelId;
        }

        /// <summary>
        /// False for null or empty geometry; with line export on any geometry counts. Otherwise
        /// curves and solids without faces are ignored and any other object counts, so a set of
        /// only curves and an empty solid gives false.
        /// </summary>
        private bool HasValidGeometry(GeometryElement geom)
        {
            if (geom == null || !geom.Any())
            {
                return false;
            }

            if (_exportArgs.export_params.lines)
                return true;

            foreach (GeometryObject obj in geom)
            {
                if (obj is Curve)
                    continue;
                var solid = obj as Solid;
                if (solid != null)
                {
                    if (solid.Faces.IsEmpty)
                        continue;

                    return true;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects levels and grids only when their export options are on; scene.Add is called
        /// either way, with null for a disabled collection.
        /// </summary>
        private void ExportLevelsAndGrids()
        {
            Scene scene = DocumentStack.GetCurrentScene();
            LevelDefCollection levelDefCollection = null;
            GridDefCollection gridDefCollection = null;
            if (_exportArgs.export_params.levels)
            {
                ProgressBar.SetInfo("Export levels", true);
                levelDefCollection = new LevelDefCollection {levels = Levels.GetFromCurrentScene()};
            }
            if (_exportArgs.export_params.grids)
            {
                ProgressBar.SetInfo("Export grids", true);
                gridDefCollection = new GridDefCollection() {grids = Grids.GetFromScene(scene)};
            }

            scene.Add(null, levelDefCollection, gridDefCollection);
        }


        private void PrintNumMeshes()
        {
            Log.Write($"num_polymeshes {_numPolymeshes}, num_mats {_numMaterials}");
        }

        /// <summary>
        /// Filter modes: text starting with "!" excludes an element whose id or type id text occurs
        /// in it; other text not starting with "*" keeps only ids occurring in it, plus link
        /// instances so links are still traversed; "*" turns filtering off. Matching is by
        /// substring, so id 12 also matches "!123". Then an empty selection passes all, otherwise
        /// only members pass.
        /// </summary>
        private bool SelectionTest(ElementId elementId)
        {
            if (!string.IsNullOrEmpty(_dbgObjFilter))
            {
                if (_dbgObjFilter.StartsWith("!"))
                {
                    if (_dbgObjFilter.Contains(elementId.ToString()))
                    {
                        Log.Write($"element {elementId} filtered");
                        return false;
                    }
                    if (_dbgObjFilter.Contains(DocumentStack.GetCurrentDocument().GetElement(elementId).GetTypeId().ToString()))
                    {
                        Log.Write($"element with typeId {elementId} filtered");
                        return false;
                    }
                }
                else
                {
                    if (!_dbgObjFilter.StartsWith("*"))
                        if (!_dbgObjFilter.Contains(elementId.ToString()))
                            if (!(DocumentStack.GetCurrentDocument().GetElement(elementId) is RevitLinkInstance))
                            {
                                Log.WriteOnce("Filter applied!");
                                return false;
                            }
                }
            }

            if (_selection == null || _selection.Count == 0)
                return true;

            return _selection.Contains(elementId);
        }
    }
}
