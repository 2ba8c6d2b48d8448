/*
 * Exports the active AutoCAD drawing into a vimexp project. DoExport builds an Export instance,
 * whose constructor copies the arguments into static fields and picks a hierarchy builder. Init
 * then opens the project and scene manager, and the export writes sheets, model entities, point
 * clouds and hierarchy placeholder scenes in that order. Scenes form a tree through the
 * SceneManager stack: each model, xref, point cloud or hierarchy node becomes a scene part under
 * the current scene's node, is pushed, filled and popped, so every Push needs its Pop for later
 * parents to be right. Most working state is static and shared with the helper classes until the
 * next export replaces it. Once the instance exists, the finally block waits for previews and
 * closes the project whether the export succeeds, is cancelled or throws.
 */
#region using(s)

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

using amazon.lib;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using static ralveto.Utils;
using vim;
using vimexp;
using pro = vimexp.Project;
using LinkState = vim.LinkState;
using Exception = System.Exception;

using PellaTia;

using La = Autodesk.AutoCAD.ApplicationServices.Application;
using Da = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension;

using Bc = Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
using Bt = Autodesk.AutoCAD.DatabaseServices.BlockTable;
using Ut = Autodesk.AutoCAD.DatabaseServices.UnitsValue;
using Ed = Autodesk.AutoCAD.EditorInput.Editor;
using St = Autodesk.AutoCAD.DatabaseServices.SymbolTable;
using Im = Autodesk.AutoCAD.Geometry.Matrix3d;
using Ex = Autodesk.AutoCAD.DatabaseServices.Extents3d;
using Dw = Autodesk.AutoCAD.ApplicationServices.Document;
using Ie = Autodesk.AutoCAD.DatabaseServices.Entity;
using Af = vimexp.Project.ExportContext;

using U3f = System.UInt32;
using S3f = System.String;
using Lf = amazon.lib.Log;

using Lf64 = System.Int64;
using Sf32 = System.Int32;
using Uf32 = System.UInt32;
using Ul64 = System.UInt64;

using Bxf = System.Boolean;

using Svf64 = vim.Vector3d;

using Txf = vim.Transform_d;
using Exf = Evvirel.Export;

using B81 = Autodesk.AutoCAD.DatabaseServices.BlockReference;
using Vtr = Autodesk.AutoCAD.DatabaseServices.ViewTableRecord;

using Ux = System.ApplicationException;

using Dxf = Autodesk.AutoCAD.Geometry.Vector3d;
using Nxf = Autodesk.AutoCAD.Geometry.Point3d;
using Output = System.Diagnostics.Debug;

#endregion using(s)




