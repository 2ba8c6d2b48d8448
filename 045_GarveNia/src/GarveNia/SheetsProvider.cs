/*
 * Builds and keeps the sheet tree for a Revit sheet-export dialog. Sheets are grouped by parameter
 * values or by Revit sheet sets, checked sheets are carried between views, and the choice is
 * written back as sheet lists and PDF printer export flags. The constructor stores the sheets and
 * export parameters and splits off sheets from other documents. InitCategory wraps every sheet in
 * a UiSheet, indexes them by parameter values and returns the category list; UpdateSheets then
 * builds or reuses the tree for CategorySelected and restores checks. SaveCurrentSelection and
 * SaveSelectedSheetsToExportParams turn the checks back into ViewSheets and export parameters. Two
 * selection lists are shared throughout: TreeSelection0 for parameter categories and
 * TreeSelectionSet for sheet-set entries.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GarveNia.SheetWindow;
using GarveNia.SheetWindow.Info;
using PellaTia;
using SharedGui.Cads.Sheets.Helpers;
using SharedGui.Cads.Sheets.Infrastructure.Interfaces;
using SharedGui.Cads.Sheets.ViewModels;
using vim;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;
using static ralveto.Utils;

namespace GarveNia
{
    /// <summary>
    /// Holds the data behind one sheet tree: the collected sheets, their grouping caches, the
    /// cached node trees per category, the two selection lists and the RootVis group that records
    /// the tree layout and checks.
    /// </summary>
    public class SheetsProvider : IProvider, ICategories, ILinkedDocuments, IPrinters
    {
        /// <summary>
        /// Joins the Resources.SheetSet label and a sheet set name into a category entry;
        /// IsSheetSetCategorySelected and PopulateTreeForSheetSets both rely on this exact prefix
        /// to detect and strip it.
        /// </summary>
        public const string SheetSetDelimiter = " : ";

        #region Fields properties

        /// <summary>
        /// Sheets whose document differs from the host document, split off in the constructor; a
        /// non-empty list makes IsLinkedSheets true and lets ProceedLinkedDocs act.
        /// </summary>
        private readonly List<ViewSheet> _linkedSheets = new List<ViewSheet>();
        public ObservableCollection<SheetNode> Sheets { get; } = new ObservableCollection<SheetNode>();
        /// <summary>
        /// Count of the sheets passed to the constructor, taken before FillLinkedSheets can remove
        /// linked sheets from that list; SaveSelectedSheetsToExportParams compares against it to
        /// set all_sheets.
        /// </summary>
        private readonly int _vsheetsCount;

        /// <summary>
        /// Parameter name, then parameter value, then the sheets with that value. Every parameter
        /// of every sheet is recorded during collection, but maps for parameters with fewer than
        /// two values are emptied afterwards, and PopulateTreeForSelectedCategory empties a map
        /// once its tree is built.
        /// </summary>
        private readonly Dictionary<string, Dictionary<SheetCategoryValue, List<UiSheet>>> _sheetsByCategories =
            new Dictionary<string, Dictionary<SheetCategoryValue, List<UiSheet>>>();

        /// <summary>
        /// Root node per category caption, so returning to a category reuses its tree instead of
        /// rebuilding it; cleared together with _sheetsByCategories at each collection.
        /// </summary>
        private readonly Dictionary<string, SheetNode> _nodeTreesByCategories =
            new Dictionary<string, SheetNode>();

        /// <summary>
        /// One UiSheet per collected sheet in ViewSheets order, later re-sorted in place when the
        /// flat tree is built.
        /// </summary>
        private readonly List<UiSheet> _uiSheets = new List<UiSheet>();
        private readonly SheetsComparer _sheetsComparer = new SheetsComparer();

        private readonly ExportParams _exportParams;

        /// <summary>
        /// Whether the previous UpdateSheets ran on a sheet-set entry; null until the first update,
        /// which copies the current mode so that no mode switch is seen on that first call.
        /// </summary>
        private bool? _prevUseSet = null;
        /// <summary>
        /// Anchor for shift-click range checking and the node currently shown with the light blue
        /// border.
        /// </summary>
        private SheetNode _lastCheckedNode = null;

        /// <summary>
        /// Lazy UniqueId lookup built by GetSheetById; set to null at the start of each collection
        /// so it is rebuilt from the new sheets.
        /// </summary>
        private Dictionary<string, List<UiSheet>> _sheetsMap;
        /// <summary>
        /// Sheet sets of the host document, read at the end of collection and searched by name when
        /// a sheet-set tree is built.
        /// </summary>
        private IList<Element> _allSheetSets;
        /// <summary>
        /// Number of sheets under the tree being built, shown in the root caption; only updated
        /// when a tree is built, not when a cached one is reused.
        /// </summary>
        private int _sheetsCount;
        private IEnumerable<PrinterInfo> _printersInfo;

        public VisualSettings VisualSettings { get; }

        public bool IsLinkedSheets => _linkedSheets.Count > 0;
        public ExportParams ExportParams => _exportParams;

        #region ICategories
        public List<string> Categories { get; set; }
        public string CategorySelected { get; set; }
        #endregion ICategories

        #region ILinkedDocuments
        public IEnumerable<PrinterInfo> PdfPrinters => _printersInfo;
        #endregion ILinkedDocuments

        #endregion Fields properties

        #region Helper properties

        /// <summary>
        /// True only when the chosen category carries the sheet-set prefix; a null category counts
        /// as false.
        /// </summary>
        public bool IsSheetSetCategorySelected =>
            CategorySelected?.StartsWith(SheetSetPrefix) ?? false;

        private static string SheetSetPrefix => $"{Resources.SheetSet}{SheetSetDelimiter}";
        private static bool IsShiftKeyDown => Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

        private VisGroup RootVis { get; set; }
        private List<SheetInfo> TreeSelection0 { get; set; }
        private List<SheetInfo> TreeSelectionSet { get; set; }
        private UIDocument UiDocument { get; }
        private List<ViewSheet> ViewSheets { get; set; }
        private bool LinkedDocuments { get; set; }

        /// <summary>
        /// Selection list for the current mode; either list may still be null here until
        /// SelectTreeSelection creates it.
        /// </summary>
        private List<SheetInfo> TreeSelection => IsSheetSetCategorySelected ? TreeSelectionSet : TreeSelection0;
        #endregion Helper properties

        /// <summary>
        /// Stores the inputs, picks the starting category (Filter_All) and separates linked sheets.
        /// SheetNode.NodeCheckedHandler is static, so the provider constructed last receives check
        /// events from every node.
        /// </summary>
        public SheetsProvider(List<ViewSheet> sheets, UIDocument uiDocument, ExportParams exportParams, HostApp.Id hostId)
        {
            UiDocument = uiDocument;
            ViewSheets = sheets;
            RootVis = exportParams.sheetGroup;

            VisualSettings = VisualSettings.GetByHost(hostId);
            SheetNode.NodeCheckedHandler = CheckSheetNode;
            CategorySelected = Resources.Filter_All;

            LinkedDocuments = exportParams.sheets_from_linked_docs;

            _printersInfo = GetPdfPrinters();

            _exportParams = exportParams;
            // Must run before the next line: FillLinkedSheets may remove linked sheets from this
            // same list.
            _vsheetsCount = sheets.Count;
            // ToList runs the iterator right away, so removals from ViewSheets happen here rather
            // than at some later enumeration.
            _linkedSheets = FillLinkedSheets(exportParams, uiDocument.Document, ViewSheets).ToList();

            VisualSettings.SupportMultithreadedExport = Visibility.Visible;
        }

        #region Methods

        #region Async update methods

        /// <summary>
        /// Returns the index in Categories to preselect, or -1 if cancelled (either a null result
        /// or an OperationCanceledException). With fillSelection, PrepareSheetData first loads the
        /// saved selection from the export parameters so the collection can mark those sheets as
        /// selected. TreeSelection is read with the current CategorySelected, so it chooses between
        /// the two lists at call time.
        /// </summary>
        public async Task<int> InitCategory(IProgress<double> progress, bool fillSelection, CancellationToken cancellationToken)
        {
            if(fillSelection)
                PrepareSheetData(ViewSheets, fillSelection);

            try
            {
                if (cancellationToken.IsCancellationRequested)
                    return -1;

                var categories = await CollectUiSheetsAsync(TreeSelection, progress, cancellationToken);
                if (categories == null)
                    return -1;
                Categories = categories;
            }
            catch (OperationCanceledException)
            {
                Log.Write("Async_CollectUISheets cancelled");
                return -1;
            }

            // Restores the saved group: with Categories ["All", "Discipline", "", "Sheet set : A"]
            // and RootVis.name "Discipline" the result is 1. A name no longer offered falls back
            // to 0.
            var selectedIndex = 0;
            if (RootVis != null && !string.IsNullOrEmpty(RootVis.name))
            {
                selectedIndex = Categories.IndexOf(RootVis.name);
                if (selectedIndex < 0)
                {
                    // Category selection not found
                    selectedIndex = 0;
                    // The saved name is a known parameter that now has fewer than two values, so
                    // it was not offered; the old selection under it is dropped. A sheet-set name
                    // whose set is gone is not a parameter key, so its selection is kept.
                    if (_sheetsByCategories.ContainsKey(RootVis.name))
                        TreeSelection.Clear();
                }
            }

            return selectedIndex;
        }

        /// <summary>
        /// Rebuilds the visible tree for CategorySelected and carries the checks across. It first
        /// reads the checks from the tree still on screen into the list of the previous mode,
        /// switches lists if the mode changed, then builds or reuses the tree and re-applies checks
        /// in category mode. An empty category, such as the separator entry, leaves the tree
        /// unchanged.
        /// </summary>
        public void UpdateSheets()
        {
            if (string.IsNullOrEmpty(CategorySelected)) return;

            // The action passed here clears the printer-message flag that is raised below, so the
            // flag stays on only for the tree update.
            using (new LogStopwatch("updateTree", () =>
            {
                // Prevent specific Revit popup window with Incompatible Printer Settings exception bug
                Evvirel.ElveBex.InternalInstance.IgnoreIncompatiblePrinterSettingMessage = false;
            }))
            {
                var useSet = IsSheetSetCategorySelected;
                if(!_prevUseSet.HasValue)
                    _prevUseSet = useSet;

                Evvirel.ElveBex.InternalInstance.IgnoreIncompatiblePrinterSettingMessage = true;
                // The nodes now in Sheets belong to the previous mode's tree, so their checks have
                // to be read into that mode's list.
                var prevSelectedList = _prevUseSet is true ? TreeSelectionSet : TreeSelection0;

                if (Categories?.Count > 0 && prevSelectedList != null)
                {
                    // A copy is passed because matching entries are removed from it during the
                    // walk; _uiSheets itself stays whole.
                    var uiSheets = new List<UiSheet>(_uiSheets);
                    UpdateSelectedNodesAndImageIds(prevSelectedList, uiSheets);
                    // On a mode switch, SelectTreeSelection gives the other list; entering
                    // category mode for the first time seeds TreeSelection0 with a copy of
                    // TreeSelectionSet.
                    if (_prevUseSet != useSet)
                        prevSelectedList = SelectTreeSelection(useSet);
                    
                    PopulateTree();
                    // Sheet-set trees are built without checkboxes, so checks are restored only
                    // for category trees.
                    if (!useSet)
                    {
                        CheckPrevious(prevSelectedList, node => node.IsChecked, (node, value) => node.IsChecked = value);
                    }
                }
                else
                {
                    // No categories collected yet, or no previous list: the tree is still built
                    // and any existing checks are re-applied.
                    PopulateTree();
                    if (prevSelectedList?.Count > 0 && !useSet)
                    {
                        CheckPrevious(prevSelectedList, node => node.IsChecked, (node, value) => node.IsChecked = value);
                    }
                }
                if (CategorySelected != null)
                    _prevUseSet = IsSheetSetCategorySelected;

                // Sheet-set roots are created expanded and their single level needs nothing more.
                if (!useSet)
                    ExpandTree(Sheets, true);
            }
        }

        /// <summary>
        /// Wraps each sheet, records it under every parameter value it has, marks sheets found in
        /// prevSelectedList, reports progress, and builds the category list. Cancellation returns
        /// null between steps, and the per-sheet ThrowIfCancellationRequested throws, which
        /// InitCategory catches. The list is Filter_All, then the sorted parameter names with two
        /// or more values, then an empty separator and one prefixed entry per sheet set if any
        /// exist.
        /// </summary>
        private async Task<List<string>> CollectUiSheetsAsync(IEnumerable<SheetInfo> prevSelectedList,
            IProgress<double> progress, CancellationToken ct)
        {
            using (new LogStopwatch("Async_CollectUISheets"))
            {
                HashSet<SheetInfo> prevSelectedSet = null;
                if (prevSelectedList != null)
                    prevSelectedSet = new HashSet<SheetInfo>(prevSelectedList);

                var progressTotal = ViewSheets.Count; 
                var progressCurrent = 0;
                const int progressCheckPoint = 100;

                // Resets the lookup and set caches so later calls rebuild them from the data
                // collected here.
                _sheetsMap = null;
                _allSheetSets = null;

                var selectableCategories = new List<string>();

                selectableCategories.Clear();
                _sheetsByCategories.Clear();
                _nodeTreesByCategories.Clear();
                _uiSheets.Clear();

                foreach (var sheet in ViewSheets)
                {
                    if (ct.IsCancellationRequested) 
                        return null;

                    var uiSheet = new UiSheet {Sheet = sheet};

                    foreach (var parameter in sheet.ParametersMap)
                    {
                        if (ct.IsCancellationRequested) 
                            return null;

                        var p = parameter as Parameter;

                        // A parameter without a category value but named as the sheet file path
                        // label gets the value from CommonUtils.GetDocName for the sheet's
                        // document, so sheets can be grouped by their document.
                        var category = p.GetSheetCategoryValue();
                        var categoryName = p.Definition.Name;
                        if (category.Equals(SheetCategoryValue.None) && categoryName == CommonUtils.RevitLabelSheetFilePath)
                        {
                            category = new SheetCategoryValue(CommonUtils.GetDocName(sheet.Document));
                        }

                        // Both dictionary levels are created on first use; a sheet is added once
                        // for each parameter it has.
                        if (!_sheetsByCategories.TryGetValue(categoryName, out var sheetsByValue))
                        {
                            sheetsByValue = new();
                            _sheetsByCategories.Add(categoryName, sheetsByValue);
                        }


                        if (!sheetsByValue.TryGetValue(category, out var sheets))
                        {
                            sheets = new();
                            sheetsByValue.Add(category, sheets);
                        }


                        sheets.Add(uiSheet);
                    }
                    // A previous selection may hold either form of SheetInfo (built from the sheet
                    // or from the integer element id), so both forms are checked.
                    var id0 = new SheetInfo(sheet);
                    var id = new SheetInfo((int)sheet.Id.Value);
                    if (prevSelectedSet != null)
                    {
                        if (prevSelectedSet.Contains(id0) || prevSelectedSet.Contains(id))
                        {
                            uiSheet.IsSelected = true;
                        }
                    }

                    _uiSheets.Add(uiSheet);

                    // Progress goes out every 100 sheets through the dispatcher at background
                    // priority; with 250 sheets it reports 0.4 and 0.8.
                    if (++progressCurrent % progressCheckPoint == 0)
                    {
                        await DispatcherHelper.BeginInvoke(() => progress.Report((double) progressCurrent / (double) progressTotal), DispatcherPriority.Background);
                    }

                    ct.ThrowIfCancellationRequested();
                }

                foreach (var category in _sheetsByCategories)
                {
                    if (ct.IsCancellationRequested) 
                        return null;

                    // Only parameters with at least two distinct values are offered; a parameter
                    // where every sheet has the same value gives no useful grouping, so its value
                    // map is emptied.
                    if (category.Value.Keys.Count > 1 && !selectableCategories.Contains(category.Key))
                    {
                        selectableCategories.Add(category.Key);
                    }
                    else
                    {
                        category.Value.Clear();
                    }
                }

                selectableCategories.Sort();
                selectableCategories.Insert(0, Resources.Filter_All);

                _allSheetSets = CommonUtils.GetSheetSets(UiDocument.Document);
                // The empty entry acts as a separator; choosing it makes UpdateSheets return at
                // once because the category is empty.
                if (_allSheetSets.Count > 0)
                {
                    selectableCategories.Add(string.Empty);
                    foreach (var viewSheetSet in _allSheetSets)
                    {
                        if (ct.IsCancellationRequested)
                            return null;

                        selectableCategories.Add(SheetSetPrefix + viewSheetSet.Name);
                    }
                }

                return selectableCategories;
            }
        }
        #endregion Async update methods

        #region Methods part 1

        /// <summary>
        /// Replaces ViewSheets with the sheets now checked. The list is cleared in place, so the
        /// list object last given to the constructor or PrepareSheetData is emptied. It stays empty
        /// if no selection list exists.
        /// </summary>
        public void SaveCurrentSelection()
        {
            if (ViewSheets == null)
            {
                ViewSheets = new();
            }
            else
            {
                ViewSheets.Clear();
            }

            using (new LogStopwatch("sheetsDlg.makeResult"))
            {
                if (TreeSelection == null) return;
                // Reads the current tree checks into the selection first, so the result matches
                // what is on screen.
                UpdateSelectedNodesAndImageIds(TreeSelection);

                foreach (var sheetInfo in TreeSelection)
                {
                    // Entries whose sheet is not among the collected sheets resolve to null and
                    // are skipped.
                    var uiSheet = GetSheetById(sheetInfo.id, sheetInfo.DocName);

                    if(uiSheet?.Sheet != null)
                        ViewSheets.Add(uiSheet.Sheet);
                }
            }
        }

        /// <summary>
        /// Turns linked-document sheets on or off: builds a new sheet list from ViewSheets plus or
        /// minus _linkedSheets and adopts it without reloading the selection from the export
        /// parameters. LinkedDocuments is set first because the tree walk that follows uses it to
        /// decide which checked sheets count.
        /// </summary>
        public void ProceedLinkedDocs(bool isChecked)
        {
            if (Sheets == null || _linkedSheets.Count == 0) return;

            LinkedDocuments = isChecked;

            var selectedList = new List<ViewSheet>(ViewSheets);

            if (isChecked)
                selectedList.AddRange(_linkedSheets);
            else
                selectedList = selectedList.Except(_linkedSheets).ToList();

            UpdateTreeSelection(selectedList, fillSelection: false);
        }

        public ExportParams.ExportFlags GetExportFlagsByPrinterInfo(PrinterInfo printerInfo)
        {
            return SheetsProvider.GetExportFlagsByPrinterType(printerInfo?.Type);
        }

        /// <summary>
        /// Maps a printer type to its single export-target flag; null gives no flags, and types not
        /// listed fall back to the Adobe viewer flag. SelectedIndexPrinter performs the reverse
        /// mapping.
        /// </summary>
        public static ExportParams.ExportFlags GetExportFlagsByPrinterType(PrinterType? printerType)
        {
            ExportParams.ExportFlags flags = 0;
            if (!printerType.HasValue)
                return flags;

            switch (printerType)
            {
                case PrinterType.Adobe:
                    flags = ExportParams.ExportFlags.ExportTo_PDFVIEWER;
                    break;
                case PrinterType.AdobeLegacy:
                    flags = ExportParams.ExportFlags.ExportTo_PDFAdobeAcrobatProfessional;
                    break;
                case PrinterType.Bluebeam:
                    flags = ExportParams.ExportFlags.ExportTo_PDFNtroPDF;
                    break;
                case PrinterType.Bluebeam1:
                    flags = ExportParams.ExportFlags.ExportTo_PDFReveal;
                    break;
                case PrinterType.FoxitPCM:
                    flags = ExportParams.ExportFlags.ExportTo_PDFDFormat;
                    break;
                case PrinterType.FoxitPDFEditor:
                    flags = ExportParams.ExportFlags.ExportTo_PDFDPrinting;
                    break;
                case PrinterType.Win:
                    flags = ExportParams.ExportFlags.ExportTo_WindowsViewer;
                    break;
                default:
                    flags = ExportParams.ExportFlags.ExportTo_PDFVIEWER;
                    break;
            }

            return flags;
        }

        /// <summary>
        /// Printer chosen when the export parameters carry none of the export-target flags.
        /// </summary>
        internal static PrinterType DefaultPrinterType => PrinterType.Win;

        /// <summary>
        /// Masks exportFlags down to the seven export-target flags and returns the index in
        /// PdfPrinters of the matching printer. No flag gives the Windows printer. A value that
        /// matches no single case, such as two targets set together, is logged and gives the Adobe
        /// printer.
        /// </summary>
        public int SelectedIndexPrinter()
        {
            const ExportParams.ExportFlags c_exportTo_Flags = 
                ExportParams.ExportFlags.ExportTo_PDFVIEWER |
                ExportParams.ExportFlags.ExportTo_WindowsViewer |
                ExportParams.ExportFlags.ExportTo_PDFAdobeAcrobatProfessional |
                ExportParams.ExportFlags.ExportTo_PDFDFormat |
                ExportParams.ExportFlags.ExportTo_PDFDPrinting |
                ExportParams.ExportFlags.ExportTo_PDFNtroPDF |
                ExportParams.ExportFlags.ExportTo_PDFReveal;
            switch (ExportParams.exportFlags & c_exportTo_Flags)
            {
                case 0:
                    return FindIndexByExportTo(DefaultPrinterType);
                case ExportParams.ExportFlags.ExportTo_PDFVIEWER:
                    return FindIndexByExportTo(PrinterType.Adobe);
                case ExportParams.ExportFlags.ExportTo_WindowsViewer:
                    return FindIndexByExportTo(PrinterType.Win);
                case ExportParams.ExportFlags.ExportTo_PDFAdobeAcrobatProfessional:
                    return FindIndexByExportTo(PrinterType.AdobeLegacy);
                case ExportParams.ExportFlags.ExportTo_PDFDFormat:
                    return FindIndexByExportTo(PrinterType.FoxitPCM);
                case ExportParams.ExportFlags.ExportTo_PDFDPrinting:
                    return FindIndexByExportTo(PrinterType.FoxitPDFEditor);
                case ExportParams.ExportFlags.ExportTo_PDFNtroPDF:
                    return FindIndexByExportTo(PrinterType.Bluebeam);
                case ExportParams.ExportFlags.ExportTo_PDFReveal:
                    return FindIndexByExportTo(PrinterType.Bluebeam1);

                default:
                    Log.Warning($"SetupExportFormatTo : Unexpected exportFlags {ExportParams.exportFlags}");
                    return FindIndexByExportTo(PrinterType.Adobe);
            }
        }

        public string HelpMessage()
        {
            return Resources.MethodsPrintHelp;
        }

        /// <summary>
        /// Writes ViewSheets into the export parameters as two parallel lists, where each element
        /// id is stored at the same index as the document index from getOrAddDocIndex. With no
        /// sheets, int_sheets becomes null and all_sheets false. all_sheets compares counts only:
        /// 40 sheets at construction and 40 saved gives true, 39 gives false.
        /// </summary>
        public void SaveSelectedSheetsToExportParams(ExportParams exportParams)
        {
            exportParams.int_sheets_doc_id.Clear();
            exportParams.sheetGroup = RootVis;
            if (ViewSheets == null || ViewSheets.Count == 0)
            {
                exportParams.int_sheets = null;
                exportParams.all_sheets = false;
                return;
            }

            exportParams.int_sheets = new List<int>(ViewSheets.Count);
            foreach (var sheet in ViewSheets)
            {
                exportParams.int_sheets.Add((int)sheet.Id.Value);
                exportParams.int_sheets_doc_id.Add(exportParams.getOrAddDocIndex(CommonUtils.GetDocName(sheet.Document)));
            }

            exportParams.all_sheets = _vsheetsCount == exportParams.int_sheets.Count;
        }

        #endregion Methods part 1

        /// <summary>
        /// Marks the shift-click anchor with a light blue border or removes it; a null node is
        /// ignored.
        /// </summary>
        static void SelectCheckBox(SheetNode node, bool select)
        {
            if (node == null)
                return;

            node.BorderBrush = select ? Brushes.LightBlue : null;
        }

        /// <summary>
        /// Sets the same value on every node, depth first, through the given setter.
        /// </summary>
        static void CheckedTree(IEnumerable<SheetNode> items, Action<SheetNode, bool?> setter, bool isChecked)
        {
            foreach (var node in items)
            {
                setter.Invoke(node, isChecked);
                if (node.Children.Count != 0)
                {
                    CheckedTree(node.Children, setter, isChecked);
                }
            }
        }

        /// <summary>
        /// The order here defines the printer indices returned by FindIndexByExportTo and
        /// SelectedIndexPrinter.
        /// </summary>
        private static IEnumerable<PrinterInfo> GetPdfPrinters()
        {
            return new List<PrinterInfo>
            {
                new PrinterInfo(PrinterType.Adobe),
                new PrinterInfo(PrinterType.AdobeLegacy),
                new PrinterInfo(PrinterType.Bluebeam),
                new PrinterInfo(PrinterType.Bluebeam1),
                new PrinterInfo(PrinterType.FoxitPCM),
                new PrinterInfo(PrinterType.FoxitPDFEditor),
                new PrinterInfo(PrinterType.Win)
            };
        }

        /// <summary>
        /// Loads the given sheets and selection list, then reads the tree checks into that list and
        /// rebuilds RootVis.
        /// </summary>
        private void UpdateTreeSelection(List<ViewSheet> sheets, bool fillSelection)
        {
            var prevSelected = PrepareSheetData(sheets, fillSelection);
            UpdateSelectedNodesAndImageIds(prevSelected);
        }
        
        #region UpdateSheets methods

        /// <summary>
        /// Returns the index of the first printer whose Name equals the type's description, or 0
        /// (the first printer) when none matches.
        /// </summary>
        int FindIndexByExportTo(PrinterType type)
        {
            var typeDesc = type.GetDescription();
            var names = _printersInfo
                .Select(p => p.Name)
                .ToArray();
            for (var i = 0; i < names.Length; ++i)
                if (names[i] == typeDesc)
                    return i;

            return 0;
        }        

        /// <summary>
        /// Adopts vsheets as ViewSheets. When all_sheets is set, the saved id and document lists
        /// are rewritten to cover every given sheet, so everything starts selected. The list is
        /// then chosen by whether the export parameters use a sheet set, and with fillSelection the
        /// export parameters fill it. Returns that list.
        /// </summary>
        List<SheetInfo> PrepareSheetData(List<ViewSheet> vsheets, bool fillSelection)
        {
            ViewSheets = vsheets;

            if(_exportParams.all_sheets)
            {
                _exportParams.int_sheets = new List<int>(vsheets.Count);
                _exportParams.int_sheets_doc_id = new List<int>(vsheets.Count);
                foreach (var sheet in vsheets)
                {
                    _exportParams.int_sheets.Add((int)sheet.Id.Value);
                    _exportParams.int_sheets_doc_id.Add(_exportParams.getOrAddDocIndex(CommonUtils.GetDocName(sheet.Document)));
                }
            }
            var prevSelectedList = SelectTreeSelection(Extension.IsSheetSetUsed(_exportParams));

            if (fillSelection)
            {
                _exportParams.FillTreeSelection(prevSelectedList);
            }

            return prevSelectedList;
        }

        /// <summary>
        /// Creates the requested list on demand. TreeSelection0 is seeded from a copy of
        /// TreeSelectionSet only when it does not exist yet, so a category tree first opened after
        /// a sheet set starts with the same sheets.
        /// </summary>
        List<SheetInfo> SelectTreeSelection(bool useSet)
        {
            List<SheetInfo> prevSelectedList;
            if (useSet)
            {
                if (TreeSelectionSet == null) TreeSelectionSet = new List<SheetInfo>();
                prevSelectedList = TreeSelectionSet;
            } 
            else
            {
                if (TreeSelection0 == null)
                    if (TreeSelectionSet != null)
                        TreeSelection0 = new List<SheetInfo>(TreeSelectionSet);
                    else
                        TreeSelection0 = new List<SheetInfo>();

                prevSelectedList = TreeSelection0;
            }

            return prevSelectedList;
        }

        /// <summary>
        /// Clears every check, checks the nodes whose sheets are in prevSelected, then derives the
        /// parent states from the leaves. CheckRecursive removes each matched entry, so the live
        /// list is used up here and is refilled from the checked nodes on the next tree walk;
        /// entries with no node in this tree remain.
        /// </summary>
        void CheckPrevious(ICollection<SheetInfo> prevSelected, Func<SheetNode, bool?> getter, Action<SheetNode, bool?> setter)
        {
            if (prevSelected == null) return;

            CheckedTree(Sheets, setter, false);

            // Selection (checking, border) on elements
            CheckRecursive(Sheets, prevSelected, setter);

            // Fix tree-state
            if (Sheets != null && Sheets.Count > 0)
                FixTreeNodesStates(Sheets[0], getter, setter);
        }

        /// <summary>
        /// Post-order tri-state pass. A node that resolves to a sheet is a leaf and reports its own
        /// state. An inner node becomes true when all children are true, null when any child is
        /// true or null, and false otherwise; children true and false give null. A childless node
        /// with no sheet ends up false.
        /// </summary>
        private bool? FixTreeNodesStates(SheetNode curNode, Func<SheetNode, bool?> getter, Action<SheetNode, bool?> setter)
        {
            if (curNode == null) return false;

            if (GetSheetById(curNode.SheetId, curNode.SheetDocName)?.Sheet != null)
            {
                // Is leaf
                return getter(curNode);
            }

            var hasChecked = false;
            var hasNull = false;
            var hasUnchecked = false;

            foreach (var node in curNode.Children)
            {
                var res = node != null ? FixTreeNodesStates(node, getter, setter) : false;

                if(res == true)
                {
                    hasChecked = true;
                }
                else if(res == null)
                {
                    hasNull = true;
                }
                else
                {
                    hasUnchecked = true;
                }
            }

            if(hasChecked && !hasNull && !hasUnchecked)
            {
                // all is checked
                setter(curNode, true);
                return true;
            }
            else if (hasChecked || hasNull)
            {
                setter(curNode, null);
                return null;
            } 
            else
            {
                setter(curNode, false);
                return false;
            }
        }

        /// <summary>
        /// Children are handled before their parent. The full SheetInfo form is tried before the
        /// integer-id form, and a matched entry is removed, so each selection entry checks at most
        /// one node.
        /// </summary>
        private void CheckRecursive(IEnumerable<SheetNode> items, ICollection<SheetInfo> prevSelected, Action<SheetNode, bool?> setter)
        {
            if (items == null) return;

            foreach (var node in items)
            {
                if (node == null) continue;

                CheckRecursive(node.Children, prevSelected, setter);

                if (string.IsNullOrEmpty(node.SheetId))
                    continue;

                var uiSheet = GetSheetById(node.SheetId, node.SheetDocName);
                if (uiSheet?.Sheet != null)
                {
                    var sheetId = (int)uiSheet.Sheet.Id.Value;

                    var id0 = new SheetInfo(uiSheet.Sheet);
                    if (prevSelected.Contains(id0))
                    {
                        setter(node, true);
                        prevSelected.Remove(id0);
                        continue;
                    }

                    var id = new SheetInfo(sheetId);
                    if (prevSelected.Contains(id))
                    {
                        setter(node, true);
                        prevSelected.Remove(id);
                    }
                }
            }
        }

        #endregion UpdateSheets methods

        #region Filling tree

        /// <summary>
        /// Reuses the cached root for the category, or builds one and caches it. The cached tree
        /// keeps its own caption and checks; in category mode CheckPrevious resets the checks
        /// anyway.
        /// </summary>
        private void PopulateTree()
        {
            Sheets.Clear();

            var caption = CategorySelected;
            if (!_nodeTreesByCategories.TryGetValue(caption, out var root))
            {
                root = new SheetNode { Text = Resources.Filter_All, IsExpanded = true };
                if (IsSheetSetCategorySelected)
                {
                    PopulateTreeForSheetSets(root);
                }
                else
                {
                    PopulateTreeForSelectedCategory(root);
                }

                root.Text = GetFilterTextForAllSheets();
                _nodeTreesByCategories.Add(caption, root);
            }

            Sheets.Add(root);
        }

        private string GetFilterTextForAllSheets()
        {
            return string.Format(Resources.Filter_AllSheetsWithoutIgnored, _sheetsCount);
        }

        /// <summary>
        /// Finds the first sheet set whose name follows the prefix and lists its printable drawing
        /// sheets, sorted with SheetsComparerByNumber, as flat nodes without checkboxes. Duplicate
        /// sheets are only logged and still get a node. If no set matches, the root stays empty and
        /// _sheetsCount keeps its previous value.
        /// </summary>
        void PopulateTreeForSheetSets(SheetNode root)
        {
            var viewSheetSetName = CategorySelected.Substring(SheetSetPrefix.Length);
            var parent = root;
            parent.IsExpanded = true;
            parent.IsCheckEnabled = false;
            parent.DisplayCheck = false;
            var sheets_in_set = new HashSet<KeyValuePair<string, Document>>();
            var comparer = new SheetsComparerByNumber();
            foreach (var viewSheetSetObj in _allSheetSets)
            {
                var viewSheetSet = viewSheetSetObj as ViewSheetSet;
                if(viewSheetSetName == viewSheetSet.Name)
                {
                    var list_sheets = new List<SheetFromSet>();
                    foreach (var view in viewSheetSet.Views)
                    {
                        var viewt = view as View;
                        if (viewt.ViewType == ViewType.DrawingSheet && viewt.CanBePrinted)
                        {
                            var next = new SheetFromSet();
                            next.Item = viewt;
                            // GetElement can give something other than a ViewSheet, leaving Sheet
                            // null; the node text then falls back to the view name.
                            next.Sheet = viewt.Document.GetElement(viewt.Id) as ViewSheet;
                            list_sheets.Add(next);
                        }
                    }

                    list_sheets.Sort(comparer);

                    foreach (var next in list_sheets)
                    {
                        var viewSheet = next.Item as View;
                        var viewSheetReal = next.Sheet as ViewSheet;
                        var node = new SheetNode
                        {
                            Text = viewSheetReal == null ? viewSheet.Name : viewSheetReal.UIName(),
                            SheetId = viewSheet.UniqueId,
                            SheetDocName = CommonUtils.GetDocName(viewSheet.Document)
                        };

                        node.IsCheckEnabled = false;
                        node.DisplayCheck = false;
                        node.Parent.Add(parent);
                        parent.Children.Add(node);

                        var key = new KeyValuePair<string, Document>(viewSheet.UniqueId, viewSheet.Document);
                        if (!sheets_in_set.Contains(key))
                        {
                            sheets_in_set.Add(key);
                        } 
                        else
                        {
                            Log.Write("sheets_in_set.Contains(key)");
                        }
                    }
                    _sheetsCount = parent.Children.Count;
                    break;
                }
            }
        }

        /// <summary>
        /// Filter_All and the sheet-number category produce a flat sorted list. Any other parameter
        /// produces one group per sorted value, then a None group last. That group also collects
        /// sheets listed under no value of this parameter. With 10 sheets, values A(4) and B(3) and
        /// a None value of 2 sheets, 7 + 2 &lt; 10, so the one missing sheet is added and the None
        /// group holds 3.
        /// </summary>
        void PopulateTreeForSelectedCategory(SheetNode root)
        {
            _sheetsCount = _uiSheets.Count;
            var caption = CategorySelected;
            var all = caption == Resources.Filter_All;
            var filterBySheetNumber = caption == CommonUtils.RevitLabelSheetNumber;

            if (all || filterBySheetNumber)
            {
                _uiSheets.Sort(_sheetsComparer);
                AddSheetNodes(root, null, _uiSheets);
                return;
            }

            var sheetsByValue = _sheetsByCategories[caption];
            var categories = sheetsByValue.Keys.ToList();
            categories.Sort();
            var hasNoneCategory = categories.Remove(SheetCategoryValue.None);
            var processedSheets = new List<UiSheet>();

            foreach (var category in categories)
            {
                var sheets = sheetsByValue[category];
                sheets.Sort(_sheetsComparer);
                AddSheetNodes(root, category.Value, sheets);
                processedSheets.AddRange(sheets);
            }

            if (processedSheets.Count < _sheetsCount)
            {
                List<UiSheet> leftovers;
                if (hasNoneCategory)
                {
                    // The None list from the map is used directly and extended, so it is changed
                    // in place; the map is cleared just below anyway.
                    leftovers = sheetsByValue[SheetCategoryValue.None];
                    if (processedSheets.Count + leftovers.Count < _sheetsCount)
                    {
                        processedSheets.AddRange(leftovers);
                        leftovers.AddRange(_uiSheets.Except(processedSheets));
                    }
                }
                else
                {
                    leftovers = _uiSheets.Except(processedSheets).ToList();
                }

                leftovers.Sort(_sheetsComparer);
                AddSheetNodes(root, SheetCategoryValue.None.Value, leftovers);
            }

            // The tree just built stays cached under the same caption, so this value map is not
            // read again before the next collection refills both caches.
            sheetsByValue.Clear();

            return;
            
            // With a name, creates a group node under root; with null, puts the sheets directly
            // under root. Links both Parent and Children on every node.
            static void AddSheetNodes(SheetNode root, string parentNodeName, IEnumerable<UiSheet> sheets)
            {
                SheetNode parentNode;
                if (parentNodeName != null)
                {
                    parentNode = new() { Text = parentNodeName };
                    parentNode.Parent.Add(root);
                    root.Children.Add(parentNode);
                }
                else
                {
                    parentNode = root;
                }
                
                foreach (var sheet in sheets)
                {
                    var node = new SheetNode
                    {
                        Text = sheet.Name,
                        SheetId = sheet.Sheet.UniqueId,
                        SheetDocName = sheet.DocName
                    };
                    node.Parent.Add(parentNode);
                    parentNode.Children.Add(node);

                }
            }
        }
        #endregion Filling tree

        /// <summary>
        /// Sets the expanded state on every node, depth first.
        /// </summary>
        static void ExpandTree(IEnumerable<SheetNode> items, bool isExpanded)
        {
            foreach (var node in items)
            {
                node.IsExpanded = isExpanded;
                if (node.Children.Count != 0)
                {
                    ExpandTree(node.Children, isExpanded);
                }
            }
        }

        /// <summary>
        /// Rebuilds RootVis from the current tree as a UserSheets group named after the category,
        /// flagged FromSet for sheet-set entries, and brings treeSelection in line with the checks.
        /// </summary>
        private void UpdateSelectedNodesAndImageIds(ICollection<SheetInfo> treeSelection, ICollection<UiSheet> uiSheets = null)
        {
            RootVis = new VisGroup { type = VisGroup.GroupType.UserSheets, name = CategorySelected };
            if(IsSheetSetCategorySelected)
                RootVis.flags |= VisGroup.Flags.FromSet;

            UpdateSelectedNodesAndImageIdsRecursive(Sheets, RootVis, treeSelection, uiSheets);
        }

        /// <summary>
        /// Each node becomes a VisGroup child. Sheet leaves that are allowed become ImageId groups
        /// carrying the element id and, when checked, the selected flag. lastFlags starts at All to
        /// mean no flags seen yet. When all siblings share the same flags and none has children,
        /// the children are dropped and the parent takes those flags. For example, three checked
        /// sibling leaves leave the parent with no children and the selected flag.
        /// </summary>
        private void UpdateSelectedNodesAndImageIdsRecursive(IEnumerable<SheetNode> items, VisGroup parentVis,
            ICollection<SheetInfo> treeSelection, ICollection<UiSheet> uiSheets = null) 
        {
            if (items == null)
            {
                // A missing child list empties the whole selection.
                treeSelection.Clear();
                return;
            }

            var single = true;
            var lastFlags = VisGroup.Flags.All;
            var hasSubTree = false;

            foreach (var node in items)
            {
                if (node == null) continue;

                var vis = new VisGroup();
                vis.name = node.Text;

                if (node.Children != null && node.Children.Count > 0)
                {
                    UpdateSelectedNodesAndImageIdsRecursive(node.Children, vis, treeSelection, uiSheets);
                }


                parentVis.childs = parentVis.childs ?? new List<VisGroup>();
                parentVis.childs.Add(vis);

                if (!string.IsNullOrEmpty(node.SheetId))
                {
                    var uiSheet = GetSheetById(node.SheetId, node.SheetDocName, uiSheets);
                    // Removes the matched sheet from the optional list so each UiSheet is used up
                    // once.
                    uiSheets?.Remove(uiSheet);
                    // Sheets from other documents count only while LinkedDocuments is on;
                    // otherwise their node adds no image id and the selection is left as it is.
                    if (uiSheet?.Sheet != null && (LinkedDocuments || UiDocument.Document.Equals(uiSheet.Sheet.Document)))
                    {
                        vis.type = VisGroup.GroupType.ImageId;
                        vis.hash = (ulong)uiSheet.Sheet.Id.Value;
                        if (node.IsChecked == true)
                            vis.flags = VisGroup.Flags.selected;

                        var id0 = new SheetInfo(uiSheet.Sheet);
                        var id = new SheetInfo((int)uiSheet.Sheet.Id.Value);

                        // Only an explicit false removes an entry; a null (partly checked) state
                        // keeps it. A checked sheet not listed yet is added in the full form.
                        if(treeSelection.Contains(id0)) 
                        {
                            if(node.IsChecked == false)
                                treeSelection.Remove(id0);
                        }
                        else if(treeSelection.Contains(id))
                        {
                            if (node.IsChecked == false)
                                treeSelection.Remove(id);
                        }
                        else if (node.IsChecked == true)
                            treeSelection.Add(id0);
                    }
                }
                if (lastFlags == VisGroup.Flags.All)
                {
                    lastFlags = vis.flags;
                }
                else if (lastFlags != vis.flags)
                {
                    single = false;
                    if (vis.flags != VisGroup.Flags.All)
                        lastFlags |= vis.flags;
                }

                if (vis.childs != null && vis.childs.Count > 0)
                    hasSubTree = true;
            }

            if (single && !hasSubTree)
            {
                parentVis.childs = null;
            }

            if (lastFlags != VisGroup.Flags.All)
                parentVis.flags |= lastFlags;
        }

        /// <summary>
        /// Finds a UiSheet by UniqueId, optionally limited to a document name; a null docName takes
        /// the first match and a null id gives null. The map holds a list per UniqueId, so sheets
        /// from several documents can share one id. The map is built from the given list only on
        /// the first call after a reset; later calls ignore uiSheets.
        /// </summary>
        private UiSheet GetSheetById(string id, string docName, IEnumerable<UiSheet> uiSheets = null)
        {
            if (id == null)
            {
                return null;
            }

            uiSheets = uiSheets ?? _uiSheets;
            if (_sheetsMap == null)
            {
                _sheetsMap = new();
                foreach (var sheet in uiSheets)
                {
                    if(sheet?.Sheet != null)
                    {
                        if (!_sheetsMap.TryGetValue(sheet.Sheet.UniqueId, out var list))
                        {
                            list = new();
                            _sheetsMap.Add(sheet.Sheet.UniqueId, list);
                        }

                        list.Add(sheet);
                    }
                }
            }

            if(_sheetsMap.TryGetValue(id, out var sheets))
            {
                foreach (var sheet in sheets)
                {
                    if(docName == null || docName == sheet.DocName)
                        return sheet;
                }
            }

            return null;
        }

        /// <summary>
        /// Linear search by integer element id, optionally limited to a document name.
        /// </summary>
        private UiSheet GetSheetById(int id, string docName)
        {
            foreach (var sheet in _uiSheets)
            {
                if (sheet?.Sheet != null && sheet.Sheet.Id.Value == id && (docName == null || docName == sheet.DocName))
                {
                    return sheet;
                }
            }

            return null;
        }

        /// <summary>
        /// Lazy iterator that yields sheets from documents other than the host. When linked export
        /// is off, it also removes them from viewSheets. It enumerates a copy so those removals do
        /// not disturb the loop, and it does nothing until enumerated.
        /// </summary>
        private static IEnumerable<ViewSheet> FillLinkedSheets(ExportParams exportParams, Document document, List<ViewSheet> viewSheets)
        {
            var selectedList = new List<ViewSheet>(viewSheets);
            foreach (var selected in selectedList)
            {
                if (exportParams.sheets_from_linked_docs && !selected.Document.Equals(document))
                {
                    yield return selected;
                }
                else if(!selected.Document.Equals(document))
                {
                    viewSheets.Remove(selected);
                    yield return selected;
                }
            }
        }

        /// <summary>
        /// Clicking the same node again does nothing. A shift-click on a sibling under the same
        /// single parent sets every sibling from the anchor to the clicked node, inclusive, to the
        /// clicked node's state, with null taken as false. With the anchor at index 2 and a checked
        /// click at index 5, indices 2 to 5 are checked. The anchor stays, so later shift-clicks
        /// extend from it; any other click moves the anchor and its border.
        /// </summary>
        private void CheckSheetNode(SheetNode node)
        {
            if (_lastCheckedNode == node) return;

            if (IsShiftKeyDown && _lastCheckedNode != null &&    // shift click on check_box
                _lastCheckedNode.Parent.Count == node.Parent.Count
                && node.Parent.Count == 1 &&
                _lastCheckedNode.Parent[0] == node.Parent[0]
            )
            {
                var parent_node = _lastCheckedNode.Parent[0];
                var last_index = parent_node.Children.IndexOf(_lastCheckedNode);
                var current_index = parent_node.Children.IndexOf(node);
                var check = node.IsChecked ?? false;
                if (last_index < current_index)
                {
                    for (var i = last_index; i <= current_index; i++)
                    {
                        parent_node.Children[i].IsChecked = check;
                    }
                }
                else
                {
                    for (var i = current_index; i <= last_index; i++)
                    {
                        parent_node.Children[i].IsChecked = check;
                    }
                }
            }
            else
            {
                SelectCheckBox(_lastCheckedNode, false);
                SelectCheckBox(node, true);
                _lastCheckedNode = node;
            }
        }
        #endregion Methods
    }
}
