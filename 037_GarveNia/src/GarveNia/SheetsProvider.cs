/*
 * Builds and maintains the sheet-selection tree behind a Revit sheet-export dialog, and writes the
 * chosen sheets back into export parameters. InitCategory indexes every sheet by each of its
 * parameter values and returns the list of filter entries. UpdateSheets then shows a built or
 * cached node tree for CategorySelected, carrying checks across through two selection lists, one
 * for sheet-set filters and one for all other filters. SaveCurrentSelection turns the checked
 * nodes back into ViewSheet objects, and SaveSelectedSheetsToExportParams stores their ids
 * together with a VisGroup tree. Printer helpers map PDF printer types to export-format flags and
 * back again.
 */
using amazon.lib;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PellaTia;
using SharedGui.Cads.Sheets.Helpers;
using SharedGui.Cads.Sheets.Infrastructure.Interfaces;
using SharedGui.Cads.Sheets.ViewModels;
using GarveNia.SheetWindow;
using GarveNia.SheetWindow.Info;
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
using vim;
using static ralveto.Utils;

namespace GarveNia
{
    /// <summary>
    /// Every cache below belongs to one instance and is rebuilt by CollectUiSheetsAsync, so
    /// InitCategory must run before UpdateSheets can show anything.
    /// </summary>
    public class SheetsProvider : IProvider, ICategories, ILinkedDocuments, IPrinters
    {
        /// <summary>
        /// Separator placed between the localized sheet-set label and a set name in filter entries.
        /// </summary>
        public const string SheetSetDelimiter = " : ";

        /// <summary>
        /// Every sheet-set filter entry starts with this text. IsSheetSetCategorySelected tests for
        /// it, and PopulateTreeForSheetSets strips its length to recover the set name, so the three
        /// must stay in step.
        /// </summary>
        private static string SheetSetPrefix => PellaTia.Resources.SheetSet + SheetSetDelimiter;

        /// <summary>
        /// Read at the moment a node's check changes, so CheckSheetNode can choose between a range
        /// check and moving the anchor.
        /// </summary>
        private static bool IsShiftKeyDown => Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

        /// <summary>
        /// Number of sheets handed to the constructor, counted before FillLinkedSheets may remove
        /// other-document sheets from that list. SaveSelectedSheetsToExportParams compares against
        /// it to set all_sheets.
        /// </summary>
        private readonly int _vsheetsCount;
        /// <summary>
        /// Sheets whose Document is not the host document; ProceedLinkedDocs adds them to
        /// ViewSheets or takes them out.
        /// </summary>
        private readonly List<ViewSheet> _linkedSheets = new List<ViewSheet>();
        /// <summary>
        /// Maps parameter name, then parameter value, to the sheets carrying that value. After
        /// CollectUiSheetsAsync only names with more than one distinct value keep their inner
        /// dictionary. PopulateTreeForSelectedCategory empties a name's dictionary once its tree is
        /// built, but the name key remains.
        /// </summary>
        private readonly Dictionary<string, Dictionary<SheetCategoryValue, List<UiSheet>>> _sheetsByCategories = new Dictionary<string, Dictionary<SheetCategoryValue, List<UiSheet>>>();
        /// <summary>
        /// Built tree root per filter entry. PopulateTree reuses it, so a tree and its check states
        /// survive switching filters until CollectUiSheetsAsync clears the cache.
        /// </summary>
        private readonly Dictionary<string, SheetNode> _nodeTreesByCategories = new Dictionary<string, SheetNode>();
        /// <summary>
        /// One UiSheet per ViewSheet, kept in ViewSheets order until
        /// PopulateTreeForSelectedCategory sorts it in place.
        /// </summary>
        private readonly List<UiSheet> _uiSheets = new List<UiSheet>();
        private readonly vim.ExportParams _exportParams;
        private readonly SheetsComparer _sheetsComparer = new SheetsComparer();
        /// <summary>
        /// Whether the previous UpdateSheets ran with a sheet-set filter; null until the first
        /// call, which seeds it with the current mode.
        /// </summary>
        private bool? _prevUseSet;
        /// <summary>
        /// Anchor for Shift range checks; it also carries the light-blue border.
        /// </summary>
        private SheetNode _lastCheckedNode;
        /// <summary>
        /// Maps UniqueId to UiSheets and is built lazily by GetSheetById. It holds a list because
        /// the same UniqueId can come from several documents, and it is reset to null whenever the
        /// sheets are collected again.
        /// </summary>
        private Dictionary<string, List<UiSheet>> _sheetsMap;
        /// <summary>
        /// Sheet sets of the host document, fetched in CollectUiSheetsAsync and read when a
        /// sheet-set tree is built.
        /// </summary>
        private IList<Element> _allSheetSets;
        /// <summary>
        /// Sheet count shown in the root label, set by whichever populate method built the tree.
        /// </summary>
        private int _sheetsCount;
        private IEnumerable<PrinterInfo> _printersInfo;

        /// <summary>
        /// The collection the tree is shown from; PopulateTree clears it and adds exactly one root.
        /// </summary>
        public ObservableCollection<SheetNode> Sheets { get; } = new ObservableCollection<SheetNode>();
        public SheetsProvider(List<ViewSheet> sheets, UIDocument uiDocument, vim.ExportParams exportParams, vim.HostApp.Id hostId)
        {
            UiDocument = uiDocument;
            ViewSheets = sheets;
            RootVis = exportParams.sheetGroup;
            VisualSettings = SharedGui.Cads.Sheets.Helpers.VisualSettings.GetByHost(hostId);
            // The handler is assigned through the type rather than an instance, so a provider
            // built later replaces this one as the receiver of node check events.
            SheetNode.NodeCheckedHandler = CheckSheetNode;
            CategorySelected = PellaTia.Resources.Filter_All;
            // Starts from the saved export setting and is changed by ProceedLinkedDocs.
            // UpdateSelectedNodesAndImageIdsRecursive reads it to decide whether sheets from other
            // documents enter the VisGroup tree.
            LinkedDocuments = exportParams.sheets_from_linked_docs;
            _printersInfo = GetPdfPrinters();
            _exportParams = exportParams;
            _vsheetsCount = sheets.Count;
            // ToList makes the lazy FillLinkedSheets run now. When linked documents are off, that
            // run also removes other-document sheets from ViewSheets, which is the same list
            // object as sheets.
            _linkedSheets = FillLinkedSheets(exportParams, uiDocument.Document, ViewSheets).ToList();
            VisualSettings.SupportMultithreadedExport = System.Windows.Visibility.Visible;
        }
        
