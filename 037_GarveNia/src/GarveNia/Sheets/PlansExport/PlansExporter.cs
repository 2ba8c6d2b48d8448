/*
 * Exports a Revit model's 3D views and printable sheets into a vimexp project. It gathers
 * viewpoints, matches each selected sheet to a previously exported project sheet or gives it a new
 * identifier, and then exports sheet documents one Revit document at a time. GetListOfPlans2D
 * drives the run: it calls PrepareSheetMatching, then GetSheetUniqueId for every sheet, then
 * CheckMatching, and groups and optionally batches the sheets per document with GetDocSheets and
 * ComputeBatches before handing each group to SheetExportState. In single-threaded mode, documents
 * other than the active one are opened as shadow documents through ReloadShadowDoc while a
 * placeholder template stays active, and the main document is reopened afterwards when needed. The
 * matching caches, uniqueMathedSheets and ExistingSheets are instance state shared by these calls
 * within one run.
 */
#pragma warning disable CS0219 // Variable is assigned but its value is never used
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using amazon.lib;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PellaTia;
using GarveNia.Sheets.Printers;
using GarveNia.SheetWindow;
using SharedGui.Cads;
using ralveto;
using ralveto.db;
using vim;
using vimexp;
using static ralveto.Utils;
using Application = System.Windows.Forms.Application;
using EvvirelRevit = Evvirel.ElveBex;
using ProgressBar = Evvirel.ProgressBar;
using Sheet = ralveto.Project.Sheet;
using ExportFlags = vim.ExportParams.ExportFlags;
using Condition = vim.SearchProto.Condition;
using Set = vim.SearchProto.Set;
using PropertyCondition = vim.SearchProto.PropertyCondition;
using SetCondition = vim.SearchProto.SetCondition;
using Guid = System.Guid;
using Result = amazon.lib.Result;
using Document = Autodesk.Revit.DB.Document;

namespace GarveNia.Sheets.PlansExport
{
    /// <summary>
    /// Adds Revit-side gathering of viewpoints and sheets on top of ralveto.PlansExporter. One
    /// instance holds the matching state for a run, so PrepareSheetMatching must run before any
    /// GetSheetUniqueId call.
    /// </summary>
    internal class PlansExporter : ralveto.PlansExporter
    {
        /// <summary>
        /// Bit set recording which attributes of an existing project sheet agree with the current
        /// Revit sheet. GetSheetUniqueId builds it for each candidate, and matchSheetFunc maps it
        /// to an index into similarSheets.
        /// </summary>
        [Flags]
        public enum SheetMatchingFlags
        {
            None = 0,
            SheetNumber = 1,
            RevitFileName = 1 << 1,
            RevitGuid = 1 << 2,
            SheetName = 1 << 3,

            /// <summary>
            /// Combo is the three identity attributes without SheetName. Outside
            /// Combo_And_SheetName mode, a candidate carrying all three is taken at once. In that
            /// mode it also needs SheetName.
            /// </summary>
            Combo = SheetNumber | RevitFileName | RevitGuid
        }

        /// <summary>
        /// The DWFX and PDF extensions also drive ExportedVectorDocumentExtension: PDF when
        /// DWF-to-PDF conversion is requested, and DWFX otherwise.
        /// </summary>
        private const string DwfxExtension = ".dwfx";
        private const string DwfExtension = ".dwf";
        public const string PdfExtension = ".pdf";
        internal string ExportedVectorDocumentExtension => _exportedVectorDocumentExtension;
        private readonly TitleBlocks        _titleBlocks                    = new TitleBlocks();
        /// <summary>
        /// Binding data per document id, supplied by the caller. FillSheetData and Add3dView look
        /// it up with TryGetValue, so a document without an entry passes a null binding on.
        /// </summary>
        private readonly Dictionary<string, BindingData> _doc2Bind;

        private string _exportedVectorDocumentExtension;
        /// <summary>
        /// GetListOfPlans2D replaces this with the family name of the main document's Sheet view
        /// family type. The literal only applies before that runs.
        /// </summary>
        private string _sheetCategoryName = "Sheet";

        /// <summary>
        /// Revit unique ids of sheets handed out in earlier steps. It is loaded from the export
        /// state file and saved back to it only when overwrite_sheets_with_same_name is off, and
        /// GetSheetUniqueId_Old reads and extends it.
        /// </summary>
        private HashSet<string> ExistingSheets { get; } = new HashSet<string>();

        /// <summary>
        /// Keyed by matched UUID, so all current sheets that resolve to the same existing sheet
        /// share one ExistingSheet. CheckMatching resolves the entries that collected more than one
        /// export sheet.
        /// </summary>
        private readonly Dictionary<string, SheetInfo.ExistingSheet> uniqueMathedSheets = new Dictionary<string, SheetInfo.ExistingSheet>();

        /// <summary>
        /// The DWFX options are fixed for the exporter's lifetime: views are not merged, object
        /// data is not exported, and crop boxes are visible.
        /// </summary>
        public PlansExporter(vimexp.Project project, Dictionary<string, BindingData> doc2Bind) : base(project)
        {
            _doc2Bind = doc2Bind;

            DwfxExportOptions = new DWFXExportOptions
            {
                MergedViews    = false,
                ExportObjectData = false,
                CropBoxVisible = true,
            };
        }
        public DWFXExportOptions            DwfxExportOptions               { get; }

        public override string SheetCategoryName => _sheetCategoryName;
        public override string SheetExt                                     { get; protected set; }

        /// <summary>
        /// Finds the entry in the base sheets list by the Revit integer element id and removes it.
        /// </summary>
        internal void RemoveSheet(ElementId elementId)
        {
            var index = sheets.Items.FindIndex(sh => sh.id == elementId.IntegerValue);
            sheets.Items.RemoveAt(index);
        }

        /// <summary>
        /// Builds the import record for one sheet. It sets identity, outline, title block extents,
        /// the discipline derived from the viewports and the binding. It then adds description
        /// entries for the current revision, the sheet's parameters and its own discipline, and
        /// finally one SViewPort per suitable placed view.
        /// </summary>
        public vim.SSheetImport FillSheetData(SheetInfo sheetInfo, ViewSheet viewSheet)
        {
            vim.SSheetImport vimSheet = null;
            try
            {
                // Sheets without a matched identifier are not exported. This includes sheets that
                // GetSheetUniqueId skipped because several existing sheets matched.
                string guid = sheetInfo.Matched?.UUID;
                if (guid == null)
                    return null;

                Document            document    = viewSheet.Document;
                ICollection<ElementId> viewPorts = viewSheet.GetAllViewports();
                // The document id serves both as the owning and Revit file name of the record and
                // as the key for the binding lookup.
                string              ownerDocId  = CommonUtils.GetDocId(document);
                Dictionary<string, 
                string>             props       = GetObjProps(viewSheet, document);
                _doc2Bind.TryGetValue(ownerDocId, out var binds);
                // The sheet outline is a UV bounding box. Its Min and Max are copied into the 2D
                // box before the using block disposes it.
                using (BoundingBoxUV outline = viewSheet.Outline)
                {
                    var extents = _titleBlocks.GetTitleBlockExtents(viewSheet);
                    // The lists are pre-sized from the parameter and viewport counts. Revision and
                    // discipline entries can make the description list grow past that initial
                    // capacity.
                    vimSheet = new vim.SSheetImport
                    {
                        name              = viewSheet.Name,
                        number            = viewSheet.SheetNumber,
                        id                = viewSheet.Id.IntegerValue,
                        guid              = guid,
                        revit_sheet_guid  = viewSheet.UniqueId,
                        desc              = new vim.ObjectDescripData { descriptions = new List<vim.EntryStringString>( props.Count ) },
                        viewPorts         = new List<vim.SViewPort>( viewPorts.Count ),
                        outline = new vim.BoundingBox2 { minPt = new vim.Vector2d { x = outline.Min.U, y = outline.Min.V }, maxPt = new vim.Vector2d { x = outline.Max.U, y = outline.Max.V }},
                        OwningFilename    = ownerDocId,
                        RevitFilename     = ownerDocId,
                        titleBlocksExtents= extents,
                        cad_creator       = (int)vim.SSheet.CadCreator.REVIT,
                        discipline        = GetSheetDisciplinesFromViewports( viewSheet ),
                    };
                    vimSheet.SetBindingData( binds );
                }

                // Revision data is added only when the sheet has a current revision that resolves
                // to a Revision element.
                ElementId    revId = viewSheet.GetCurrentRevision();
                if (revId != ElementId.InvalidElementId)
                {
                    if (document.GetElement(revId) is Autodesk.Revit.DB.Revision revision)
                    {
                        string num;
                        // Tries the revision number on the sheet first and falls back to the
                        // revision cloud number. If both throw, the number is empty and not
                        // recorded, but the date and sequence number below are still added.
                        try
                        {
                            num = viewSheet.GetRevisionNumberOnSheet( revId );
                        }
                        catch (Exception)
                        {
                            try
                            {
                                num = viewSheet.GetRevisionCloudNumberOnSheet( revId );
                            }
                            catch (Exception)
                            {
                                num = string.Empty;
                            }
                        }
                        if (string.IsNullOrEmpty( num ) == false)
                            vimSheet.desc.descriptions.Add( new vim.EntryStringString { key = "Revision Number", value = num } );

                        vimSheet.desc.descriptions.Add( new vim.EntryStringString { key = "Revision Date", value = revision.RevisionDate } );
                        vimSheet.desc.descriptions.Add( new vim.EntryStringString { key = "Revision Sequence Number", value = revision.SequenceNumber.ToString() } );
                    }
                }

                // Parameter entries follow the revision entries, so descriptions are ordered:
                // revision data, then parameters, then Discipline last.
                foreach (vim.EntryStringString kvp in props.Select( prop => new vim.EntryStringString { key = prop.Key, value = prop.Value } ))
                    vimSheet.desc.descriptions.Add( kvp );

                if (viewSheet.HasViewDiscipline())
                {
                    var discKvp = new vim.EntryStringString {key = "Discipline", value = viewSheet.Discipline.ToString() };
                    vimSheet.desc.descriptions.Add( discKvp );
                }

                // A placed view yields an SViewPort only if it passes the viewport suitability
                // check and has a Viewport on this sheet. A null from the factory is dropped
                // without logging.
                foreach (ElementId id in viewSheet.GetAllPlacedViews())
                {
                    View view = document.GetElement(id) as View;
                    if (!CommonUtils.IsViewSuitableForEvvirelViewport( view ))
                        continue;

                    Autodesk.Revit.DB.Viewport revitViewport = GetCompatibleViewport(document, view, viewPorts);
                    if (revitViewport == null)
                    {
                        Log.Write("null viewport for sheet '{0}', view {1}", viewSheet.Name, view.Name);
                        continue;
                    }
                    SViewPort sViewPort = SViewPortFactory.Create(view, revitViewport);
                    if (sViewPort != null)
                        vimSheet.viewPorts.Add(sViewPort);
                }
            }
            catch(Exception ex)
            {
				// Any failure is logged, and whatever vimSheet holds is returned. That is null if
				// the failure came before the record was built, and the partly filled record
				// otherwise.
				Log.WriteError( "FillSheetData", ex );
            }

            return vimSheet;
        }

