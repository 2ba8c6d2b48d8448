/*
 * Turns a Revit model's 3D views into viewpoints and its selected sheets into sheet records and
 * printed vector files for a project export. GetListOfPlans2D drives the run: it exports
 * viewpoints once, calls PrepareSheetMatching and then GetSheetUniqueId for each sheet to pair it
 * with a sheet already in the project, runs CheckMatching, sorts and groups the sheets by
 * document, optionally splits them into resumable batches, and hands each group to a
 * SheetExportState. In single-threaded mode it closes and reopens documents between groups. The
 * matching state (existingSheetsCache, similarSheets, matchSheetFunc and uniqueMathedSheets) lives
 * on the instance, so PrepareSheetMatching must run before any GetSheetUniqueId call.
 * FillSheetData, EnumerateSheets and ExportSingleVector build each sheet's data and print its file
 * for the per-document export, while an ExportStateFile keeps progress flags, batches and
 * statistics between steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using amazon.lib;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

using static ralveto.Utils;
using Evvirel;

using vim;
using vimexp;

using ralveto;
using ralveto.db;
using GarveNia.Sheets.Printers;

using Autodesk.Revit.UI;

using PellaTia;
using GarveNia.SheetWindow;
using SharedGui.Cads;
using View = Autodesk.Revit.DB.View;
using Project = ralveto.Project;

namespace GarveNia.Sheets.PlansExport
{
    internal class PlansExporter : ralveto.PlansExporter
    {
        /// <summary>
        /// Extensions of the vector files a sheet export can produce; PdfExtension is also reported
        /// as ExportedVectorDocumentExtension when DWF output is converted to PDF.
        /// </summary>
        private const string DwfxExtension = ".dwfx";
        private const string DwfExtension = ".dwf";
        public const string PdfExtension = ".pdf";
        internal const float MT_SetSheetDataProgressScale = 0.3f;
        /// <summary>
        /// Starts as "Sheet" and is replaced at the start of each GetListOfPlans2D run by the
        /// family name of the model's sheet view family type.
        /// </summary>
        private string _sheetCategoryName = "Sheet";
        private readonly TitleBlocks _titleBlocks = new TitleBlocks();

        /// <summary>
        /// Revit UniqueIds of sheets exported under their plain UniqueId; restored from and saved
        /// back to the export state file when same-named sheets are not overwritten, and consulted
        /// by GetSheetUniqueId_Old.
        /// </summary>
        private HashSet<string> ExistingSheets { get; } = new HashSet<string>();
        /// <summary>
        /// Binding data per document id, looked up through GetDocId for both sheets and viewpoints;
        /// a document without an entry leaves the binding null, which is passed on as is.
        /// </summary>
        private readonly Dictionary<string, vimexp.BindingData> _doc2Bind;
        /// <summary>
        /// One ExistingSheet per matched UUID, shared by every sheet matched to that UUID so
        /// CheckMatching can find UUIDs claimed by more than one sheet; entries are kept for the
        /// life of the exporter.
        /// </summary>
        private readonly Dictionary<string, SheetInfo.ExistingSheet> uniqueMathedSheets = new Dictionary<string, SheetInfo.ExistingSheet>();

        private string _exportedVectorDocumentExtension;
        /// <summary>
        /// Set from export_dwf_to_pdf at the start of GetListOfPlans2D, so it is null before the
        /// first run.
        /// </summary>
        internal string ExportedVectorDocumentExtension => _exportedVectorDocumentExtension;

        /// <summary>
        /// Keeps the binding map by reference and builds the DWFX options once: views are written
        /// separately, no object data is embedded and crop boxes are drawn; the same options object
        /// serves every sheet.
        /// </summary>
        public PlansExporter(vimexp.Project project, Dictionary<string, vimexp.BindingData> doc2Bind) : base(project)
        {
            _doc2Bind = doc2Bind;
            DwfxExportOptions = new DWFXExportOptions
            {
                MergedViews = false,
                ExportObjectData = false,
                CropBoxVisible = true
            };
        }

        public DWFXExportOptions DwfxExportOptions { get; }

        public override string SheetCategoryName => _sheetCategoryName;
        public override string SheetExt { get; protected set; }

        /// <summary>
        /// Removes the first sheet record whose id equals the element id value; the sheet is
        /// expected to be in the list, since FindIndex yields -1 otherwise and RemoveAt does not
        /// accept that index.
        /// </summary>
        internal void RemoveSheet(ElementId elementId)
        {
            int index = sheets.Items.FindIndex(sh => sh.id == elementId.Value);
            sheets.Items.RemoveAt(index);
        }

        /// <summary>
        /// Builds the record for one matched sheet and returns null when matching gave no UUID,
        /// which is how sheets skipped for ambiguous matches drop out. The outline comes from the
        /// sheet's UV outline and the title-block extents; descriptions collect revision data,
        /// filtered sheet parameters and the discipline; a viewport is added for each suitable
        /// placed view. Any exception is logged, and whatever record existed by then is returned,
        /// null if the failure came before the record was created.
        /// </summary>
        public SSheetImport FillSheetData(SheetInfo sheetInfo, ViewSheet viewSheet)
        {
            SSheetImport sheet = null;

            try
            {
                string uuid = sheetInfo.Matched?.UUID;
                if(uuid is null) return null;
                Document doc = viewSheet.Document;
                ICollection<ElementId> viewports = viewSheet.GetAllViewports();
                string docId = CommonUtils.GetDocId(doc);
                Dictionary<string, string> objProps = GetObjProps(viewSheet, doc);
                _doc2Bind.TryGetValue(docId, out vimexp.BindingData binding);
                using (BoundingBoxUV ext = viewSheet.Outline)
                {
                    BoundingBox2 titleBlockExtent = _titleBlocks.GetTitleBlockExtents(viewSheet);

                    sheet = new SSheetImport
                    {
                        name = viewSheet.Name,
                        number = viewSheet.SheetNumber,
                        id = (int) viewSheet.Id.Value,
                        guid = uuid,
                        revit_sheet_guid = viewSheet.UniqueId,
                        
                        desc = new ObjectDescripData
                        {
                            descriptions = new List<EntryStringString>(objProps.Count)
                        },
                        viewPorts = new List<SViewPort>(viewports.Count),
                        outline = new BoundingBox2
                        {
                            minPt = new Vector2d
                            {
                                x = ext.Min.U,
                                y = ext.Min.V
                            },
                            maxPt = new Vector2d
                            {
                                x = ext.Max.U,
                                y = ext.Max.V
                            }
                        },
                        OwningFilename = docId,
                        RevitFilename = docId,
                        titleBlocksExtents = titleBlockExtent,
                        cad_creator = 7,
                        discipline = GetSheetDisciplinesFromViewports(viewSheet)
                    };
                    ((SSheet) sheet).SetBindingData(binding);
                }

                // Revision entries are added only when the sheet has a current revision that
                // resolves to a Revision element.
                ElementId revisionId = viewSheet.GetCurrentRevision();
                if(revisionId != ElementId.InvalidElementId)
                {
                    if (doc.GetElement(revisionId) is Revision revision)
                    {
                        string value;
                        // The number comes from the sheet's revision numbering, then from the
                        // revision-cloud numbering, and is empty when both throw; an empty number
                        // is left out, while date and sequence number are always added.
                        try
                        {
                            value = viewSheet.GetRevisionNumberOnSheet(revisionId);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                value = viewSheet.GetRevisionCloudNumberOnSheet(revisionId);
                            }
                            catch (Exception)
                            {
                                value = string.Empty;
                            }
                        }

                        if (!string.IsNullOrEmpty(value))
                            sheet.desc.descriptions.Add(new EntryStringString
                            {
                                key = "Revision Number",
                                value = value
                            });
                        sheet.desc.descriptions.Add(new EntryStringString
                        {
                            key = "Revision Date",
                            value = revision.RevisionDate
                        });
                        sheet.desc.descriptions.Add(new EntryStringString
                        {
                            key = "Revision Sequence Number",
                            value = revision.SequenceNumber.ToString()
                        });
                    }
                }

                // Parameter entries follow the revision entries, in the order GetObjProps produced
                // them.
                foreach (EntryStringString entry in objProps.Select(prop =>
                    new EntryStringString {key = prop.Key, value = prop.Value}))
                    sheet.desc.descriptions.Add(entry);

                // Only sheets that have a discipline get a Discipline entry, written as the enum
                // name.
                if(viewSheet.HasViewDiscipline())
                {
                    EntryStringString currentDiscipline = new EntryStringString { key = "Discipline", value = viewSheet.Discipline.ToString()};
                    sheet.desc.descriptions.Add(currentDiscipline);
                }

                // Views that are not suitable for a viewport, or whose Viewport is not among the
                // sheet's viewports, are skipped, and so is a null result from the factory.
                foreach (ElementId item in viewSheet.GetAllPlacedViews())
                {
                    View view = doc.GetElement(item) as View;
                    if (!CommonUtils.IsViewSuitableForEvvirelViewport(view))
                        continue;

                    Viewport viewport = GetCompatibleViewport(doc, view, viewports);
                    if(viewport is null)
                    {
                        Log.Write("null viewport for sheet '{0}', view {1}", viewSheet.Name, view.Name);
                        continue;
                    }

                    SViewPort viewPort = SViewPortFactory.Create(view, viewport);
                    if (viewPort != null)
                        sheet.viewPorts.Add(viewPort);
                }
            }
            catch (Exception exception)
            {
                Log.WriteError(nameof(FillSheetData), exception);
            }

            return sheet;
        }

        /// <summary>
        /// Runs one export step: viewpoints first, then sheet matching, document grouping, batching
        /// and per-document printing. Returns NothingToExport when sheets are off, none are
        /// selected, none survive filtering or the current window is empty; the cancelled result
        /// whenever the bar reports cancellation; and a result built from the exception on failure.
        /// Once the sheet stage has started, its finally block reopens the main model when
        /// required, calls LinksOperation(true) and writes statistics and existing sheets to the
        /// state file, so a later step continues from there.
        /// </summary>
        public ResultInfo GetListOfPlans2D(ExportParams exportParams, List<ViewSheet> selectedSheets, Document mainDocument, Evvirel.ProgressBar progress, bool multithreadedExport)
        {
            // Hands the project folder to ElveBex before any preview or conversion request is sent
            // for this run.
            ElveBex.Previews_SetProjectPath(project.Prj4_FolderPath());
            // With export_dwf_to_pdf the DWF output is converted, so the resulting document is a
            // PDF; otherwise DWFX is reported.
            _exportedVectorDocumentExtension = exportParams.export_dwf_to_pdf ? PdfExtension : DwfxExtension;
            ResultInfo result = ResultInfo.Ok;
            // One cancelled result object is returned from every cancellation point.
            ResultInfo cancelledResult = new ResultInfo(Result.Cancelled, null, null);

            try
            {
                // Sheet records from any previous run are dropped here.
                sheets.Items = new List<SSheetImport>();
                string mainDocName = CommonUtils.GetDocName(mainDocument);
                CommonUtils.A360SearchingLocalCopyForProject();
                // Captured before any document is swapped, so the main model can be reopened from
                // the cloud at the end.
                ModelPath cloudModelPath = CommonUtils.UiApplication.ActiveUIDocument.Document.IsModelInCloud
                    ? CommonUtils.UiApplication.ActiveUIDocument.Document.GetCloudModelPath()
                    : null;
                // Names of locally cached documents map to absolute paths; without an entry the
                // document name itself serves as the path.
                string mainDocPath = CommonUtils.LinkPathToAbsolutePath.ContainsKey(mainDocName)
                    ? CommonUtils.LinkPathToAbsolutePath[mainDocName]
                    : mainDocName;

                // The setter receives true for the duration of this block and false when the scope
                // object is disposed.
                using (new ScopedLifetime<bool>(x => ElveBex.InternalInstance.IgnorePrintingSettingsChangedForShadedViewsMessage = x, true, false))
                {
                    // The state file in the current branch folder makes the export resumable
                    // across steps: it holds whether views are done, the batch index and size, the
                    // batches, statistics and the existing-sheet set.
                    ExportStateFile exportState = new ExportStateFile(project.CurrentBranchFolderPath(null));
                    // When same-named sheets are not overwritten, the UniqueIds recorded by
                    // earlier steps are restored so GetSheetUniqueId_Old sees them.
                    if (!exportParams.overwrite_sheets_with_same_name)
                    {
                        ExistingSheets.Clear();
                        ExistingSheets.UnionWith(exportState.existingSheets);
                    }

                    bool reloadDocs = false;
                    DocHelper mainDocHelper = new DocHelper { Document = mainDocument };
                    DocHelper curDocHelper = mainDocHelper;
                    // The GUIDs of the main document's open worksets are reused when linked or
                    // main documents are reopened, so those open with the same worksets.
                    HashSet<Guid> openWorksets = new FilteredWorksetCollector(mainDocument)
                        .Where(w => w.IsOpen)
                        .Select(w => w.UniqueId)
                        .ToHashSet();

                    // The callback forwards each value to the bar, formatting the extra message
                    // when there is one, and returns false once the user cancels so child helpers
                    // can stop.
                    ProgressHelper rootProgress = new ProgressHelper(arg =>
                    {
                        if (!string.IsNullOrEmpty(arg.ExMessage))
                        {
                            string message = string.Format(PellaTia.Resources.Revit_Export_ProgressMessage, arg.Message, arg.ExMessage);
                            Log.Write(GlobalConfig.LogFlag.PROGRESS, $"progress: {arg.Value}: {message}");
                            progress.Step(arg.Value, message, false);
                        }
                        else
                        {
                            progress.Step(arg.Value, progress.GetInfo(), false);
                        }

                        return !progress.isCanceled;
                    }, string.Empty, progress.Current, 1f, null);

                    ProgressSettings progressSettings = project.progressSettings;
                    ProgressHelper phViewsAndSheets = rootProgress.Child(progressSettings.tm_views_and_sheets, PellaTia.Resources.Revit_Export_ProgressMessage_ViewsAndSheets);
                    // Share of the views-and-sheets progress span given to viewpoints, as the
                    // ratio of tm_views to tm_views_and_sheets.
                    float viewsScale = progressSettings.tm_views / progressSettings.tm_views_and_sheets;

                    // First throws when the model has no sheet view family type; the outer catch
                    // turns that into a failure result.
                    _sheetCategoryName = new FilteredElementCollector(mainDocument)
                        .OfClass(typeof(ViewFamilyType))
                        .OfType<ViewFamilyType>()
                        .First(t => t.ViewFamily == ViewFamily.Sheet)
                        .FamilyName;

                    // Viewpoints are exported only in the first step; SetViews marks them done so
                    // resumed steps go straight to sheets.
                    if (!exportState.views_completed)
                    {
                        ExportViewpoints(exportParams.views_within_model, mainDocument, phViewsAndSheets, progress, viewsScale);
                        exportState.SetViews();
                    }

                    // This check comes after the viewpoints, so a run without sheets still
                    // produces them.
                    if (!exportParams.sheets || selectedSheets == null || selectedSheets.Count == 0)
                        return new ResultInfo(Result.NothingToExport, null, null);

                    Stopwatch stopwatch = Stopwatch.StartNew();
                    bool hasMoreData = false;
                    UIApplication uiApp = CommonUtils.UiApplication;
                    // The sheet child covers tm_sheets relative to tm_views_and_sheets inside the
                    // parent span.
                    ProgressHelper phSheets = phViewsAndSheets.Child(progressSettings.tm_sheets / progressSettings.tm_views_and_sheets, PellaTia.Resources.Revit_Export_ProgressMessage_Sheets);

                    try
                    {
                        try
                        {
                            progress.SetInfo(PellaTia.Resources.Revit_Export_GatheringSheetsInfo, true);
                            if (progress.isCanceled)
                                return cancelledResult;

                            UpdateGui();

                            List<SheetInfo> sheetInfos = new List<SheetInfo>();
                            List<ViewSheet> skippedSheets = new List<ViewSheet>();
                            Dictionary<string, ViewSheet> sheetsByName = new Dictionary<string, ViewSheet>();

                            vim.ExportParams.ExportFlags exportFlags = exportParams.exportFlags;
                            // Converting DWF to PDF forces the DWF printer: all vector printer
                            // bits are cleared and Dwf set, so ExportSingleVector takes its Dwf
                            // branch and requests the conversion.
                            if (exportParams.export_dwf_to_pdf)
                            {
                                exportFlags &= ~vim.ExportParams.ExportFlags.AllVectorPrinter;
                                exportFlags |= vim.ExportParams.ExportFlags.Dwf;
                            }

                            // With the Images flag, sheets are exported as coordinates only, which
                            // PrintSheetInfo reports for each sheet.
                            IsSheetBindingOnly = exportFlags.HasFlag(vim.ExportParams.ExportFlags.Images);

                            Log.Write("exporting path : '{0}'", ImageOptionsFilePath);
                            Log.Write("{0, -44} {1}", "- Revit version:", ElveBex.InternalInstance.ControlledApplication.VersionName);
                            Log.Write("{0, -44} {1}", "- Sheet matching method:", exportParams.sheet_matching_type);
                            Log.Write("{0, -44} {1}", "- Use parallel sheet export:", Extensions2.OnOff(multithreadedExport));
                            Log.Write("{0, -44} {1}", "- Use vector printer:", SheetVectorTypeForLog(exportFlags, true));
                            Log.Write("{0, -44} {1}", "- Export sheet coordinates only:", Extensions2.OnOff(IsSheetBindingOnly));

                            using (new LogStopwatch("gathering sheets info"))
                            {
                                // Must precede the first GetSheetUniqueId call below, which reads
                                // the cached project sheets, the buckets and the match function
                                // set up here.
                                PrepareSheetMatching(exportParams.sheet_matching_type);
                                foreach (ViewSheet viewSheet in selectedSheets)
                                {
                                    if (progress.isCanceled)
                                        return cancelledResult;

                                    string sheetDocName = Path.GetFileNameWithoutExtension(CommonUtils.GetDocName(viewSheet.Document));
                                    if (!viewSheet.CanBePrinted)
                                    {
                                        Log.Write("sheet '{1}::{0}' can't be printed", viewSheet.Name, sheetDocName);
                                        continue;
                                    }

                                    // Sheets are keyed by document id, number and name, for
                                    // example '<doc id> - A101 - Level 1'; the first sheet with a
                                    // key wins and later ones are collected as skipped.
                                    string sheetName = GetSheetName(viewSheet);
                                    if (!sheetsByName.TryGetValue(sheetName, out ViewSheet existingSheet))
                                    {
                                        sheetsByName.Add(sheetName, viewSheet);
                                        SheetInfo sheetInfo = new SheetInfo(viewSheet.Document)
                                        {
                                            ElementId = viewSheet.Id,
                                            Name = viewSheet.UIName()
                                        };
                                        // Matching happens once per kept sheet and may give a null
                                        // UUID for an ambiguous match, which FillSheetData later
                                        // turns into a missing record.
                                        sheetInfo.SetMatched(GetSheetUniqueId(viewSheet, exportParams));
                                        sheetInfos.Add(sheetInfo);
                                    }
                                    else
                                    {
                                        string existingDocName = Path.GetFileNameWithoutExtension(CommonUtils.GetDocName(existingSheet.Document));
                                        Log.Write($"'{sheetName}' from '{sheetDocName}' already exist at '{(existingSheet == null ? "Unknown" : existingDocName)}'");
                                        skippedSheets.Add(viewSheet);
                                    }
                                }

                                // Runs only after every sheet is matched, because conflicts are
                                // found through the ExistingSheet entries the sheets share.
                                CheckMatching();
                            }

                            if (progress.isCanceled)
                                return cancelledResult;

                            if (sheets.Items.Count == 0 && sheetInfos.Count == 0)
                                return new ResultInfo(Result.NothingToExport, null, null);

                            progress.SetInfo(PellaTia.Resources.Revit_Export_SheetsImages, true);
                            if (progress.isCanceled)
                                return cancelledResult;

                            UpdateGui();
                            _ = mainDocument.ActiveView;
                            UpdateGui();

                            int sheetsCount = sheetInfos.Count;
                            // On disposal the sheet progress is set to full, except in night
                            // export.
                            LogStopwatch exportStopwatch = new LogStopwatch("exporting docs images", () =>
                            {
                                if (!CommonUtils.IsNightExport)
                                    phSheets.SetValue(1f);
                            });
                            // Only parallel export uses a scanner; it gets the original export
                            // flags, the output folder, a progress child covering 0.7 of the sheet
                            // span and the sheet count, is started before printing and is disposed
                            // after the document loop.
                            ExportedFilesScanner scanner = multithreadedExport
                                ? ExportedFilesScanner.Create(exportParams.exportFlags, ImageOptionsFilePath, () => phSheets.Child(0.7f, phSheets.Message), sheetsCount, exportState)
                                : null;

                            using (exportStopwatch)
                            using (scanner)
                            {
                                scanner?.StartAsync();

                                // Batches are computed only in the first sheet step, only with
                                // custom batching enabled and a positive batch size; the grouping
                                // pass runs with logging off, and ComputeBatches stores batches
                                // only when they cover every sheet.
                                if (exportState.FirstSheetStep && GlobalConfig.SettingsInstance.RevitCustomSheetBatch && exportState.sheet_batch_size > 0)
                                {
                                    List<(string, List<SheetInfo>)> allDocSheets;
                                    using (Log.DisableInScope())
                                        allDocSheets = GetDocSheets(sheetInfos, mainDocHelper.Document);
                                    ComputeBatches(exportState, allDocSheets, sheetInfos.Count);
                                }

                                int startSheetIdx;
                                int lastSheetIdx;
                                // A non-zero batch size limits this step to a window, for example
                                // sheet_index 40 and size 20 export sheets 40 to 59; a zero size
                                // exports every sheet, signalled by lastSheetIdx -1.
                                if (exportState.sheet_batch_size != 0)
                                {
                                    startSheetIdx = exportState.sheet_index;
                                    lastSheetIdx = exportState.sheet_index + exportState.sheet_batch_size;
                                    Log.Write("Export range: {0}..{1}", startSheetIdx, lastSheetIdx);
                                }
                                else
                                {
                                    startSheetIdx = 0;
                                    lastSheetIdx = -1;
                                }

                                // GetDocSheets also sorts sheetInfos in place and reports through
                                // hasMoreData whether sheets remain past this window.
                                List<(string, List<SheetInfo>)> docSheets = GetDocSheets(sheetInfos, mainDocHelper.Document, startSheetIdx, lastSheetIdx, out hasMoreData);
                                if (docSheets.Count == 0)
                                    return new ResultInfo(Result.NothingToExport, null, null);

                                // An empty string comes back when the template copy failed.
                                string templateFilePath = GetRevitTemplateFilePath();
                                string mainDocHelperName = mainDocHelper.DocName;
                                // In single-threaded mode documents are swapped whenever the
                                // sheets do not all belong to the main document; if the first
                                // group comes from another document, the main document is closed
                                // right away and the template placeholder activated.
                                if (docSheets.Count != 1 || docSheets[0].Item1 != mainDocHelperName)
                                {
                                    if (!multithreadedExport)
                                    {
                                        reloadDocs = true;
                                        if (docSheets[0].Item1 != mainDocHelperName)
                                            mainDocHelper.CloseAndActivatePlaceholder(templateFilePath);
                                    }
                                }

                                // Paired with LinksOperation(true) in the finally block below.
                                CommonUtils.LinksOperation(false);

                                // ViewsFoundSt starts at the window start, so after the loop its
                                // difference from startSheetIdx is the count logged as exported.
                                SheetExportState sheetExportState = new SheetExportState
                                {
                                    ExportParams = exportParams,
                                    ExportParamsState = exportState,
                                    MultithreadedExport = multithreadedExport,
                                    ProgressHelper = phSheets,
                                    PrintedView = 0,
                                    PlansExporter = this,
                                    ViewsCount = sheetInfos.Count,
                                    ViewsFoundSt = startSheetIdx,
                                    ExportFlags = exportFlags,
                                    ProgressBar = progress,
                                    SheetDocumentPrefix = 0
                                };

                                foreach ((string docName, List<SheetInfo> docSheetInfos) in docSheets)
                                {
                                    // Groups are numbered from 1.
                                    sheetExportState.SheetDocumentPrefix++;

                                    // Swapping a document: the active document, unless it is the
                                    // template, is closed after the template is activated and the
                                    // document relinquished; the group's document is then opened
                                    // without activation, and a failed open skips the whole group.
                                    if (reloadDocs && mainDocHelperName != docName)
                                    {
                                        long reloadStart = stopwatch.ElapsedMilliseconds;
                                        try
                                        {
                                            string activeDocName = CommonUtils.GetDocName(uiApp.ActiveUIDocument.Document);
                                            if (templateFilePath != activeDocName && uiApp.ActiveUIDocument.Document.IsValidObject)
                                            {
                                                using (new LogStopwatch("close active document : " + activeDocName, null, true, false))
                                                {
                                                    Document activeDocument = uiApp.ActiveUIDocument.Document;
                                                    uiApp.OpenAndActivateDocument(templateFilePath);
                                                    CommonUtils.RelinquishDocument(activeDocument);
                                                    activeDocument.Close(false);
                                                }
                                            }
                                        }
                                        catch (Exception closeException)
                                        {
                                            Log.Write(closeException.ToString());
                                        }

                                        Document shadowDocument = null;
                                        // The first sheet's model path supplies the cloud
                                        // location; ReloadShadowDoc falls back to the local path
                                        // when it is null or fails.
                                        bool reloaded = ReloadShadowDoc(docName, openWorksets, ref shadowDocument, false, docSheetInfos[0].ModelPath);
                                        // Reload time is added to the statistics even when the
                                        // open fails.
                                        exportState.StatsAddDocReload(stopwatch.ElapsedMilliseconds - reloadStart);
                                        if (!reloaded)
                                            continue;

                                        curDocHelper = new DocHelper { Document = shadowDocument };
                                    }
                                    else if (multithreadedExport && docSheetInfos.Any())
                                    {
                                        curDocHelper = new DocHelper { Document = docSheetInfos[0].Document };
                                    }

                                    using (LogStopwatch docStopwatch = new LogStopwatch("doc: '" + curDocHelper.DocId + "'", null, true, false))
                                    {
                                        // A failure in one document is recorded on its stopwatch
                                        // and does not stop the remaining groups.
                                        try
                                        {
                                            sheetExportState.ExportDocSheets(docName, docSheetInfos, curDocHelper);
                                        }
                                        catch (Exception exportException)
                                        {
                                            docStopwatch.ExtInfo = exportException.ToString();
                                            docStopwatch.ExceptionWasThrown = true;
                                        }
                                        finally
                                        {
                                            exportState.StatsAddSheets(docSheetInfos.Count, docStopwatch.ElapsedMilliseconds);
                                            // Each swapped-in document is closed back to the
                                            // template after its sheets, unless the run was
                                            // cancelled or the document is no longer valid; one
                                            // left open is dealt with in the finally block.
                                            if (reloadDocs && !progress.isCanceled && curDocHelper.IsValid)
                                            {
                                                using (new LogStopwatch("close shadow document: '" + curDocHelper.DocName + "'", null, true, false))
                                                {
                                                    long closeStart = stopwatch.ElapsedMilliseconds;
                                                    curDocHelper.CloseAndActivatePlaceholder(templateFilePath);
                                                    exportState.StatsAddDocReload(stopwatch.ElapsedMilliseconds - closeStart);
                                                }
                                            }
                                        }
                                    }

                                    // This loop checks cancellation only between documents.
                                    if (progress.isCanceled)
                                    {
                                        Log.Write("docs enumerating cancelled");
                                        break;
                                    }
                                }

                                exportStopwatch.ExtInfo = "(" + (sheetExportState.ViewsFoundSt - startSheetIdx) + " sheets exported)";
                                // Saved so the next step knows whether another window follows.
                                exportState.SetHasMoreSheets(hasMoreData);
                                if (hasMoreData)
                                    exportStopwatch.ExtInfo += " (hasMoreData)";
                            }

                            if (progress.isCanceled)
                                return cancelledResult;

                            if (skippedSheets.Count > 0)
                            {
                                StringBuilder message = new StringBuilder("Some sheets skipped due name collision.");
                                message.AppendLine(string.Empty);
                                message.AppendLine("Sheet(s):");
                                foreach (ViewSheet skippedSheet in skippedSheets.Where(v => v.IsValidObject))
                                {
                                    sheetsByName.TryGetValue(GetSheetName(skippedSheet), out ViewSheet existingSheet);
                                    message.AppendFormat("'{0}' from '{1}' already exist at '{2}'\n",
                                        GetSheetName(skippedSheet),
                                        CommonUtils.GetDocId(skippedSheet.Document),
                                        existingSheet == null ? "Unknown" : CommonUtils.GetDocId(existingSheet.Document));
                                }
                            }
                        }
                        catch (Exception innerException)
                        {
                            // Errors while gathering or printing are reported as cancellation if
                            // the user had cancelled and as a failure otherwise; the finally block
                            // still restores documents.
                            Log.WriteError("GetListOfPlans2D_0", innerException);
                            result = progress.isCanceled ? cancelledResult : ResultInfo.FromException(innerException, "GetListOfPlans2D");
                        }
                    }
                    finally
                    {
                        try
                        {
                            // The main document is reopened only when documents were swapped and
                            // its helper needs a reload; in night export it is also left closed
                            // after the last window or on cancellation, and reopened only when
                            // another window follows.
                            bool reloadMainDoc = reloadDocs && mainDocHelper.NeedReload;
                            if (CommonUtils.IsNightExport)
                            {
                                if (!hasMoreData || progress.isCanceled)
                                    reloadMainDoc = false;
                            }

                            long reloadStart = stopwatch.ElapsedMilliseconds;
                            // In single-threaded mode a shadow document still open, such as one
                            // left by a cancelled loop, is relinquished and closed before the main
                            // model comes back.
                            if (!multithreadedExport && mainDocHelper.Document != curDocHelper.Document && curDocHelper.IsValid)
                            {
                                CommonUtils.RelinquishDocument(curDocHelper.Document);
                                curDocHelper.Close();
                            }

                            if (reloadMainDoc)
                            {
                                Document templateDocument = uiApp.ActiveUIDocument.Document;
                                Document reloadedDocument = null;
                                // The main model is reopened and activated, from its cloud path
                                // when there is one, and only then is the template document that
                                // was active relinquished and closed.
                                if (ReloadShadowDoc(mainDocPath, openWorksets, ref reloadedDocument, true, cloudModelPath))
                                {
                                    try
                                    {
                                        CommonUtils.RelinquishDocument(templateDocument);
                                        templateDocument.Close(false);
                                    }
                                    catch (Exception closeException)
                                    {
                                        Log.WriteError("template_doc.Close", closeException);
                                    }
                                }

                                exportState.StatsAddDocReload(stopwatch.ElapsedMilliseconds - reloadStart);
                            }

                            CommonUtils.LinksOperation(true);
                        }
                        catch (Exception worksetsException)
                        {
                            Log.WriteError("sheets worksets", worksetsException);
                        }

                        // Statistics are printed and the existing-sheet set saved even after
                        // errors, so the next step starts from the updated state.
                        exportState.PrintSheetStats();
                        if (!exportParams.overwrite_sheets_with_same_name)
                            exportState.SetExistingSheets(ExistingSheets.ToList());
                    }
                }
            }
            catch (Exception exception)
            {
                Log.WriteError("GetListOfPlans2D", exception);
                return progress.isCanceled ? cancelledResult : ResultInfo.FromException(exception, "GetListOfPlans2D");
            }

            return result;
        }

        /// <summary>
        /// Built once and then kept for the process: the parameter types whose values go into sheet
        /// descriptions, Text always plus Number and Integer when the configuration enables them;
        /// later configuration changes are not picked up.
        /// </summary>
        private static IEnumerable<ForgeTypeId> usedParameterTypes;
        private static IEnumerable<ForgeTypeId> UsedParameterTypes
        {
            get
            {
                if (usedParameterTypes == null)
                {
                    List<ForgeTypeId> types = new List<ForgeTypeId> { SpecTypeId.String.Text };
                    ralveto.Utils.GlobalConfig.ConfigFile.AdditionalSheetParameterTypes additionalTypes = GlobalConfig.SettingsInstance.RevitAdditionalSheetParameterTypes;
                    if (additionalTypes.HasFlag(ralveto.Utils.GlobalConfig.ConfigFile.AdditionalSheetParameterTypes.Number))
                        types.Add(SpecTypeId.Number);
                    if (additionalTypes.HasFlag(ralveto.Utils.GlobalConfig.ConfigFile.AdditionalSheetParameterTypes.Integer))
                        types.Add(SpecTypeId.Int.Integer);
                    usedParameterTypes = types;
                }

                return usedParameterTypes;
            }
        }

        /// <summary>
        /// True when the parameter's data type is not one of UsedParameterTypes.
        /// </summary>
        private static bool IsParameterTypeSkipped(Definition paramDefinition)
        {
            if (!UsedParameterTypes.Contains(paramDefinition.GetDataType()))
                return true;
            return false;
        }

        /// <summary>
        /// Collects sheet parameter values keyed by name, or by group, delimiter and name when
        /// GetParameterGroup yields a group. Parameters without a value, of an unused type or whose
        /// plain name is already a key are skipped, as are empty values. Doubles get
        /// RevitSheetNumDoubleDigits fixed decimals when that setting is zero or more, for example
        /// 2 turns 3.14159 into '3.14'; a negative setting sends doubles through GetParameterValue
        /// like every other type.
        /// </summary>
        private static Dictionary<string, string> GetObjProps(ViewSheet vSheet, Document doc)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            StringBuilder groupStr = new StringBuilder();
            StringBuilder parameterValues = new StringBuilder();

            int sheetNumDoubleDigits = GlobalConfig.SettingsInstance.RevitSheetNumDoubleDigits;
            foreach (Parameter parameter in vSheet.Parameters)
            {
                if (parameter == null || !parameter.HasValue)
                    continue;
                if (IsParameterTypeSkipped(parameter.Definition))
                    continue;
                if (dict.ContainsKey(parameter.Definition.Name))
                    continue;
                parameterValues.Clear();

                if (parameter.StorageType == StorageType.Double && sheetNumDoubleDigits >= 0)
                    parameterValues.Append(parameter.AsDouble().ToString("F" + sheetNumDoubleDigits));
                else
                    CommonUtils.GetParameterValue(parameter, doc, parameterValues);

                if (parameterValues.Length == 0)
                    continue;
                if (dict.ContainsKey(parameter.Definition.Name))
                    continue;

                CommonUtils.GetParameterGroup(parameter, groupStr);
                if (groupStr.Length > 0)
                {
                    string key = groupStr.Append(ralveto.Utils.GROUP_DELIMETER).Append(parameter.Definition.Name)
                        .ToString();
                    // Grouped keys are written through the indexer, so a later parameter with the
                    // same group and name replaces the earlier value.
                    dict[key] = parameterValues.ToString();
                }
                else
                {
                    dict.Add(parameter.Definition.Name, parameterValues.ToString());
                }
            }

            return dict;
        }

        /// <summary>
        /// Older UUID rule, chosen by the SHEET_MATCH_MODE_OLD log flag. With overwriting it
        /// returns the Revit UniqueId; otherwise the combined UUID from GetSheetUuidEx when no
        /// project sheet has it or the found sheet's UUID equals it. A found sheet whose UUID
        /// differs from both yields the UniqueId; when it equals the UniqueId, the first such sheet
        /// keeps the UniqueId and is remembered in ExistingSheets, and any later one falls back to
        /// the combined UUID. A non-null project sheet marks the match as existing.
        /// </summary>
        [Obsolete("Used only for developers purposes")]
        private (string, Project.Sheet) GetSheetUniqueId_Old(ViewSheet vSheet, ExportParams exportParams)
        {
            if (exportParams.overwrite_sheets_with_same_name)
                return (vSheet.UniqueId, null);

            var sheetExUuid = CommonUtils.GetSheetUuidEx(vSheet);

            Project.Sheet existingSheet = project.GetSheet(sheetExUuid);
            if(existingSheet is null)
            {
                Log.Write("sheet uid : '{0}' (new_combined)", sheetExUuid);
                return (sheetExUuid, null);
            }

            if (existingSheet.UUID == sheetExUuid)
            {
                Log.Write("sheet uid : '{0}' (combined exist)", sheetExUuid);
                return (sheetExUuid, existingSheet);
            }

            if (existingSheet.UUID != vSheet.UniqueId)
                return (vSheet.UniqueId, existingSheet);
            
            if(!ExistingSheets.Contains(vSheet.UniqueId))
            {
                ExistingSheets.Add(vSheet.UniqueId);
                Log.Write("sheet uid : '{0}' (use old for compatibility)", vSheet.UniqueId);
                return (vSheet.UniqueId, existingSheet);
            }

            Log.Write("sheet uid : '{0}' (one old already exist, use combined)", sheetExUuid);
            return (sheetExUuid, existingSheet);
        }

        /// <summary>
        /// Bits for the properties an old sheet shares with the current one; Combo is number, file
        /// name and Revit GUID together, the strongest automatic match.
        /// </summary>
        [Flags]
        public enum SheetMatchingFlags
        {
            None = 0,
            SheetNumber = 1 << 0,
            RevitFileName = 1 << 1,
            RevitGuid = 1 << 2,
            SheetName = 1 << 3,
            Combo = SheetNumber | RevitFileName | RevitGuid
        }

        /// <summary>
        /// Key for duplicate detection within one run, for example '&lt;doc id&gt; - A101 - Level
        /// 1'.
        /// </summary>
        private static string GetSheetName(ViewSheet viewSheet)
        {
            return $"{CommonUtils.GetDocId(viewSheet.Document)} - {viewSheet.SheetNumber} - {viewSheet.Name}";
        }

        /// <summary>
        /// ORs the discipline of every placed view that has one, starting from None; the Cast needs
        /// every viewport's element to be a View.
        /// </summary>
        private static vim.SSheet.SheetDiscipline GetSheetDisciplinesFromViewports(ViewSheet viewSheet)
        {
            return CommonUtils.GetAllViewports(viewSheet)
                .Select(viewport => viewSheet.Document.GetElement(viewport.ViewId))
                .Cast<View>()
                .Aggregate(SSheet.SheetDiscipline.None, (d, v) => v.HasViewDiscipline() ? d | CommonUtils.ToEvvirelSheetDiscipline(v.Discipline) : d);
        }

        /// <summary>
        /// One bucket per matching type, indexed by the type's integer value, holding candidate old
        /// sheets for the sheet being matched.
        /// </summary>
        private List<Project.Sheet>[] similarSheets;

        /// <summary>
        /// Project sheets loaded by PrepareSheetMatching and compared against every sheet of the
        /// run.
        /// </summary>
        private IReadOnlyCollection<Project.Sheet> existingSheetsCache;

        /// <summary>
        /// Decides the UUID a sheet is exported under by comparing it with every cached project
        /// sheet. Strong matches (number, file name and GUID, plus the name in
        /// SheetNumber_SheetName mode) are accepted at once; weaker ones go through matchSheetFunc
        /// into buckets, together with legacy combined-UUID candidates. No candidate makes a new
        /// sheet, one candidate is accepted, and several are accepted only when the lowest-index
        /// non-empty bucket holds one sheet or the EXISTING bucket does; otherwise the sheet gets a
        /// null UUID and is skipped.
        /// </summary>
        internal SheetInfo.MatchedSheet GetSheetUniqueId(ViewSheet vSheet, ExportParams exportParams)
        {
            // The log flag switches to the older rule; its result still goes through
            // uniqueMathedSheets, so conflicts are detected the same way.
            if((GlobalConfig.SettingsInstance.RevitLogFlags & (int)GlobalConfig.LogFlag.SHEET_MATCH_MODE_OLD) != 0)
            {                
                var (uuid, oldSheet) = GetSheetUniqueId_Old(vSheet, exportParams);
                
                if (!uniqueMathedSheets.TryGetValue(uuid, out SheetInfo.ExistingSheet info))
                {
                    info = new SheetInfo.ExistingSheet(uuid, oldSheet?.ToString());
                    uniqueMathedSheets.Add(uuid, info);
                }

                return new SheetInfo.MatchedSheet(info, oldSheet != null, default)
                {
                    UUID = uuid
                };
            }
            
            // Buckets still hold the previous sheet's candidates and must be emptied first.
            Array.ForEach(similarSheets, list => list.Clear());

            string curNumber = vSheet.SheetNumber;
            string curName = vSheet.Name;
            string curRevitGuid = vSheet.UniqueId;
            string curRevitFileName = CommonUtils.GetDocId(vSheet.Document);

            string editableDocumentUuid = CommonUtils.GetSheetUuidEx(vSheet);

            // Labels a bucket index for the log; in SheetNumber_SheetName mode indices 1 and 2 get
            // labels that include the sheet name.
            string GetTypeForLog(int idx, ExportParams.SheetMatchingType matchingType)
            {
                if (matchingType == ExportParams.SheetMatchingType.SheetNumber_SheetName)
                {
                    if (idx == 2) return "SheetNumber_SheetName_RevitFileName";
                    if (idx == 1) return "SheetNumber_SheetName_RevitGuid";
                }
                return ((vim.ExportParams.SheetMatchingType)idx).ToString();
            }

            // Default folder shown in log lines; PrintAcceptedSheetInfo replaces it with the
            // matched sheet's parent folder.
            string new_evvirel_path = SSheetImport.FolderName(curRevitFileName);

            // With no project sheets at all, every sheet is new and keeps its Revit UniqueId.
            if(existingSheetsCache.Count == 0)
            {
                string guid = curRevitGuid;
                PrintNewSheetInfo(guid, "use revit guid");
                return MatchedUuidInfo(guid, vSheet.UIName(), exportParams.sheet_matching_type);
            }
            // With the SHEET_MATCH flag a weak match is accepted on the spot instead of being
            // bucketed; the number-based modes never do this.
            var log_sheet_match = ((vimexp.ElementInfo.Flags)GlobalConfig.SettingsInstance.RevitLogFlags).HasFlag(vimexp.ElementInfo.Flags.SHEET_MATCH);
            if (exportParams.sheet_matching_type == ExportParams.SheetMatchingType.SHEET_NUMBER || exportParams.sheet_matching_type == ExportParams.SheetMatchingType.SheetNumber_SheetName)
                log_sheet_match = false;
            
            foreach (Project.Sheet old_sheet in existingSheetsCache)
            {
                string oldNumber = old_sheet.GetEditableNumber();
                string oldGuid = old_sheet.sheet?.revit_sheet_guid;

                // In EXISTING mode only the legacy combined-UUID check further down runs.
                if (exportParams.sheet_matching_type != ExportParams.SheetMatchingType.EXISTING)
                {
                    string oldFileName = old_sheet.sheet?.GetRevitFilename();
                    string oldName = old_sheet.GetEditableName();

                    SheetMatchingFlags matchingFlags = SheetMatchingFlags.None;
                    // GUID and file name are compared only when the old sheet has at least one of
                    // them; file names compare without case, GUIDs exactly.
                    if (!string.IsNullOrEmpty(oldGuid) || !string.IsNullOrEmpty(oldFileName))
                    {
                        if (oldGuid == curRevitGuid)
                            matchingFlags |= SheetMatchingFlags.RevitGuid;
                        if (string.Equals(oldFileName, curRevitFileName, StringComparison.OrdinalIgnoreCase))
                            matchingFlags |= SheetMatchingFlags.RevitFileName;
                    }

                    if (string.Equals(curNumber, oldNumber, StringComparison.OrdinalIgnoreCase))
                    {
                        matchingFlags |= SheetMatchingFlags.SheetNumber;
                        // Outside SheetNumber_SheetName mode, number, file name and GUID together
                        // are accepted immediately as the best match type.
                        if (exportParams.sheet_matching_type != ExportParams.SheetMatchingType.SheetNumber_SheetName && matchingFlags.HasFlag(SheetMatchingFlags.Combo))
                        {
                            var isSheetNumberMatch = PrintAcceptedSheetInfo(old_sheet, "RevitGuid|RevitFileName|SheetNumber");
                            return MatchedSheetInfo(old_sheet, ExportParams.SheetMatchingType.SHEET_NUMBER_REVIT_FILENAME_REVIT_GUID, isSheetNumberMatch);
                        }
                    }

                    if (exportParams.sheet_matching_type == ExportParams.SheetMatchingType.SheetNumber_SheetName)
                    {
                        // The name also matches when the current name, with file-name-invalid
                        // characters replaced, equals the old name; for example 'A/B' becomes
                        // 'A_B'.
                        bool isNameMatch = string.Equals(curName, oldName, StringComparison.OrdinalIgnoreCase);
                        if(!isNameMatch)
                        {
                            isNameMatch = string.Equals(MakeValidFileName(curName), oldName, StringComparison.OrdinalIgnoreCase);
                            if (isNameMatch)
                            {
                                Log.Write("sheetName matched after validating filename");
                            }
                        }

                        // In this mode all four properties together are accepted immediately.
                        if (isNameMatch)
                        {
                            matchingFlags |= SheetMatchingFlags.SheetName;
                            if (matchingFlags.HasFlag(SheetMatchingFlags.Combo))
                            {
                                var isSheetNumberMatch = PrintAcceptedSheetInfo(old_sheet, "SheetNumber|SheetName|RevitGuid|RevitFileName");
                                return MatchedSheetInfo(old_sheet, ExportParams.SheetMatchingType.SHEET_NUMBER_REVIT_FILENAME_REVIT_GUID, isSheetNumberMatch);
                            }
                        }
                    }

                    if (matchingFlags != SheetMatchingFlags.None)
                    {
                        // matchSheetFunc turns the flags into a bucket index for the selected
                        // mode, or -1 when they are not enough.
                        var matches = matchSheetFunc(old_sheet, matchingFlags);
                        if (matches >= 0)
                        {
                            if (log_sheet_match)
                            {
                                var isExactMatch = PrintAcceptedSheetInfo(old_sheet, ((vim.ExportParams.SheetMatchingType) matches).ToString());
                                return MatchedSheetInfo(old_sheet, (vim.ExportParams.SheetMatchingType) matches, isExactMatch);
                            }
                            
                            // using one of non-recommended method, don't accept it directly, collecting here for safety check later
                            similarSheets[matches].Add(old_sheet);

                            // In the number-based modes the legacy check below still runs for this
                            // old sheet; in the other modes it is skipped once a candidate is
                            // bucketed.
                            if (exportParams.sheet_matching_type != ExportParams.SheetMatchingType.SHEET_NUMBER &&
                                exportParams.sheet_matching_type != ExportParams.SheetMatchingType.SheetNumber_SheetName)
                            {
                                continue;
                            }
                        }
                    }
                }
                
                // Old sheets without a Revit GUID are compared by UUID outside the number-based
                // modes: a UUID equal to the combined UUID is accepted as EXISTING, and one
                // containing the Revit UniqueId becomes an EXISTING candidate; an equal sheet
                // number only changes the log label.
                if (oldGuid == null && exportParams.sheet_matching_type != ExportParams.SheetMatchingType.SHEET_NUMBER && exportParams.sheet_matching_type != ExportParams.SheetMatchingType.SheetNumber_SheetName)
                {
                    if (oldNumber == curNumber) // seems legacy combined
                    {
                        if (editableDocumentUuid == old_sheet.UUID) // legacy pure combined
                        {
                            var isExactMatch = PrintAcceptedSheetInfo(old_sheet, "legacy combined|SheetNumber");
                            return MatchedSheetInfo(old_sheet, ExportParams.SheetMatchingType.EXISTING, isExactMatch);
                        }
                        
                        if (old_sheet.UUID.Contains(vSheet.UniqueId))
                            similarSheets[(int) ExportParams.SheetMatchingType.EXISTING].Add(old_sheet);
                    }
                    else if (editableDocumentUuid == old_sheet.UUID) // legacy pure combined
                    {
                        var isExactMatch = PrintAcceptedSheetInfo(old_sheet, "legacy combined");
                        return MatchedSheetInfo(old_sheet, ExportParams.SheetMatchingType.EXISTING, isExactMatch);
                    }
                    else if (old_sheet.UUID.Contains(vSheet.UniqueId)) // maybe doc renamed, and pure combined can be found
                        similarSheets[(int) ExportParams.SheetMatchingType.EXISTING].Add(old_sheet);
                }
            }

            // The total across all buckets chooses between new sheet, single match and ambiguous
            // match.
            int numberOfMatches = similarSheets.Sum(list => list.Count);

            // Replaces each run of file-name-invalid characters, and a trailing run of dots with
            // any invalid characters before it, by one underscore, so 'Plan.' becomes 'Plan_';
            // null stays null.
            string MakeValidFileName(string name)
            {
                if (name == null)
                    return null;

                string invalidRegStr = Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars()));
                string regexPattern = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidRegStr);
                return Regex.Replace(name, regexPattern, "_");
            }

            if (numberOfMatches == 0)
            {
                // A new sheet keeps its Revit UniqueId unless the project already has a sheet
                // under that id, in which case a fresh GUID is used.
                bool alreadyExist = project.GetSheet(curRevitGuid) != null;
                string guid = alreadyExist ? Guid.NewGuid().ToString() : curRevitGuid;
                PrintNewSheetInfo(guid, $"no matches, use {(alreadyExist ? "new guid" : "revit guid")}");
                return MatchedUuidInfo(guid, vSheet.UIName(), exportParams.sheet_matching_type);
            }
            
            if (numberOfMatches == 1)
            {
                // With exactly one candidate, the only bucket of size one gives both the sheet and
                // the match type.
                int idx = Array.FindIndex(similarSheets, list => list.Count == 1);
                Project.Sheet match = similarSheets[idx][0];
                var isExactMatch = PrintAcceptedSheetInfo(match, GetTypeForLog(idx, exportParams.sheet_matching_type));
                return MatchedSheetInfo(match, (vim.ExportParams.SheetMatchingType) idx, isExactMatch);
            }

            // several sheets found, this is bad. Even if we can decide which sheet is better, it's not reliable.

            int idxS = -1;

            Log.Write("sheet matched by:");
            // Every non-empty bucket is logged, and the lowest index among them is taken as the
            // preferred match type.
            for (int i = 0; i < similarSheets.Length; i++)
            {
                List<Project.Sheet> lsheets = similarSheets[i];
                if (lsheets.Count > 0)
                {
                    Log.Write($"  {GetTypeForLog(i, exportParams.sheet_matching_type)}: {lsheets.Count} items");
                    if (idxS == -1)
                        idxS = i;
                }
            }
            
            // A preferred bucket with several sheets is resolved only by a single EXISTING
            // candidate; otherwise the sheet is skipped with a null UUID.
            if (similarSheets[idxS].Count > 1)
            {
                if (similarSheets[(int) ExportParams.SheetMatchingType.EXISTING].Count == 1)
                {
                    idxS = (int) ExportParams.SheetMatchingType.EXISTING;
                }
                else
                {
                    Log.Warning("Sheet export is skipped. More than one matches for sheet");
                    return new SheetInfo.MatchedSheet(null, false, default) { UUID = null };
                }
            }

            Project.Sheet sheet = similarSheets[idxS][0];
            var isExact = PrintAcceptedSheetInfo(sheet, GetTypeForLog(idxS, exportParams.sheet_matching_type));
            return MatchedSheetInfo(sheet, (vim.ExportParams.SheetMatchingType) idxS, isExact);

            // Reuses or creates the shared ExistingSheet for the UUID, so sheets matched to the
            // same UUID share one entry, and attaches priority data built from the match type, the
            // document name and the exact flag.
            SheetInfo.MatchedSheet MatchedUuidInfo(string existing_uuid, string sheetName, vim.ExportParams.SheetMatchingType idx, bool exact = false)
            {
                if (!uniqueMathedSheets.TryGetValue(existing_uuid, out SheetInfo.ExistingSheet info))
                {
                    info = new SheetInfo.ExistingSheet(existing_uuid, sheetName);
                    uniqueMathedSheets.Add(existing_uuid, info);
                }

                return new SheetInfo.MatchedSheet(info, true, GetPriorityData(idx, curRevitFileName, exact))
                {
                    UUID = existing_uuid,
                };
            }

            SheetInfo.MatchedSheet MatchedSheetInfo(Project.Sheet existing_sheet, vim.ExportParams.SheetMatchingType idx, bool exact)
            {
                return MatchedUuidInfo(existing_sheet.UUID, existing_sheet.ToString(), idx, exact);
            }

            // Priority combines the rank of the match type with a hash of the document name and
            // the exact flag.
            static SheetInfo.PriorityData GetPriorityData(vim.ExportParams.SheetMatchingType idx, string docName, bool exact)
            {
                int priknorm = GetPriorityForSheetMatchingType(idx);
                uint hash = vim.Hash.Int(docName);
                return new SheetInfo.PriorityData(priknorm, hash, exact);
            }

            // Lower ranks mean more criteria matched: all three is 0, file name with GUID 1,
            // number with GUID 2, number with file name 3, anything else 4.
            static int GetPriorityForSheetMatchingType(vim.ExportParams.SheetMatchingType idx)
            {
                switch (idx)
                {
                    case ExportParams.SheetMatchingType.SHEET_NUMBER_REVIT_FILENAME_REVIT_GUID:
                        return 0;
                    case ExportParams.SheetMatchingType.REVIT_FILENAME_REVIT_GUID:
                        return 1;
                    case ExportParams.SheetMatchingType.SHEET_NUMBER_REVIT_GUID:
                        return 2;
                    case ExportParams.SheetMatchingType.SHEET_NUMBER_REVIT_FILENAME:
                        return 3;
                    default:
                        return 4;
                }
            }

            // Logs the match and returns whether the number, name and Revit guid all equal the old
            // sheet's values, which marks the match as exact. It also sets new_evvirel_path to the
            // old sheet's folder path without its last element.
            bool PrintAcceptedSheetInfo(Project.Sheet existing_sheet, string matchingByStr)
            {
                var existing_revit_sheet_guid = existing_sheet.sheet?.revit_sheet_guid;
                string existingFileName = existing_sheet.sheet?.GetRevitFilename();
                bool existingSheetExsheetNameSheetNumberNameMatchingRule = false;
                var existingName = existing_sheet.GetEditableName(out existingSheetExsheetNameSheetNumberNameMatchingRule);
                string existing_uuid = string.Join("/", existing_sheet.path);
                bool multiNamingActive = false;
                var existingNumber = existing_sheet.GetEditableNumber(out multiNamingActive);
                // Only a path of more than one element moves new_evvirel_path to the parent
                // folder, for example ['Docs','A','A101'] gives 'Docs/A'.
                if (existing_sheet.path is { Count: > 1 })
                {
                    new_evvirel_path = string.Join("/", CutLastElement(existing_sheet.path));
                }

                // The logged name and number come from the old sheet only when GetEditableName or
                // GetEditableNumber report true through their out flag; otherwise the current
                // values are shown.
                string sheetName = existingSheetExsheetNameSheetNumberNameMatchingRule ? existingName : curName;
                string sheetNumber = multiNamingActive ? existingNumber : curNumber;

                string matchedBy = GlobalConfig.LogFlags.HasFlag(GlobalConfig.LogFlag.DEBUG_INFO) ? $" (by {matchingByStr})" : string.Empty; 

                bool numberNameMatches = string.Equals(curNumber, sheetNumber, StringComparison.OrdinalIgnoreCase) && string.Equals(curName, sheetName, StringComparison.OrdinalIgnoreCase);
                // The path counts as 'original' only when number and name match and the folder
                // equals the default folder for the current file.
                string pathStr = numberNameMatches && string.Equals(new_evvirel_path, SSheetImport.FolderName(curRevitFileName), StringComparison.OrdinalIgnoreCase) ? "original" : "non-original";
                if (numberNameMatches && string.Equals(curRevitGuid, existing_revit_sheet_guid, StringComparison.Ordinal))
                {
                    Log.Write($"Sheet match (exact): {curNumber} - {curName} [{curRevitFileName}] [{curRevitGuid}], " +
                        $"resulting path: '{new_evvirel_path}/{sheetNumber} - {sheetName}' ({pathStr}){matchedBy}");
                    return true;
                }

                Log.Write($"Sheet match (parametric): {curNumber} - {curName} [{curRevitFileName}] [{curRevitGuid}] to {existing_uuid} - {existingName} [{existingFileName}] [{existing_revit_sheet_guid}], " +
                    $"resulting path: '{new_evvirel_path}/{sheetNumber} - {sheetName}' ({pathStr}){matchedBy}");
                return false;
            }

            // Yields every element but the last; an empty or one-element list yields nothing.
            static IEnumerable<string> CutLastElement(List<string> path)
            {
                for (int i = 0; i < path.Count - 1; i++)
                    yield return path[i];
            }

            void PrintNewSheetInfo(string guid, string remark)
            {
                if (remark != null)
                    remark = " (" + remark + ")";
                Log.Write($"New sheet: {curNumber} - {curName} [{curRevitFileName}] [{curRevitGuid}], resulting path:" +
                    $"{new_evvirel_path}/{curNumber} - {curName}. Internal ID: {guid}{remark}");
            }
        }

        /// <summary>
        /// Set by PrepareSheetMatching for the chosen mode; maps an old sheet's match flags to a
        /// bucket index or -1.
        /// </summary>
        private Func<Project.Sheet, SheetMatchingFlags, int> matchSheetFunc;

        /// <summary>
        /// Loads the project sheets to compare against, allocates one empty bucket per matching
        /// type and picks matchSheetFunc for the mode; must run before GetSheetUniqueId in the same
        /// export.
        /// </summary>
        private void PrepareSheetMatching(vim.ExportParams.SheetMatchingType sheet_matching_type)
        {
            // The predicate compares each response's project revision id with the current project
            // revision.
            existingSheetsCache = project.GetListSheets(false, responce => responce.project_revision_id != project.currentProjectRev.id);
            
            // The bucket count equals the number of matching types, so every type value cast to an
            // index must stay below it.
            int allTypesCnt = Enum.GetValues(typeof(vim.ExportParams.SheetMatchingType)).Length;
            similarSheets = new List<Project.Sheet>[allTypesCnt];
            for (int i = 0; i < similarSheets.Length; i++)
                similarSheets[i] = new List<Project.Sheet>();

            SheetMatchingFlags matchingFlags1 = SheetMatchingFlags.None;
            
            int matchingType = (int) sheet_matching_type;

            vim.ExportParams.SheetMatchingType numberMatchingType = vim.ExportParams.SheetMatchingType.SHEET_NUMBER;

            switch (sheet_matching_type)
            {
                // Combo mode buckets by the strongest pair present: file name with GUID first,
                // then number with GUID, then number with file name; all three together never
                // reach here because they are accepted earlier.
                case ExportParams.SheetMatchingType.SHEET_NUMBER_REVIT_FILENAME_REVIT_GUID:
                    matchSheetFunc = (old_sheet, matchingFlags) =>
                        matchingFlags.HasFlag(SheetMatchingFlags.RevitFileName | SheetMatchingFlags.RevitGuid) ? (int)ExportParams.SheetMatchingType.REVIT_FILENAME_REVIT_GUID :
                        matchingFlags.HasFlag(SheetMatchingFlags.SheetNumber | SheetMatchingFlags.RevitGuid) ? (int)ExportParams.SheetMatchingType.SHEET_NUMBER_REVIT_GUID :
                        matchingFlags.HasFlag(SheetMatchingFlags.SheetNumber | SheetMatchingFlags.RevitFileName) ? (int)ExportParams.SheetMatchingType.SHEET_NUMBER_REVIT_FILENAME :
                        -1;
                    return;

                case ExportParams.SheetMatchingType.SHEET_NUMBER_REVIT_GUID:
                    matchingFlags1 = SheetMatchingFlags.SheetNumber | SheetMatchingFlags.RevitGuid;
                    break;

                case ExportParams.SheetMatchingType.SHEET_NUMBER_REVIT_FILENAME:
                    matchingFlags1 = SheetMatchingFlags.SheetNumber | SheetMatchingFlags.RevitFileName;
                    break;

                case ExportParams.SheetMatchingType.REVIT_FILENAME_REVIT_GUID:
                    matchingFlags1 = SheetMatchingFlags.RevitFileName | SheetMatchingFlags.RevitGuid;
                    break;

                // Number mode prefers number with GUID, then number with file name, then the
                // number alone, which is bucketed under numberMatchingType.
                case ExportParams.SheetMatchingType.SHEET_NUMBER:
                    matchingFlags1 |= SheetMatchingFlags.SheetNumber;
                    matchSheetFunc = (old_sheet, matchingFlags) => matchingFlags.HasFlag(
                        matchingFlags1 | SheetMatchingFlags.RevitGuid) ? (int)ExportParams.SheetMatchingType.SHEET_NUMBER_REVIT_GUID :
                        matchingFlags.HasFlag(matchingFlags1 | SheetMatchingFlags.RevitFileName) ? (int)ExportParams.SheetMatchingType.SHEET_NUMBER_REVIT_FILENAME :
                        matchingFlags.HasFlag(matchingFlags1) ? (int)numberMatchingType :
                        -1;
                    return;

                // Falls into the number case with the name required too: number and name with
                // GUID, with file name, or alone, the last bucketed under SheetNumber_SheetName.
                case ExportParams.SheetMatchingType.SheetNumber_SheetName:
                    matchingFlags1 = SheetMatchingFlags.SheetNumber | SheetMatchingFlags.SheetName;
                    numberMatchingType = ExportParams.SheetMatchingType.SheetNumber_SheetName;
                    goto case ExportParams.SheetMatchingType.SHEET_NUMBER;
            }

            // Pair modes accept only when both flags are present and bucket under the mode itself;
            // with no flags set, as for EXISTING, HasFlag(None) is always true, though EXISTING
            // mode never calls the function.
            matchSheetFunc = (old_sheet, matchingFlags) => matchingFlags.HasFlag(matchingFlags1) ? matchingType : -1;
        }

        /// <summary>
        /// Resolves every UUID claimed by more than one exported sheet; the log stopwatch is
        /// created only when a conflict exists and disposed after the last one.
        /// </summary>
        public void CheckMatching()
        {
            LogStopwatch lg = null;
            foreach (KeyValuePair<string, SheetInfo.ExistingSheet> exsh in uniqueMathedSheets.Where(s => s.Value.exportSheets.Count > 1))
            {
                lg ??= new LogStopwatch("resolve conflicts for existing sheets:", null, true, false);
                exsh.Value.ResolveConflict();
            }
            lg?.Dispose();
        }

        /// <summary>
        /// Copies the bundled template to the temp folder once and reuses that copy afterwards; a
        /// failed copy is logged and yields an empty string.
        /// </summary>
        private static string GetRevitTemplateFilePath()
        {
            try
            {
                string targetTemplateFile = Path.Combine(Path.GetTempPath(), "2026.rvt");
                if (File.Exists(targetTemplateFile))
                    return targetTemplateFile;

                File.Copy(Path.Combine(CommonUtils.GetLighterLocation(), @"Bin\templates\rvt\2026.rvt"), targetTemplateFile);
                return targetTemplateFile;
            }
            catch (Exception e)
            {
                Log.Write("Copy of template file failed: " + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Whole-list overload used for batch computation; it still sorts the list in place.
        /// </summary>
        private static List<(string, List<SheetInfo>)> GetDocSheets(List<SheetInfo> sheetInfos,
            Document activeDoc)
        {
            return GetDocSheets(sheetInfos, activeDoc, 0, -1, out _);
        }

        /// <summary>
        /// Sorts the sheets so those of activeDoc come first, other documents by name and sheets
        /// within a document by id, then splits the window from startSheetIdx up to lastSheetIdx
        /// into runs of consecutive sheets of one document. A positive lastSheetIdx is clamped to
        /// the list and hasMoreData tells whether sheets lie beyond it; otherwise the list is used
        /// to its end and hasMoreData is false.
        /// </summary>
        private static List<(string, List<SheetInfo>)> GetDocSheets(List<SheetInfo> sheetInfos, Document activeDoc, int startSheetIdx, int lastSheetIdx, out bool hasMoreData)
        {
            List<(string, List<SheetInfo>)> result = new List<(string, List<SheetInfo>)>();

            sheetInfos.Sort
            (
                (a, b) => !a.Document.Equals(b.Document) ?
                    (!a.Document.Equals(activeDoc) ?
                        (!b.Document.Equals(activeDoc) ? SheetInfo.CompareByDocName(a, b) : 1) : -1) : SheetInfo.CompareById(a, b)
            );
            
            int numViewsRemaining;
            if (lastSheetIdx > 0)
            {
                // Window size is taken before clamping; for example 25 sheets, start 20 and last
                // 30 give 10 remaining, last clamped to 25 and no more data.
                numViewsRemaining = lastSheetIdx - startSheetIdx;
                if (lastSheetIdx > sheetInfos.Count)
                    lastSheetIdx = sheetInfos.Count;
                hasMoreData = lastSheetIdx < sheetInfos.Count;
            }
            else
            {
                lastSheetIdx = sheetInfos.Count;
                numViewsRemaining = sheetInfos.Count;
                hasMoreData = false;
            }

            Document curDoc = null;
            int numViewsPerDoc = 0, viewIndex = startSheetIdx;

            for (int i = startSheetIdx; i < lastSheetIdx; i++)
            {
                SheetInfo sheetInfo = sheetInfos[i];

                // When the document changes, the finished run is added under its document name and
                // the run start moves past it.
                if (curDoc != null)
                {
                    if (!sheetInfo.Document.Equals(curDoc))
                    {
                        Log.Write("{0} : {1}", result.Count, CommonUtils.GetDocName(curDoc));
                        result.Add((CommonUtils.GetDocName(curDoc), sheetInfos.GetRange(viewIndex, numViewsPerDoc)));
                        curDoc = sheetInfo.Document;
                        numViewsRemaining -= numViewsPerDoc;
                        viewIndex += numViewsPerDoc;
                        numViewsPerDoc = 0;
                    }
                }
                else
                    curDoc = sheetInfo.Document;

                ++numViewsPerDoc;

                if (numViewsRemaining <= 0)
                    break;
            }

            // The last run is added after the loop; an empty window returns an empty list.
            if (numViewsPerDoc <= 0)
                return result;
            Log.Write("{0} : {1}", result.Count, CommonUtils.GetDocName(curDoc));
            result.Add((CommonUtils.GetDocName(curDoc), sheetInfos.GetRange(viewIndex, numViewsPerDoc)));
            return result;
        }

        /// <summary>
        /// With views_within_model every 3D view of the document and of the documents
        /// TraverseLinkDocs visits becomes a viewpoint, and the callback returns false once
        /// cancelled; otherwise only the current 3D view is added as home viewpoint, and only if
        /// the project has none.
        /// </summary>
        private void ExportViewpoints(bool exportParamsViewsWithinModel, Document document, ProgressHelper ph1, Evvirel.ProgressBar progress, float vpScale)
        {
            if (exportParamsViewsWithinModel)
            {
                ProgressHelper phGetViews = ph1.Child(vpScale, PellaTia.Resources.Revit_Export_GatheringViewpoints);

                using (new LogStopwatch("Gathering viewpoints", action: () => phGetViews.SetValue(1f)))
                {
                    ProgressViewsInfo progressViews = new ProgressViewsInfo();
                    progressViews.Init(document, phGetViews);

                    CommonUtils.TraverseLinkDocs(document, Transform.Identity, (doc, transform) =>
                    {
                        using (new LogStopwatch("gathering views for doc : " + CommonUtils.GetDocId(doc)))
                        if (!progress.isCanceled)
                        {
                            Add3dViews(doc, progress, progressViews);
                            return true;
                        }

                        return false;
                    });
                }
            }
            else
            {
                AddHomeViewpointIfNotExistInProject(document);
            }
        }

        /// <summary>
        /// Prints the view set with the printer chosen by the vector printer bits, records the
        /// expected output file on the sheet and, when that file exists, sends a preview request,
        /// or for DWF a DWF-to-PDF conversion request. Returns true whenever the export call
        /// succeeded, logging a missing file, and false with a warning when it failed.
        /// </summary>
        internal bool ExportSingleVector(Document docForExport, string fileName, ViewSet viewSet, SheetInfo sheetInfo, DWFXExportOptions dwfxOpt, vim.ExportParams.ExportFlags exportFlags)
        {
            bool res;
            bool isRequestSend = false;
            string fullFileName = System.IO.Path.Combine(ImageOptionsFilePath, fileName);

            PrinterManager printerManager = new PrinterManager(exportFlags);

            // Default and UseAvailableDwfx print DWFX, UseAvailablePDF uses Revit's own PDF
            // export, and any other printer goes to PDF through PrinterManager.
            switch (printerManager.ExportFlags & vim.ExportParams.ExportFlags.AllVectorPrinter)
            {
                case vim.ExportParams.ExportFlags.Dwf:
                    res = ExportAsDwf(docForExport, ImageOptionsFilePath, fileName, viewSet, dwfxOpt);
                    {
                        if (res)
                        {
                            // The PDF the conversion will produce is recorded as the temp file,
                            // not the DWF itself.
                            string dwfFileFullPath = ralveto.Utils.ChangeExtension(fullFileName, DwfExtension);
                            string outputPdfPath = ralveto.Utils.ChangeExtension(fullFileName, PdfExtension);
                            sheetInfo.SheetImport.TempFilePath = outputPdfPath;
                            isRequestSend = File.Exists(dwfFileFullPath);
                            if (isRequestSend)
                                ElveBex.ConvertDwfToPdf_Request(dwfFileFullPath, outputPdfPath);
                        }
                    }
                    break;

                case vim.ExportParams.ExportFlags.Default:
                case vim.ExportParams.ExportFlags.UseAvailableDwfx:
                    res = ExportAsDwfx(docForExport, ImageOptionsFilePath, fileName, viewSet, dwfxOpt);
                    {
                        if (res)
                        {
                            string dwfxFileFullPath = ralveto.Utils.ChangeExtension(fullFileName, DwfxExtension);
                            sheetInfo.SheetImport.TempFilePath = dwfxFileFullPath;
                            isRequestSend = File.Exists(dwfxFileFullPath);
                            if (isRequestSend)
                                ElveBex.Previews_Request(dwfxFileFullPath);
                        }
                    }
                    break;

                case vim.ExportParams.ExportFlags.UseAvailablePDF:
                    res = DoExportAsNativePdf(docForExport, ImageOptionsFilePath, fileName, viewSet);
                    {
                        if (res)
                        {
                            string pdfFileFullPath = ralveto.Utils.ChangeExtension(fullFileName, PdfExtension);
                            sheetInfo.SheetImport.TempFilePath = pdfFileFullPath;
                            isRequestSend = File.Exists(pdfFileFullPath);
                            if (isRequestSend)
                                ElveBex.Previews_Request(pdfFileFullPath);
                        }
                    }
                    break;

                default:
                    res = printerManager.DoExportToPdf(docForExport, ImageOptionsFilePath, fileName, viewSet);
                    {
                        if (res)
                        {
                            string outputPdfPath = ralveto.Utils.ChangeExtension(fullFileName, PdfExtension);
                            sheetInfo.SheetImport.TempFilePath = outputPdfPath;
                            isRequestSend = File.Exists(outputPdfPath);
                            if (isRequestSend)
                                ElveBex.Previews_Request(outputPdfPath);
                        }
                    }
                    break;
            }

            if (res)
            {
                if (!isRequestSend)
                    Log.Write("sheet file not found : '{0}'", fileName);
                return true;
            }

            Log.Write("WARNING sheets from document '{0}' not exported", CommonUtils.GetDocId(docForExport));
            Log.Warning($"sheet {sheetInfo.Name} not exported");
            return false;
        }

        /// <summary>
        /// Flags are tested in a fixed order and the first hit wins, so a set with both Dwf and
        /// AdobePDF reports DWF; ext selects the upper-case label, and without it all PDF printers
        /// share 'pdf'.
        /// </summary>
        internal static string SheetVectorTypeForLog(vim.ExportParams.ExportFlags exportFlags, bool ext = false)
        {
            if(exportFlags.HasFlag(vim.ExportParams.ExportFlags.UseAvailableDwfx) || exportFlags == vim.ExportParams.ExportFlags.Default)
                return ext ? "DWFX" : "dwfx";
            if(exportFlags.HasFlag(vim.ExportParams.ExportFlags.Dwf))
                return ext ? "DWF" : "dwf";
            if(exportFlags.HasFlag(vim.ExportParams.ExportFlags.AdobePDF))
                return ext ? "PDF_ADOBE" : "pdf";
            if(exportFlags.HasFlag(vim.ExportParams.ExportFlags.Bluebeam))
                return ext ? "PDF_BLUEBEAM" : "pdf";
            if(exportFlags.HasFlag(vim.ExportParams.ExportFlags.CutePDF))
                return ext ? "PDF_CUTE" : "pdf";
            if(exportFlags.HasFlag(vim.ExportParams.ExportFlags.ESPrintPDF))
                return ext ? "PDF_BULLZIP" : "pdf";
            if(exportFlags.HasFlag(vim.ExportParams.ExportFlags.UseAvailablePDF))
                return ext ? "PDF_REVIT" : "pdf";
            return "unknown type (" + exportFlags.ToString() + ")";
        }

        /// <summary>
        /// Lazily resolves each SheetInfo to its ViewSheet, calls setSheetData on it and yields
        /// only sheets that still need printing. A true result from setSheetData ends the
        /// enumeration; in image mode each sheet only advances the index; sheets without a record
        /// are skipped without advancing it; CDE-linked sheets advance it but are not printed.
        /// Missing elements, non-sheets and exceptions are logged and skipped.
        /// </summary>
        internal IEnumerable<(SheetInfo, ViewSheet)> EnumerateSheets(
            List<SheetInfo> exportViews,
            Document document,
            Func<SheetInfo, ViewSheet, bool> setSheetData,
            Action updateSheetIndex,
            vim.ExportParams.ExportFlags exportFlags)
        {
            if (setSheetData == null)
                throw new ArgumentNullException(nameof(setSheetData));

            // An invalid document falls back to the first sheet's document, which needs a
            // non-empty list.
            Document docInWhichToActivate = document.IsValidObject ? document : exportViews.First().Document;

            foreach (SheetInfo sheetInfo in exportViews)
            {
                using LogStopwatch sw = new LogStopwatch(sheetInfo.Name, null, true, false);

                ViewSheet sheet;
                try
                {

                    Element element = docInWhichToActivate.GetElement(sheetInfo.ElementId);

                    if (element == null)
                    {
                        Log.Write($"sheet '{sheetInfo.ElementId}' not found at document");
                        continue;
                    }

                    sheet = element as ViewSheet;
                    if (sheet == null)
                    {
                        Log.Write($"element '{sheetInfo.ElementId}' is not ViewSheet ({element})");
                        continue;
                    }

                    if (setSheetData(sheetInfo, sheet))
                        yield break;

                    if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.Images))
                    {
                        updateSheetIndex();
                        continue;
                    }

                    // skip only if the datasheet info==null, that usually means the sheetInfo==null
                    if (sheetInfo.SheetImport == null)
                        continue;

                    if (sheetInfo.IsSheetCdeLinked)
                    {
                        updateSheetIndex();
                        Log.Write("skip printing cde-linked sheet");
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Log.Write("Sheet not exported :  [{0}]", e.ToString());
                    Log.Warning($"sheet {sheetInfo.Name} not exported");
                    continue;
                }

                // The yield stays outside the try block because C# does not allow yield return
                // inside a try that has a catch clause.
                yield return (sheetInfo, sheet);
            }
        }

        /// <summary>
        /// Adds a printable 3D view as a viewpoint unless one with the same name exists; an
        /// exception anywhere is logged and the view is dropped. With homeViewpoint set, its GUID
        /// becomes the home viewpoint.
        /// </summary>
        private void Add3dView(View3D view, bool homeViewpoint = false)
        {
            try
            {
                if (!view.CanBePrinted)
                {
                    return;
                }

                string viewName = view.Name;

                if (HasViewpointWithSameName(viewName))
                {
                    return;
                }

                string docId = CommonUtils.GetDocId(view.Document);
                _doc2Bind.TryGetValue(docId, out vimexp.BindingData binding);
                // The viewpoint's position is the number of viewpoints added before it.
                int itemPosition = ViewpointsCount;

                List<vim.SearchProto.VisualOperation> visualOperations;
                // A view without a discipline uses 1; discipline values 0 and 4095 get no
                // highlight operation, and any other value highlights what
                // CreateDisciplineConditions selects.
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
                
                // An active section box becomes six planes, two per box axis; for example, origin
                // at zero, X axis (1,0,0), Min.X -2 and Max.X 5 give normal (1,0,0) with distance
                // 2 and normal (-1,0,0) with distance 5. A failure is logged and keeps any planes
                // already added.
                if (view.IsSectionBoxActive)
                {
                    try
                    {
                        BoundingBoxXYZ sectionBox = view.GetSectionBox();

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
                if(homeViewpoint)
                {
                    viewpoints5.homeGuid = viewpoint.guid;
                }
            }
            catch (Exception exception)
            {
                Log.WriteError("AddView", exception);
            }
        }

        /// <summary>
        /// Builds a set condition that holds when any attribute of the discipline is true: one
        /// boolean-equals property token per attribute, with a type 3 opOr token between
        /// neighbours, so three attributes give five tokens.
        /// </summary>
        static vim.SearchProto.Condition CreateDisciplineConditions(long discipline)
        {
            vim.SearchProto.Condition cond = new vim.SearchProto.Condition();
            List<vim.SearchProto.Set.Token> setConds = new List<vim.SearchProto.Set.Token>();

            List<Attrib> attribs = EntityStorage.GetDisciplineAttribs((int)discipline).ToList();
            for (int j = 0; j < attribs.Count; j++)
            {
                Attrib attrib = attribs[j];

                if (j > 0)
                {
                    vim.SearchProto.Set.Token opOr = new vim.SearchProto.Set.Token
                    {
                        type = 3
                    };
                    setConds.Add(opOr);
                }

                vim.SearchProto.Set.Token setToken = new vim.SearchProto.Set.Token
                {
                    type = 0,
                    condition = new vim.SearchProto.Condition
                    {
                        prop_cond = new vim.SearchProto.PropertyCondition
                        {
                            category = new vim.SearchProto.PropertyCondition.NameType
                            {
                                Internal = attrib.category_name,
                                Value = attrib.category_display_name,
                            },
                            property = new vim.SearchProto.PropertyCondition.NameType
                            {
                                Internal = attrib.name,
                                Value = attrib.display_name,
                            },
                            value = new vim.SearchProto.PropertyCondition.DataType
                            {
                                type = 3 //NUM_BOOL
                            },
                            test = 3 // EQUAL
                        }
                    }
                };

                setConds.Add(setToken);
            }

            cond.set_cond = new vim.SearchProto.SetCondition
            {
                set = new vim.SearchProto.Set()
                {
                    expression = setConds,
                    prune_below = false,
                    resolution = 1
                }
            };

            return cond;
        }

        /// <summary>
        /// Adds every 3D view of the document, marking the current 3D view as home, and stops after
        /// the view in progress once cancelled.
        /// </summary>
        private void Add3dViews(Document document, Evvirel.ProgressBar progressBar, ProgressViewsInfo progressViewsInfo)
        {
            ICollection<ElementId> viewIds = new FilteredElementCollector(document).OfClass(typeof(View3D)).ToElementIds();
            View3D curView = CommonUtils.Get3DView(document);

            foreach (ElementId viewId in viewIds)
            {
                Element tmpView = document.GetElement(viewId);
                bool isCurrent = tmpView.Id == curView?.Id;
                Add3dView(tmpView as View3D, isCurrent);
                progressViewsInfo.Tick($"Export viewpoint: '{tmpView.Name}'");
                if (progressBar.isCanceled) return;
            }
        }

        public void AddHomeViewpointIfNotExistInProject(Document document)
        {
            if(project.HasHomeViewpoint)
            {
                Log.Write("Skip adding HomeViewPoint : already exist");
                return;
            }
            View3D curView = CommonUtils.Get3DView(document);
            if (curView != null)
            {
                Add3dView(curView, true);
            }
        }

        internal static bool ExportAsDwfx(Document document, string folder, string fileName, ViewSet viewSet, DWFXExportOptions dwfxExportOptions)
        {
            return document.Export(folder, fileName, viewSet, dwfxExportOptions);
        }

        internal static bool ExportAsDwf(Document document, string folder, string fileName, ViewSet viewSet, DWFExportOptions dwfExportOptions)
        {
            return document.Export(folder, fileName, viewSet, dwfExportOptions);
        }

        /// <summary>
        /// Combines all ViewSheets of the set into one PDF named fileName in the folder; other view
        /// types in the set are left out.
        /// </summary>
        private static bool DoExportAsNativePdf(Document document, string folder, string fileName, ViewSet viewSet)
        {
            PDFExportOptions pdfExportOptions = new PDFExportOptions
            {
                Combine = true,
                FileName = fileName
            };

            List<ElementId> viewIds = viewSet.OfType<ViewSheet>().Select(v => v.Id).ToList();

            return document.Export(folder, viewIds, pdfExportOptions);
        }

        /// <summary>
        /// Forward is the reversed view direction; only perspective 3D views are perspective, with
        /// a fixed field of view of 50 and a zero view-to-world scale.
        /// </summary>
        private static CameraTransform5 ToSCamera(View view)
        {
            bool isPerspective = view is View3D view3D && view3D.IsPerspective;

            XYZ position = GetSCameraPosition(view);
            XYZ viewDirection = (view.ViewDirection * -1).Normalize();
            XYZ upDirection = view.UpDirection.Normalize();

            return new CameraTransform5
            {
                type = isPerspective
                    ? CameraTransform5.CameraType.Perspective
                    : CameraTransform5.CameraType.Orthographic,

                position = position.ToSVector3d(true, true),
                forward = viewDirection.ToSVector3(true),
                up = upDirection.ToSVector3(true),
                fov = 50.0f,
                viewToWorldScale = 0.0f
            };
        }

        /// <summary>
        /// Perspective views use their origin; otherwise the position from OrthoToPerspective is
        /// used, and the origin again when that call returns null or throws.
        /// </summary>
        private static XYZ GetSCameraPosition(View view)
        {
            View3D view3D = view as View3D;
            if (view3D != null && view3D.IsPerspective)
                return view.Origin;
            try
            {
                return view3D.OrthoToPerspective() ?? view.Origin;
            }
            catch (Exception exception)
            {
                Log.Write("Exception at toSCamera : {0}", exception.ToString());
            }
            return view.Origin;
        }

        /// <summary>
        /// Linear search for the viewport that shows the view; null when none of the sheet's
        /// viewports does.
        /// </summary>
        private static Viewport GetCompatibleViewport(Document doc, View view, IEnumerable<ElementId> sheetViewports)
        {
            foreach (ElementId viewport in sheetViewports)
            {
                if (doc.GetElement(viewport) is Viewport curViewport && curViewport.ViewId == view.Id)
                    return curViewport;
            }

            return null;
        }
        
        /// <summary>
        /// Splits the sorted document groups into batch sizes, preferring cuts between documents. A
        /// batch may range from 3/4 to 5/4 of the size. A document that overflows the batch either
        /// starts a new batch, when the documents before it already exceed the minimum, or is cut
        /// at the batch size. Batches are stored only if they sum to the sheet count.
        /// </summary>
        static void ComputeBatches(vimexp.ExportStateFile exportParamsState, IReadOnlyList<(string, List<SheetInfo>)> sortedViewsList2, int sheetsCount)
        {
            void FlushLogStr(string h)
            {
                if (string.IsNullOrEmpty(h))
                    return;
                
                Log.Write(h);
            }

            int viewsInCurBatch = 0;
            int numViewsInCurBatch = 0;
            
            int maxViewsPerBatch = exportParamsState.sheet_batch_size;
            if(maxViewsPerBatch < 10)   // custom batch size has minimum 10 sheets
                return;

            int minViewsPerBatchInitial = 3 * maxViewsPerBatch / 4;
            int maxViewsPerBatchInitial = 5 * maxViewsPerBatch / 4;
            if(maxViewsPerBatch < 20)   // deltas are too small for batches smaller than 20 sheets, fallback to smaller
            {
                minViewsPerBatchInitial = maxViewsPerBatch - 5;
                maxViewsPerBatchInitial = maxViewsPerBatch + 5;
            }

            List<int> batches = new List<int>();
            
            using var _ = LogStopwatch.New("compute batches");
            
            Log.Write($"batch size={maxViewsPerBatch}");

            void CloseCurrentBatch()
            {
                if(viewsInCurBatch == 0)
                    return;

                Log.Write($"  size={viewsInCurBatch}");
                batches.Add(viewsInCurBatch);
                viewsInCurBatch = 0;
            }

            Log.Write("0: ");
            for (int i = 0; i < sortedViewsList2.Count; i++)
            {
                var (docName, sheetInfos) = sortedViewsList2[i];
                string docInfoStr = $"  '{docName}' ({sheetInfos.Count})";

                int numViewsInCurrentDoc = sheetInfos.Count;
                int numViewsTotal = numViewsInCurBatch;
                numViewsInCurBatch += numViewsInCurrentDoc;

                // For example with size 40 (range 30 to 50): documents of 35 and 30 give batches
                // 35 and 30; documents of 25 and 30 give 40 and 15, cutting the second; one
                // document of 45 stays a batch of 45; one of 100 gives 40, 40 and 20.
                while (numViewsInCurBatch > maxViewsPerBatch)
                {
                    if (numViewsInCurBatch > maxViewsPerBatchInitial)
                    {
                        if(numViewsTotal > minViewsPerBatchInitial)
                        {
                            viewsInCurBatch = numViewsTotal;
                            numViewsTotal = 0;
                            numViewsInCurBatch = numViewsInCurrentDoc;
                        }
                        else
                        {
                            numViewsInCurBatch -= maxViewsPerBatch;
                            viewsInCurBatch = maxViewsPerBatch;
                            FlushLogStr(docInfoStr);
                            docInfoStr = "  '" + docName + "'";
                        }
                    }
                    else
                    {
                        viewsInCurBatch = numViewsInCurBatch;
                        numViewsInCurBatch = 0;
                        FlushLogStr(docInfoStr);
                        docInfoStr = string.Empty;
                    }

                    CloseCurrentBatch();

                    if (i < sortedViewsList2.Count - 1)
                        Log.Write($"{batches.Count}: ");
                }
                FlushLogStr(docInfoStr);
            }

            // Sheets left after the last document form the final batch.
            if (numViewsInCurBatch > 0)
            {
                if (viewsInCurBatch != 0)
                    Log.Warning("sheetsInCurBatch != 0 && num_sheets > 0");
                viewsInCurBatch = numViewsInCurBatch;
            }
            CloseCurrentBatch();

            int total_batched_sheets = batches.Sum();
            // A mismatch returns without storing any batches.
            if (sheetsCount != total_batched_sheets)
            {
                Log.Warning($"Sheets.Count({sheetsCount}) != total_batched_sheets({total_batched_sheets}). Custom batching is turning off");
                return;
            }
            
            exportParamsState.SetBatches(batches);
        }

        /// <summary>
        /// Opens a document for export, trying the cloud path first when given and the local path
        /// otherwise, with the main model's open worksets added. With activate it becomes the
        /// active UI document and stays attached to central; otherwise it opens in the background
        /// into shadowDocument, attached when from the cloud and detached with worksets preserved
        /// when local. Returns false on any failure; in every case the worksets dialog setting is
        /// restored and an active document whose path A360IsPath accepts is reloaded to latest.
        /// </summary>
        static bool ReloadShadowDoc(string sheetPath, ICollection<Guid> guids, ref Document shadowDocument, bool activate, ModelPath mp = null)
        {
            using var _ = new LogStopwatch("reloadShadowDoc: '" + Path.GetFileName(sheetPath) + "'");

            var evvirelApp = ElveBex.InternalInstance;
            var quitOpeningWorksetsDialog = evvirelApp.QuitOpeningWorksetsDialog;

            try
            {
                // Names of locally cached documents are replaced by their absolute path.
                if (CommonUtils.LinkPathToAbsolutePath.ContainsKey(sheetPath))
                {
                    CommonUtils.LinkPathToAbsolutePath.TryGetValue(sheetPath, out sheetPath);
                    Log.Write("Open doc as local: {0} created: {1} ", sheetPath, File.GetCreationTime(sheetPath).ToString());
                }

                using ModelPath projectFilePathMp = ModelPathUtils.ConvertUserVisiblePathToModelPath(sheetPath);

                if (projectFilePathMp == null)
                {
                    Log.Write("projectPath == null");
                    return false;
                }

                // Suppressed while opening; the previous value comes back in the finally block.
                evvirelApp.QuitOpeningWorksetsDialog = true;

                using OpenOptions options = new OpenOptions();

                using WorksetConfiguration openConfig = new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets);
                try
                {
                    // Worksets whose GUID was open in the main model are added to the
                    // configuration; if the query throws, SetOpenWorksetsConfiguration is not
                    // called and the options keep their default.
                    List<WorksetId> worksetIds = WorksharingUtils
                        .GetUserWorksetInfo(projectFilePathMp)
                        .Where(w => guids.Contains(w.UniqueId))
                        .Select(w => w.Id).ToList();

                    if (worksetIds.Count > 0)
                        openConfig.Open(worksetIds);

                    options.SetOpenWorksetsConfiguration(openConfig);
                }
                catch (Exception e)
                {
                    Log.Write("trying to load worksets was unsuccessful : [{0}]", e.Message);
                }

                if (activate)
                {
                    UIDocument newActiveDocument = null;
                    options.DetachFromCentralOption = DetachFromCentralOption.DoNotDetach;
                    if (mp != null)
                    {
                        try
                        {
                            Log.Write("Load Federate from Cloud");
                            newActiveDocument = CommonUtils.UiApplication.OpenAndActivateDocument(mp, options, false);
                        }
                        catch (Exception exception)
                        {
                            Log.Write("active doc by cloud path wasn't opened exception: {0}", exception.Message);
                        }
                    }

                    // Falls back to the local path when there is no cloud path or opening it
                    // failed.
                    if (newActiveDocument == null)
                    {
                        Log.Write("Load Federate from cache file");
                        CommonUtils.UiApplication.OpenAndActivateDocument(projectFilePathMp, options, false);
                    }
                }
                else
                {
                    if (mp != null)
                    {
                        try
                        {
                            Log.Write("Load link from Cloud");
                            options.DetachFromCentralOption = DetachFromCentralOption.DoNotDetach;
                            shadowDocument = CommonUtils.UiApplication.Application.OpenDocumentFile(mp, options);
                        }
                        catch (Exception exception)
                        {
                            Log.Write("Exception occurred by Loading link from cloud path: {0}", exception.Message);
                        }
                    }

                    if (shadowDocument == null)
                    {
                        Log.Write("Load link from cache");
                        options.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
                        shadowDocument = CommonUtils.UiApplication.Application.OpenDocumentFile(projectFilePathMp, options);
                    }
                    Log.Write("shadow doc opened");
                }

                return true;
            }
            catch (Exception e)
            {
                Log.WriteError("Open sheet's document", e);
                return false;
            }
            finally
            {
                evvirelApp.QuitOpeningWorksetsDialog = quitOpeningWorksetsDialog;

                Document activeDocument = CommonUtils.UiApplication.ActiveUIDocument.Document;
                if (CommonUtils.A360IsPath(activeDocument.PathName))
                {
                    try
                    {
                        ReloadLatestOptions reloadOptions = new ReloadLatestOptions();
                        activeDocument.ReloadLatest(reloadOptions);
                    }
                    catch (Exception reloadException)
                    {
                        Log.Write("ERROR while ReloadLatest : " + reloadException.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Processes pending window messages so the progress display repaints during long
        /// synchronous work.
        /// </summary>
        internal static void UpdateGui()
        {
            Application.DoEvents();
        }

        /// <summary>
        /// Logs one line per sheet: not exported when it has no record, otherwise coordinates only
        /// (marked CDE for linked sheets) or vector, the target path and GUID, and whether it
        /// matched an existing sheet.
        /// </summary>
        internal void PrintSheetInfo(SheetInfo view, ViewSheet viewSheet, string docId)
        {
            if (view.SheetImport == null)
            {
                Log.Write($"{docId}/{viewSheet.UIName()} ({viewSheet.UniqueId}) NOT exported!");
                return;
            }

            StringBuilder exportType = new StringBuilder("exported ");

            if (IsSheetBindingOnly || view.IsSheetCdeLinked)
            {
                exportType.Append("SHEET COORDINATES ONLY");
                if (view.IsSheetCdeLinked)
                    exportType.Append(" (CDE)");
            }
            else
            {
                exportType.Append("as VECTOR");
            }

            string exists = view.HasExisting ? "existing sheet" : "new sheet";

            Log.Write($"{docId}/{viewSheet.UIName()} ({viewSheet.UniqueId}) {exportType} to {view.CyteMexPath} ({view.SheetImport.guid}) [{exists}]");
        }
    }
}