        public SharedGui.Cads.Sheets.Helpers.VisualSettings VisualSettings { get; }
        
        public bool IsLinkedSheets => _linkedSheets.Count > 0;
        public vim.ExportParams ExportParams => _exportParams;
        public List<string> Categories { get; set; }
        public string CategorySelected { get; set; }
        public IEnumerable<PrinterInfo> PdfPrinters => _printersInfo;
        /// <summary>
        /// True only for the entries CollectUiSheetsAsync builds from sheet sets; a null
        /// CategorySelected counts as false.
        /// </summary>
        public bool IsSheetSetCategorySelected => CategorySelected?.StartsWith(SheetSetPrefix) ?? false;
        private VisGroup RootVis { get; set; }
        private List<SheetInfo> TreeSelection0 { get; set; }
        private List<SheetInfo> TreeSelectionSet { get; set; }
        private UIDocument UiDocument { get; }
        private List<ViewSheet> ViewSheets { get; set; }
        private bool LinkedDocuments { get; set; }
        /// <summary>
        /// Selection list for the current mode. Sheet-set filters and parameter filters each keep
        /// their own list of checked sheets, so checks made under one mode do not overwrite those
        /// of the other.
        /// </summary>
        private List<SheetInfo> TreeSelection => IsSheetSetCategorySelected ? TreeSelectionSet : TreeSelection0;

        /// <summary>
        /// Returns the index of the filter to preselect, or -1 on cancellation, whether the
        /// cancellation shows up as a null result or as a thrown OperationCanceledException. When
        /// fillSelection is true, the selection lists are first reseeded from the export
        /// parameters.
        /// </summary>
        public async Task<int> InitCategory(IProgress<double> progress, bool fillSelection, CancellationToken cancellationToken)
        {
            if (fillSelection)
            {
                PrepareSheetData(ViewSheets, fillSelection);
            }

            try
            {
                if (cancellationToken.IsCancellationRequested)
                    return -1;
                // TreeSelection can still be null here when nothing seeded it;
                // CollectUiSheetsAsync then marks no sheet as selected.
                var tempValue = await CollectUiSheetsAsync(TreeSelection, progress, cancellationToken);
                if (tempValue == null)
                    return -1;
                Categories = tempValue;
            }
            catch (OperationCanceledException)
            {
                Log.Write("Async_CollectUISheets cancelled");
                return -1;
            }

            var newCategoryIndex = 0;

            // RootVis holds the sheetGroup saved in the export parameters, and its name is the
            // filter entry used last time.
            if (RootVis != null && !string.IsNullOrEmpty(RootVis.name))
            {
                newCategoryIndex = Categories.IndexOf(RootVis.name);
                if (newCategoryIndex < 0)
                {
                    newCategoryIndex = 0;
                    // The saved name is a parameter that now has at most one distinct value, so it
                    // is not offered as a filter. The saved selection is dropped and index 0, the
                    // All entry, is used instead.
                    if (_sheetsByCategories.ContainsKey(RootVis.name))
                    {
                        TreeSelection.Clear();
                    }
                }
            }
            
            return newCategoryIndex;
        }
        
        /// <summary>
        /// Rebuilds the shown tree for CategorySelected. It first reads the check states of the
        /// tree still shown into the previous mode's list, switches lists when the mode changed,
        /// and shows the tree for the new filter. Checks are then reapplied from the list.
        /// Sheet-set trees are neither re-checked nor expanded, because their nodes have checkboxes
        /// disabled.
        /// </summary>
        public void UpdateSheets()
        {
            if (string.IsNullOrEmpty(CategorySelected)) return;
            using (new LogStopwatch("updateTree",
                       () => { Evvirel.ElveBex.InternalInstance.IgnoreIncompatiblePrinterSettingMessage = false; }))
            {
                var useSet = IsSheetSetCategorySelected;

                if (!_prevUseSet.HasValue)
                {
                    _prevUseSet = useSet;
                }

                // The flag stays true while the tree is rebuilt; the lambda handed to LogStopwatch
                // above sets it back to false.
                Evvirel.ElveBex.InternalInstance.IgnoreIncompatiblePrinterSettingMessage = true;
                // Taken from the previous mode, because the tree still in Sheets was built under
                // that mode.
                var prevSelected = _prevUseSet.Value ? TreeSelectionSet : TreeSelection0;
                if (Categories?.Count > 0 && prevSelected != null)
                {
                    // A copy, so UpdateSelectedNodesAndImageIds can remove each matched sheet from
                    // it without touching _uiSheets.
                    var uiSheets = new List<UiSheet>(_uiSheets);
                    UpdateSelectedNodesAndImageIds(prevSelected, uiSheets);
                    if (_prevUseSet != useSet) // переключили категорию
                    {
                        // SelectTreeSelection creates the target list on first use; a new
                        // parameter-filter list starts as a copy of the sheet-set list.
                        prevSelected = SelectTreeSelection(useSet);
                    }
                    PopulateTree();
                    if (!useSet)
                        CheckPrevious(prevSelected, node => node.IsChecked, (node, value) => node.IsChecked = value);
                }
                else
                {
                    // No categories yet, or no previous list, so there is nothing to read back
                    // from the old tree; checks are only reapplied.
                    PopulateTree();
                    if (prevSelected?.Count > 0 && !useSet)
                    {
                        CheckPrevious(prevSelected, node => node.IsChecked, (node, value) => node.IsChecked = value);
                    }
                }
                if (CategorySelected != null)
                {
                    // Recorded after the rebuild so the next call knows which list the shown tree
                    // feeds.
                    _prevUseSet = IsSheetSetCategorySelected;
                }
                if (!useSet)
                    ExpandTree(Sheets, true);
            }
        }