        /// <summary>
        /// Runs the whole export: viewpoints first (once per state file), then sheet gathering and
        /// matching, then per-document export of the sheets allowed by the current batch range. It
        /// returns Ok, Skipped when there is nothing to export, CancelledByUser, or a result built
        /// from the exception. Values that must survive across batch steps, such as completed
        /// views, batches, the sheet index and existing sheets, live in ExportStateFile.
        /// </summary>
        public ResultInfo GetListOfPlans2D( ExportParams exportParams,
                                            List<ViewSheet> selectedSheets,
                                            Document mainDocument,
                                            ProgressBar progress,
                                            bool multithreadedExport)
        {
            var result = ResultInfo.Ok;
            ResultInfo resultCancelled = new ResultInfo( Result.CancelledByUser );

            EvvirelRevit.Previews_SetProjectPath(project.Prj4_FolderPath());
            // The extension follows export_dwf_to_pdf. This matches the flag rewrite below, which
            // forces the DWF route and its PDF conversion.
            _exportedVectorDocumentExtension = exportParams.export_dwf_to_pdf ? PdfExtension : DwfxExtension;
            try
            {
                // The base sheets list is replaced on every call, so entries from a previous run
                // are dropped.
                sheets.Items = new List<vim.SSheetImport>();

                string mainDocumentName = CommonUtils.GetDocName( mainDocument );
                CommonUtils.A360SearchingLocalCopyForProject();
                // When the active document lives in the cloud, its cloud model path is kept. The
                // finally block then tries to reopen the main document from the cloud before using
                // the local path.
                Autodesk.Revit.DB.ModelPath filePath = CommonUtils.UiApplication.ActiveUIDocument.Document.IsModelInCloud ?
                                         CommonUtils.UiApplication.ActiveUIDocument.Document.GetCloudModelPath() :
                                         null;
                // The main document is reopened at the end from this path: the absolute local path
                // registered for its name if one exists, otherwise the name itself.
                string linkedFilePath = CommonUtils.LinkPathToAbsolutePath.ContainsKey(mainDocumentName)
                                            ? CommonUtils.LinkPathToAbsolutePath[mainDocumentName] :
                                            mainDocumentName;
                // Drives IgnorePrintingSettingsChangedForShadedViewsMessage through a scoped
                // setter given the values true and false for the duration of this block.
                using (new ScopedLifetime<bool>( x => EvvirelRevit.InternalInstance.IgnorePrintingSettingsChangedForShadedViewsMessage = x, true, false ))
                {
                    var exportParamsState = new ExportStateFile(project.CurrentBranchFolderPath());
                    // ExistingSheets is seeded from the state file only when same-name sheets are
                    // not overwritten. The same condition governs saving it back in the finally
                    // block.
                    if (exportParams.overwrite_sheets_with_same_name == false)
                    {
                        ExistingSheets.Clear();
                        ExistingSheets.UnionWith(exportParamsState.existingSheets);
                    }

                    // Becomes true when single-threaded export needs documents other than the
                    // active one. It controls closing shadow documents per group and reloading the
                    // main document at the end.
                    bool       shadow_docment_create      = false;
                    DocHelper  main                       = new DocHelper { Document = mainDocument };
                    DocHelper  current                    = main;
                    // The unique ids of the main document's open worksets. ReloadShadowDoc opens
                    // the same worksets in every document it reopens.
                    HashSet<Guid> importing_workset_guids = new FilteredWorksetCollector( mainDocument ).Where( w => w.IsOpen ).Select( w => w.UniqueId ).ToHashSet();
                    // Forwards each progress step to the bar, with a formatted message only when
                    // an extra message exists. It returns false once the user cancels, which is
                    // how child helpers learn to stop.
                    var         phSheets   = new ProgressHelper( ph =>
                    {
                        if (!string.IsNullOrEmpty( ph.ExMessage ))
                        {
                            string mess = string.Format( Resources.Revit_Export_ProgressMessage, ph.Message, ph.ExMessage );
                            Log.Write( GlobalConfig.LogFlag.PROGRESS, $"progress: {ph.Value}: {mess}" );
                            progress.Step( ph.Value, mess );
                        }
                        else
                        {
                            progress.Step( ph.Value, progress.GetInfo() );
                        }
                        return progress.isCanceled == false;
                    }, string.Empty, progress.Current, 1f );
                    ProgressSettings progressSettings = base.project.progressSettings;
                    ProgressHelper ph1 = phSheets.Child( progressSettings.tm_views_and_sheets, Resources.Revit_Export_ProgressMessage_ViewsAndSheets );
                    // The viewpoint-gathering share of the views-and-sheets progress slice, taken
                    // as the ratio of the two progress settings.
                    float vpScale = progressSettings.tm_views / progressSettings.tm_views_and_sheets;

                    // The main document must contain a Sheet view family type, because First
                    // throws otherwise. Such an exception ends in the outer catch of this method.
                    _sheetCategoryName = new FilteredElementCollector(mainDocument).OfClass(typeof(ViewFamilyType)).OfType<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.Sheet).FamilyName;
                    // Viewpoints are exported only once per state file, so later batch steps go
                    // straight to sheets.
                    if (exportParamsState.views_completed == false)
                    {
                        ExportViewpoints( exportParams.views_within_model, mainDocument, ph1, progress, vpScale );
                        exportParamsState.SetViews();
                    }

                    // This return happens before the inner try. Its finally block, which writes
                    // statistics, reloads documents and saves existing sheets, therefore does not
                    // run.
                    if (exportParams.sheets == false ||
                        selectedSheets == null || 0 == selectedSheets.Count)
                    {
                        return new ResultInfo( Result.Skipped );
                    }

                    var sw = Stopwatch.StartNew();
                    // Set by GetDocSheets when sheets remain after this step's range. It is also
                    // read in the finally block, so it is declared outside the inner try.
                    bool hasMoreSheets = false;

                    UIApplication CUA          = CommonUtils.UiApplication;
                    ProgressHelper phSheetsEnum = ph1.Child(progressSettings.tm_sheets / progressSettings.tm_views_and_sheets,
                                                            Resources.Revit_Export_ProgressMessage_Sheets);
                    try
                    {
                        progress.SetInfo( Resources.Revit_Export_GatheringSheetsInfo, true );
                        if (progress.isCanceled)
                            return resultCancelled;
                        UpdateGui();

                        var exportViews = new List<SheetInfo>();
                        var duplicatedViews = new List<ViewSheet>();
                        var nameToView = new Dictionary<string, ViewSheet>();

                        // With export_dwf_to_pdf, every vector-printer choice is cleared and only
                        // ExportAsDwf is set. ExportSingleVector then takes its DWF branch and
                        // requests a DWF-to-PDF conversion.
                        ExportFlags exFlags = exportParams.exportFlags;
                        if (exportParams.export_dwf_to_pdf)
                        {
                            exFlags &= ~(ExportFlags.ExportAsDwf | ExportFlags.ExportAsDwfFromPlainPdf | ExportFlags.UseAdobeAcrobat |
                                         ExportFlags.UseBluebeamRevu | ExportFlags.UseCutePdf | ExportFlags.UseBullzipPdf |
                                         ExportFlags.UseRevitNativePrinter);
                            exFlags |= ExportFlags.ExportAsDwf;
                        }

                        // In a binding-only run, EnumerateSheets advances the sheet index for each
                        // sheet without yielding it for printing.
                        IsSheetBindingOnly = exFlags.HasFlag( ExportFlags.ExportSheetsAsBinding );

                        Log.Write( "exporting path : '{0}'", ImageOptionsFilePath );
                        Log.Write( "{0, -44} {1}", "- Revit version:", EvvirelRevit.InternalInstance.ControlledApplication.VersionName );
                        Log.Write( "{0, -44} {1}", "- Sheet matching method:", exportParams.sheet_matching_type );
                        Log.Write( "{0, -44} {1}", "- Use parallel sheet export:", multithreadedExport.OnOff() );
                        Log.Write( "{0, -44} {1}", "- Use vector printer:", SheetVectorTypeForLog( exFlags, true ) );
                        Log.Write( "{0, -44} {1}", "- Export sheet coordinates only:", IsSheetBindingOnly.OnOff() );

                        using (var swGatheringSheets = new LogStopwatch( "gathering sheets info", null, true, true ))
                        {
                            // The matching caches are rebuilt before the loop, because every
                            // GetSheetUniqueId call reads existingSheetsCache, similarSheets and
                            // matchSheetFunc.
                            PrepareSheetMatching(exportParams.sheet_matching_type);
                            foreach (ViewSheet viewSheet in selectedSheets)
                            {
                                if (progress.isCanceled)
                                    return resultCancelled;
                                string sheetDocName = Path.GetFileNameWithoutExtension(CommonUtils.GetDocName( viewSheet.Document ));

                                // Sheets that Revit cannot print are dropped before matching and
                                // are never counted in the export.
                                if (!viewSheet.CanBePrinted)
                                {
                                    Log.Write( "sheet '{1}::{0}' can't be printed", viewSheet.Name, sheetDocName );
                                    continue;
                                }

                                // Sheets are keyed by document id, number and name, for example
                                // 'Tower - A101 - Level 1'. The first sheet with a key wins, and
                                // any later one is only logged and listed as duplicated.
                                string deprecated_name = GetSheetName(viewSheet);
                                if (!nameToView.TryGetValue( deprecated_name, out ViewSheet old_view ))
                                {
                                    nameToView.Add(deprecated_name, viewSheet);
                                    var view = new SheetInfo( viewSheet.Document )
                                    {
                                        ElementId = viewSheet.Id,
                                        Name      = viewSheet.UIName()
                                    };
                                    // Every accepted sheet is matched here, so that sheets
                                    // competing for the same existing project sheet can be
                                    // resolved together by CheckMatching after the loop.
                                    view.SetMatched( GetSheetUniqueId( viewSheet, exportParams ) );
                                    exportViews.Add( view );
                                }
                                else
                                {
                                    string oldDocName = Path.GetFileNameWithoutExtension(CommonUtils.GetDocName( old_view.Document ));
                                    Log.Write( "'" + deprecated_name + "' from '" + sheetDocName + "' already exist at '" + ( old_view == null ? "Unknown" : oldDocName ) + "'" );
                                    duplicatedViews.Add( viewSheet );
                                }
                            }
                            CheckMatching();
                        }
                        if (progress.isCanceled)
                            return resultCancelled;
                        if (sheets.Items.Count == 0 && exportViews.Count < 1)
                            return new ResultInfo( Result.Skipped );

                        progress.SetInfo( Resources.Revit_Export_SheetsImages, true );
                        if (progress.isCanceled)  return resultCancelled;
                        UpdateGui();

                        _ = mainDocument.ActiveView;
                        UpdateGui();
                        var stat = exportViews.Count;

                        // The scanner exists only for multithreaded export. It gets the original
                        // export flags, the output folder, a child progress factory, the sheet
                        // count and the state file. In single-threaded mode it is null, which both
                        // the using statement and the null-conditional StartAsync accept.
                        using (var swExportingDocs = new LogStopwatch( "exporting docs images", () => { if (!CommonUtils.IsNightExport) phSheetsEnum.SetValue( 1 ); }, true, true ))
                        using (ExportedFilesScanner FileScaner = multithreadedExport ?
                                                                 ExportedFilesScanner.Create( exportParams.exportFlags, ImageOptionsFilePath,
                                                                                              () => phSheetsEnum.Child( 0.7f, phSheetsEnum.Message ),
                                                                                              stat, exportParamsState ) : null)
                        {
                            FileScaner?.StartAsync();
                            // Default range: start at sheet 0 with no upper bound. A maxViews of
                            // -1 makes GetDocSheets return every sheet.
                            int viewsFound = 0;
                            int maxViews = -1;

                            
                            // Custom batches are computed only on the first step of a run, over
                            // all gathered sheets grouped per document. Logging is muted for this
                            // grouping so its per-document lines are written only by the ranged
                            // call below.
                            if (exportParamsState.FirstSheetStep &&
                                GlobalConfig.SettingsInstance.RevitCustomSheetBatch &&
                                exportParamsState.sheet_batch_size > 0)
                            {
                                List<( string /*DocId*/, List<SheetInfo> /*SheetInfo for this DocId*/ )> sortedViewsList;
                                using (Log.DisableInScope())
                                {
                                    sortedViewsList = GetDocSheets( exportViews, main.Document );
                                }
                                ComputeBatches( exportParamsState, sortedViewsList, exportViews.Count);
                            }
                            // With a nonzero batch size, this step covers sheets from sheet_index
                            // up to sheet_index plus the batch size. For example, index 40 and
                            // size 40 give the range 40..80.
                            if (exportParamsState.sheet_batch_size != 0)
                            {
                                viewsFound = exportParamsState.sheet_index;
                                maxViews = exportParamsState.sheet_index + exportParamsState.sheet_batch_size;
                                Log.Write( "Export range: {0}..{1}", viewsFound, maxViews );
                            }
                            // hasMoreSheets reports whether sheets remain after this range. It is
                            // stored in the state file and also decides the night-export reload
                            // below.
                            List<(string, List<SheetInfo>)> sortedViewsList2 =
                                GetDocSheets( exportViews, main.Document, viewsFound, maxViews, out hasMoreSheets );

                            if (sortedViewsList2.Count == 0)
                                return new ResultInfo( Result.Skipped );

                            // A local copy of the bundled template project. It is activated
                            // whenever the previously active document has to be closed.
                            string TemplateRevitFilePath = GetRevitTemplateFilePath();
                            string current_doc_name = main.DocName;

                            // Shadow documents are used when the sheets span several documents, or
                            // come from one document that is not the main one. Multithreaded
                            // export instead uses each sheet's own document.
                            if (sortedViewsList2.Count != 1 ||
                                sortedViewsList2[0].Item1 != current_doc_name)
                            {
                                if (multithreadedExport == false)
                                {
                                    shadow_docment_create = true;
                                    if (sortedViewsList2[0].Item1 != current_doc_name) // if doc of first (or single) sheet not active, reload placeholder before switch
                                        main.CloseAndActivatePlaceholder( TemplateRevitFilePath );
                                }
                            }

                            CommonUtils.LinksOperation( false ); // turn off links loading for sheets export

                            // One state object carries counters across all document groups.
                            // ViewsFoundSt starts at the range start, so its final value minus
                            // viewsFound is the number of sheets exported in this step.
                            var state = new SheetExportState
                            {
                                ExportParams = exportParams,
                                ExportParamsState = exportParamsState,
                                MultithreadedExport = multithreadedExport,
                                ProgressHelper = phSheetsEnum,
                                PrintedView = 0,
                                PlansExporter = this,
                                ViewsCount = exportViews.Count,
                                ViewsFoundSt = viewsFound,
                                ExportFlags = exFlags,
                                ProgressBar = progress,
                                SheetDocumentPrefix = 0
                            };

                            foreach ( var valueTuple in sortedViewsList2 )
                            {
                                var docId = valueTuple.Item1;
                                var views = valueTuple.Item2;
                                // The prefix is 1 for the first document group, 2 for the second,
                                // and so on.
                                state.SheetDocumentPrefix++;

                                // Switching documents in shadow mode closes the active document,
                                // unless it is already the template. The target document is then
                                // opened without activating it.
                                if (shadow_docment_create && current_doc_name != docId)
                                {
                                    long t1 = sw.ElapsedMilliseconds;
                                    try
                                    {
                                        string active_doc_path = CommonUtils.GetDocName( CUA.ActiveUIDocument.Document );
                                        if (TemplateRevitFilePath != active_doc_path &&
                                            CUA.ActiveUIDocument.Document.IsValidObject)
                                        {
                                            using (new LogStopwatch( "close active document : " + active_doc_path, null, true, false ))
                                            {
                                                // Revit cannot close the active document. The
                                                // template is therefore opened and activated first,
                                                // and the old document is relinquished and then
                                                // closed without saving.
                                                Document _t = CUA.ActiveUIDocument.Document;
                                                CUA.OpenAndActivateDocument( TemplateRevitFilePath );
                                                CommonUtils.RelinquishDocument(_t);
                                                _t.Close(false);
                                            }
                                        }
                                    }
                                    catch (Exception ex) { Log.Write( ex.ToString() ); }

                                    Document new_doc = null;

                                    Autodesk.Revit.DB.ModelPath docModelPath = views[0].ModelPath;
                                    // The reload time is added to the statistics even when the
                                    // reload fails. A document that cannot be opened is skipped
                                    // together with all its sheets.
                                    bool reloaded = ReloadShadowDoc( docId, importing_workset_guids, ref new_doc, false, docModelPath );
                                    exportParamsState.StatsAddDocReload( sw.ElapsedMilliseconds - t1 );
                                    if (reloaded == false)
                                        continue;
                                    current = new DocHelper { Document = new_doc };
                                }
                                else if (multithreadedExport && views.Any())
                                {
                                    // In multithreaded mode, a group is exported from the document
                                    // its first sheet already belongs to, without reopening
                                    // anything.
                                    current = new DocHelper { Document = views[0].Document };
                                }

                                using (LogStopwatch sw2 = new LogStopwatch( "doc: '" + current.DocId + "'", null, true, false ))
                                {
                                    try
                                    {
                                        // An error in one document is recorded on that document's
                                        // stopwatch instead of ending the run, so the remaining
                                        // documents are still exported.
                                        state.ExportDocSheets(docId, views, current);
                                    }
                                    catch (Exception ex)
                                    {
                                        sw2.ExtInfo = ex.ToString();
                                        sw2.ExceptionWasThrown = true;
                                    }
                                    finally
                                    {
                                        exportParamsState.StatsAddSheets( views.Count, sw2.ElapsedMilliseconds );
                                        // After each document in shadow mode, the shadow document
                                        // is closed by activating the template again. This is
                                        // skipped once the run is cancelled.
                                        if (shadow_docment_create && !progress.isCanceled)
                                        {
                                            if (current.IsValid)
                                            {
                                                using ( new LogStopwatch( "close shadow document: '" + current.DocName + "'", null, true, false ) )
                                                {
                                                    long t1 = sw.ElapsedMilliseconds;
                                                    current.CloseAndActivatePlaceholder( TemplateRevitFilePath );
                                                    exportParamsState.StatsAddDocReload( sw.ElapsedMilliseconds - t1 );
                                                }
                                            }
                                        }
                                    }
                                }

                                // Cancellation is checked only after a document finishes, so the
                                // current document is completed before the loop stops.
                                if (progress.isCanceled)
                                {
                                    Log.Write( "docs enumerating cancelled" );
                                    break;
                                }
                            }
                            swExportingDocs.ExtInfo = $"({ state.ViewsFoundSt - viewsFound } sheets exported)";
                            exportParamsState.SetHasMoreSheets(hasMoreSheets);
                            if (hasMoreSheets)
                                swExportingDocs.ExtInfo += " (hasMoreData)";
                        }
                        if (progress.isCanceled)
                            return resultCancelled;

                        if (duplicatedViews.Count > 0)
                        {
                            var builder = new StringBuilder("Some sheets skipped due name collision.");
                            builder.AppendLine(string.Empty);
                            builder.AppendLine("Sheet(s):");

                            foreach (var viewSheet in duplicatedViews.Where(v => v.IsValidObject))
                            {
                                nameToView.TryGetValue(GetSheetName(viewSheet), out ViewSheet ret);
                                builder.AppendFormat(
                                    "'{0}' from '{1}' already exist at '{2}'\n", GetSheetName(viewSheet),
                                    CommonUtils.GetDocId(viewSheet.Document), ret == null ? "Unknown" : CommonUtils.GetDocId(ret.Document));
                            }
                        }
                    }
                    catch ( Exception ex )
                    {
                        Log.WriteError( "GetListOfPlans2D_0", ex );
                        // An exception raised while the user is cancelling is reported as
                        // CancelledByUser rather than as an error result.
                        result = progress.isCanceled ? resultCancelled : ResultInfo.FromException( ex, "GetListOfPlans2D" );
                    }
                    finally
                    {
                        try
                        {
                            // The main document is reopened only if shadow documents were used and
                            // the main helper reports that it needs a reload.
                            bool needReload = shadow_docment_create && main.NeedReload;

                            // In night export, the reload is kept only when more sheets remain for
                            // a later step and the run was not cancelled.
                            if (CommonUtils.IsNightExport)
                            {
                                if (!hasMoreSheets || progress.isCanceled)
                                    needReload = false;
                            }

                            long t1 = sw.ElapsedMilliseconds;
                            // In single-threaded mode, a shadow document still open from the last
                            // group is relinquished and closed, unless it is the main document
                            // itself.
                            if (!multithreadedExport && !ReferenceEquals(main.Document, current.Document) && current.IsValid)
                            {
                                CommonUtils.RelinquishDocument(current.Document);
                                current.Close();
                            }
                            if (needReload)
                            {
                                Document t = CUA.ActiveUIDocument.Document;
                                Document new_doc = null;
                                // The main document is reopened and activated, from its cloud path
                                // when known and otherwise from linkedFilePath. The document that
                                // was active, normally the template, is closed only after the
                                // reopen succeeded.
                                bool new_doc_opened = ReloadShadowDoc( linkedFilePath, importing_workset_guids, ref new_doc, true, filePath );
                                if (new_doc_opened)
                                {
                                    try { CommonUtils.RelinquishDocument(t); t.Close( false ); }
                                    catch (Exception e) { Log.WriteError( "template_doc.Close", e ); }
                                }
                                exportParamsState.StatsAddDocReload( sw.ElapsedMilliseconds - t1 );
                            }
                            CommonUtils.LinksOperation( true ); // turn on links loading back
                        }
                        catch (Exception e) { Log.WriteError( "sheets worksets", e ); }

                        // Statistics and the existing-sheets list are written even when the block
                        // above failed.
                        exportParamsState.PrintSheetStats();

                        if (exportParams.overwrite_sheets_with_same_name == false)
                            exportParamsState.SetExistingSheets(ExistingSheets.ToList());
                    }
                        
                    return result;
                }
            }
            catch ( Exception ex )
            {
                Log.WriteError( "GetListOfPlans2D", ex );

                return progress.isCanceled ? resultCancelled : ResultInfo.FromException( ex, "GetListOfPlans2D" );
            }
        }