namespace Evvirel
    {

    /// <summary>
    /// Instance members hold the document, database and editor being exported. The static members
    /// carry the state that scenes, attribute exporters and sheet export read while the export
    /// runs.
    /// </summary>
    class Export
        {


        /// <summary>
        /// Scratch flag set for each point cloud in ExportPointCloud; it only lasts for that loop
        /// step.
        /// </summary>
        bool isSupportedType;

        /// <summary>
        /// Filled by AddMergeLinksForPointCloud with model-space point clouds that have a supported
        /// extension and a non-zero point count. The constructor resets it to empty.
        /// </summary>
        public static List<PointCloudEx> m_point_clouds;
        /// <summary>
        /// Picks the Plant3D path in DoExport, the builder type in ActivateHierarchy, and whether
        /// Init creates a root scene for the active document.
        /// </summary>
        public static CadFamily CadFamily;
        public static vim.ExportArgs exportArgs;

        /// <summary>
        /// Mesh topology for exported lines, chosen once per export in the constructor.
        /// </summary>
        public static vimexp.MeshDesc.TopologyType LinesTopology;
        /// <summary>
        /// Assigned by the storage callback passed to Project.OpenProject in Init. It is null until
        /// that callback runs, and every attribute-exporter lambda below reads it.
        /// </summary>
        public static AutoCADEntityExport nodesEntities = null;
        /// <summary>
        /// View captured at construction; DoExport skips the non-Plant3D model export when it is a
        /// paper space view.
        /// </summary>
        Vtr m_acView;

        /// <summary>
        /// Transaction opened by Start for model space; EntityExport reads objects through it, so
        /// EntityExport is valid only while Start's using block is open.
        /// </summary>
        public static Transaction m_transaction;

        /// <summary>
        /// Progress bar supplied by DoExport and used by sheet export, Start and Close.
        /// </summary>
        public static ProgressBar exportProgress;

        /// <summary>
        /// Directory part of the active document's path; m_active_project_name below is its
        /// file-name part.
        /// </summary>
        public static string m_dwg_file_path;
        public static string m_active_project_name;
        /// <summary>
        /// Plant3D model files to export. When the list is null or empty, DoExport replaces it with
        /// the current document alone.
        /// </summary>
        static List<LinkState> P3DModelsForExport;

        /// <summary>
        /// Comes from the persistent options and falls back to false when those options are absent.
        /// </summary>
        public static bool bCreateAdditionalGeometryNodes { get; private set; }
        /// <summary>
        /// Opened in Init and closed in Close; every scene part is created through it.
        /// </summary>
        public static vimexp.Project project { get; private set; } = null;
        /// <summary>
        /// Visual style object id set by Start: "Realistic" when render appearance is requested,
        /// otherwise "Shaded".
        /// </summary>
        public static ObjectId VisualStyleId { get; private set; }

        private Dw m_doc = null;
        private Database m_db = null;
        private Ed m_ed = null;
        /// <summary>
        /// Stack of open scenes; CurrentScene is the parent node for every scene part created while
        /// it is on top.
        /// </summary>
        public static SceneManager sceneManager { get; private set; } = null;

        /// <summary>
        /// Kept between exports and replaced only on the conditions in ActivateHierarchy.
        /// </summary>
        public static HierarchyBuilder hierarchyBuilder = null;

        ////////////////////////////////////////////////////////////////////////////////////////////////////////

        #region Constructors

        private Export(vim.ExportArgs axport_args)
            {
            // Stores the arguments statically before anything else, because ActivateHierarchy
            // below and later static helpers read exportArgs.
            Export.exportArgs = axport_args;
            // Solid line mode gives TriWiredLines topology; every other mode gives plain Tris.
            LinesTopology = axport_args.export_params.LinesExportMode == vim.LinesExportMode.Solid ?
                vimexp.MeshDesc.TopologyType.TriWiredLines : vimexp.MeshDesc.TopologyType.Tris;

            P3DModelsForExport = exportArgs.export_params.linkStates;
            // A missing persistent_options object leaves the flag false instead of throwing.
            bCreateAdditionalGeometryNodes = exportArgs.export_params.persistent_options?.write_submeshes_as_nodes ?? false;

            m_doc = La.DocumentManager.MdiActiveDocument;
            m_db = m_doc.Database;
            m_ed = m_doc.Editor;
            // Document, database, editor and view are taken from the active document at
            // construction. Start rebinds the first three to the current document, because the
            // Plant3D loop may have switched documents since then.
            m_acView = m_doc.Editor.GetCurrentView();

            // Path.GetDirectoryName and GetFileName split the full document path; for a file in a
            // folder these are the folder and the name with its extension.
            m_dwg_file_path = Path.GetDirectoryName(m_doc.Name);
            m_active_project_name = Path.GetFileName(m_doc.Name);

            // The list starts empty, so ExportPointCloud does nothing until
            // AddMergeLinksForPointCloud has filled it.
            m_point_clouds = new List<PointCloudEx>();

            // Clears the layer color cache so colors resolved for an earlier export or drawing are
            // not reused.
            MaterialDesc.ClearLayerColorCache();

            // Must come after exportArgs is set, because the night flag decides whether the
            // builder is rebuilt.
            ActivateHierarchy();

            }

        #endregion Constructors



        public void ExportPointCloud(bool justHierarchy)
        {
            // One try surrounds the whole loop, so an exception in one cloud is logged and the
            // remaining clouds are not processed.
            try
            {
                foreach (var pcex in m_point_clouds)
                {
                    // A separate transaction for each cloud; it is only read from and is disposed
                    // without a commit.
                    using (var tr_pc = m_db.TransactionManager.StartTransaction())
                    {
                        // Both factors convert to metres: the origin is divided by the
                        // drawing-to-metres factor inverted, and the basis vectors are divided by
                        // the metres-to-drawing factor.
                        double vim_to_mm = 1 / UnitsConverter.GetConversionFactor(m_db.Insunits, UnitsValue.Meters);
                        var mm_to_vim = UnitsConverter.GetConversionFactor(UnitsValue.Meters, m_db.Insunits);
                        var pcDef = tr_pc.GetObject(pcex.PointCloudDefExId, OpenMode.ForRead) as PointCloudDefEx;
                        // Only the active file's extension is checked; clouds with other formats
                        // are skipped without a log entry.
                        isSupportedType = ralveto.Utils.PointCloud.IsPointCloudExt(pcex.ActiveFileName);

                        // Both the export option and the file type must allow the cloud; otherwise
                        // nothing is created for it, not even a hierarchy scene.
                        if (exportArgs.export_params.point_cloud && isSupportedType)
                        {
                            // Empty clouds are skipped before any scene part is created.
                            if (pcDef.totalPointsCount == 0) continue;




                            Autodesk.AutoCAD.Geometry.Matrix3d mat = new Autodesk.AutoCAD.Geometry.Matrix3d();
                            // Centre of the definition's extents, scaled by the entity's scale.
                            // For extents (0,0,0) to (10,20,4) and scale 2, the centre is
                            // (10,20,4).
                            var origin = new Nxf((pcDef.extents.MaxPoint.X + pcDef.extents.MinPoint.X) * 0.5,
                                      (pcDef.extents.MaxPoint.Y + pcDef.extents.MinPoint.Y) * 0.5,
                                      (pcDef.extents.MaxPoint.Z + pcDef.extents.MinPoint.Z) * 0.5) * pcex.Scale;

                            var rtn = pcex.Rotation;
                            Dxf vector3D = Dxf.ZAxis;
                            Autodesk.AutoCAD.Geometry.Point3d point3D = new Autodesk.AutoCAD.Geometry.Point3d();
                            // Rotation about the Z axis through the world origin by the entity's
                            // rotation angle.
                            mat = Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(rtn, vector3D, point3D);

                            // Rotates the extents centre and prepends a displacement by that
                            // rotated vector, so the centre lands where the rotation carries it
                            // while the axes stay rotated.
                            mat = Im.Displacement(mat * origin.GetAsVector()) * mat;

                            var trans = new vim.Transform_d();

                            // Worked example for a drawing in millimetres: the metres-to-drawing
                            // factor is 1000, so a unit rotated axis with scale 2 becomes a vector
                            // of length 0.002.
                            trans.BasisX = new Svf64(mat.CoordinateSystem3d.Xaxis.X, mat.CoordinateSystem3d.Xaxis.Y, mat.CoordinateSystem3d.Xaxis.Z) * pcex.Scale / mm_to_vim;
                            trans.BasisY = new Svf64(mat.CoordinateSystem3d.Yaxis.X, mat.CoordinateSystem3d.Yaxis.Y, mat.CoordinateSystem3d.Yaxis.Z) * pcex.Scale / mm_to_vim;
                            trans.BasisZ = new Svf64(mat.CoordinateSystem3d.Zaxis.X, mat.CoordinateSystem3d.Zaxis.Y, mat.CoordinateSystem3d.Zaxis.Z) * pcex.Scale / mm_to_vim;
                            // Continuing the example, the metres factor inverted is 1000, so a
                            // translation plus location of (5000,0,0) becomes an origin of (5,0,0)
                            // in metres.
                            trans.Orig = new Svf64((mat.Translation.X + pcex.Location.X) / vim_to_mm, (mat.Translation.Y + pcex.Location.Y) / vim_to_mm, (mat.Translation.Z + pcex.Location.Z) / vim_to_mm);

                            var leaf_file_name = Path.GetFileName(pcex.ActiveFileName);
                            var titleList = sceneManager.GiveNamesStack(Path.GetFileName(leaf_file_name));
                            // The scene id is a hash of the leaf file name with seed zero, so two
                            // clouds with the same file name get the same id.
                            var point_cloud_name = Hash.Long(leaf_file_name, U3f.MinValue).ToString();
                            // Merge data is looked up from the name stack built for the file name;
                            // it may be null, and it is passed on unchanged.
                            CadModelMergeData linked_cad_model_md = AutoCADLinkMerger.GetLeafModelMergeData(titleList);


                            // A null parent node is passed here, unlike the model and xref scenes,
                            // which use the current scene's node.
                            var point_cloud_scene = project.CreateScenePart(
                                point_cloud_name,
                                leaf_file_name,
                                null,
                                trans,

                                leaf_file_name,

                                linked_cad_model_md,
                                new DefaultModelAttributesExporter(nodeId => nodesEntities.ExportEntityAttributes(nodeId, pcex))
                            );

                            sceneManager.Push(new AutoCADScene(point_cloud_scene));

                            // When only the hierarchy is wanted, the scene stays empty but is
                            // still pushed and popped, so it keeps its place in the tree.
                            if (!justHierarchy) sceneManager.CurrentScene.ExportPartOfPointCloud(pcex);

                            // Pop restores the previous scene so later scene parts are not created
                            // under the point cloud.
                            sceneManager.Pop();

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so DoExport goes on to the next step.
                Lf.Write("During ExportPointcloud exception occured {0}", ex.ToString());
            }
        }
        /// <summary>
        /// Used when the 3D model is not exported: it rebuilds the point-cloud list from model
        /// space and creates scene parts for them without point data.
        /// </summary>
        public void AddMergeLinksForPointCloud()
        {
            using (var tr = m_db.TransactionManager.StartTransaction())
            {
                var b_table = (BlockTable)tr.GetObject(m_db.BlockTableId, OpenMode.ForRead);
                var spaceRec = (BlockTableRecord)tr.GetObject(b_table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                // Replaces the list, so clouds gathered earlier do not appear twice.
                m_point_clouds = new List<PointCloudEx>();
                foreach (ObjectId obj_id in spaceRec)
                {

                    var pcex = tr.GetObject(obj_id, OpenMode.ForRead) as PointCloudEx;
                    // Keeps only PointCloudEx objects whose file extension is supported and whose
                    // definition has points, the same filters that ExportPointCloud applies.
                    if (pcex != null && ralveto.Utils.PointCloud.IsPointCloudExt(pcex.ActiveFileName) && (tr.GetObject(pcex.PointCloudDefExId, OpenMode.ForRead) as PointCloudDefEx).totalPointsCount != 0)
                        m_point_clouds.Add(pcex);

                }

            }
            // Runs after the collecting transaction is disposed; ExportPointCloud opens its own
            // transaction for each cloud.
            ExportPointCloud(true);
        }
        void Init()
        {
            // Path and name come from the active project, not from the drawing; the name without
            // its extension becomes the CAD model name.
            string project_path = MarkersApp.Instance.GetActiveProjectPath();
            string project_name = MarkersApp.Instance.GetActiveProjectName();

            Af args = new Af ();

            args.AuthoringToolName  = Utils.GetAutoCADVersionInfo ();
            args.CadModelFilePath   = project_path;
            args.CadModelName       = Path.GetFileNameWithoutExtension(project_name);
            args.ExportArgs = Export.exportArgs;

            // TransformStack is static; clearing it keeps transforms from an earlier export out of
            // this one.
            TransformStack.Clear                    ();

            var posMarker = new PosMarker();

            // The callback runs when the project opens its storage and assigns the static
            // nodesEntities, which every attribute exporter below uses. The drawing's unit scale
            // is passed to the entity exporter.
            project                 = vimexp.Project.OpenProject                (args, storage => Export.nodesEntities = AutoCADEntityExport.Create(storage,
                new AutodCadUnitInfo().Scale), new AutoCADLinkMergerFactory());

            // Positionings are saved as soon as the project is open, before any scene exists.
            project.nodesEntities.SavePositioningsToDb(posMarker.GetAvailablePositionings());

            // The scene manager must exist before any CreateScenePart call, because parents and
            // name stacks come from it.
            sceneManager            = new SceneManager                          (project);


            // Plant3D gets no root scene here; DoExport pushes a scene for each model file
            // instead.
            if (Export.CadFamily != CadFamily.Plant3D)
                {
                var titleList = sceneManager.GiveNamesStack(Path.GetFileName(m_doc.Name));
                var doc_id = Utils.GetDocId(titleList);
                CadModelMergeData cad_model_md = AutoCADLinkMerger.GetLeafModelMergeData(titleList);
                // Missing merge data is logged but not treated as an error; the scene is still
                // created with null data.
                if (cad_model_md == null) Lf.Write("Can't find  ModelMergeData for: " + m_doc.Name);

                ModelMetaDataProvider modelMetaDataProvider = new ModelMetaDataProvider(hierarchyBuilder, Path.GetFileName(m_doc.Name), true, false);

                // Root scene for the active drawing, using the document id as its id, no parent
                // node and an identity transform.
                var scene = project.CreateScenePart(
                    doc_id,
                    m_doc.Name,
                    null, 
                    Txf.CreateIdentity(),
                    Path.GetFileName(m_doc.Name), 

                    cad_model_md,
                    new DefaultModelAttributesExporter(nodeId =>
                    {
                        nodesEntities.ExportEntityAttributes(nodeId, m_doc, hierarchyBuilder);
                    }),
                    false,
                    modelMetaDataProvider
                );
                // This root scene stays on the stack for the whole export; Close finishes it as
                // the current scene.
                sceneManager.Push(new AutoCADScene(scene));
                }


            }


        /// <seealso cref="Export.DoExport"/>
        public static void ActivateHierarchy()
        {
            // A missing builder or a night export always gets a fresh builder of the type matching
            // CadFamily.
            if (hierarchyBuilder == null || (exportArgs != null && exportArgs.is_night))
            {
                hierarchyBuilder = CadFamily == CadFamily.Plant3D ?
                    (HierarchyBuilder)new P3D_Hierarchy_Builder():
                    new ACAD_Hierarchy_Builder();

                return;
            }

            // An existing builder is reused only while it still belongs to the active document and
            // the Plant3D project has not been updated.
            if (!hierarchyBuilder.IsActiveTheSameDoc() || P3D_HNode.isProjectUpdated)
            { // invalidate, not our hierarchy

                hierarchyBuilder = CadFamily == CadFamily.Plant3D ? 
                    (HierarchyBuilder)new P3D_Hierarchy_Builder() : 
                    new ACAD_Hierarchy_Builder();

            }
        }

        public static vim.ExportArgs GetExportArgs()
        {
            return Export.exportArgs;
        }

        /// <summary>
        /// Returns true when the user cancelled and false otherwise; other failures are rethrown
        /// after cleanup.
        /// </summary>
        public static bool DoExport(vim.ExportArgs export_args, ProgressBar _exportProgress)
            {
            // stop is passed to Close in the finally block, so a cancel return runs the cleanup
            // path of Close.
            Bxf stop = false;

            exportProgress = _exportProgress;
            using (new LogStopwatch("DoExport", null, true, false)) {

            // Built outside the try block, so an exception in the constructor skips the preview
            // wait and Close.
            Export export = new Export(export_args);

                try
                {                
                // Init must succeed before sheets are exported, because VSHEETS takes the project
                // it opens.
                export.Init();

                // sheets are exported before the model

                VSHEETS sheets = new VSHEETS(Export.project);

                // All sheets: the sheet tree is read, flattened recursively into SelectedSheets,
                // and its count becomes the progress maximum.
                if (export_args.export_params.all_sheets && export_args.export_params.sheets)
                    {
                    MarkersApp.Instance.SelectedSheets = new List<SSheet>();
                    MarkersApp.Instance.SheetComponents = SheetsExport.GetSheetsLit (sheets, true);
                    MarkersApp.Instance.SelectedSheets = SheetsExport.GetAllSheetsRecurse (MarkersApp.Instance.SheetComponents, MarkersApp.Instance.SelectedSheets);
                    Export.exportProgress.Maximum = MarkersApp.Instance.SelectedSheets.Count;
                    Export.exportProgress.Value = 0;
                    SheetsExport.GetSheetsLit (sheets, export_args.export_params.all_sheets, MarkersApp.Instance.SelectedSheets, Export.exportProgress);
                    }
                else if (export_args.export_params.sheets && export_args.export_params.int_sheets.Count > 0)
                    {
                    // Chosen sheets: each requested id is searched in the sheet tree, and ids that
                    // are not found are dropped without notice.
                    MarkersApp.Instance.SelectedSheets = new List<SSheet>();
                    MarkersApp.Instance.SheetComponents = SheetsExport.GetSheetsLit(sheets, true);

                    foreach (int id in export_args.export_params.int_sheets)
                        {
                        SSheet sheet = SheetsExport.SearchIdInsideSSheets (MarkersApp.Instance.SheetComponents, id);
                        if (sheet != null)
                            MarkersApp.Instance.SelectedSheets.Add (sheet);
                        }
                    // The progress maximum counts only the sheets that were found.
                    Export.exportProgress.Maximum = MarkersApp.Instance.SelectedSheets.Count;
                    Export.exportProgress.Value = 0;

                    SheetsExport.GetSheetsLit (sheets, export_args.export_params.all_sheets, MarkersApp.Instance.SelectedSheets, Export.exportProgress);
                    // A cancel during sheet export returns at once; the finally block still waits
                    // for previews and closes with stop set to true.
                    if (Export.exportProgress.isCanceled)
                        {
                        Export.exportProgress.End(new ResultInfo(Result.UserCancel));
                        stop = true;
                        return stop;
                        }
                    }

                else if (export_args.is_night && export_args.export_params.sheets && export_args.export_params.int_sheets.Count > 0)
                    {
                    MarkersApp.Instance.SelectedSheets = new List<SSheet>();

                    List<SSheet> sSheets = new List<SSheet>();
                    foreach (int id in export_args.export_params.int_sheets)
                        {
                        sSheets.Add(new SSheet(null, 0) { name = string.Empty, id  =  id}); // Temporary sheet with id
                        }
                    MarkersApp.Instance.SheetComponents = SheetsExport.GetSheetsLit(sheets, false, sSheets, Export.exportProgress);
                    if (Export.exportProgress.isCanceled)
                        {
                        Export.exportProgress.End(new ResultInfo(Result.UserCancel));
                        stop = true;
                        return stop;
                        }
                    }
                // The sheets object is handed to the project in every branch, even when no sheets
                // were exported.
                project.planesExp = sheets;

                //Export procces
                if (CadFamily == CadFamily.Plant3D && export_args.export_params.model3d)
                    {
                    // The name of the current document is kept to decide which model files must be
                    // opened and which is already open.
                    string current_doc_name = La.DocumentManager.CurrentDocument.Name;

                    bool exported_View = false;
                    if (P3DModelsForExport == null || P3DModelsForExport.Count == 0)
                        {
                        // Without a chosen model list, only the current document is exported.
                        P3DModelsForExport = new List<LinkState> { new LinkState { Name = current_doc_name } };
                        }
                    // Placeholder scenes for unchosen models are created first, so they appear in
                    // the tree even though their content is not exported.
                    SetUnselectedModelsAsExported(P3DModelsForExport);

                    //export models
                    foreach (var model_to_export in P3DModelsForExport)
                        {
                        // Model files that do not exist on disk are skipped without a log entry.
                        if (File.Exists(model_to_export.Name))
                            {
                            Dw opened_doc = null;   //contains open doc, if yes, must be closed after use

                            try
                                {
                                // Only models other than the current document are opened; the
                                // finally block closes them without saving.
                                if (current_doc_name != model_to_export.Name)
                                    {
                                    opened_doc = Da.Open(La.DocumentManager, model_to_export.Name);
                                    }
                                // The local m_doc hides the instance field; the scene name and
                                // attributes use whichever document is active now.
                                Dw m_doc = La.DocumentManager.MdiActiveDocument;
                                var titleList = sceneManager.GiveNamesStack(Path.GetFileName(m_doc.Name));
                                var doc_id = Utils.GetDocId(titleList);
                                CadModelMergeData cad_model_md = AutoCADLinkMerger.GetLeafModelMergeData(titleList);
                                if (cad_model_md == null) Lf.Write("Can't find  ModelMergeData for: " + m_doc.Name);
                                ModelMetaDataProvider modelMetaDataProvider = new ModelMetaDataProvider(hierarchyBuilder, Path.GetFileName(m_doc.Name), true, false);

                                // Each model scene hangs under the current scene's node, or under
                                // none when the stack is empty.
                                var scene = project.CreateScenePart(
                                    doc_id,
                                    m_doc.Name,
                                    sceneManager.CurrentScene?.Node,
                                    Txf.CreateIdentity(),
                                    Path.GetFileName(m_doc.Name),
                                    cad_model_md,
                                    new DefaultModelAttributesExporter(nodeId =>
                                    {
                                        nodesEntities.ExportEntityAttributes(nodeId, m_doc, hierarchyBuilder);
                                    }),
                                    false,
                                    modelMetaDataProvider
                                );
                                sceneManager.Push(new AutoCADScene(scene));
                                // The viewpoint is created only once, for the first model that
                                // reaches this point.
                                if (!exported_View)
                                {
                                    exported_View = true;
                                    ViewPoints.CreateViewPoint(sheets);
                                }
                                // Start exports this document's entities, then the point clouds in
                                // m_point_clouds go into the same model scene before it is popped.
                                export.Start(export_args.export_params);
                                export.ExportPointCloud(false);
                                sceneManager.Pop();


                                // Cancellation is checked after each model; models still in the
                                // list are left unexported.
                                if (Export.exportProgress.isCanceled)
                                {
                                    Export.exportProgress.End(new ResultInfo(Result.UserCancel));
                                    stop = true;
                                    return stop;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors in one model are logged and the loop goes on with the
                                // next model.
                                Lf.Write("During export of P3D model exception occurred: {0}", ex.ToString());
                            }
                            finally
                            {
                                if (opened_doc != null)
                                    opened_doc.CloseAndDiscard();
                            }
                        }
                    }
                    }
                else
                    {
                    // Non-Plant3D drawings export into the root scene from Init, and only when the
                    // view captured at construction is not a paper space view.
                    if (export_args.export_params.model3d && !export.m_acView.IsPaperspaceView)
                        {
                            ViewPoints.CreateViewPoint(sheets);
                            export.Start(export_args.export_params);
                            export.ExportPointCloud(false);

                            if (Export.exportProgress.isCanceled)
                            {
                                Export.exportProgress.End(new ResultInfo(Result.UserCancel));
                                stop = true;
                                return stop;
                            }
                        }
                    }

                // Without the 3D model, only the hierarchy and the point-cloud scene parts are
                // written, with empty content.
                if (!export_args.export_params.model3d)
                    {
                    ExportOnlyНierarchy();
                    export.AddMergeLinksForPointCloud();
                    }
                }
                catch (Exception ex)
                {

                Lf.Write(string.Format("Exception occured during the export: {0}", ex));
                // The failure goes on to the caller, which reports it, after the finally below.
                throw;

                }
                finally {
                    // Waits for previews before closing the project; with a null progress bar
                    // nothing is shown meanwhile.
                    Previews_WaitUntilFinished (null);
                    export.Close(stop);

                    }

                }//Stopwatch

            return stop;

            }

        /// <summary>
        /// For each top-level hierarchy node, skips it when a link has exactly its file path, and
        /// otherwise creates placeholder scenes for it and its children.
        /// </summary>
        private static void SetUnselectedModelsAsExported(List<LinkState> P3DModelsForExport)
            {
            if (hierarchyBuilder != null)
                {
                foreach (var modelNode in hierarchyBuilder.hNodes.childs)
                    {
                    // An exact, case-sensitive string comparison of the link name with the node's
                    // file path.
                    if (P3DModelsForExport.Any(link => link.Name == modelNode.file_path))
                        continue; // it should be exported, was checked in UI
                    SetUnselectedModelsForChildren(modelNode);
                    }
                }
            }

        private static void SetUnselectedModelsForChildren(HierarchyNode modelNode)
            {
            // The file name without its directory is used for the name stack and the display name;
            // the full path is the scene's second argument.
            string doc_name = Path.GetFileName(modelNode.file_path);
            try
                {
                Lf.Write("Model not selected and will skipped: " + modelNode.file_path);

                // The name stack and document id follow the same lookup as real model scenes, so
                // placeholders take the ids real exports would have.
                var titleList = sceneManager.GiveNamesStack(doc_name);
                var doc_id = Utils.GetDocId(titleList);
                CadModelMergeData cus_model_md = AutoCADLinkMerger.GetLeafModelMergeData(titleList);
                if (cus_model_md == null) Lf.Write("Can't find  ModelMergeData for: " + modelNode.file_path);
                ModelMetaDataProvider modelMetaDataProvider = new ModelMetaDataProvider(hierarchyBuilder, doc_name, true, true);

                // Attributes for placeholders come from ExportFakeSceneAttributes and the node's
                // path, not from a document.
                var scene = project.CreateScenePart(
                    doc_id,
                    modelNode.file_path,
                    sceneManager.CurrentScene?.Node,
                    Txf.CreateIdentity(),
                    doc_name,
                    cus_model_md,
                    new DefaultModelAttributesExporter(nodeId => nodesEntities.ExportFakeSceneAttributes(nodeId, modelNode.file_path)),
                    false,
                    modelMetaDataProvider
                );
                // Pushing before the recursion makes this scene the parent of the child
                // placeholders.
                sceneManager.Push(new AutoCADScene(scene));

                // The recursion mirrors the hierarchy tree, so nesting depth equals tree depth.
                foreach (var child in modelNode.childs)
                    SetUnselectedModelsForChildren(child);

                sceneManager.Pop();
                }
            catch (Exception ex)
                {
                // Failures are logged per node, so sibling subtrees are still processed.
                Lf.Write(string.Format("Exception occured during skipping scene: {0} {1}", doc_name, ex));
                }
            }

        static void ExportOnlyНierarchy()
        {
            // Any exception in the recursive walk is caught once here and ends the walk for all
            // remaining nodes.
            try
            {
                if (hierarchyBuilder != null && hierarchyBuilder.hNodes != null) // During export error, hierarchyBuilder.hNodes can be null, throw exception and emppty hierarchy
                    foreach (var hNode in hierarchyBuilder.hNodes.childs)
                        ExportHNode(hNode);

            }
            catch (Exception ex)
            {
                Lf.Write("Exception occured during ExportOnlyНierarchy: {0}", ex.ToString());
            }
        }

        static void ExportHNode(HierarchyNode hNode)
        {
            // Only the file name is used as both the scene's name and its display name.
            string doc_name = Path.GetFileName(hNode.file_path);

            var titleList = sceneManager.GiveNamesStack(doc_name);
            var doc_id = Utils.GetDocId(titleList);
            CadModelMergeData cus_model_md = AutoCADLinkMerger.GetLeafModelMergeData(titleList);
            // Uses the shorter CreateScenePart overload without a metadata provider.
            var scene = project.CreateScenePart(
                doc_id,
                doc_name,
                sceneManager.CurrentScene?.Node,
                Txf.CreateIdentity(),
                doc_name,
                cus_model_md,
                new DefaultModelAttributesExporter(nodeId => nodesEntities.ExportFakeSceneAttributes(nodeId, hNode.file_path))
            );
            // Pushing before recursing makes this scene the parent of its child scenes; the Pop
            // below restores the parent.
            sceneManager.Push(new AutoCADScene(scene));

            foreach (var child in hNode.childs)
                ExportHNode(child);

            sceneManager.Pop();
        }

        /// <summary>
        /// Blocks the calling thread until the preview service reports completion, polling once a
        /// second.
        /// </summary>
        public static void Previews_WaitUntilFinished(ProgressBar pb)
        {
            bool isFinish = false;
            // A short delay before the request is sent to the preview service.
            Thread.Sleep(500);

            (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient
            ).CmdWaitPreview(() => isFinish = true);

            // isFinish turns true only inside the callback; until then the loop keeps sleeping
            // and, when a progress bar is given, steps it with the waiting message.
            while (!isFinish)
            {
                Thread.Sleep(1000);
                if (pb != null)
                    pb.Step(0f, Resources.WaitingForThumbnails);
            }
        }

        public ResultInfo Close (Bxf cancel)
            {
            // The stopwatch is named Project.Cleanup when cancelling and Project.Close otherwise.
            using (var _ = new LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close")) {
            ResultInfo res = ResultInfo.Ok;

            // The scene on top of the stack is the one finished here; for non-Plant3D exports it
            // is the root scene pushed in Init.
            AutoCADScene scene = sceneManager.CurrentScene;

            if (scene != null)
                {
                // Done is called before the try, so an exception from Done leaves this method
                // without closing the project.
                scene.Done             ();

                try
                    {
                    ResultInfo scene_res = scene.Close    (cancel);

                    // On cancel this returns straight after the scene closes, so the entity store
                    // and project.Close below are not reached.
                    if (cancel)
                            return ResultInfo.UserCancel;

                    // DoneEntity runs only after a successful, uncancelled scene close.
                    project.nodesEntities.DoneEntity ();

                    if (scene_res.IsOk) res = ResultInfo.Ok;
                    }
                catch (Exception ex)
                    {
                    // A scene closing failure is recorded with its message, and the project is
                    // still closed below.
                    res = new ResultInfo (Result.SceneClosingError, ex.Message);
                    }
                }

            // The handler is attached only for the duration of project.Close, so commit progress
            // reaches the progress bar.
            project.OnProgress += exportProgress.updateCommitSceneMsg;

            exportProgress.SetInfo (PellaTia.Resources.CommittingScenes, true);

            ResultInfo save_res = project.Close ();
            // A project save error is reported only when nothing failed earlier; the first failure
            // wins.
            if (res.IsOk && !save_res.IsOk)
                res = save_res;

            project.OnProgress -= exportProgress.updateCommitSceneMsg;

            return res;
            }//using
        }

        public bool Start(vim.ExportParams export_params)
            {
            // Rebinds editor, document and database to the current document, because the Plant3D
            // loop may have opened another one since construction.
            exportProgress.Begin    ("Start export");
            m_ed                        = La.DocumentManager.CurrentDocument.Editor;
            m_doc                       = La.DocumentManager.CurrentDocument;
            m_db                        = La.DocumentManager.CurrentDocument.Database;
            // SelectImplied returns the pickfirst selection, so an existing selection limits the
            // export to those objects.
            PromptSelectionResult psr   = m_ed.SelectImplied();

            // The transaction is stored in the static field so EntityExport can read objects
            // through it; it is disposed without a commit.
            using (m_transaction = m_db.TransactionManager.StartTransaction())
                {
                var vaw = m_doc.Editor.GetCurrentView();
                var b_table     = (Bt)             m_transaction.GetObject (m_db.BlockTableId, OpenMode.ForRead);
                var spaceRec    = (Bc)             m_transaction.GetObject (b_table[Bc.ModelSpace], OpenMode.ForRead);
                var visDict     = (DBDictionary)    m_transaction.GetObject (m_db.VisualStyleDictionaryId, OpenMode.ForRead);
                // The visual style dictionary must hold the requested name; GetAt is called
                // without a check.
                VisualStyleId = exportArgs.export_params.render_appearance ? visDict.GetAt ("Realistic") : visDict.GetAt ("Shaded");

                // With a selection, only the selected objects are exported, and the progress
                // maximum and stats use the selection count.
                if (psr.Status == PromptStatus.OK)
                    {
                    ObjectId[] idArray      = psr.Value.GetObjectIds    ();
                    exportProgress.Maximum                  = psr.Value.Count;
                    ExportStats.init(psr.Value.Count);
                    exportProgress.Value        = 0;

                    foreach (ObjectId id in idArray)
                        {
                        // EntityExport returns true in every path, so this loop always visits
                        // every selected id.
                        if (!EntityExport(id)) return true;
                        }
                    }
                else
                {
                    // Without a selection, every model-space record is counted for the progress
                    // maximum, and the scene exports by layers.
                    exportProgress.Maximum = 0;
                    foreach (ObjectId object_id in spaceRec)
                        exportProgress.Maximum++;

                    ExportStats.init(exportProgress.Maximum);

                    try {
                        // Export errors are logged with their stack trace and not rethrown; Start
                        // still returns true.
                        sceneManager.CurrentScene.ExportLayers();
                        }
                    catch (Exception ex) {
                        Lf.Write ("Export entity exception: " + ex.Message + ", stack: " + ex.StackTrace);
                        }
                    }

                }//using

            return true;
            }



        public bool EntityExport(ObjectId id)
            {
            // Objects that are not entities come back as null from the cast and are skipped.
            Ie oentity = m_transaction.GetObject(id, OpenMode.ForRead) as Ie;
            if (oentity != null)
                sceneManager.CurrentScene.ExportAutoCADEntity(oentity);
            // Always true; the caller's early return depends on this value.
            return true;
            }


        public static bool ExporBlock_as_Link(B81 br)
            {

        BlockTableRecord xref;

            // Returns false for a block that is not a resolved external reference, and also when
            // merge data is missing.
            using (Transaction tr = br.Database.TransactionManager.StartTransaction())
                {
                xref = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                // Only xrefs whose status is Resolved are exported as separate linked scenes.
                if (xref.IsFromExternalReference && xref.XrefStatus == XrefStatus.Resolved)
                    {
                    string lc_name = br.Name;
                    // The .dwg check ignores case but the name itself keeps its case; "Site"
                    // becomes "Site.dwg" and "Site.DWG" is kept as it is.
                    lc_name = lc_name.ToLower().EndsWith(".dwg") ? lc_name : (lc_name + ".dwg");
                    string file_path = xref.PathName;

                    Stack<string> titleList = sceneManager.GiveNamesStack(lc_name);
                    // The block reference is passed as well, so two references to the same file
                    // can get different ids.
                    String block_id = Utils.GetDocId(titleList, br);

                    CadModelMergeData cus_model_md = AutoCADLinkMerger.GetLeafModelMergeData(titleList);

                    // Child information from the hierarchy builder tells the metadata provider
                    // whether this xref has nested models.
                    bool hasChildren = hierarchyBuilder.HasNodeChildren(lc_name);
                    // Without merge data no scene is created and the false result means the block
                    // is not treated as a link.
                    if (cus_model_md == null) {
                        Lf.Write(String.Format("Can't find xRef ModelMergeData for: {0}", lc_name));
                        return false;
                        }
                    ModelMetaDataProvider modelMetaDataProvider = new ModelMetaDataProvider(
                        hierarchyBuilder, Path.GetFileName(file_path), hasChildren, false);

                    var scene = project.CreateScenePart(
                        block_id,
                        lc_name,
                        sceneManager.CurrentScene?.Node,
                        Txf.CreateIdentity(),
                        lc_name,
                        cus_model_md,
                        new DefaultModelAttributesExporter(nodeId => nodesEntities.ExportEntityAttributes(nodeId, xref, hierarchyBuilder)),
                        false,
                        modelMetaDataProvider
                    );
                    // The xref scene is pushed before its content is exported, so its meshes go
                    // into it.
                    sceneManager.Push (new AutoCADScene (scene));

                        // Xref content is exported only when the metadata provider did not skip it
                        // for an unchanged modification date; an unchanged file keeps only its
                        // scene node.
                        if (modelMetaDataProvider.SkipReason != ModelMetaDataProvider.ESkipReason.ModelFileHasSameModificationDate)
                        {//file has been changed since last export
                            sceneManager.CurrentScene.ExportBlockAsXref(br);
                            sceneManager.CurrentScene.AddXrefMeshes(); //reset cache for next scene to have correct transforms
                            Lf.Write("Attach xref link file: " + lc_name);
                        }
                        else
                        {
                            Lf.Write("Attach xref link file: " + lc_name + " has no changes and skipped");
                        }
                    // Pop restores the parent scene before returning true for a handled xref.
                    sceneManager.Pop();
                    return true;

                    
                    }
                else
                    return false;
                }

            }

        /// <summary>
        /// Creates an VIM Transform and applies to it the matrix applied to the input link in AutoCAD.
        /// </summary>
        static Txf CreateSceneTransform(Im m)
            {
            // The scale comes from the drawing's unit info; only the origin is divided by it.
            var scale   = new AutodCadUnitInfo().Scale;
            var res     = Txf.CreateIdentity();
            res.BasisX  = new Svf64 (m.CoordinateSystem3d.Xaxis   .X, m.CoordinateSystem3d.Xaxis.Y, m.CoordinateSystem3d.Xaxis.Z);
            res.BasisY  = new Svf64 (m.CoordinateSystem3d.Yaxis   .X, m.CoordinateSystem3d.Yaxis.Y, m.CoordinateSystem3d.Yaxis.Z);
            res.BasisZ  = new Svf64 (m.CoordinateSystem3d.Zaxis   .X, m.CoordinateSystem3d.Zaxis.Y, m.CoordinateSystem3d.Zaxis.Z);
            // The axes are copied unscaled, so block scaling stays in the basis while the origin
            // is unit-converted. For a scale of 1000 and origin (5000,0,0) the result origin is
            // (5,0,0).
            res.Orig    = new Svf64 (m.CoordinateSystem3d.Origin  .X / scale, m.CoordinateSystem3d.Origin.Y / scale, m.CoordinateSystem3d.Origin.Z / scale);
            return res;
            }
        }
    }