        /// <summary>
        /// Rewrites ViewSheets from the current checks. The tree is first read into TreeSelection,
        /// and each entry is then resolved by id and document name to its UiSheet. Entries with no
        /// matching sheet are skipped, and a null TreeSelection leaves ViewSheets empty.
        /// </summary>
        public void SaveCurrentSelection()
        {
            if (ViewSheets == null)
            {
                ViewSheets = new List<ViewSheet>();
            }
            else
            {
                // Cleared in place, so every holder of this list, including the caller that passed
                // it to the constructor, sees the new contents.
                ViewSheets.Clear();
            }

            using (new LogStopwatch("sheetsDlg.makeResult", null))
            {
                if (TreeSelection == null)
                    return;
                UpdateSelectedNodesAndImageIds(TreeSelection);
                foreach (var item in TreeSelection)
                {
                    UiSheet uiSheet = GetSheetById(item.Id, item.DocName);
                    if (uiSheet?.Sheet != null)
                    {
                        ViewSheets.Add(uiSheet.Sheet);
                    }
                }
            }
        }
        
        /// <summary>
        /// Adds the other-document sheets to ViewSheets or removes them, then resyncs the selection
        /// with the shown tree. It does nothing when there are no such sheets, and the tree itself
        /// is not rebuilt here.
        /// </summary>
        public void ProceedLinkedDocs(bool isChecked)
        {
            if  (Sheets == null || _linkedSheets.Count == 0)
                return;
            LinkedDocuments = isChecked;
            var vsheets = new List<ViewSheet>(ViewSheets);
            if (isChecked)
            {
                vsheets.AddRange(_linkedSheets);
            }
            else
            {
                // Except also drops repeated sheets, so each remaining sheet appears once in the
                // result.
                vsheets = vsheets.Except(_linkedSheets).ToList();
            }
            // With fillSelection false, the selection lists keep their entries instead of being
            // reseeded from the export parameters.
            UpdateTreeSelection(vsheets, false);
        }

        public vim.ExportParams.ExportFlags GetExportFlagsByPrinterInfo(PrinterInfo printerInfo)
        {
            return GetExportFlagsByPrinterType(printerInfo?.Type);
        }

        /// <summary>
        /// Maps a printer type to its single export-format flag. Null gives None, and a type
        /// without a case gives ExportPDF, the same result as Fallback. SelectedIndexPrinter holds
        /// the reverse mapping, so both switches must change together.
        /// </summary>
        public static vim.ExportParams.ExportFlags GetExportFlagsByPrinterType(PrinterType? printerType)
        {
            var exportFlags = vim.ExportParams.ExportFlags.None;
            if (printerType == null)
                return exportFlags;
            switch (printerType.Value)
            {
                case PrinterType.Fallback:
                    exportFlags = vim.ExportParams.ExportFlags.ExportPDF;
                    break;
                case PrinterType.Microsoft:
                    exportFlags = vim.ExportParams.ExportFlags.Export_127_107_v1_8;
                    break;
                case PrinterType.Adobe:
                    exportFlags = vim.ExportParams.ExportFlags.Export_120_107_v1_7;
                    break;
                case PrinterType.Bluebeam:
                    exportFlags = vim.ExportParams.ExportFlags.Export_120_60_v1_5;
                    break;
                case PrinterType.Nitro:
                    exportFlags = vim.ExportParams.ExportFlags.Export_120_60_v1_4;
                    break;
                case PrinterType.BIM360:
                    exportFlags = vim.ExportParams.ExportFlags.Export_120_60_v1_7_image;
                    break;
                case PrinterType.PDFill:
                    exportFlags = vim.ExportParams.ExportFlags.Export_120_60_v1_7;
                    break;
                default:
                    exportFlags = vim.ExportParams.ExportFlags.ExportPDF;
                    break;
            }

            return exportFlags;
        }

        /// <summary>
        /// Marks the range anchor by its border colour. A null node is ignored, so the first call,
        /// made before any anchor exists, only marks the new node.
        /// </summary>
        private static void SelectCheckBox(SheetNode node, bool select)
        {
            if (node == null)
                return;
            node.BorderBrush = select ? Brushes.LightBlue : null;
        }

        /// <summary>
        /// Applies setter to every node depth-first; CheckPrevious uses it to clear all checks
        /// before marking the remembered ones.
        /// </summary>
        private static void CheckedTree(IEnumerable<SheetNode> items, Action<SheetNode, bool?> setter, bool isChecked)
        {
            foreach (var node in items)
            {
                setter(node, isChecked);
                if (node.Children.Count != 0)
                {
                    CheckedTree(node.Children, setter, isChecked);
                }
            }
        }

        /// <summary>
        /// Used by SelectedIndexPrinter when the saved flags hold no format bit.
        /// </summary>
        internal static PrinterType DefaultPrinterType => PrinterType.PDFill;
        
        /// <summary>
        /// With a parentNodeName, this adds a group node under root and puts the sheets under that
        /// group; with null, the sheets go straight under root. Parent and Children are both set,
        /// so the links work in both directions. Leaf nodes carry the UniqueId and document name
        /// that GetSheetById later uses to find the sheet.
        /// </summary>
        private static void AddSheetNodes(SheetNode root, string parentNodeName, IEnumerable<UiSheet> sheets)
        {
            SheetNode parentNode;
            if (parentNodeName != null)
            {
                parentNode = new SheetNode { Text = parentNodeName };
                parentNode.Parent.Add(root);
                root.Children.Add(parentNode);
            }
            else
            {
                parentNode = root;
            }

            foreach (var sh in sheets)
            {
                var node = new SheetNode
                {
                    Text = sh.Name,
                    SheetId = sh.Sheet.UniqueId,
                    SheetDocName = sh.DocName
                };
                node.Parent.Add(parentNode);
                parentNode.Children.Add(node);
            }
        }