        internal const float MT_SetSheetDataProgressScale = 0.3f;
        /// <summary>
        /// Pumps the Windows Forms message queue, so the progress bar repaints and cancel clicks
        /// are processed during long synchronous work.
        /// </summary>
        internal static void UpdateGui() { System.Windows.Forms.Application.DoEvents(); }

        /// <summary>
        /// Logs one line per sheet. A sheet without an import record is logged as NOT exported.
        /// Otherwise the line shows how it went (coordinates only for a binding-only run or a
        /// CDE-linked sheet, else vector), its target path and guid, and whether it matched an
        /// existing sheet.
        /// </summary>
        internal void PrintSheetInfo(SheetInfo view, ViewSheet viewSheet, string docId)
        {
            if (view.SheetImport == null)
            {
                Log.Write(docId + "/" + viewSheet.UIName() + " (" + viewSheet.UniqueId + ") NOT exported!");
                return;
            }
            var builder = new StringBuilder("exported ");
            if (IsSheetBindingOnly || view.IsSheetCdeLinked)
            {
                builder.Append("SHEET COORDINATES ONLY");
                if (view.IsSheetCdeLinked)
                    builder.Append(" (CDE)");
            }
            else
                builder.Append("as VECTOR");

            string sheetStatus = view.HasExisting ? "existing sheet" : "new sheet";

            Log.Write($"{docId}/{viewSheet.UIName()} ({viewSheet.UniqueId}) {builder} to {view.CyteMexPath} ({view.SheetImport.guid}) [{sheetStatus}]");
        }