        private static void ExpandTree(IEnumerable<SheetNode> items, bool isExpanded)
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
        /// The order of this list defines the printer indices that SelectedIndexPrinter returns.
        /// </summary>
        private static IEnumerable<PrinterInfo> GetPdfPrinters()
        {
            return new List<PrinterInfo>
            {
                new PrinterInfo(PrinterType.Fallback),
                new PrinterInfo(PrinterType.Microsoft),
                new PrinterInfo(PrinterType.Adobe),
                new PrinterInfo(PrinterType.Bluebeam),
                new PrinterInfo(PrinterType.Nitro),
                new PrinterInfo(PrinterType.BIM360),
                new PrinterInfo(PrinterType.PDFill)
            };
        }

        /// <summary>
        /// Rebuilds every per-sheet cache from ViewSheets and returns the filter list. The list
        /// holds All, then the sorted names of parameters with more than one distinct value, then,
        /// if the document has sheet sets, an empty separator and one prefixed entry per set. The
        /// method returns null when the checks see cancellation, while ThrowIfCancellationRequested
        /// throws instead.
        /// </summary>
        private async Task<List<string>> CollectUiSheetsAsync(IEnumerable<SheetInfo> prevSelectedList, IProgress<double> progress, CancellationToken ct)
        {
            using (new LogStopwatch("Async_CollectUISheets", null))
            {
                HashSet<SheetInfo> prevSelectedSet = null;
                if (prevSelectedList != null)
                {
                    prevSelectedSet = new HashSet<SheetInfo>(prevSelectedList);
                }

                var progressTotal = ViewSheets.Count;
                var progressCurrent = 0;
                // Set to null so GetSheetById rebuilds its index from the new _uiSheets.
                _sheetsMap = null;
                _allSheetSets = null;
                var selectableCategories = new List<string>();
                selectableCategories.Clear();
                _sheetsByCategories.Clear();
                _nodeTreesByCategories.Clear();
                _uiSheets.Clear();

                foreach (var viewSheet in ViewSheets)
                {
                    if (ct.IsCancellationRequested)
                        return null;
                    var uiSheet = new UiSheet { Sheet = viewSheet };
                    foreach (var item in viewSheet.ParametersMap)
                    {
                        if (ct.IsCancellationRequested)
                            return null;
                        var parameter = item as Parameter;
                        var categoryValue = Extension.GetSheetCategoryValue(parameter);
                        var categoryName = parameter.Definition.Name;
                        // Sheets whose file-path parameter has no value are grouped under their
                        // document's name, so that filter still separates sheets by document.
                        if (categoryValue.Equals(SheetCategoryValue.None) && categoryName == CommonUtils.RevitLabelSheetFilePath)
                        {
                            categoryValue = new SheetCategoryValue(viewSheet.Document.GetDocName());
                        }

                        // Every parameter name of every sheet gets an entry, even one that ends up
                        // with a single value and is not offered as a filter.
                        if (!_sheetsByCategories.TryGetValue(categoryName, out var sheetsByValue))
                        {
                            sheetsByValue = new Dictionary<SheetCategoryValue, List<UiSheet>>();
                            _sheetsByCategories.Add(categoryName, sheetsByValue);
                        }

                        if (!sheetsByValue.TryGetValue(categoryValue, out var sheets))
                        {
                            sheets = new List<UiSheet>();
                            sheetsByValue.Add(categoryValue, sheets);
                        }
                        sheets.Add(uiSheet);
                    }

                    // A sheet counts as previously selected if the list holds either its full
                    // SheetInfo or the form built from its integer id alone.
                    var info = new SheetInfo(viewSheet);
                    var id = new SheetInfo(viewSheet.Id.IntegerValue);
                    if (prevSelectedSet != null)
                    {
                        if (prevSelectedSet.Contains(info) || prevSelectedSet.Contains(id))
                        {
                            uiSheet.IsSelected = true;
                        }
                    }
                    _uiSheets.Add(uiSheet);

                    progressCurrent++;
                    // Progress is reported every 100 sheets. With 250 sheets it reports 0.4 and
                    // 0.8, and never 1.0 from here.
                    if (progressCurrent % 100 == 0)
                    {
                        await DispatcherHelper.BeginInvoke(new Action(() =>
                        {
                            progress.Report((double)progressCurrent / progressTotal);
                        }), DispatcherPriority.Background).Task; // the operation's task: Mono's WindowsBase has no DispatcherOperation.GetAwaiter
                    }
                    ct.ThrowIfCancellationRequested();
                }

                foreach (var pair in _sheetsByCategories)
                {
                    if (ct.IsCancellationRequested)
                        return null;
                    // A parameter with a single distinct value cannot split the sheets, so it is
                    // not offered. Its inner dictionary is emptied, but the name key stays, and
                    // InitCategory checks for that key.
                    if (pair.Value.Keys.Count > 1 && !selectableCategories.Contains(pair.Key))
                    {
                        selectableCategories.Add(pair.Key);
                    }
                    else
                    {
                        pair.Value.Clear();
                    }
                }

                selectableCategories.Sort();
                // All is always index 0, the fallback that InitCategory returns.
                selectableCategories.Insert(0, PellaTia.Resources.Filter_All);
                _allSheetSets = CommonUtils.GetSheetSets(UiDocument.Document);
                if (_allSheetSets.Count > 0)
                {
                    // Empty entry separating parameter filters from sheet-set filters in the list.
                    selectableCategories.Add(string.Empty);
                    foreach (ViewSheetSet sheetSet in _allSheetSets)
                    {
                        if (ct.IsCancellationRequested)
                            return null;
                        selectableCategories.Add(SheetSetPrefix + sheetSet.Name);
                    }
                }

                return selectableCategories;
            }
        }

        // Пытается сохранить ранее примененные параметры (отметки).
        // Ищет и отмечает подходящие элементы в дереве.
        private void CheckPrevious(IList<SheetInfo> prevSelected, Func<SheetNode, bool?> getter, Action<SheetNode, bool?> setter)
        {
            if (prevSelected == null)
                return;
            // All checks are cleared first, so nodes checked in an earlier state do not stay
            // checked. CheckRecursive then checks the matches and removes them from prevSelected,
            // leaving only unmatched entries; UpdateSelectedNodesAndImageIds later refills the
            // list from the checks.
            CheckedTree(Sheets, setter, false);
            CheckRecursive(Sheets, prevSelected, setter);
            if (Sheets != null && Sheets.Count > 0)
            {
                // Only Sheets[0] is fixed up, since PopulateTree adds a single root.
                FixTreeNodesStates(Sheets[0], getter, setter);
            }
        }

        /// <summary>
        /// Sets each group's check from its children and returns it. A sheet leaf returns its own
        /// state unchanged. A group is true when every child is true, null (partial) when any child
        /// is true or partial, and false otherwise. For example, children true and false give null,
        /// and a group with no children becomes false.
        /// </summary>
        private bool? FixTreeNodesStates(SheetNode curNode, Func<SheetNode, bool?> getter, Action<SheetNode, bool?> setter)
        {
            bool anyChecked = false;
            bool anySubsetChecked = false;
            bool anyUnChecked = false;
            if (curNode == null)
                return false;
            // A node counts as a leaf only when its ids resolve to a sheet; a node that fails to
            // resolve is treated like a group.
            var uiSheet = GetSheetById(curNode.SheetId, curNode.SheetDocName);
            if (uiSheet?.Sheet != null)
            {
                return getter(curNode);
            }

            foreach (var child in curNode.Children)
            {
                bool? state = false;

                if (child != null)
                {
                    state = FixTreeNodesStates(child, getter, setter);
                }

                if (state == true)
                    anyChecked = true;
                else if (state == null)
                    anySubsetChecked = true;
                else
                    anyUnChecked = true;
            }
            if (anyChecked == true && !anySubsetChecked && !anyUnChecked)
            {
                setter(curNode, true);
                return true;
            }
            else if (anySubsetChecked || anyChecked)
            {
                setter(curNode, null);
                return null;
            }
            setter(curNode, false);
            return false;
        }