        /// <summary>
        /// Lazily resolves each SheetInfo to its ViewSheet, lets setSheetData fill it, and yields
        /// only sheets that still need a vector file. Binding-only runs and CDE-linked sheets only
        /// advance the sheet index. Sheets without an import record, missing or non-sheet elements
        /// and failures are skipped.
        /// </summary>
        internal IEnumerable<(SheetInfo si, ViewSheet vs)>
        EnumerateSheets(List<SheetInfo>                 exportViews,
                        Document    document,
                        Func<SheetInfo, ViewSheet, bool> setSheetData,
                        Action                          updateSheetIndex,
                        ExportFlags exportFlags)
        {
            if (setSheetData == null) throw new ArgumentNullException( nameof( setSheetData ) );
            // When the given document has been closed, the first sheet's own document is used to
            // resolve every element id.
            Document exportDocument = !document.IsValidObject ? exportViews.First().Document : document;

            foreach (SheetInfo info in exportViews)
            {
                // The yield sits inside this using, so each sheet's stopwatch also covers the
                // caller's work on that sheet until the next item is requested.
                using (new LogStopwatch( info.Name, null, true, false ))
                {
                    ViewSheet            viewSheet;
                    try
                    {
                        Element revitObject = exportDocument.GetElement( info.ElementId );
                        if (revitObject == null)
                        {
                            Log.Write( $"sheet '{info.ElementId}' not found at document" );
                            continue;
                        }
                        viewSheet = revitObject as ViewSheet;
                        if (viewSheet == null)
                        {
                            Log.Write( $"element '{info.ElementId}' is not ViewSheet ({revitObject})" );
                            continue;
                        }

                        // A true result from setSheetData ends the whole enumeration, not just
                        // this sheet.
                        if (setSheetData( info, viewSheet ))
                            break;

                        if (exportFlags.HasFlag( ExportFlags.ExportSheetsAsBinding ))
                        {
                            updateSheetIndex();
                            continue;
                        }

                        // No import record was produced for this sheet, so it is neither printed
                        // nor counted in the sheet index.
                        if (info.SheetImport == null)
                            continue;

                        if (info.IsSheetCdeLinked)
                        {
                            updateSheetIndex();
                            Log.Write( "skip printing cde-linked sheet" );
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write( "Sheet not exported :  [{0}]", ex.ToString() );
                        Log.Warning( "sheet " + info.Name + " not exported" );
                        continue;
                    }
                    yield return (si: info, vs: viewSheet);
                }
            }
        }

        /// <summary>
        /// Key used for duplicate detection: document id, sheet number and sheet name joined by ' -
        /// '.
        /// </summary>
        private static string GetSheetName(ViewSheet viewSheet)
        {
            return CommonUtils.GetDocId(viewSheet.Document) + " - " + viewSheet.SheetNumber + " - " + viewSheet.Name;
        }

        /// <summary>
        /// ORs together the mapped discipline of every view placed in a viewport that has one.
        /// Views without a discipline leave the value unchanged, so a sheet with none yields NONE.
        /// </summary>
        private static vim.SSheet.SheetDiscipline GetSheetDisciplinesFromViewports(ViewSheet viewSheet)
        {
            vim.SSheet.SheetDiscipline disciplines = CommonUtils.GetAllViewports(viewSheet)
                .Select(viewport => viewSheet.Document.GetElement(viewport.ViewId))
                .Cast<View>()
                .Aggregate(vim.SSheet.SheetDiscipline.NONE, (d, v) => v.HasViewDiscipline() ? d | v.Discipline.ToEvvirelSheetDiscipline() : d);

            return disciplines;
        }

        /// <summary>
        /// With views_within_model, every 3D view of the main document and of each linked document
        /// visited by TraverseLinkDocs becomes a viewpoint. Otherwise only the default 3D view is
        /// added, as home, and only if the project has no home viewpoint yet.
        /// </summary>
        private void ExportViewpoints(bool exportParamsViewsWithinModel, Document document, ProgressHelper ph1, ProgressBar progress, float vpScale )
        {
            if (exportParamsViewsWithinModel)
            {
                var phGetViews = ph1.Child( vpScale, Resources.Revit_Export_GatheringViewpoints );
                using (new LogStopwatch("Gathering viewpoints", () => phGetViews.SetValue( 1f ), true, true))
                {
                    var progressViews = new ProgressViewsInfo();
                    progressViews.Init(document, phGetViews);
                    // On cancellation the callback returns false, which is the traversal's signal
                    // to stop visiting further documents.
                    CommonUtils.TraverseLinkDocs( document, Transform.Identity, (doc, transform) =>
                    {
                        using (new LogStopwatch("gathering views for doc : " + CommonUtils.GetDocId(doc), null, true, true))
                        {
                            if (progress.isCanceled)
                                return false;
                            Add3dViews(doc, progress, progressViews);
                        }
                        return true;
                    });
                }
            }
            else
            {
                AddHomeViewpointIfNotExistInProject(document);
            }
        }

        private struct ViewSectionState
        {
            public XYZ transformOrigin;
            public List<SPlane5> viewPointSections;
        }

        private static void AddSection(XYZ basis, double magnitude, ref ViewSectionState state)
        {
            var plane = new SPlane5 {normal = (-basis).ToSVector3(true), dist = basis.DotProduct( state.transformOrigin ) + magnitude};
            state.viewPointSections.Add( plane );
        }

        /// <summary>
        /// Filled on the first read and kept for the process lifetime. Later changes to the
        /// additional sheet parameter type setting are not picked up.
        /// </summary>
        private static IEnumerable<ForgeTypeId> usedParameterTypes;

        /// <summary>
        /// Text parameters are always included. Number and Integer are added when the configuration
        /// flags ask for them.
        /// </summary>
        private static IEnumerable<ForgeTypeId> UsedParameterTypes
        {
            get
            {
                if (usedParameterTypes == null)
                {
                    var types = new List<ForgeTypeId> { SpecTypeId.String.Text };

                    GlobalConfig.ConfigFile.AdditionalSheetParameterTypes additionalTypes = GlobalConfig.SettingsInstance.RevitAdditionalSheetParameterTypes;
                    if (additionalTypes.HasFlag( GlobalConfig.ConfigFile.AdditionalSheetParameterTypes.Number ))
                        types.Add( SpecTypeId.Number );
                    if (additionalTypes.HasFlag( GlobalConfig.ConfigFile.AdditionalSheetParameterTypes.Integer ))
                        types.Add( SpecTypeId.Int.Integer );

                    usedParameterTypes = types;
                }
                return usedParameterTypes;
            }
        }

        /// <summary>
        /// True when the parameter's data type is not in UsedParameterTypes, so such parameters
        /// never reach the sheet description.
        /// </summary>
        private static bool IsParameterTypeSkipped(Definition paramDefinition)
        {
            if (UsedParameterTypes.Contains( paramDefinition.GetDataType() ) == false)
                return true;

            return false;
        }

        /// <summary>
        /// Collects displayable parameter values of the sheet. The key is the parameter name, or
        /// group plus GROUP_DELIMETER plus name when CommonUtils reports a group. The first
        /// parameter with a given bare name wins, and empty values are dropped.
        /// </summary>
        private static Dictionary<string, string> GetObjProps(ViewSheet vSheet, Document doc)
        {
            var props = new Dictionary<string, string>();
            var groupBuilder = new StringBuilder();
            var valueBuilder = new StringBuilder();
            // A non-negative setting formats double parameters from the raw internal-unit value
            // with that many decimals, so 2 turns 3.14159 into '3.14'. A negative setting leaves
            // formatting to CommonUtils.GetParameterValue.
            int doubleDigits = GlobalConfig.SettingsInstance.RevitSheetNumDoubleDigits;
            foreach (Parameter parameter in vSheet.Parameters)
            {
                if (parameter == null || !parameter.HasValue || IsParameterTypeSkipped( parameter.Definition ) || props.ContainsKey( parameter.Definition.Name ))
                    continue;

                valueBuilder.Clear();
                if (parameter.StorageType == StorageType.Double && doubleDigits >= 0)
                    valueBuilder.Append( parameter.AsDouble().ToString( $"F{doubleDigits}" ) );
                else
                    CommonUtils.GetParameterValue( parameter, doc, valueBuilder );

                // The duplicate test uses the bare name, while grouped values are stored under the
                // combined key. Two groups holding a parameter with the same name therefore both
                // get entries.
                if (valueBuilder.Length == 0 || props.ContainsKey( parameter.Definition.Name ))
                    continue;

                CommonUtils.GetParameterGroup( parameter, groupBuilder );
                if (groupBuilder.Length > 0)
                {
                    // Indexer assignment lets a repeated combined key overwrite the earlier value
                    // instead of throwing.
                    string key = groupBuilder.Append( ralveto.Utils.GROUP_DELIMETER ).Append( parameter.Definition.Name ).ToString();
                    props[key] = valueBuilder.ToString();
                }
                else
                {
                    props.Add( parameter.Definition.Name, valueBuilder.ToString() );
                }
            }
            return props;
        }

        /// <summary>
        /// Splits the per-document sheet counts into batch sizes near sheet_batch_size, preferring
        /// cuts at document boundaries. A document that fits within 25 percent over the limit (5
        /// sheets for sizes 10 to 19) stays whole, and a batch already past 75 percent closes
        /// before a large document. Otherwise the document is cut at exactly the batch size. Sizes
        /// below 10 disable batching, and the batches are stored only if they add up to the sheet
        /// count.
        /// </summary>
        private static void ComputeBatches( ExportStateFile exportParamsState, IReadOnlyList<(string, List<SheetInfo>)> sortedViewsList2, int sheetsCount)
        {
            void FlushLogStr(string logStr)
            {
                if (string.IsNullOrEmpty( logStr ))
                    return;
                Log.Write( logStr );
            }

            int numSheets = 0;
            int sheetBatchSize = exportParamsState.sheet_batch_size;
            if (sheetBatchSize < 10)
                return;
            // For size 40 the window is 30..50. For size 12 it is 7..17.
            int precutoff = (sheetBatchSize * 3) / 4;
            int precutoffMax = (sheetBatchSize * 5) / 4;
            if (sheetBatchSize < 20)
            {
                precutoff = sheetBatchSize - 5;
                precutoffMax = sheetBatchSize + 5;
            }
            List<int> batches = new List<int>();
            using (LogStopwatch.New( "compute batches", null, true, false ))
            {
                Log.Write( $"batch size={sheetBatchSize}" );
                Log.Write( $"0: " );
                int sheetsInCurBatch = 0;
                void CloseCurrentBatch()
                {
                    if (sheetsInCurBatch == 0)
                        return;
                    Log.Write( $"  size={sheetsInCurBatch}" );
                    batches.Add(sheetsInCurBatch);
                    sheetsInCurBatch = 0;
                }
                for (int i = 0; i < sortedViewsList2.Count; ++i)
                {

                    var (docId, views) = sortedViewsList2[i];
                    string logStr = $"  '{docId}' ({views.Count})";

                    int curDocSheets = views.Count;
                    int numSheetsPrev = numSheets;
                    numSheets += curDocSheets;
                    // Example with size 40 and documents of 25, 30 and 10 sheets. The second
                    // document brings the total to 55, above 50, with only 25 before it, so a
                    // batch of 40 is cut inside it and 15 carry over. The third brings this to 25,
                    // which becomes the final batch, giving 40 and 25.
                    while (numSheets > sheetBatchSize)
                    {
                        if (numSheets > precutoffMax) // если док полностью не вмещается + разрыв документа идёт с запасом в 25%
                        {
                            // A previous total above precutoff closes the batch at the document
                            // boundary. With size 40, documents of 35 and 30 give batches of 35
                            // and 30.
                            if (numSheetsPrev > precutoff)
                            {
                                sheetsInCurBatch = numSheetsPrev;
                                numSheetsPrev = 0;
                                numSheets = curDocSheets;
                            }
                            else
                            {
                                numSheets -= sheetBatchSize;
                                sheetsInCurBatch = sheetBatchSize;

                                FlushLogStr( logStr );
                                logStr = $"  '{docId}'";
                            }
                        }
                        else // если док полностью вмещается в остаток
                        {
                            // A remainder within precutoffMax goes into one batch whole. With size
                            // 40, documents of 30 and 15 give a single batch of 45.
                            sheetsInCurBatch = numSheets;
                            numSheets = 0;

                            FlushLogStr( logStr );
                            logStr = "";
                        }
                        CloseCurrentBatch();
                        if (i < sortedViewsList2.Count - 1)
                            Log.Write($"{batches.Count}: " );

                    }
                    FlushLogStr( logStr );
                }
                // Sheets left after the last document form the final batch.
                if (numSheets > 0)
                {
                    if (sheetsInCurBatch != 0)
                        Log.Warning( "sheetsInCurBatch != 0 && num_sheets > 0" );
                    sheetsInCurBatch = numSheets;
                }
                CloseCurrentBatch();
                int total_batched_sheets = batches.Sum();
                // A total that differs from the sheet count leaves the state without batches,
                // which turns custom batching off.
                if (sheetsCount != total_batched_sheets)
                {
                    Log.Warning( $"Sheets.Count({sheetsCount}) != total_batched_sheets({total_batched_sheets}). Custom batching is turning off" );
                    return;
                }
                exportParamsState.SetBatches(batches);
            }
        }

        /// <summary>
        /// Exports the sheets in the view set to one combined PDF through Revit's own PDF export.
        /// Views in the set that are not sheets are left out.
        /// </summary>
        private static bool DoExportAsNativePdf(Document document, string folder, string fileName, ViewSet viewSet)
        {
            var pdfOpt = new PDFExportOptions
            {
                Combine  = true,
                FileName = fileName
            };

            List<ElementId> elementIds = viewSet.OfType<ViewSheet>().Select(v => v.Id).ToList();
            return document.Export( folder, elementIds, pdfOpt );
        }

        /// <summary>
        /// Thin wrapper over Document.Export that returns Revit's success flag unchanged.
        /// </summary>
        internal static bool ExportAsDwfx(Document document, string folder, string fileName,
                                                 ViewSet viewSet, DWFXExportOptions dwfxExportOptions)
        {
            bool success = document.Export(folder, fileName, viewSet, dwfxExportOptions);
            return success;
        }

        internal static bool ExportAsDwf(Document document, string folder, string fileName,
                                         ViewSet viewSet, DWFExportOptions dwfExportOptions)
        {
            bool success = document.Export(folder, fileName, viewSet, dwfExportOptions);
            return success;
        }

        /// <summary>
        /// Writes one vector file for the view set through the route chosen by the printer flags
        /// and records the expected output path on the sheet's import record. When that file is on
        /// disk, it requests either a DWF-to-PDF conversion or a preview. A successful export
        /// returns true even if the file is missing, which is only logged.
        /// </summary>
        internal bool ExportSingleVector(Document docForExport,  string fileName,
                                ViewSet viewSet, SheetInfo sheetInfo, DWFXExportOptions dwfxOpt,
                                ExportFlags exportFlags)
        {
            bool success;
            bool exist = false;
            string filePath = Path.Combine(ImageOptionsFilePath, fileName); //full path of exported file
            var printerManager = new PrinterManager(exportFlags);
            // Only the printer-choice bits are compared, and a case needs exactly one of them. For
            // example, ExportAsDwf together with UseCutePdf matches no case and goes to the
            // PrinterManager branch.
            switch (printerManager.ExportFlags & (ExportFlags.ExportAsDwf | ExportFlags.ExportAsDwfFromPlainPdf |
                                                ExportFlags.UseAdobeAcrobat | ExportFlags.UseBluebeamRevu |
                                                ExportFlags.UseCutePdf | ExportFlags.UseBullzipPdf |
                                                ExportFlags.UseRevitNativePrinter))
            {
                case ExportFlags.ExportAsDwf:
                    success = ExportAsDwf(docForExport, ImageOptionsFilePath, fileName, viewSet, dwfxOpt);
                    if (success)
                    {
                        // For fileName 'A101', the DWF is expected at A101.dwf in the output
                        // folder, and the record points at A101.pdf even before the conversion
                        // runs.
                        string dwfFile = filePath.ChangeExtension(DwfExtension);
                        string pdfFile = filePath.ChangeExtension(PdfExtension);
                        sheetInfo.SheetImport.TempFilePath = pdfFile;
                        exist = File.Exists(dwfFile);
                        if (exist)
                            Evvirel.ElveBex.ConvertDwfToPdf_Request(dwfFile, pdfFile);
                    }
                    break;
                // Flags with no printer bit at all also produce DWFX.
                case ExportFlags.Default:
                case ExportFlags.ExportAsDwfFromPlainPdf:
                    success = ExportAsDwfx(docForExport, ImageOptionsFilePath, fileName, viewSet, dwfxOpt);
                    if (success)
                    {
                        string dwfxFile = filePath.ChangeExtension(DwfxExtension);
                        sheetInfo.SheetImport.TempFilePath = dwfxFile;
                        exist = File.Exists(dwfxFile);
                        if (exist)
                            EvvirelRevit.Previews_Request(dwfxFile);
                    }
                    break;
                case ExportFlags.UseRevitNativePrinter:
                    success = DoExportAsNativePdf(docForExport, ImageOptionsFilePath, fileName, viewSet);
                    if (success)
                    {
                        string pdfFile = filePath.ChangeExtension(PdfExtension);
                        sheetInfo.SheetImport.TempFilePath = pdfFile;
                        exist = File.Exists(pdfFile);
                        if (exist)
                            EvvirelRevit.Previews_Request(pdfFile);
                    }
                    break;
                default:
                    success = printerManager.DoExportToPdf(docForExport, ImageOptionsFilePath, fileName, viewSet);
                    if (success)
                    {
                        string print_path = filePath.ChangeExtension(PdfExtension);
                        sheetInfo.SheetImport.TempFilePath = print_path;
                        exist = File.Exists(print_path);
                        if (exist)
                           EvvirelRevit.Previews_Request(print_path);
                    }
                    break;
            }
            if (success)
            {
                if (!exist)
                    Log.Write("sheet file not found : '{0}'", fileName);
                return true;
            }
            Log.Write("WARNING sheets from document '{0}' not exported", CommonUtils.GetDocId(docForExport));
            Log.Warning("sheet " + sheetInfo.Name + " not exported");
            return false;
        }

        /// <summary>
        /// Labels the printer choice for the log, testing bits in a fixed order, so the DWFX case
        /// wins over any other bit. ext selects the upper-case label, for example PDF_ADOBE instead
        /// of pdf.
        /// </summary>
        internal static string SheetVectorTypeForLog(ExportFlags exportFlags, bool ext = false)
        {
            if (exportFlags.HasFlag( ExportFlags.ExportAsDwfFromPlainPdf ) || ( exportFlags == ExportFlags.Default ))
                return ext ? "DWFX" : "dwfx";
            else if (exportFlags.HasFlag( ExportFlags.ExportAsDwf ))
                return ext ? "DWF"  : "dwf";
            else if (exportFlags.HasFlag( ExportFlags.UseAdobeAcrobat ))
                return ext ? "PDF_ADOBE"  : "pdf";
            else if (exportFlags.HasFlag( ExportFlags.UseBluebeamRevu ))
                return ext ? "PDF_BLUEBEAM"  : "pdf";
            else if (exportFlags.HasFlag( ExportFlags.UseCutePdf ))
                return ext ? "PDF_CUTE"  : "pdf";
            else if (exportFlags.HasFlag( ExportFlags.UseBullzipPdf ))
                return ext ? "PDF_BULLZIP"  : "pdf";
            else if (exportFlags.HasFlag( ExportFlags.UseRevitNativePrinter ))
                return ext ? "PDF_REVIT"  : "pdf";
            return $"unknown type ({exportFlags.ToString()})";
        }
        /// <summary>
        /// Opens a document by user-visible path, first swapping a link path for its registered
        /// absolute path, with the requested worksets open. With activate, the document becomes the
        /// active UI document, trying the cloud path first. Without it, the document opens in the
        /// background into shadowDocument, from the cloud or else detached from central from the
        /// local copy. Returns false on any failure.
        /// </summary>
        private static bool ReloadShadowDoc(string sheetPath,
                                            ICollection<Guid> guids,
                                            ref Document shadowDocument,
                                            bool activate, Autodesk.Revit.DB.ModelPath mp = null)
        {
            using (new LogStopwatch( "reloadShadowDoc: '" + Path.GetFileName( sheetPath ) + "'", null, true, true))
            {
                var evvirelRevit = Evvirel.ElveBex.InternalInstance;
                // The dialog-suppression flag is forced on while opening and restored in finally
                // to the value saved here.
                bool quitOpeningWorksetsDialog = evvirelRevit.QuitOpeningWorksetsDialog;
                try
                {
                    //Match Linked Document with Main Document (Solve error No suitable RevitLinkage with main path).
                    if (CommonUtils.LinkPathToAbsolutePath.ContainsKey( sheetPath ))
                    {
                        CommonUtils.LinkPathToAbsolutePath.TryGetValue(sheetPath, out sheetPath);
                        Log.Write( "Open doc as local: {0} created: {1} ", sheetPath, File.GetCreationTime( sheetPath ).ToString() );
                    }

                    using (Autodesk.Revit.DB.ModelPath projectPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(sheetPath))
                    {
                        if (projectPath == null)
                        {
                            Log.Write("projectPath == null");
                            return false;
                        }

                        evvirelRevit.QuitOpeningWorksetsDialog = true;
                        using (OpenOptions openOptions = new OpenOptions())
                        using (WorksetConfiguration wsConfig = new WorksetConfiguration( WorksetConfigurationOption.OpenAllWorksets ))
                        {
                            // NOTE: CO-121 With WorksetConfigurationOption.CloseAllWorksets we will not able to get body families for wsConfig
                            // In this case we will get families from the main model. And with WorksetConfigurationOption.OpenAllWorksets there `doesn't` occur any issues
                            try
                            {
                                // Only worksets from guids that exist in this file are opened. If
                                // reading the workset info throws, the open options get no workset
                                // configuration.
                                List<WorksetId> ids = WorksharingUtils.GetUserWorksetInfo( projectPath ).Where( w => guids.Contains( w.UniqueId ) ).Select( w => w.Id )
                                                                                                        .ToList();
                                if (ids.Count > 0) // If there are workset(s) to be opened - clean the list and open specified workset(s)
                                    wsConfig.Open( ids );
                                openOptions.SetOpenWorksetsConfiguration( wsConfig );
                            }
                            catch (Exception ex)
                            {
                                Log.Write("trying to load worksets was unsuccessful : [{0}]", ex.Message);
                            }

                            if (activate)
                            {
                                UIDocument uiDocument = null;

                                // Activated documents are opened without detaching, in both the
                                // cloud attempt and the local one.
                                openOptions.DetachFromCentralOption = DetachFromCentralOption.DoNotDetach;
                                if (mp != null)
                                {
                                    try
                                    {
                                        Log.Write("Load Federate from Cloud");
                                        uiDocument = CommonUtils.UiApplication.OpenAndActivateDocument( mp, openOptions, false );
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Write("active doc by cloud path wasn't opened exception: {0}", ex.Message);
                                    }
                                }

                                // A failed or skipped cloud attempt falls back to the local path.
                                // A failure there propagates to the outer catch, which returns
                                // false.
                                if (uiDocument == null)
                                {
                                    Log.Write("Load Federate from cache file");
                                    CommonUtils.UiApplication.OpenAndActivateDocument( projectPath, openOptions, false );
                                }
                            }
                            else
                            {
                                if (mp != null)
                                {
                                    try
                                    {
                                        Log.Write("Load link from Cloud");
                                        openOptions.DetachFromCentralOption =DetachFromCentralOption.DoNotDetach;
                                        shadowDocument = CommonUtils.UiApplication.Application.OpenDocumentFile( mp, openOptions );
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Write("Exception occurred by Loading link from cloud path: {0}", ex.Message);
                                    }
                                }

                                if (shadowDocument == null)
                                {
                                    Log.Write("Load link from cache");
                                    // Unlike the cloud attempt, the local fallback detaches from
                                    // central while preserving worksets.
                                    openOptions.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
                                    shadowDocument = CommonUtils.UiApplication.Application.OpenDocumentFile( projectPath, openOptions );
                                }

                                Log.Write("shadow doc opened");
                            }
                        }
                    }
                    // True once no exception escaped. In activate mode, shadowDocument is left as
                    // it was passed.
                    return true;
                }
                catch (Exception ex)
                {
                    Log.WriteError("Open sheet's document", ex);
                    return false;
                }
                finally
                {
                    evvirelRevit.QuitOpeningWorksetsDialog = quitOpeningWorksetsDialog;
                    // The document active afterwards is reloaded to its latest version when
                    // CommonUtils.A360IsPath accepts its path. Errors there are only logged.
                    Document revit_doc = CommonUtils.UiApplication.ActiveUIDocument.Document;
                    if (CommonUtils.A360IsPath( revit_doc.PathName ))
                    {
                        try
                        {
                            ReloadLatestOptions options = new ReloadLatestOptions();
                            revit_doc.ReloadLatest(options);
                        }
                        catch (Exception ex)
                        {
                            Log.Write("ERROR while ReloadLatest : " + ex.Message);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Builds a search condition that matches elements against any of the attributes listed for
        /// the discipline, as alternating tokens. Three attributes give C1, OR, C2, OR, C3. Each
        /// condition is a string equality test, and the set resolves at element level without
        /// pruning below.
        /// </summary>
        private static Condition CreateDisciplineConditions( Int64 discipline )
        {
            var cond = new Condition();
            List<Set.Token> exprList = new List<Set.Token>();
            List<Attrib> attribs = EntityStorage.GetDisciplineAttribs((int)discipline).ToList();
            for ( int i = 0; i < attribs.Count; i ++ )
            {
                var attrib = attribs[i];
                if (i > 0)
                {
                    Set.Token opToken = new Set.Token { type = (int)Set.Token.Type.OP_OR };
                    exprList.Add( opToken );
                }
                Set.Token token = new Set.Token
                {
                    type = (int)Set.Token.Type.CONDITION,
                    condition = new Condition
                    {
                        prop_cond = new PropertyCondition
                        {
                            category = new PropertyCondition.NameType { Internal = attrib.category_name, Value = attrib.category_display_name, },
                            property = new PropertyCondition.NameType { Internal = attrib.name, Value = attrib.display_name, },
                            value    = new PropertyCondition.DataType     { type = (int)(EntityDataType.STRING) },
                            test     = (int)PropertyCondition.Test.COMPARE_EQ
                        }
                    }
                };
                exprList.Add(token);
            }

            cond.set_cond = new SetCondition
            {
                set = new Set
                {
                    expression = exprList,
                    prune_below = false,
                    resolution = (int)(Set.Resolution.ELEMENT)
                }
            };
            return cond;
        }

        // Add3dView as 045's copy of this class has it (037's Add3dViews calls it).
        private void Add3dView(View3D view, bool homeViewpoint = false)
        {
            // Turns one printable 3D view into a viewpoint carrying camera, binding, an optional
            // discipline highlight and section-box planes, and marks it as home when asked. Views
            // that cannot be printed or whose name is already used are skipped.
            try
            {
                if (!view.CanBePrinted)
                {
                    return;
                }

                string viewName = view.Name;

                // Viewpoint names must be unique, so the first view with a given name, in
                // traversal order across documents, keeps it.
                if (HasViewpointWithSameName(viewName))
                {
                    return;
                }

                string docId = CommonUtils.GetDocId(view.Document);
                _doc2Bind.TryGetValue(docId, out vimexp.BindingData binding);
                // The position is the count before adding, so viewpoints are numbered 0, 1, 2 in
                // insertion order.
                int itemPosition = ViewpointsCount;

                List<vim.SearchProto.VisualOperation> visualOperations;
                // Views without a discipline use the value 1. The values 0 and 4095 add no
                // highlight operation, and any other value adds one highlight built from that
                // discipline's attribute condition.
                int discipline = view.HasViewDiscipline() ? (int)view.Discipline : 1;
                if (discipline == 0 || discipline == 4095)
                    visualOperations = null;
                else
                    visualOperations = new List<vim.SearchProto.VisualOperation>
                    {
                        new vim.SearchProto.VisualOperation
                        {
                            op = 3, //OP_HIGHLIGHT
                            selection = new vim.SearchProto.SmartSelectionCondition
                            {
                                mode = 0, //keep full value at highlight
                                items = new List<vim.SearchProto.Condition>{ CreateDisciplineConditions(discipline) }
                            }
                        }
                    };


                SViewPoint5Import viewpoint = new SViewPoint5Import
                {
                    guid = view.UniqueId,
                    name = viewName,
                    camera = ToSCamera(view),
                    itemPosition = itemPosition,
                    owningSourceId = docId,
                    visualOperations = visualOperations
                };

                string msg = "";

                if (!view.HasViewDiscipline())
                    msg = " no discipline, use Architectural";
                else
                    msg = $" disc: {view.Discipline}";

                Log.Write(GlobalConfig.LogFlag.DEBUG_INFO, $"view: {viewpoint.name}, pos: {viewpoint.camera.position}, {msg}");

                viewpoint.SetBindingData(binding);
                
                // Each box axis gives two planes from the box transform. With origin 0, BasisX
                // (1,0,0), Min.X -5 and Max.X 10, the planes are normal (1,0,0) at dist 5 and
                // normal (-1,0,0) at dist 10.
                if (view.IsSectionBoxActive)
                {
                    try
                    {
                        Autodesk.Revit.DB.BoundingBoxXYZ sectionBox = view.GetSectionBox();

                        viewpoint.sections = new List<SPlane5>();

                        List<SPlane5> viewPointSections = viewpoint.sections;
                        XYZ transformOrigin = sectionBox.Transform.Origin;

                        void ProcessSectionBoxPlane(XYZ basis, double magnitude)
                        {
                            SPlane5 section = new SPlane5
                            {
                                normal = CommonUtils.ToSVector3(-basis),
                                dist = basis.DotProduct(transformOrigin) + magnitude
                            };
                            viewPointSections.Add(section);
                        }

                        XYZ basis = sectionBox.Transform.BasisX.Normalize();
                        // The local function negates its basis to get the normal, so the min call
                        // yields a normal along +basis and the max call one along -basis.
                        ProcessSectionBoxPlane(-basis, -sectionBox.Min.X);
                        ProcessSectionBoxPlane(basis, sectionBox.Max.X);

                        basis = sectionBox.Transform.BasisY.Normalize();
                        ProcessSectionBoxPlane(-basis, -sectionBox.Min.Y);
                        ProcessSectionBoxPlane(basis, sectionBox.Max.Y);

                        basis = sectionBox.Transform.BasisZ.Normalize();
                        ProcessSectionBoxPlane(-basis, -sectionBox.Min.Z);
                        ProcessSectionBoxPlane(basis, sectionBox.Max.Z);
                    }
                    catch (Exception e)
                    {
                        Log.WriteError("view.SectionBox", e);
                    }
                }
                Add(viewpoint);
                // Home is set only after the viewpoint was added, so a view skipped by the checks
                // above never becomes home.
                if(homeViewpoint)
                {
                    viewpoints5.homeGuid = viewpoint.guid;
                }
            }
            catch (Exception exception)
            {
                // Any failure drops only this view and the export goes on.
                Log.WriteError("AddView", exception);
            }
        }

        /// <summary>
        /// Adds every View3D of the document and flags the document's default 3D view as home.
        /// Progress ticks once per view, and cancellation stops the loop after the current view.
        /// </summary>
        private void Add3dViews(Document document, ProgressBar progressBar, ProgressViewsInfo progressViewsInfo)
        {
            ICollection<ElementId> elementIds = new FilteredElementCollector(document)
                                                .OfClass(typeof(View3D))
                                                .ToElementIds();
            View3D defaultView3D = document.Get3DView();
            foreach (ElementId id in elementIds)
            {
                Element element = document.GetElement(id);

                bool defaultViewFlag = element.Id == defaultView3D?.Id;
                Add3dView(element as View3D, defaultViewFlag);

                progressViewsInfo.Tick("Export viewpoint: '" + element.Name + "'");

                if (progressBar.isCanceled)
                    return;
            }
        }

        /// <summary>
        /// Used when views within the model are not exported. It adds only the default 3D view as
        /// home, and only if the project has none yet and the document has such a view.
        /// </summary>
        public void AddHomeViewpointIfNotExistInProject(Document document)
        {
            if (project.HasHomeViewpoint)
            {
                Log.Write("Skip adding HomeViewPoint : already exist");
                return;
            }
            View3D defaultView3D = document.Get3DView();
            if (defaultView3D != null)
                Add3dView(defaultView3D, true);
        }

        /// <summary>
        /// Forward is the opposite of ViewDirection, which in Revit points toward the viewer. Field
        /// of view and view-to-world scale are fixed values, whatever the view type.
        /// </summary>
        private static vim.CameraTransform5 ToSCamera(View view)
        {
            bool isPerspective = view is View3D view3D && view3D.IsPerspective;
            XYZ position = GetSCameraPosition(view);

            XYZ targetDirection = (view.ViewDirection * (-1)).Normalize();
            XYZ upDirection = view.UpDirection.Normalize();
            var    cam = new vim.CameraTransform5
                         {
                             type     = isPerspective ? vim.CameraTransform5.CameraType.PERSPECTIVE : vim.CameraTransform5.CameraType.ORTHOGRAPHIC,
                             position = position.ToSVector3d(true, true),
                             forward  = targetDirection.ToSVector3(true), 
                             up       = upDirection.ToSVector3(true),
                             fov              = 50F,
                             viewToWorldScale = 0F
                         };
            return cam;
        }

        /// <summary>
        /// Every branch ends with a position. A failed or empty conversion is logged or ignored and
        /// never aborts ToSCamera.
        /// </summary>
        private static XYZ GetSCameraPosition(View view)
        {
            View3D view3D = view as View3D;
            // If only there is a view3D and if Revit view is Perspective return its origin
            if (view3D != null && view3D.IsPerspective)
                return view.Origin;

            // If there is a view3D and it is not isPerspective, try to convert it to Perspective
            try
            {
                XYZ perspectiveOrigin = view3D.OrthoToPerspective();
                if (perspectiveOrigin != null)
                    return perspectiveOrigin;
            }
            catch (Exception ex)
            {
                Log.Write("Exception at toSCamera : {0}", ex.ToString());
            }

            // But sometimes any issues occur while converting. Return default origin in that case.
            return view.Origin;
        }

        /// <summary>
        /// Per-sheet values carried through matching and logging. new_evvirel_path starts as the
        /// folder for the current Revit file, and LogSheetMatch can replace it with the matched
        /// sheet's parent path.
        /// </summary>
        private struct SheetMatchContext
        {
            public PlansExporter        Exporter;
            
            public string         curRevitFileName;
            public string         new_evvirel_path;
            public string         curName;
            public string         curNumber;
            public string         curRevitGuid;

        }

        /// <summary>
        /// Existing project sheets from revisions other than the current one. PrepareSheetMatching
        /// loads them, and every sheet in the run reuses them.
        /// </summary>
        private IReadOnlyCollection<Sheet> existingSheetsCache = null;
        private List<Sheet>[] similarSheets = null; // similarSheets[t][c] -- where t (type) is ExportParams.SheetMatchingType, and c is curNumber|curRevitGuid|curRevitFileName
        
        /// <summary>
        /// Maps one candidate's attribute flags to an index into similarSheets, or to -1 when the
        /// candidate does not qualify.
        /// </summary>
        private Func<Sheet, SheetMatchingFlags, int> matchSheetFunc = null;
        /// <summary>
        /// Must run before GetSheetUniqueId. Loads the existing sheets, makes one empty candidate
        /// list per SheetMatchingType value, and picks the scoring rule for the chosen matching
        /// type.
        /// </summary>
        private void PrepareSheetMatching(ExportParams.SheetMatchingType sheet_matching_type)
        {
            existingSheetsCache = project.GetListSheets(false, responce => responce.project_revision_id != project.currentProjectRev.id);
            int enums_count = System.Enum.GetValues(typeof(ExportParams.SheetMatchingType)).Length;
            similarSheets = new List<Sheet>[enums_count];
            for (int i = 0; i < similarSheets.Length; i++)
                similarSheets[i] = new List<Sheet>();
            SheetMatchingFlags matchingFlags = SheetMatchingFlags.None;
            int matchingType = (int)(sheet_matching_type);

            ExportParams.SheetMatchingType numberMatchingType = ExportParams.SheetMatchingType.Number_Combo;
            switch (sheet_matching_type)
            {
                case ExportParams.SheetMatchingType.Combo:
                    {
                        // Combo mode ranks pairs: file name plus guid first, then number plus
                        // guid, then number plus file name. A single matching attribute does not
                        // qualify.
                        matchSheetFunc = ( old_sheet, flags ) =>
                                        {
                                            if (flags.HasFlag( SheetMatchingFlags.RevitFileName | SheetMatchingFlags.RevitGuid ))
                                                return (int)ExportParams.SheetMatchingType.RevitFileName_RevitGuid;
                                            if (flags.HasFlag( SheetMatchingFlags.SheetNumber | SheetMatchingFlags.RevitGuid ))
                                                return (int)ExportParams.SheetMatchingType.SheetNumber_RevitGuid;
                                            if (flags.HasFlag( SheetMatchingFlags.SheetNumber | SheetMatchingFlags.RevitFileName ))
                                                return (int)ExportParams.SheetMatchingType.SheetNumber_RevitFileName;
                                            return -1;
                                        };
                        return;
                    }
                case ExportParams.SheetMatchingType.SheetNumber_RevitGuid:
                    matchingFlags = SheetMatchingFlags.SheetNumber | SheetMatchingFlags.RevitGuid;
                    break;
                case ExportParams.SheetMatchingType.SheetNumber_RevitFileName:
                    matchingFlags = SheetMatchingFlags.SheetNumber | SheetMatchingFlags.RevitFileName;
                    break;
                case ExportParams.SheetMatchingType.RevitFileName_RevitGuid:
                    matchingFlags = SheetMatchingFlags.RevitFileName | SheetMatchingFlags.RevitGuid;
                    break;
                // Number_Combo requires the sheet number. A candidate that also matches the guid
                // or the file name gets the stronger pair index, and a number alone maps to
                // numberMatchingType.
                case ExportParams.SheetMatchingType.Number_Combo:
                    matchingFlags |= SheetMatchingFlags.SheetNumber;
                    matchSheetFunc = ( old_sheet, flags ) =>
                                    {
                                        if (flags.HasFlag( matchingFlags | SheetMatchingFlags.RevitGuid ))
                                            return (int)ExportParams.SheetMatchingType.SheetNumber_RevitGuid;
                                        if (flags.HasFlag( matchingFlags | SheetMatchingFlags.RevitFileName ))
                                            return (int)ExportParams.SheetMatchingType.SheetNumber_RevitFileName;
                                        if (flags.HasFlag( matchingFlags ))
                                            return (int)numberMatchingType;
                                        return -1;
                                    };
                    return;
                // Combo_And_SheetName reuses the Number_Combo rule with both number and name
                // required. Number, name and guid give the SheetNumber_RevitGuid index, and number
                // with name alone gives Combo_And_SheetName.
                case ExportParams.SheetMatchingType.Combo_And_SheetName:
                    matchingFlags = SheetMatchingFlags.SheetNumber | SheetMatchingFlags.SheetName;
                    numberMatchingType = ExportParams.SheetMatchingType.Combo_And_SheetName;
                    goto case ExportParams.SheetMatchingType.Number_Combo;
            }
            // Pair types require both of their flags and return the chosen type. For a type not
            // listed above, matchingFlags stays None, and HasFlag(None) is true for every value,
            // so every candidate returns that type.
            matchSheetFunc = ( old_sheet, flags ) =>
                            {
                                if (flags.HasFlag( matchingFlags ))
                                    return matchingType;
                                return -1;
                            };
        }

        /// <summary>
        /// Resolves every existing sheet that collected more than one export sheet. The stopwatch
        /// is created only when at least one such conflict exists.
        /// </summary>
        public void CheckMatching()
        {
            LogStopwatch swUniqueMatched = null;
            foreach (var kvp in uniqueMathedSheets.Where( s => s.Value.exportSheets.Count > 1 ))
            {
                if (swUniqueMatched == null)
                    swUniqueMatched = new LogStopwatch( "resolve conflicts for existing sheets:", null, true, false );
                kvp.Value.ResolveConflict();
            }
            swUniqueMatched?.Dispose();
        }
        /// <summary>
        /// Picks the existing project sheet this Revit sheet should update, or a new identifier. A
        /// candidate matching number, file name and guid (plus name in Combo_And_SheetName mode) is
        /// taken at once. Otherwise candidates are collected per match type and decided after the
        /// scan: none means a new sheet, one means that sheet, and several mean the lowest-indexed
        /// type, with a single legacy match as fallback or the sheet skipped.
        /// </summary>
        internal SheetInfo.MatchedSheet GetSheetUniqueId(ViewSheet vSheet, ExportParams exportParams)
        {
            var context = new SheetMatchContext { Exporter = this };
            // The older identifier rule bypasses the candidate scan and registers its result in
            // uniqueMathedSheets directly. The second argument tells whether an existing sheet was
            // found.
            if (((ElementInfo.Flags)GlobalConfig.SettingsInstance.RevitLogFlags).HasFlag( ElementInfo.Flags.UseOldUUIDLogic ))
            {
                (string existing_uuid, ralveto.Project.Sheet existing_sheet) = GetSheetUniqueId_Old(vSheet, exportParams);

                if (!uniqueMathedSheets.TryGetValue(existing_uuid, out var exist))
                {
                    exist = new SheetInfo.ExistingSheet(existing_uuid, existing_sheet?.ToString());
                    uniqueMathedSheets.Add(existing_uuid, exist);
                }
                return new SheetInfo.MatchedSheet(exist, existing_sheet != null) { UUID = existing_uuid };
            }

            // The candidate lists are shared fields, so they are emptied for each sheet.
            for (int i = 0; i < similarSheets.Length; i++)
                similarSheets[i].Clear();

            string curNumber = vSheet.SheetNumber;
            string curName = vSheet.Name;
            context.curNumber = curNumber;
            context.curName = curName;
            string curRevitGuid = vSheet.UniqueId;
            context.curRevitGuid  = curRevitGuid;
            string curRevitFileName = CommonUtils.GetDocId(vSheet.Document);
            context.curRevitFileName = curRevitFileName;
            string new_combined_Id = CommonUtils.GetSheetUuidEx(vSheet);
            context.new_evvirel_path = SSheetImport.FolderName(curRevitFileName);

            ExportParams.SheetMatchingType matchingType = exportParams.sheet_matching_type;

            // With no existing sheets at all, the sheet's Revit unique id becomes its identifier.
            if (existingSheetsCache.Count == 0)
            {
                string guid = curRevitGuid;
                LogNewSheet( guid, "use revit guid", ref context );
                return GetMatchedSheet(guid, vSheet.UIName(), matchingType, false, ref context);
            }
            bool useSheetMatchingLog = ( (ElementInfo.Flags)GlobalConfig.SettingsInstance.RevitLogFlags )
                                      .HasFlag( ElementInfo.Flags.UseSheetMatchingLog );
            // The number-based modes always collect candidates, so taking a match at once through
            // the log flag is turned off for them.
            if (matchingType == ExportParams.SheetMatchingType.Number_Combo ||
                matchingType == ExportParams.SheetMatchingType.Combo_And_SheetName)
            {
                useSheetMatchingLog = false;
            }
            foreach (var old_sheet in existingSheetsCache)
            {
                string viewportNumber = old_sheet.GetEditableNumber();
                string oldRevitGuid = old_sheet.sheet?.revit_sheet_guid;
                // UUID_legacy skips attribute matching entirely and relies only on the combined-id
                // checks below.
                if (matchingType != ExportParams.SheetMatchingType.UUID_legacy)
                {
                    string oldRevitFileName = old_sheet.sheet?.GetRevitFilename();
                    string viewportName = old_sheet.GetEditableName();
                    SheetMatchingFlags matchingFlags = SheetMatchingFlags.None;
                    // Guid and file-name flags are considered only when the existing sheet
                    // recorded at least one of them. File names compare ignoring case, while guids
                    // compare exactly.
                    if (!string.IsNullOrEmpty( oldRevitGuid ) || !string.IsNullOrEmpty( oldRevitFileName ))
                    {
                        if (oldRevitGuid == curRevitGuid)
                            matchingFlags |= SheetMatchingFlags.RevitGuid;
                        if (string.Equals( oldRevitFileName, curRevitFileName, StringComparison.OrdinalIgnoreCase ))
                            matchingFlags |= SheetMatchingFlags.RevitFileName;
                    }
                    if (string.Equals( curNumber, viewportNumber, StringComparison.OrdinalIgnoreCase ))
                    {
                        matchingFlags |= SheetMatchingFlags.SheetNumber;
                        if (matchingType != ExportParams.SheetMatchingType.Combo_And_SheetName &&
                            matchingFlags.HasFlag( SheetMatchingFlags.Combo ))
                        {
                            bool exact = LogSheetMatch(old_sheet, "RevitGuid|RevitFileName|SheetNumber", ref context);
                            return GetMatchedExistingSheet(old_sheet, ExportParams.SheetMatchingType.Combo, exact, ref context);
                        }
                    }
                    if (matchingType == ExportParams.SheetMatchingType.Combo_And_SheetName)
                    {
                        var similar = string.Equals(curName, viewportName, StringComparison.OrdinalIgnoreCase);
                        // A name that differs only by characters invalid in file names still
                        // matches. For example, 'A/B' becomes 'A_B' and equals a stored 'A_B'.
                        if (!similar && string.Equals(MakeValidFileName(curName), viewportName, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Write("sheetName matched after validating filename");
                            similar = true;
                        }
                        if (similar)
                        {
                            matchingFlags |= SheetMatchingFlags.SheetName;
                            if (matchingFlags.HasFlag( SheetMatchingFlags.Combo ))
                            {
                                bool exact = LogSheetMatch(old_sheet, "SheetNumber|SheetName|RevitGuid|RevitFileName", ref context);
                                return GetMatchedExistingSheet(old_sheet, ExportParams.SheetMatchingType.Combo, exact, ref context);
                            }
                        }
                    }
                    if (matchingFlags != SheetMatchingFlags.None)
                    {
                        int exist_type = matchSheetFunc( old_sheet, matchingFlags );
                        if (exist_type >= 0)
                        {
                            if (useSheetMatchingLog)
                            {
                                bool exact = LogSheetMatch(old_sheet, ( (ExportParams.SheetMatchingType)exist_type ).ToString(), ref context);
                                return GetMatchedExistingSheet(old_sheet, (ExportParams.SheetMatchingType)exist_type, exact, ref context);
                            }
                            // Outside Number_Combo and Combo_And_SheetName, a qualified candidate
                            // skips the legacy checks below.
                            similarSheets[exist_type].Add( old_sheet );
                            if (matchingType != ExportParams.SheetMatchingType.Number_Combo &&
                                matchingType != ExportParams.SheetMatchingType.Combo_And_SheetName)
                                continue;
                        }
                    }
                }
                // Legacy checks apply only to existing sheets without a recorded Revit guid, and
                // only outside the number-based modes. An equal combined id is taken at once. An
                // identifier that merely contains this sheet's unique id is kept as a legacy
                // candidate.
                if (oldRevitGuid == null)
                {
                    if (matchingType != ExportParams.SheetMatchingType.Number_Combo &&
                        matchingType != ExportParams.SheetMatchingType.Combo_And_SheetName)
                    {
                        if (viewportNumber == curNumber)
                        {
                            if (new_combined_Id == old_sheet.UUID)
                            { // sheet number and combined id
                                bool exact = LogSheetMatch(old_sheet, "legacy combined|SheetNumber", ref context);
                                return GetMatchedExistingSheet(old_sheet, ExportParams.SheetMatchingType.UUID_legacy, exact, ref context);
                            }
                            if (old_sheet.UUID.Contains(vSheet.UniqueId))
                            { // sheetnumber+some random string uuid (replaced combined uuid with random on existing same sheet)
                                similarSheets[(int)(ExportParams.SheetMatchingType.UUID_legacy)].Add( old_sheet );
                            }
                        }
                        else
                        {
                            if (new_combined_Id == old_sheet.UUID)
                            {
                                bool exact = LogSheetMatch(old_sheet, "legacy combined", ref context);
                                return GetMatchedExistingSheet(old_sheet, ExportParams.SheetMatchingType.UUID_legacy, exact, ref context);
                            }
                            if (old_sheet.UUID.Contains(vSheet.UniqueId))
                            { // same uuid
                              // NOTE: Probably unnecessary, since it all takes place further down with all other sheets
                                similarSheets[(int)(ExportParams.SheetMatchingType.UUID_legacy)].Add( old_sheet );
                            }
                        }
                    }
                }
            }
            int similarCount = similarSheets.Sum(list => list.Count);
            string GetTypeForLog(int idx, ExportParams.SheetMatchingType type)
            {
                if (type == ExportParams.SheetMatchingType.Combo_And_SheetName)
                {
                    if (idx == (int)(ExportParams.SheetMatchingType.SheetNumber_RevitFileName))
                        return "SheetNumber_SheetName_RevitFileName";
                    else if (idx == (int)( ExportParams.SheetMatchingType.SheetNumber_RevitGuid))
                        return "SheetNumber_SheetName_RevitGuid";
                }
                return ( (ExportParams.SheetMatchingType)idx ).ToString();
            }
            // Replaces each run of invalid file-name characters with '_', and also a trailing run
            // of dots, so 'A/B:C.' becomes 'A_B_C_'. As a local function it can be called from the
            // loop above its declaration.
            string MakeValidFileName(string name)
            {
                if (name == null)
                    return null;
                string escaped = System.Text.RegularExpressions.Regex.Escape(new string(Path.GetInvalidFileNameChars())); // escape any special chars.
                string ptrn = string.Format(@"([{0}]*\.+$)|([{0}]+)", escaped); //reserve 'Dots' for Extension.
                return System.Text.RegularExpressions.Regex.Replace(name, ptrn, "_");
            }
            // A new sheet takes the Revit unique id, unless a project sheet already uses it. In
            // that case a fresh random guid is generated.
            if (similarCount == 0)
            {
                bool exist_by_guid = project.GetSheet(curRevitGuid) != null;
                string guid = exist_by_guid ? Guid.NewGuid().ToString() : curRevitGuid;
                LogNewSheet( guid, "no matches, use " + ( exist_by_guid ? "new guid" : "revit guid" ), ref context );
                return GetMatchedSheet(guid, vSheet.UIName(), matchingType, false, ref context);
            } else if (similarCount == 1)
            {
                // With one candidate in total, exactly one list holds a single entry, and its
                // index is the match type.
                int matchingIdx = Array.FindIndex(similarSheets, list => list.Count == 1);
                Sheet existing_sheet = similarSheets[matchingIdx][0];
                bool exact = LogSheetMatch(existing_sheet, GetTypeForLog(matchingIdx, matchingType), ref context);
                return GetMatchedExistingSheet(existing_sheet, (ExportParams.SheetMatchingType)matchingIdx, exact, ref context);
            } else
            {
                // With several candidates, the first non-empty list by enum index decides. If that
                // list holds more than one sheet, a single legacy candidate wins. Otherwise the
                // sheet gets no identifier and is not exported.
                int sheet_matching_idx = -1;
                Log.Write("sheet matched by:");
                for (int i = 0; i < similarSheets.Length; i++)
                {
                    List<Sheet> list = similarSheets[i];
                    if (list.Count > 0)
                    {
                        Log.Write( $"  {GetTypeForLog( i, matchingType )}: {list.Count} items" );
                        if (sheet_matching_idx == -1)
                            sheet_matching_idx = i;
                    }
                }
                if (similarSheets[sheet_matching_idx].Count > 1)
                {
                    if (similarSheets[(int)ExportParams.SheetMatchingType.UUID_legacy].Count == 1)
                        sheet_matching_idx = (int)ExportParams.SheetMatchingType.UUID_legacy;
                    else
                    {
                        Log.Warning( "Sheet export is skipped. More than one matches for sheet" );
                        return new SheetInfo.MatchedSheet(null);
                    }
                }
                Sheet existing_sheet = similarSheets[sheet_matching_idx][0];
                bool exact = LogSheetMatch(existing_sheet, GetTypeForLog(sheet_matching_idx, matchingType), ref context);
                return GetMatchedExistingSheet(existing_sheet, (ExportParams.SheetMatchingType)sheet_matching_idx, exact, ref context);
            }
        }

        /// <summary>
        /// Older identifier rule. With overwriting it is always the Revit unique id. Otherwise the
        /// combined id is looked up. No hit, or a hit whose UUID equals the combined id, gives the
        /// combined id. A hit with another UUID that is not this unique id gives the unique id. A
        /// hit equal to the unique id gives the unique id the first time and the combined id on
        /// repeats.
        /// </summary>
        [Obsolete( "Used only for developers purposes" )]
        private (string,Sheet) GetSheetUniqueId_Old(ViewSheet vSheet, ExportParams exportParams)
        {
            if (exportParams.overwrite_sheets_with_same_name)
                return (vSheet.UniqueId, null);

            var new_combined_Id = CommonUtils.GetSheetUuidEx(vSheet);
            var existing_sheet = project.GetSheet(new_combined_Id);

            if (existing_sheet == null)
            {
                Log.Write("sheet uid : '{0}' (new_combined)", new_combined_Id);
                return (new_combined_Id, null);
            }
            if (existing_sheet.UUID == new_combined_Id)
            {
                Log.Write("sheet uid : '{0}' (combined exist)", new_combined_Id);
                return (new_combined_Id, existing_sheet);
            }
            if (existing_sheet.UUID != vSheet.UniqueId)
                return (vSheet.UniqueId, existing_sheet);

            if (ExistingSheets.Contains(vSheet.UniqueId) == false)
            {
                ExistingSheets.Add(vSheet.UniqueId);
                Log.Write("sheet uid : '{0}' (use old for compatibility)", vSheet.UniqueId);
                return (vSheet.UniqueId, existing_sheet);
            }

            // duplicate views on sheet, need to use combined id
            // NOTE: If there is a sheet with another SheetNumber and another
            // document combined UUID may be wrong. For example, if the document
            // which have such UUID deleted or user changed sheet number.
            // If correct UUID will not be available, treat sheet as new.
            Log.Write("sheet uid : '{0}' (one old already exist, use combined)", new_combined_Id);
            return (new_combined_Id, existing_sheet);
        }

        /// <summary>
        /// Returns the sheet viewport that shows the given view, or null if none of the sheet's
        /// viewports does.
        /// </summary>
        private static Autodesk.Revit.DB.Viewport GetCompatibleViewport(Document doc, View view, IEnumerable<ElementId> sheetViewports)
        {
            foreach (ElementId id in sheetViewports)
            {
                Autodesk.Revit.DB.Viewport revitViewport = doc.GetElement(id) as Autodesk.Revit.DB.Viewport;
                if (revitViewport != null && revitViewport.ViewId == view.Id)
                    return revitViewport;
            }
            return null;
        }

        /// <summary>
        /// Copies the bundled template project into the temp folder once and reuses that copy
        /// afterwards. It serves as the placeholder active document. Returns an empty string when
        /// the copy fails.
        /// </summary>
        private static string GetRevitTemplateFilePath()
        {
            try
            {
                string revitTempFilePath = Path.Combine(Path.GetTempPath(), "2024.rvt");
                if (File.Exists(revitTempFilePath))
                    return revitTempFilePath;
                File.Copy( Path.Combine(CommonUtils.GetLighterLocation(), @"Bin\templates\rvt\2024.rvt"), revitTempFilePath );
                return revitTempFilePath;
            }
            catch (Exception ex)
            {
                Log.Write("Copy of template file failed: " + ex.Message);
                return string.Empty;
            }
        }

        // get documents names from sorted list of sheets
        private static List<(string /*DocId*/, List<SheetInfo> /*SheetInfo for this DocId*/)> GetDocSheets(List<SheetInfo> sheetInfos, Document activeDoc)
        {
            // Without a range, every sheet is returned and the more-data flag is discarded.
            return GetDocSheets(sheetInfos, activeDoc, 0, -1, out _);
        }

        /// <summary>
        /// Sorts sheetInfos in place (active document first, then by document name, and by id
        /// within a document). Returns the consecutive runs of the range [startSheetIdx,
        /// lastSheetIdx) as (document name, sheets) pairs. A lastSheetIdx of zero or less means the
        /// whole list, and hasMoreData tells whether sheets remain past the range.
        /// </summary>
        private static List<(string /*DocId*/, List<SheetInfo> /*SheetInfo for this DocId*/)>
        GetDocSheets( List<SheetInfo> sheetInfos, Document activeDoc, int startSheetIdx, int lastSheetIdx, out bool hasMoreData )
        {
            List<(string /*DocId*/, List<SheetInfo> /*SheetInfo for this DocId*/)> result = new List<(string /*DocId*/, List<SheetInfo> /*SheetInfo for this DocId*/)>();
            sheetInfos.Sort( ( a, b ) =>
                            {
                                if (Equals( a.Document, b.Document )) return SheetInfo.CompareById( a, b );
                                if (Equals( a.Document, activeDoc )) return -1;
                                if (Equals( b.Document, activeDoc )) return +1;
                                return SheetInfo.CompareByDocName( a, b );
                            } );

            int maxValue;
            // For example, start 40 and last 80 over 100 sheets cover 40..79 and set hasMoreData.
            // Last 120 over 100 sheets is cut to 100, with hasMoreData false.
            if (lastSheetIdx > 0)
            {
                maxValue = lastSheetIdx - startSheetIdx;
                if (lastSheetIdx > sheetInfos.Count) lastSheetIdx = sheetInfos.Count;
                hasMoreData = lastSheetIdx < sheetInfos.Count;
            }
            else
            {
                lastSheetIdx = sheetInfos.Count;
                maxValue = sheetInfos.Count;
                hasMoreData = false;
            }
            Document curDoc = null;
            int numDocSheets = 0;
            int curDocIdx = startSheetIdx;
            for ( int ii = startSheetIdx; ii < lastSheetIdx; ii++ )
            {
                var sheetInfo = sheetInfos[ii];
                if (curDoc != null)
                {
                    // A document change closes the previous run with GetRange from curDocIdx.
                    // maxValue counts requested sheets not yet in a closed run and also ends the
                    // loop if it reaches zero.
                    if (!Equals( sheetInfo.Document, curDoc ))
                    {
                        Log.Write($"{result.Count} : {CommonUtils.GetDocName(curDoc)}");
                        result.Add( ( CommonUtils.GetDocName( curDoc ), sheetInfos.GetRange( curDocIdx, numDocSheets ) ) );

                        curDoc = sheetInfo.Document;
                        maxValue -= numDocSheets;
                        curDocIdx += numDocSheets;
                        numDocSheets = 0;
                    }
                }
                else
                {
                    curDoc = sheetInfo.Document;
                }
                ++numDocSheets;
                if (maxValue <= 0) break;
            }

            // The last open run is added after the loop. An empty range yields an empty list.
            if (numDocSheets <= 0) return result;
            Log.Write( $"{result.Count} : {CommonUtils.GetDocName(curDoc)}" );
            result.Add( ( CommonUtils.GetDocName( curDoc ), sheetInfos.GetRange( curDocIdx, numDocSheets ) ) );
            return result;
        }

        /// <summary>
        /// One ExistingSheet per UUID collects all current sheets that resolve to it. The returned
        /// match carries the priority used later to resolve conflicts.
        /// </summary>
        private SheetInfo.MatchedSheet GetMatchedSheet(string existing_uuid, string sheetName, ExportParams.SheetMatchingType idx, bool exact, ref SheetMatchContext context)
        {
            if (!uniqueMathedSheets.TryGetValue(existing_uuid, out var exist))
            {
                exist = new SheetInfo.ExistingSheet(existing_uuid, sheetName);
                uniqueMathedSheets.Add(existing_uuid, exist);
            }
            return new SheetInfo.MatchedSheet(exist, true, GetPriorityData(idx, context.curRevitFileName, exact)) { UUID = existing_uuid };
        }

        private SheetInfo.MatchedSheet GetMatchedExistingSheet(ralveto.Project.Sheet existing_sheet, ExportParams.SheetMatchingType idx, bool exact, ref SheetMatchContext context)
        {
            return GetMatchedSheet( existing_sheet.UUID, existing_sheet.ToString(), idx, exact, ref context );
        }

        /// <summary>
        /// The priority combines the match-strength rank, a hash of the current document name, and
        /// whether the match was exact.
        /// </summary>
        internal static SheetInfo.PriorityData GetPriorityData(ExportParams.SheetMatchingType idx, string docName, bool exact)
        {
            int priority = GetMatchingPriority(idx);
            uint hash = vim.Hash.Int( docName, 0u );
            return new SheetInfo.PriorityData( priority, hash, exact );
            
        }

        /// <summary>
        /// Lower means stronger: Combo 0, file name plus guid 1, number plus guid 2, number plus
        /// file name 3, and anything else 4.
        /// </summary>
        internal static int GetMatchingPriority(ExportParams.SheetMatchingType idx)
        {
            int priority;
            switch (idx)
            {
                case ExportParams.SheetMatchingType.Combo: priority = 0; break;
                case ExportParams.SheetMatchingType.RevitFileName_RevitGuid: priority = 1; break;
                case ExportParams.SheetMatchingType.SheetNumber_RevitGuid: priority = 2; break;
                case ExportParams.SheetMatchingType.SheetNumber_RevitFileName: priority = 3; break;
                default: priority = 4; break;
            }

            return priority;
        }

        /// <summary>
        /// Logs the match and returns true when it is exact. The resulting number and name come
        /// from the existing sheet where its stored values are exact, and from the current sheet
        /// otherwise. The match is exact when both equal the current ones ignoring case and the
        /// Revit guids are identical. As a side effect, the target folder becomes the existing
        /// sheet's parent path when that path has more than one part.
        /// </summary>
        private bool LogSheetMatch(ralveto.Project.Sheet existing_sheet, string matchingByStr, ref SheetMatchContext context)
        {
            string old_path = existing_sheet.UUID;
            string oldRevitGuid = existing_sheet.sheet?.revit_sheet_guid;
            string oldRevitFileName = existing_sheet.sheet?.GetRevitFilename();
            string viewportName = existing_sheet.GetEditableName(out bool nameExact);
            string viewportPathToOnlyView = string.Join("/", existing_sheet.path);

            string viewportNumber = existing_sheet.GetEditableNumber(out bool numExact);
            // For a path of 'Project', 'Tower', 'A101 - Plan', the target folder becomes
            // 'Project/Tower'.
            if (existing_sheet.path?.Count > 1)
                context.new_evvirel_path = string.Join("/", GetParentPath(existing_sheet.path));

            //Exact – Check path, sheet name and Revit guid, if different write name, guid and new path. Log MATCH EXACT.
            //Parametric – Any path, sheet name Revit guid match, write any difference to rvzt. Log MATCHED PARAMETRIC
            string new_name = nameExact ? viewportName : context.curName;
            string new_num = numExact ? viewportNumber : context.curNumber;
            string matchingFlagsStr = ralveto.Utils.GlobalConfig.LogFlags.HasFlag(GlobalConfig.LogFlag.SHEET_MATCHING) ? $" (by {matchingByStr})" : string.Empty;
            bool isMatchedOriginalPath = string.Equals(context.curNumber, new_num, StringComparison.OrdinalIgnoreCase) && string.Equals(context.curName, new_name, StringComparison.OrdinalIgnoreCase);
            // 'original' means the result keeps the current number and name and the default folder
            // for the current Revit file.
            string matchedStatus = isMatchedOriginalPath && string.Equals(context.new_evvirel_path, SSheetImport.FolderName(context.curRevitFileName), StringComparison.OrdinalIgnoreCase) ? "original" : "non-original";
            if (isMatchedOriginalPath && string.Equals(context.curRevitGuid, oldRevitGuid, StringComparison.Ordinal))
            {
                Log.Write("Sheet match (exact): " + context.curNumber + " - " + context.curName + " [" + context.curRevitFileName + "] [" + context.curRevitGuid + "], resulting path: '" + context.new_evvirel_path + "/" + new_num + " - " + new_name + "' (" + matchedStatus + ")" + matchingFlagsStr);
                return true;
            }
            else
            {
                Log.Write("Sheet match (parametric): " + context.curNumber + " - " + context.curName + " [" + context.curRevitFileName + "] [" + context.curRevitGuid + "] to " + 
                          viewportPathToOnlyView + " - " + viewportName + " [" + oldRevitFileName + "] [" + oldRevitGuid + "], resulting path: '" + context.new_evvirel_path + "/" + new_num + " - " + new_name + "' (" + matchedStatus + ")" + matchingFlagsStr);
            }
            return false;
        }

        /// <summary>
        /// Yields every element of the path except the last, so an empty or single-element path
        /// yields nothing.
        /// </summary>
        internal static IEnumerable<string> GetParentPath(List<string> path)
        {
            for (int i = 0; i < path.Count - 1; i++)
                yield return path[i];
        }

        /// <summary>
        /// Logs a new sheet with its target path under the default folder and the identifier
        /// assigned to it.
        /// </summary>
        private void LogNewSheet(string guid, string remark, ref SheetMatchContext context)
        {
            if (remark != null)
                remark = " (" + remark + ")";
            Log.Write("New sheet: " + context.curNumber + " - " + context.curName + " [" + context.curRevitFileName + "] [" + context.curRevitGuid + "], resulting path:" + context.new_evvirel_path + "/" + context.curNumber + " - " + context.curName + ". Internal ID: " + guid + remark);
        }
    }
}