        /// <summary>
        /// Walks depth-first, children before the node itself. A node is matched first by its full
        /// SheetInfo and then by the integer-id form. Each match removes that entry from
        /// prevSelected, so one entry is used up per checked node.
        /// </summary>
        private void CheckRecursive(IEnumerable<SheetNode> items, ICollection<SheetInfo> prevSelected, Action<SheetNode, bool?> setter)
        {
            if (items == null)
                return;
            foreach (SheetNode node in items)
            {
                if (node == null)
                    continue;

                CheckRecursive(node.Children, prevSelected, setter);
                if (string.IsNullOrEmpty(node.SheetId))
                    continue;
                var uiSheet = GetSheetById(node.SheetId, node.SheetDocName);
                if (uiSheet?.Sheet == null)
                    continue;
                var itemId = uiSheet.Sheet.Id.IntegerValue;

                var itemSheet = new SheetInfo(uiSheet.Sheet);
                if (prevSelected.Contains(itemSheet))
                {
                    setter(node, true);
                    prevSelected.Remove(itemSheet);
                }
                else
                {
                    var id = new SheetInfo(itemId);
                    if (prevSelected.Contains(id))
                    {
                        setter(node, true);
                        prevSelected.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the tree for CategorySelected, building it only on the first visit since the last
        /// CollectUiSheetsAsync. A cached tree comes back with the checks it had when it was left.
        /// </summary>
        private void PopulateTree()
        {
            Sheets.Clear();

            var cat = CategorySelected;
            if (!_nodeTreesByCategories.TryGetValue(cat, out var root))
            {
                root = new SheetNode
                {
                    Text = PellaTia.Resources.Filter_All,
                    IsExpanded = true
                };
                if (IsSheetSetCategorySelected)
                {
                    PopulateTreeForSheetSets(root);
                }
                else
                {
                    PopulateTreeForSelectedCategory(root);
                }
                // Set after building, because the populate methods set the _sheetsCount that the
                // label shows.
                root.Text = GetFilterTextForAllSheets();
                _nodeTreesByCategories.Add(cat, root);
            }
            Sheets.Add(root);
        }

        private string GetFilterTextForAllSheets()
        {
            return string.Format(PellaTia.Resources.Filter_AllSheetsWithoutIgnored, _sheetsCount);
        }

        /// <summary>
        /// Lists the printable drawing sheets of the set named in CategorySelected, sorted by
        /// SheetsComparerByNumber. The root and all leaves have their checkboxes disabled and
        /// hidden. If no set has that name, root stays empty and _sheetsCount keeps its earlier
        /// value.
        /// </summary>
        private void PopulateTreeForSheetSets(SheetNode root)
        {
            var setName = CategorySelected.Substring(SheetSetPrefix.Length);
            var node = root;
            node.IsExpanded = true;
            node.IsCheckEnabled = false;
            node.DisplayCheck = false;
            var sheets_in_set = new HashSet<KeyValuePair<string, Document>>();
            var comparer = new SheetsComparerByNumber();
            foreach (ViewSheetSet sheetsSet in _allSheetSets)
            {
                if (setName != sheetsSet.Name)
                    continue;
                var sortedSheets = new List<SheetFromSet>();
                foreach (View view in sheetsSet.Views)
                {
                    if (view.ViewType != ViewType.DrawingSheet || !view.CanBePrinted)
                        continue;
                    // Item is the view taken from the set, and Sheet is the same element fetched
                    // as a ViewSheet. Sheet may be null, in which case the node text falls back to
                    // the view name.
                    var sheetElement = new SheetFromSet
                    {
                        Item = view,
                        Sheet = view.Document.GetElement(view.Id) as ViewSheet
                    };
                    sortedSheets.Add(sheetElement);
                }

                sortedSheets.Sort(comparer);
                foreach (var sheetElement in sortedSheets)
                {
                    var vsheet = sheetElement.Item;
                    var sheetView = sheetElement.Sheet;
                    var sh = new SheetNode
                    {
                        Text = sheetView?.UIName() ?? vsheet.Name,
                        SheetId = vsheet.UniqueId,
                        SheetDocName = vsheet.Document.GetDocName(),
                    };
                    sh.IsCheckEnabled = false;
                    sh.DisplayCheck = false;
                    sh.Parent.Add(node);
                    node.Children.Add(sh);
                    // A UniqueId and document pair that appears twice in one set is only logged;
                    // both nodes stay in the tree.
                    var key = new KeyValuePair<string, Document>(vsheet.UniqueId, vsheet.Document);
                    if (!sheets_in_set.Contains(key))
                    {
                        sheets_in_set.Add(key);
                    }
                    else
                    {
                        Log.Write("sheets_in_set.Contains(key)");
                    }
                }

                _sheetsCount = node.Children.Count;
                // Set names are taken as unique: only the first matching set is used.
                break;
            }
        }

        /// <summary>
        /// All and the sheet-number parameter give one flat sorted list. Any other filter gets one
        /// group per distinct value in sorted order, then a group under SheetCategoryValue.None's
        /// label for sheets without a value. Example: 10 sheets, with value A on 3, B on 4 and None
        /// on 2, and one sheet lacking the parameter. Sorted then holds 7, and 7 + 2 &lt; 10, so
        /// the None group gets those 2 plus the one without the parameter, 3 in all.
        /// </summary>
        private void PopulateTreeForSelectedCategory(SheetNode root)
        {
            _sheetsCount = _uiSheets.Count;
            var cat = CategorySelected;
            var isAll = cat == PellaTia.Resources.Filter_All;
            var isNumbers = cat == CommonUtils.RevitLabelSheetNumber;

            if (isAll || isNumbers)
            {
                // Sorts _uiSheets itself, so its order changes for every later reader.
                _uiSheets.Sort(_sheetsComparer);
                AddSheetNodes(root, null, _uiSheets);
                return;
            }
            var sortedSheets = _sheetsByCategories[cat];

            var cats = sortedSheets.Keys.ToList();
            cats.Sort();
            // None is taken out here so its group can be placed last rather than at its sort
            // position.
            var hasEmpty = cats.Remove(SheetCategoryValue.None);
            var sorted = new List<UiSheet>();
            foreach (var category in cats)
            {
                var sheets = sortedSheets[category];
                sheets.Sort(_sheetsComparer);
                AddSheetNodes(root, category.Value, sheets);
                sorted.AddRange(sheets);
            }
            if (sorted.Count < _sheetsCount)
            {
                List<UiSheet> emptySheets;
                if (hasEmpty)
                {
                    emptySheets = sortedSheets[SheetCategoryValue.None];
                    if (sorted.Count + emptySheets.Count < _sheetsCount)
                    {
                        sorted.AddRange(emptySheets);
                        // Sheets that never had this parameter join the None group.
                        emptySheets.AddRange(_uiSheets.Except(sorted));
                    }
                }
                else
                {
                    emptySheets = _uiSheets.Except(sorted).ToList();
                }

                emptySheets.Sort(_sheetsComparer);
                AddSheetNodes(root, SheetCategoryValue.None.Value, emptySheets);
            }
            // The value dictionary is emptied once its tree is cached in _nodeTreesByCategories;
            // the name key remains.
            sortedSheets.Clear();
        }

        /// <summary>
        /// Rebuilds RootVis from the tree in Sheets and syncs treeSelection with its checks.
        /// RootVis is named after CategorySelected and flagged Sheet_Set for set filters.
        /// SaveSelectedSheetsToExportParams stores it as sheetGroup, and InitCategory later reads
        /// its name to reselect the filter.
        /// </summary>
        private void UpdateSelectedNodesAndImageIds(ICollection<SheetInfo> treeSelection,
            ICollection<UiSheet> uiSheets = null)
        {
            RootVis = new VisGroup
            {
                type = VisGroup.GroupType.Actions,
                name = CategorySelected,
            };
            if (IsSheetSetCategorySelected)
            {
                RootVis.flags |= VisGroup.Flags.Sheet_Set;
            }

            UpdateSelectedNodesAndImageIdsRecursive(Sheets, RootVis, treeSelection, uiSheets);
        }
        
        /// <summary>
        /// Builds one VisGroup per node, recursing into children first. A leaf becomes a Sheet
        /// group with its element id as hash, flagged Selected when checked, but only for
        /// host-document sheets unless linked documents are on. Sibling flags fold into the parent.
        /// When all siblings share the same flags and none has children, the parent drops its child
        /// list; otherwise the parent gets the OR of their flags.
        /// </summary>
        private void UpdateSelectedNodesAndImageIdsRecursive(IEnumerable<SheetNode> items, VisGroup parentVis,
            ICollection<SheetInfo> treeSelection, ICollection<UiSheet> uiSheets = null)
        {
            if (items == null)
            {
                // A null child collection clears the whole selection list.
                treeSelection.Clear();
                return;
            }

            bool commonFlags = true;
            // All bits set marks that no sibling has been seen yet; the first node's flags replace
            // it.
            VisGroup.Flags commonFlagsValue = unchecked((VisGroup.Flags)(-1));
            bool hasChilds = false;
            foreach (SheetNode node in items)
            {
                if (node == null)
                    continue;

                var vis = new VisGroup
                {
                    name = node.Text
                };

                if (node.Children != null && node.Children.Count > 0)
                {
                    UpdateSelectedNodesAndImageIdsRecursive(node.Children, vis, treeSelection, uiSheets);
                }

                if (parentVis.childs == null)
                {
                    parentVis.childs = new List<VisGroup>();
                }
                parentVis.childs.Add(vis);

                if (!string.IsNullOrEmpty(node.SheetId))
                {
                    var uiSheet = GetSheetById(node.SheetId, node.SheetDocName, uiSheets);
                    // Removing each found sheet shrinks the caller's copy, which is only consulted
                    // if _sheetsMap has to be built.
                    uiSheets?.Remove(uiSheet);

                    if (uiSheet?.Sheet != null)
                    {
                        if (LinkedDocuments || UiDocument.Document.Equals(uiSheet.Sheet.Document))
                        {
                            vis.type = VisGroup.GroupType.Sheet;
                            // The integer element id, the same number
                            // SaveSelectedSheetsToExportParams writes into int_sheets.
                            vis.hash = (ulong)uiSheet.Sheet.Id.IntegerValue;

                            if (node.IsChecked == true)
                            {
                                vis.flags = VisGroup.Flags.Selected;
                            }

                            
                            var info = new SheetInfo(uiSheet.Sheet);
                            var id = new SheetInfo(uiSheet.Sheet.Id.IntegerValue);
                            itemSelected(node.IsChecked, info, id);
                        }
                    }
                }

                if (commonFlagsValue == unchecked((VisGroup.Flags)(-1)))
                {
                    commonFlagsValue = vis.flags;
                }
                else
                {
                    if (commonFlagsValue != vis.flags)
                    {
                        commonFlags = false;

                        if (vis.flags != unchecked((VisGroup.Flags)(-1)))
                        {
                            commonFlagsValue = commonFlagsValue | vis.flags;
                        }
                    }
                }

                if (vis.childs != null && vis.childs.Count > 0)
                {
                    hasChilds = true;
                }
            }

            // Uniform siblings without grandchildren collapse into the parent. For example, a
            // group whose sheets are all checked keeps no child list and carries Selected itself.
            if (commonFlags && !hasChilds)
            {
                parentVis.childs = null;
            }

            if (commonFlagsValue != unchecked((VisGroup.Flags)(-1)))
            {
                parentVis.flags |= commonFlagsValue;
            }

            // Syncs treeSelection with one leaf. An entry in either form is removed when the leaf
            // is unchecked. A checked leaf with no entry adds its full SheetInfo, so existing
            // integer-id entries are kept as they are rather than converted.
            void itemSelected(bool? itemChecked, in SheetInfo id, in SheetInfo id0)
            {
                bool value, value0;
                if (treeSelection.Contains(id))
                {
                    value = itemChecked == true;
                    if (value == false)
                    {
                        treeSelection.Remove(id);
                    }
                }
                else if (treeSelection.Contains(id0))
                {
                    value0 = itemChecked == true;
                    if (value0 == false)
                    {
                        treeSelection.Remove(id0);
                    }
                }
                else if (itemChecked == true)
                {
                    treeSelection.Add(id);
                }
            }
        }

        /// <summary>
        /// Looks up a sheet by UniqueId through _sheetsMap. The map is built on the first call from
        /// uiSheets, or from _uiSheets when uiSheets is null, and later calls ignore uiSheets. A
        /// null docName takes the first sheet with that UniqueId; otherwise the document names must
        /// match exactly.
        /// </summary>
        private UiSheet GetSheetById(string id, string docName, IEnumerable<UiSheet> uiSheets = null)
        {
            if (id == null)
                return null;
            if (uiSheets == null)
            {
                uiSheets = _uiSheets;
            }
            if (_sheetsMap == null)
            {
                _sheetsMap = new Dictionary<string, List<UiSheet>>();
                foreach (UiSheet uiSheet in uiSheets)
                {
                    if (uiSheet?.Sheet != null)
                    {
                        if (!_sheetsMap.TryGetValue(uiSheet.Sheet.UniqueId, out var list))
                        {
                            list = new List<UiSheet>();
                            _sheetsMap.Add(uiSheet.Sheet.UniqueId, list);
                        }
                        list.Add(uiSheet);
                    }
                }
            }
            if (_sheetsMap.TryGetValue(id, out var sheets))
            {
                foreach (UiSheet sheet in sheets)
                {
                    if (docName == null || docName == sheet.DocName)
                    {
                        return sheet;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Linear scan over _uiSheets by integer element id, with the same docName rule as the
        /// UniqueId overload.
        /// </summary>
        private UiSheet GetSheetById(int id, string docName)
        {
            foreach (UiSheet uiSheet in _uiSheets)
            {
                if (uiSheet?.Sheet != null)
                {
                    if (uiSheet.Sheet.Id.IntegerValue == id)
                    {
                        if (docName == null || docName == uiSheet.DocName)
                        {
                            return uiSheet;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lazily yields every sheet that does not belong to document. When linked documents are
        /// off, each yielded sheet is also removed from viewSheets, and iterating a copy keeps that
        /// removal from breaking the loop. Nothing happens until the result is enumerated.
        /// </summary>
        private static IEnumerable<ViewSheet> FillLinkedSheets(vim.ExportParams exportParams, Document document, List<ViewSheet> viewSheets)
        {
            var sheetList = new List<ViewSheet>(viewSheets);
            foreach (var viewSheet in sheetList)
            {
                if (exportParams.sheets_from_linked_docs && !viewSheet.Document.Equals(document))
                {
                    yield return viewSheet;
                }
                else if (!viewSheet.Document.Equals(document))
                {
                    viewSheets.Remove(viewSheet);
                    yield return viewSheet;
                }
            }
        }

        /// <summary>
        /// Runs when a node's check changes. With Shift held and the anchor sharing the node's
        /// single parent, every sibling between the two, both ends included, gets the clicked
        /// node's state, and the anchor stays where it is. Otherwise the node becomes the new
        /// anchor. For example, with the anchor at index 2 and a Shift-click that checks index 5,
        /// indices 2 through 5 become checked.
        /// </summary>
        private void CheckSheetNode(SheetNode node)
        {
            // A repeated event for the anchor itself does nothing.
            if (_lastCheckedNode == node)
                return;

            if (IsShiftKeyDown && _lastCheckedNode != null &&
                _lastCheckedNode.Parent.Count == node.Parent.Count &&
                node.Parent.Count == 1 && _lastCheckedNode.Parent[0] == node.Parent[0])
            {
                var parent = _lastCheckedNode.Parent[0];
                var child1Idx = parent.Children.IndexOf(_lastCheckedNode);
                var child2Idx = parent.Children.IndexOf(node);
                var newCheckedState = node.IsChecked == true;
                if (child1Idx < child2Idx)
                {
                    for (int i = child1Idx; i <= child2Idx; ++i)
                    {
                        parent.Children[i].IsChecked = newCheckedState;
                    }
                }
                else
                {
                    for (int i = child2Idx; i <= child1Idx; ++i)
                    {
                        parent.Children[i].IsChecked = newCheckedState;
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

        #region Evvirel
        /// <summary>
        /// Maps the saved export flags back to an index in PdfPrinters. Only the seven format bits
        /// are kept, so other flags do not affect the result. No format bit gives
        /// DefaultPrinterType, and a mix of several format bits matches no case, so it logs a
        /// warning and falls back to Fallback.
        /// </summary>
        public int SelectedIndexPrinter()
        {
            var type = ExportParams.exportFlags & (vim.ExportParams.ExportFlags.ExportPDF|vim.ExportParams.ExportFlags.Export_120_60_v1_4| vim.ExportParams.ExportFlags.Export_120_60_v1_5|vim.ExportParams.ExportFlags.Export_127_107_v1_8|
                                                        vim.ExportParams.ExportFlags.Export_120_107_v1_7 | vim.ExportParams.ExportFlags.Export_120_60_v1_7 | vim.ExportParams.ExportFlags.Export_120_60_v1_7_image);
            switch (type)
            {
                case vim.ExportParams.ExportFlags.None:
                    return FindIndexByExportTo(DefaultPrinterType);
                case vim.ExportParams.ExportFlags.ExportPDF:
                    return FindIndexByExportTo(PrinterType.Fallback);
                case vim.ExportParams.ExportFlags.Export_127_107_v1_8:
                    return FindIndexByExportTo(PrinterType.Microsoft);
                case vim.ExportParams.ExportFlags.Export_120_107_v1_7:
                    return FindIndexByExportTo(PrinterType.Adobe);
                case vim.ExportParams.ExportFlags.Export_120_60_v1_5:
                    return FindIndexByExportTo(PrinterType.Bluebeam);
                case vim.ExportParams.ExportFlags.Export_120_60_v1_4:
                    return FindIndexByExportTo(PrinterType.Nitro);
                case vim.ExportParams.ExportFlags.Export_120_60_v1_7_image:
                    return FindIndexByExportTo(PrinterType.BIM360);
                case vim.ExportParams.ExportFlags.Export_120_60_v1_7:
                    return FindIndexByExportTo(PrinterType.PDFill);
                default://непонятное значение.
                    Log.Warning($"SetupExportFormatTo : Unexpected exportFlags {ExportParams.exportFlags}");
                    return FindIndexByExportTo(PrinterType.Fallback);
            }
        }

        /// <summary>
        /// Index of the printer whose Name equals the type's description, or 0 when none does.
        /// </summary>
        private int FindIndexByExportTo(PrinterType type)
        {
            var desc = type.GetDescription();
            var names = _printersInfo.Select(p => p.Name).ToArray();
            for (var i = 0; i < names.Length; i++)
            {
                if (names[i] == desc)
                {
                    return i;
                }
            }

            return 0;
        }
        
        /// <summary>
        /// Makes vsheets the working list. When all_sheets is set, it rewrites int_sheets and
        /// int_sheets_doc_id from that list as parallel lists, with id and document index at the
        /// same position. It returns the selection list for the mode IsSheetSetUsed reports, filled
        /// from the export parameters only when fillSelection is true.
        /// </summary>
        private List<SheetInfo> PrepareSheetData(List<ViewSheet> vsheets, bool fillSelection)
        {
            ViewSheets = vsheets;
            if (_exportParams.all_sheets)
            {
                _exportParams.int_sheets = new List<int>(vsheets.Count);
                _exportParams.int_sheets_doc_id = new List<int>(vsheets.Count);
                foreach (ViewSheet sheet in vsheets)
                {
                    _exportParams.int_sheets.Add(sheet.Id.IntegerValue);
                    _exportParams.int_sheets_doc_id.Add(_exportParams.getOrAddDocIndex(sheet.Document.GetDocName()));
                }
            }

            var selection = SelectTreeSelection(_exportParams.IsSheetSetUsed());
            if (fillSelection)
            {
                _exportParams.FillTreeSelection(selection);
            }

            return selection;
        }

        /// <summary>
        /// Resets the sheet data for a changed sheet list without rebuilding the tree, then reads
        /// the shown tree's checks into the mode's list and rebuilds RootVis.
        /// </summary>
        private void UpdateTreeSelection(List<ViewSheet> sheets, bool fillSelection)
        {
            var selection = PrepareSheetData(sheets, fillSelection);
            UpdateSelectedNodesAndImageIds(selection);
        }

        /// <summary>
        /// Returns the list for the given mode, creating it on first use. A new parameter-filter
        /// list starts as a copy of the sheet-set list when one exists, while a new sheet-set list
        /// always starts empty.
        /// </summary>
        private List<SheetInfo> SelectTreeSelection(bool useSet)
        {
            List<SheetInfo> result;
            if (useSet)
            {
                if (TreeSelectionSet == null)
                {
                    TreeSelectionSet = new List<SheetInfo>();
                }

                result = TreeSelectionSet;
            }
            else
            {
                if (TreeSelection0 == null)
                {
                    if (TreeSelectionSet != null)
                    {
                        TreeSelection0 = new List<SheetInfo>(TreeSelectionSet);
                    }
                    else
                    {
                        TreeSelection0 = new List<SheetInfo>();
                    }
                }

                result = TreeSelection0;
            }

            return result;
        }
        
        public string HelpMessage()
        {
            return PellaTia.Resources.MethodsPrintHelp;
        }
        
        /// <summary>
        /// Writes the current result into exportParams: RootVis as sheetGroup, and the ids and
        /// document indices of ViewSheets as parallel lists. all_sheets is true only when the count
        /// matches the constructor's sheet count; for example, 40 sheets given and 40 saved gives
        /// true, while 39 gives false. An empty result stores null ids and false.
        /// </summary>
        public void SaveSelectedSheetsToExportParams(vim.ExportParams exportParams)
        {
            // int_sheets_doc_id must already exist, because it is cleared here and never created.
            exportParams.int_sheets_doc_id.Clear();
            exportParams.sheetGroup = RootVis;
            if (ViewSheets == null || ViewSheets.Count == 0)
            {
                exportParams.int_sheets = null;
                exportParams.all_sheets = false;
            }
            else
            {
                exportParams.int_sheets = new List<int>(ViewSheets.Count);
                foreach (ViewSheet sh in ViewSheets)
                {
                    exportParams.int_sheets.Add(sh.Id.IntegerValue);
                    exportParams.int_sheets_doc_id.Add(exportParams.getOrAddDocIndex(sh.Document.GetDocName()));
                }
                exportParams.all_sheets = _vsheetsCount == exportParams.int_sheets.Count;
            }
        }
        #endregion
    }
}
