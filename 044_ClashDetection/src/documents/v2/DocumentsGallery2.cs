/*
 * Mirrors the project's sheets as a folder tree built from each sheet's path, and shows it in a
 * table, a folder tree panel, a breadcrumb with back and forward history, and an info panel. Sheet
 * events from SheetsEventDispatcher go to HierarchyController, which edits the node tree and
 * raises OnHierarchyChanged once per batch. The gallery then rebuilds the tree view, prunes
 * history and refreshes the table. TablePresenter owns the selection, and each selection change
 * recomputes the toolbar state and both context menus. Awake builds and wires all helpers in
 * dependency order, and input reaches them through Consume in the order kept by FocusConsumer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppProfiler;
using iGUI;
using input2;
using input2.tools;
using services;
using Split;
using ui7;
using UnityEngine;
using UnityEngine.Pool;
using Gallery2DCustomSorting = Gallery2DCustomSorting;
using Object = UnityEngine.Object;
using ui6.pathView;
using ui6.treeView;
using UnityEngine.UI;
using static ui6.pathView.ElementPresenter;
using aux;
using application.logic;
using Localization;
using project.settings;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;


namespace documents.v2
{
    using dragNDrop;
    using filtering;
    using infoPanel;
    using issue.filter;
    using moveNodesPopup;
    using operations;
    using ui6;
    using ralveto;
    using MoveNodesPopup = moveNodesPopup.MoveNodesPopup;

    public partial class DocumentsGallery2 : MonoBehaviour, IToggleConsumer, IDocumentGalleryContext, DocumentsGallery2.INodesContainerContext, DocumentsGallery2.ITreeViewContext
    {
        /// <summary>
        /// Outcome of SelectItemFromGallery. IsSuccessful is false with a null Result when the pick
        /// was cancelled through the notification bar button or the cancellation token. It is true
        /// with the chosen node when OpenFile received a node with a sheet while the pick was
        /// pending.
        /// </summary>
        public class SelectDocumentResult
        {
            public bool IsSuccessful { get; private set; }
            public DocumentNode Result;
            /// <summary>
            /// Private, so results are created only through FailResult and SuccessfulResult, which
            /// pair the flag with a matching Result.
            /// </summary>
            private SelectDocumentResult(bool isSuccessful, DocumentNode result)
            {
                IsSuccessful = isSuccessful;
                Result = result;
            }

            public static SelectDocumentResult FailResult() => new SelectDocumentResult(false, null);
            public static SelectDocumentResult SuccessfulResult(DocumentNode result) => new SelectDocumentResult(true, result);
        }

        /// <summary>
        /// Evented flag for the Move To button and its context-menu entry. It is true only while
        /// the table has a selection and the wrapped canMoveNodes property, which is CanEdit2D in
        /// Awake, is true. OnChanged fires only when the combined value flips.
        /// </summary>
        public class MoveToButtonActiveProp : IGetEventedProperty<bool>
        {
            private bool value;
            private IGetEventedProperty<bool> canMoveNodes;
            private bool hasSelection;

            public bool Value
            {
                get => value;
                set
                {
                    if (this.value != value)
                    {
                        this.value = value;
                        OnChanged?.Invoke(this.value);
                    }
                }
            }
            public event Action<bool> OnChanged;

            public MoveToButtonActiveProp(IGetEventedProperty<bool> canMoveNodes)
            {
                this.canMoveNodes = canMoveNodes;
                // SetHandlerAndCall runs Refresh now as well as on every later change, so Value is
                // correct from construction. With no selection recorded yet, it starts false.
                canMoveNodes.SetHandlerAndCall(_ => Refresh());
            }

            /// <summary>
            /// Fed by SelectionChangedHandler with SelectedCount &gt; 0. Repeated calls with the
            /// same value skip the refresh and raise no event.
            /// </summary>
            public void SetHasSelection(bool value)
            {
                if (hasSelection != value)
                {
                    hasSelection = value;
                    Refresh();
                }
            }

            private void Refresh()
            {
                Value = hasSelection && canMoveNodes.Value;
            }
        }

        /// <summary>
        /// True when change operations are not globally disabled, a project is loaded, and that
        /// project does not disable 2D editing. The value starts false and is recomputed whenever
        /// Markers2 reports a permission or loaded-project change. It gates folder creation,
        /// import, move and drag-and-drop.
        /// </summary>
        public class CanEdit2D : IGetEventedProperty<bool>
        {
            private bool value;

            public bool Value
            {
                get => value;
                set
                {
                    if (this.value != value)
                    {
                        this.value = value;
                        OnChanged?.Invoke(this.value);
                    }
                }
            }
            public event Action<bool> OnChanged;

            public CanEdit2D()
            {
                Markers2.Instance.OnPermissionsChanged += Refresh;
                Markers2.Instance.OnLoadedProjectChanged += _ => Refresh();
            }

            private void Refresh()
            {
                // The conditions short-circuit left to right, so LoadedProject.Instance is checked
                // for null before isDisableEdit2d is called on it.
                Value = !LoadedProject.AllChangeOperationsDisabled()
                    && LoadedProject.Instance != null
                    && !LoadedProject.Instance.isDisableEdit2d();
            }
        }

        /// <summary>
        /// Keeps the UUIDs of sheets connected to a CDE and exposes whether there is at least one.
        /// CalculateContextMenuInfo reads it to decide whether the CDE refresh and detach entries
        /// are even considered. The set is rebuilt when the project changes and updated
        /// incrementally from sheet add, remove and change events.
        /// </summary>
        private class HasCDESheets : IGetEventedProperty<bool>
        {
            private readonly HashSet<string> cdeSheets = new HashSet<string>();

            private bool _value;

            public bool Value
            {
                get => _value;
                private set
                {
                    if (_value != value)
                    {
                        _value = value;
                        OnChanged?.Invoke(value);
                    }
                }
            }
            public event Action<bool> OnChanged;

            /// <summary>
            /// Must run once before the value means anything, and Awake calls it last. The set
            /// stays empty until a loaded-project event triggers the first full rescan.
            /// </summary>
            public void Init()
            {
                Markers2.Instance.OnLoadedProjectChanged += LoadedProjectChangedHandler;
                var dispatcher = SheetsEventDispatcher.Instance;
                dispatcher.OnAddedSheets += HandleAddedSheets;
                dispatcher.OnRemovedSheets += HandleRemovedSheets;
                dispatcher.OnChangedSheets += HandleChangedSheets;
            }

            /// <summary>
            /// A null project means the project closed, so the set and the flag are reset without
            /// scanning sheets. Any other project triggers a full rescan.
            /// </summary>
            private void LoadedProjectChangedHandler(Project project)
            {
                if (project == null)
                {
                    Value = false;
                    cdeSheets.Clear();
                    return;
                }

                FullRefresh();
            }

            /// <summary>
            /// Adds only connected sheets. Sheets already tracked collapse into one entry because
            /// cdeSheets is a HashSet.
            /// </summary>
            private void HandleAddedSheets(PooledReadonlySheetCollection data)
            {
                if (data.list.IsNullOrEmptyRO())
                    return;

                foreach (var sheet in data.list.Where(SheetsHelper.IsConnectedToCDE))
                    cdeSheets.Add(sheet.UUID);

                RefreshValue();
            }

            private void HandleRemovedSheets(PooledReadonlySheetCollection data)
            {
                // Every change path ends in RefreshValue, except the close path, which clears both
                // together. So a false Value means the set is empty, and removals cannot change
                // anything.
                if (!Value)
                    return;
                
                if (data.list.IsNullOrEmptyRO())
                    return;

                foreach (var sheet in data.list)
                    cdeSheets.Remove(sheet.UUID);

                RefreshValue();
            }

            /// <summary>
            /// Each changed sheet is checked again. A sheet detached from its CDE leaves the set,
            /// and a newly connected one enters it, so Value follows connection changes without a
            /// full rescan.
            /// </summary>
            private void HandleChangedSheets(PooledReadonlySheetCollection data)
            {
                if (data.list.IsNullOrEmptyRO())
                    return;

                foreach (var sheet in data.list)
                {
                    if (sheet.IsConnectedToCDE())
                        cdeSheets.Add(sheet.UUID);
                    else
                        cdeSheets.Remove(sheet.UUID);
                }

                RefreshValue();
            }

            private void FullRefresh()
            {
                cdeSheets.Clear();

                // The pooled list of all current sheets is returned to its pool when the using
                // block ends, before RefreshValue runs.
                using (SheetsHelper.GetSheetsPooled(out var sheets))
                {
                    foreach (var sheet in sheets.Where(SheetsHelper.IsConnectedToCDE))
                        cdeSheets.Add(sheet.UUID);
                }
                RefreshValue();
            }

            private void RefreshValue()
            {
                Value = cdeSheets.Count > 0;
            }
        }

        /// <summary>
        /// Upper bound on sheets per dispatcher event for node-by-node updates. Larger batches call
        /// HierarchyController.FullRefresh instead. For example, 1000 removed sheets are deleted
        /// one by one, while 1001 cause a full rescan of the tree.
        /// </summary>
        public const int SHEETS_MAX_FOR_GRANULAR_REFRESH = 1000;

        /// <summary>
        /// Localized caption for the hierarchy's root node, looked up again on every read.
        /// </summary>
        public static string RootFolderName => "DocumentsGallery.RootFolderName".LocalizeString();

        [SerializeField]
        private DocumentsGallery2View view;

        private BoolGestureBlocker popupsGesturesBlocker;

        private HierarchyController hierarchyController;
        private TablePresenter tablePresenter;
        private TableViewModel tableViewModel;
        private PathViewConnector pathBuilder;
        private TreeViewPanel treeViewPanel;
        private DragNDropController dragNDropController;
        private CanEdit2D canEdit2D;
        private CanEditTags canEditTags;
        private DocumentsGalleryGesturesHandler panelsGestureHandler;
        /// <summary>
        /// Non-null only while SelectItemFromGallery is waiting for a pick. OpenFile then completes
        /// this source with the node instead of opening the sheet.
        /// </summary>
        private TaskCompletionSource<SelectDocumentResult> customClickHandlerTask;
        private SheetFilterPanelPresenter filterPanel;
        private PopupsContainer popupsContainer;
        private MoveToButtonActiveProp moveToButtonActive;
        /// <summary>
        /// Both menu lists are rebuilt by RefreshContextMenuOptions. The right-click list and the
        /// More button list share most entries, but each also has entries the other lacks.
        /// </summary>
        private List<DropdownOptions> rightClickContextMenuOptions;
        private List<DropdownOptions> moreButtonContextMenuOptions;
        /// <summary>
        /// Set in OnDestroy so that HandleClosedSheets ignores sheet-closed events arriving after
        /// the component is destroyed.
        /// </summary>
        private bool destroyed;
        /// <summary>
        /// Debounce flag for issue counts. UpdateIssuesCounter raises it and restarts the
        /// countdown, and Update performs the recount once the countdown drops below zero.
        /// </summary>
        private bool updateIssuesCounter;
        /// <summary>
        /// Source of truth for visibility. Its handler in Awake enables the canvas and the
        /// sub-views and closes popups on hide. ProcessStateChanging sets it from the active
        /// screen.
        /// </summary>
        private EventedProperty<bool> isVisible = new EventedProperty<bool>(false);
        private readonly HasCDESheets hasCdeSheets = new HasCDESheets();
        private DocumentsInfoPanel infoPanel = new DocumentsInfoPanel();
        private readonly BrowserKeysConsumer browserKeysConsumer = new BrowserKeysConsumer();

        /// <summary>
        /// Handed to the table presenter. It is switched to false while SelectItemFromGallery waits
        /// for a pick and back to true afterwards.
        /// </summary>
        private IEventedProperty<bool> needEnableMultipleOverlays = new EventedProperty<bool>(true);

        /// <summary>
        /// Shared filter singleton. The gallery, the path connector and TablePresenter all read
        /// filter state from it.
        /// </summary>
        private static SheetFilterCore filterCore => SheetFilterCore.Instance;

        /// <summary>
        /// Debounce window and remaining time, in seconds. Both start at one second.
        /// </summary>
        private float updateIssuesCounterTime = 1f;
        private float updateIssuesCounterTimeLeft = 1f;

        public IGetEventedProperty<bool> NeedEnableMultipleOverlays => needEnableMultipleOverlays;

        /// <summary>
        /// Input consumers that each receive input whenever they are active. The list is filled by
        /// InitAddConsumers.
        /// </summary>
        private List<IToggleConsumer> addConsumers;
        
        /// <summary>
        /// The tree panel and the table, kept in focus order. Consume passes input only to the
        /// first active one, and FocusConsumer moves a consumer to the front.
        /// </summary>
        private List<IToggleConsumer> interactableConsumers;

        private List<TriggerData> triggers;

        /// <summary>
        /// Reads the canvas directly, while IsActive reads the isVisible property that drives the
        /// canvas. The two agree once the property handler has run.
        /// </summary>
        public bool IsVisible => view.Canvas.enabled;
        public SheetFilterCore FilterCore => filterCore;

        /// <summary>
        /// Export needs a standalone PC build, import from file needs a standalone build, and
        /// import from docs needs a loaded cloud project. Each is read anew on access.
        /// </summary>
        private bool isExportAvailable => RuntimePropertiesShared.IsPcStandalone.Value;
        private bool isImportFromFileAvailable => RuntimePropertiesShared.IsStandalone.Value;
        private bool isImportFromDocsAvailable => RuntimePropertiesShared.Instance.IsLoadedCloudProject.Value;

        /// <summary>
        /// Builds every helper and wires the events. Order matters here. tablePresenter must exist
        /// before HierarchyController, because node click events are bound to its handlers. The
        /// path connector and tree panel need the hierarchy's root. InitHotkeys needs both the tree
        /// panel and the table. The first OpenFolder on the root runs only after all parts exist.
        /// </summary>
        private void Awake()
        {
            tableViewModel = new TableViewModel();
            rightClickContextMenuOptions = new List<DropdownOptions>();
            moreButtonContextMenuOptions = new List<DropdownOptions>();

            // Each popup is registered with its close action, so the CloseAll call on hide can
            // shut whichever is open.
            popupsContainer = new PopupsContainer();
            popupsContainer.Register(view.MoveNodesPopup, view.MoveNodesPopup.VisibleProp, () => view.MoveNodesPopup.Close());
            popupsContainer.Register(view.RenamePopup, view.RenamePopup.VisibleProp, () => view.RenamePopup.Close());
            popupsContainer.Register(view.EditTagsPopup, view.EditTagsPopup.VisibleProp, () => view.EditTagsPopup.Close());
            popupsContainer.Register(view.OperationResultsPopup, view.OperationResultsPopup.VisibleProp, () => view.OperationResultsPopup.Close());
            // The detach popup singleton may not exist yet, so it is registered whenever it
            // becomes available. It is registered with a null view, plus its visibility property
            // and a cancel-close action.
            Singleton<DetachSheetsFromDocsPopup>.GetOrWait(detachPopup =>
            {
                popupsContainer.Register(null, detachPopup.VisibilityProp, () => detachPopup.CloseWithCancel());
            });

            panelsGestureHandler = new DocumentsGalleryGesturesHandler(
                view.PanelsContainer,
                view.TreeViewContainer.Container.GetComponent<LayoutElement>(),
                view.TreeViewPanelRightBorder,
                view.InfoPanelContainer.Container);

            tablePresenter = new TablePresenter(this, tableViewModel, view.TableView, view.TableView.DragArea, view.ApplySortingPopup, NeedEnableMultipleOverlays);
            canEdit2D = new CanEdit2D();

            // Runs immediately and on every change in edit rights, keeping the Import toggle and
            // the New Folder button in step with CanEdit2D.
            canEdit2D.SetHandlerAndCall(value =>
            {
                RefreshImportButtonInteractable();
                view.Toolbar.NewFolderBtn.SetIsInteractable(value);
            });

            filterCore.OnFilterValueChanged += HandleOnFilterChanged;
            filterPanel = new SheetFilterPanelPresenter(view.FilterPanelView, filterCore);
            view.FilterPanelView.Init(true);

            canEditTags = new CanEditTags();
            canEditTags.Init();

            // The notification bar button cancels a pending pick. With no pick pending, the call
            // does nothing.
            view.NotificationBar.Button.onClick.AddListener(() => { SetFailCustomClickHandlerTask(); });

            // Seeds the property from the canvas as set up in the scene. The handler then applies
            // that state to every sub-view.
            isVisible.Value = view.Canvas.enabled;
            isVisible.SetHandlerAndCall(value =>
            {
                view.Canvas.enabled = value;
                view.ToolbarWithPath.SetIsActive(value);
                tablePresenter.IsActive = value;
                view.TreeView.IsActive = value;
                view.GestureSystem.SetActive(value);
                if (!value)
                    popupsContainer.CloseAll();
            });

            // Starts with a comparer built from null conditions. ResortDocuments replaces it when
            // the project or the stored sorting rules change.
            hierarchyController = new HierarchyController(new global::Gallery2DCustomSorting(null), view.NodeViewPrefab);
            hierarchyController.OnHierarchyChanged += HierarchyChangedHandler;
            hierarchyController.OnOpenContextMenuRequested += OpenRightClickContextMenu;
            // Plain node clicks and checkbox clicks go to the table's selection logic. Open clicks
            // first give the table input focus, then navigate or open the sheet.
            hierarchyController.OnFolderClicked += tablePresenter.NodeClickedHandler;
            hierarchyController.OnFolderOpenClicked += folder =>
            {
                FocusConsumer(tablePresenter);
                OpenFolder(folder, true);
            };
            hierarchyController.OnFolderCheckboxClicked += tablePresenter.NodeCheckboxClickedHandler;
            hierarchyController.OnFileClicked += tablePresenter.NodeClickedHandler;
            hierarchyController.OnFileCheckboxClicked += tablePresenter.NodeCheckboxClickedHandler;
            hierarchyController.OnFileOpenClicked += file =>
            {
                FocusConsumer(tablePresenter);
                OpenFile(file);
            };
            hierarchyController.OnHasOverlayButtonClicked += TryOpenNodeOverlay;
            
            // Breadcrumb and history work against the same root node the hierarchy owns. Its
            // navigation requests come back through OpenFolder.
            pathBuilder = new PathViewConnector(view.ToolbarWithPath, hierarchyController.RootFolder, filterCore);
            pathBuilder.OnOpenFolderRequested += OpenFolder;

            treeViewPanel = new TreeViewPanel(view.TreeViewContainer, view.TreeView,
                hierarchyController.RootFolder, this, true, panelsGestureHandler);
            treeViewPanel.LinkWithToggle(view.Toolbar.TreeViewPanelToggle);
            tablePresenter.OnSelectionChanged += SelectionChangedHandler;

            infoPanel.Init(view.InfoPanelView, view.InfoPanelContainer, view.Toolbar.InfoPanelToggle, true, canEditTags, OpenFile, view.EditTagsPopup);
            infoPanel.IsVisible.SetHandlerAndCall(a => panelsGestureHandler.OnRightPanelActiveChanged());

            var dispatcher = SheetsEventDispatcher.Instance;
            dispatcher.OnAddedSheets += HandleAddedSheets;
            dispatcher.OnRemovedSheets += HandleRemovedSheets;
            dispatcher.OnChangedSheets += HandleChangedSheets;
            dispatcher.OnChangedSheetsBody += ReloadDocsDate;
            dispatcher.OnClosedSheets += HandleClosedSheets;
            // A project property change can affect what every node shows, so all nodes reload
            // their data and repaint.
            LoadedProject.OnProjectPropertiesWereChanged += _ =>
            {
                hierarchyController.RootFolder.RunAction(n =>
                {
                    n.RefreshData();
                    n.RefreshView();
                });
            };
            // On a project switch or close, this applies the stored sorting and resets the filter
            // panel for the project. It also clears cached CDE dates, expands the tree root and
            // stops any pending date-sort wait. Nodes reload their data only when a project is
            // loaded.
            Markers2.Instance.OnLoadedProjectChanged += currentProject =>
            {
                ResortDocuments();
                filterPanel.LoadedProjectChangedHandler(currentProject);
                SheetCDEDate.Loader.Instance.ClearOnProjectClose_Silent();
                treeViewPanel.ExpandRootFolder();
                tablePresenter.ProjectClosedHandler();
                if (currentProject != null)
                    hierarchyController.RootFolder.RunAction(node =>
                    {
                        node.RefreshData();
                        node.RefreshView();
                    });
            };
            // Fresh CDE dates reach every node and the info panel, which shows dates for the
            // selection.
            SheetCDEDate.Loader.Instance.OnChanged += () =>
            {
                hierarchyController.RootFolder.RunAction(n => n.CdeDataChanged());
                RefreshInfo();
            };
            VisualTabModelImpl.Instance.OnModelWasChanged += ResortDocuments;
            var markers2 = Markers2.Instance;
            // Each issue or notification change only restarts the debounce. The recount itself
            // happens later in Update.
            markers2.OnNotifiactionsChanged += _ => UpdateIssuesCounter();
            markers2.OnMarkersAdded += _ => UpdateIssuesCounter();
            markers2.OnMarkersChanged += (_, _) => UpdateIssuesCounter();
            markers2.OnMarkersDeleted += _ => UpdateIssuesCounter();

            LocalizationImpl.Instance.OnLanguageWasChanged += () =>
            {
                treeViewPanel.RefreshLocalization();
                filterPanel.RefreshLocalization();
            };

            // Drag and drop is gated by CanEdit2D. A drop runs the same move operation as the Move
            // To popup, recorded with drag-and-drop statistics.
            dragNDropController = new DragNDropController(view.DragView, view.DropStroke, canEdit2D);
            dragNDropController.OnMoveNodesRequested += (draggedNodes, dropNode) =>
            {
                var stats = StatisticController.StatsMoveBuilder.CreateFromDragAndDrop();
                MoveNodesToFolder(draggedNodes, dropNode, stats);
            }; 
            // Both the table and the tree panel are drop targets. Only the table can start a drag,
            // because TreeViewPanel.CanStartDrag returns false.
            dragNDropController.AddHandler(tablePresenter);
            dragNDropController.AddHandler(treeViewPanel);

            // The handler list is built once and handed to the gesture system. It holds the table
            // view's own handlers, drag and drop, panel resizing, the popup blocker and the GUI
            // handler.
            popupsGesturesBlocker = new BoolGestureBlocker(iGUIHelper.hasVisiblePopup);
            {
                var gestureHandlers = new List<IGestureHandler2>();
                gestureHandlers.Add(new HoverNoneHandler());
                gestureHandlers.AddRange(view.TableView.GetGestureHandlers());
                gestureHandlers.Add(dragNDropController);
                gestureHandlers.Add(panelsGestureHandler);
                gestureHandlers.Add(popupsGesturesBlocker);
                gestureHandlers.Add(view.GuiGesturesHandler);
                view.GestureSystem.Refresh(gestureHandlers);
            }

            InitHotkeys();
            InitAddConsumers();
            // Registers the gallery as main input logic, after which Consume receives input.
            Input2.Instance.RegisterMainLogic(this);

            FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;

            view.Toolbar.MoveToBtn.OnClicked += () => MoveToButtonClickHandler(StatisticController.EnterPoint.Toolbar);
            moveToButtonActive = new MoveToButtonActiveProp(canEdit2D);
            moveToButtonActive.SetHandlerAndCall(value => view.Toolbar.MoveToBtn.SetIsInteractable(value));

            // SetupMoreButtonContextMenu only puts the current list into the shared dropdown. The
            // list itself is built by RefreshContextMenuOptions.
            SetupDropdown(view.Toolbar.MoreToggle, view.ContextMenu, SetupMoreButtonContextMenu);

            SetupExportMenu();
            SetupImportMenu();

            view.Toolbar.NewFolderBtn.OnClicked += () => CreateFolderButtonClickHandler(StatisticController.EnterPoint.Toolbar);

            // Opens the root without scrolling and with history on, so the root becomes the first
            // history entry.
            OpenFolder(hierarchyController.RootFolder, true, false);

            // Folders created from inside the Move popup use the default new-folder text, made
            // unique among the parent's subfolders. They are handed back to the popup unless
            // creation returned null.
            view.MoveNodesPopup.OnCreateFolderRequested += req =>
            {
                var folder = CreateFolder(req.Parent, UserText.DocumentsGalleryNewFolder);
                if (folder != null)
                    req.SetCreatedFolder(folder);
            };
            view.MoveNodesPopup.OnChangeFolderNameRequest += ChangeFolderName;

            Markers2.Instance.OnPermissionsChanged += OnUserRightsChangedHandler;
            // Starts the table header in the empty selection state before any folder content
            // arrives.
            view.TableView.RefreshSelection(0, CheckboxStatesEnum.None);
            hasCdeSheets.Init();
        }

        /// <summary>
        /// Skipped while hidden, so the issue-count countdown pauses until the gallery is shown
        /// again.
        /// </summary>
        private void Update()
        {
            if (!IsActive)
                return;


            panelsGestureHandler.Tick();
            dragNDropController.Tick();
            filterPanel.Tick();
            
            if (updateIssuesCounter)
            {
                // The countdown restarts on every UpdateIssuesCounter call, so the recount happens
                // one second after the last change. For example, changes at 0 s and 0.6 s of
                // visible time give a recount at about 1.6 s.
                updateIssuesCounterTimeLeft -= Time.deltaTime;
                if (updateIssuesCounterTimeLeft < 0)
                {
                    updateIssuesCounterTimeLeft = updateIssuesCounterTime;
                    updateIssuesCounter = false;
                    Sheet2IssuesCountCache.Refresh();

                    // Pushes fresh per-sheet issue counts into the tree, then repaints every node.
                    // The info panel is refreshed only if some node is selected, since it shows
                    // the selection.
                    hierarchyController.RootFolder.UpdateNotifications(Sheet2IssuesCountCache.sheet2IssueCount);

                    bool refreshInfo = false;
                    hierarchyController.RootFolder.RunAction(t =>
                    {
                        t.RefreshView();
                        if (t.IsSelected)
                            refreshInfo = true;
                    });
                    if (refreshInfo)
                    {
                        RefreshInfo();
                    }
                }
            }
        }

        /// <summary>
        /// Used to step through sheets in the table's current display order. See
        /// FindAdjacentFileNode.
        /// </summary>
        public DocumentFileNode FindNextFile(ralveto.Project.Sheet sheet)
        {
            return tablePresenter.FindAdjacentFileNode(sheet, true);
        }

        public DocumentFileNode FindPreviousFile(ralveto.Project.Sheet sheet)
        {
            return tablePresenter.FindAdjacentFileNode(sheet, false);
        }

        /// <summary>
        /// After an import, this clears filters and shows where the sheets landed. Each distinct
        /// containing folder is selected and expanded in the tree, and the table opens the folder
        /// of the first sheet. Sheets whose folder cannot be found are ignored. With no sheets at
        /// all, the fallback path is opened instead, but only if it names a folder.
        /// </summary>
        public void HandleSheetsImport(List<ralveto.Project.Sheet> sheets, List<string> fallbackPath)
        {
            if (!sheets.IsNullOrEmpty())
            {
                filterPanel.ResetFilters(true);

                var importedFolders = sheets
                    .Select(hierarchyController.FindFolderBySheetPath)
                    .Where(f => f != null)
                    .ToList();

                if (importedFolders.IsNullOrEmpty())
                    return;

                // ToHashSet avoids visiting the same folder twice when several sheets share it.
                // The final OpenFolder reselects the first folder in the tree.
                foreach (var folder in importedFolders.ToHashSet())
                    treeViewPanel.SelectNodeAndExpandPath(folder, true);
                OpenFolder(importedFolders[0], true, true);
            }
            else
            {
                var treeNode = hierarchyController.FindNodeByPath(fallbackPath);
                if (treeNode is DocumentFolderNode folder)
                {
                    OpenFolder(folder, true);
                    treeViewPanel.SelectNodeAndExpandPath(treeNode, true);
                }
            }
        }

        /// <summary>
        /// Navigates to the folder matching the sheet's path and selects the sheet there. A sheet
        /// not found at its path location leaves only the filter reset. SetLastInteracted anchors
        /// later arrow-key and shift-click selection on this row.
        /// </summary>
        public void OpenPathsAndSelect(ralveto.Project.Sheet sheet)
        {
            if (sheet == null)
                return;

            filterPanel.ResetFilters(true);
            DocumentFileNode docNode = hierarchyController.FindSheetByUUIDAtPathLocation(sheet);
            if (docNode != null)
            {
                OpenFolder(docNode.Parent, true, false);
                tablePresenter.SelectItem(docNode, false);
                tablePresenter.FocusOnItem(docNode);
                tablePresenter.SetLastInteracted(docNode);
            }
        }

        /// <summary>
        /// With a filter active, this stays in the filtered list and selects the sheet only if that
        /// list shows it unfiltered; otherwise the selection is cleared. Without a filter, it
        /// navigates to the sheet's folder.
        /// </summary>
        public void TryToSelectElementAndScrollTo(ralveto.Project.Sheet sheet)
        {
            if (filterCore.IsActive)
            {
                var documentNode = tableViewModel.Nodes.Find(n => n.Sheet == sheet);
                if (documentNode != null && !documentNode.isFiltered)
                {
                    tablePresenter.SelectItem(documentNode, false);
                    view.TableView.FocusOnElement(documentNode);
                }
                else
                {
                    tablePresenter.ClearSelection();
                }
            }
            else
            {
                OpenPathsAndSelect(sheet);
            }
        }

        /// <summary>
        /// Shorthand that always scrolls the table back to the top.
        /// </summary>
        public void OpenFolder(DocumentFolderNode node, bool updateHistory) => OpenFolder(node, updateHistory, true);

        public DocumentFolderNode GetCurrentFolder() => tablePresenter.CurrentFolder;

        /// <summary>
        /// The table is refreshed first, because the breadcrumb and the tree read
        /// tablePresenter.CurrentFolder afterwards. History is recorded only when asked, so back
        /// and forward moves do not add entries. Filters are reset on every navigation.
        /// </summary>
        public void OpenFolder(DocumentFolderNode node, bool updateHistory, bool scrollToTop)
        {
            tablePresenter.RefreshByFolder(node);
            pathBuilder.RefreshByFolder(tablePresenter.CurrentFolder);

            if (updateHistory)
                pathBuilder.HistoryAddNode(node);

            treeViewPanel.SelectNodeAndExpandPath(tablePresenter.CurrentFolder);

            filterPanel.ResetFilters(true);
            if (scrollToTop)
                view.TableView.ScrollToTop();
        }

        public void OpenRoot()
        {
            OpenFolder(hierarchyController.RootFolder, true, false);
        }

        /// <summary>
        /// Turns the gallery into a picker: the next node with a sheet passed to OpenFile completes
        /// the wait instead of opening. The notification bar button or the cancellation token
        /// completes it as a failure. Multiple overlays are disabled for the duration. The field is
        /// reset to null after the await, so later OpenFile calls open sheets again.
        /// </summary>
        public async Task<SelectDocumentResult> SelectItemFromGallery(CancellationToken cancellationToken)
        {
            customClickHandlerTask = new TaskCompletionSource<SelectDocumentResult>();
            needEnableMultipleOverlays.Value = false;
            // The registration lives until the method returns, so cancelling the token during the
            // wait reports a failure result.
            using var tokenRegistration = cancellationToken.Register(SetFailCustomClickHandlerTask);
            var result = await customClickHandlerTask.Task;
            customClickHandlerTask = null;
            needEnableMultipleOverlays.Value = true;
            return result;
        }

        public void ActiveNotificationBar(string localizedString)
        {
            view.NotificationBar.Text.text = localizedString;
            view.NotificationBar.Root.gameObject.SetActive(true);
        }

        public void DisActiveNotificationBar()
        {
            view.NotificationBar.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Does nothing when no pick is pending.
        /// </summary>
        private void SetFailCustomClickHandlerTask()
        {
            customClickHandlerTask?.SetResult(SelectDocumentResult.FailResult());
        }

        /// <summary>
        /// Nodes without a sheet, such as folders, are ignored. During a pick the node is handed to
        /// the waiter. Otherwise the sheet opens full-screen in the last used mode.
        /// </summary>
        public void OpenFile(DocumentNode node)
        {
            if (node.Sheet != null)
            {
                if (customClickHandlerTask != null)
                {
                    customClickHandlerTask.SetResult(SelectDocumentResult.SuccessfulResult(node));
                    return;
                }

                var sheetOpenData = new SheetOpenData(node.Sheet.UUID, SheetFullscreenLogic.lastModeType);
                SheetFullscreenLogic.Instance.Open(sheetOpenData);
            }
        }

        /// <summary>
        /// Records the statistic and makes the name unique among the parent's child folders only,
        /// so a file with the same name does not count. It then creates the node, which raises a
        /// hierarchy change.
        /// </summary>
        public DocumentFolderNode CreateFolder(DocumentFolderNode parent, string folderName)
        {
            Statistics.AddStat(vim.StatActionType.AddNewFolder);

            var folderNameGenerated = GetUniqueNameBetweenChildFolders(folderName, parent, exclude: null);
            return hierarchyController.CreateFolder(folderNameGenerated, parent);
        }

        /// <summary>
        /// Empty names and unchanged names are ignored. The folder itself is excluded from the
        /// clash check, so its own current name is not treated as a sibling. After renaming, the
        /// row, the info panel and the tree are repainted, and the tree's element width is
        /// recomputed for the new text.
        /// </summary>
        public void ChangeFolderName(DocumentNode folder, string name)
        {
            if (string.IsNullOrEmpty(name) || folder.Name == name)
                return;

            name = GetUniqueNameBetweenChildFolders(name, folder.Parent, exclude: folder);

            folder.SetName(name, true);
            folder.RefreshView();
            RefreshInfo();
            view.TreeView.RefreshPresentersView();
            view.TreeView.RefreshElementsMaxWidth();
        }

        /// <summary>
        /// The number is the sheet's name and must be unique across every other sheet in the
        /// project, not just in this folder. An empty number leaves the name unchanged, while the
        /// title is always written. The node is then filtered again so an active filter reflects
        /// the new text, and the list is marked dirty to redraw.
        /// </summary>
        public void ChangeSheetNumberAndTitle(DocumentNode node, string number, string title)
        {
            if (!string.IsNullOrEmpty(number))
            {
                var uniqName = GetUniqueNameBetweenOtherDocs(number, node.Sheet);
                node.SetName(uniqName, true);
            }

            node.Sheet.SetDescription(title);

            node.RefreshData();
            DoFilter(node);
            node.RefreshView();
            view.TableView.ListBuilder.SetDirty();
        }

        /// <summary>
        /// Collects the names of all sheets except doc itself, matched by UUID, and lets
        /// DocumentHelperShared.GenerateNewName pick a free name against them.
        /// </summary>
        private string GetUniqueNameBetweenOtherDocs(string name, ralveto.Project.Document doc)
        {
            using var _ = SheetsHelper.GetSheetsPooled(out var sheets);
            var otherDocs = sheets.Where(s => s.UUID != doc.UUID).Select(s => s.Name()).ToList();

            return DocumentHelperShared.GenerateNewName(name, otherDocs);
        }

        /// <summary>
        /// Shared by drag and drop and the Move To popup. The operation reports to the results
        /// popup and performs the move through HierarchyController.MoveNodes.
        /// </summary>
        private void MoveNodesToFolder(IReadOnlyCollection<DocumentNode> nodes, DocumentFolderNode folder, StatisticController.StatsMoveBuilder stats)
        {
            new MoveNodesOperation(nodes, folder, view.OperationResultsPopup, hierarchyController.MoveNodes, stats)
                .Run();
        }

        /// <summary>
        /// When the tree is still empty, sheets are added without existence checks since nothing
        /// can be duplicated, and the method returns before the CDE date reload and filter refresh.
        /// Otherwise, batches above SHEETS_MAX_FOR_GRANULAR_REFRESH rebuild the tree, and smaller
        /// ones are added with duplicate checks.
        /// </summary>
        private void HandleAddedSheets(PooledReadonlySheetCollection addedSheets)
        {
            if (addedSheets.list.Count > 0)
            {
                using var log = LogStopwatch.New($"2DGallery handle added sheets: {addedSheets.list.Count}");

                if (hierarchyController.RootFolder.Children.IsNullOrEmpty())
                {
                    hierarchyController.AddDocuments(addedSheets.list, false);
                    return;
                }

                if (addedSheets.list.Count > SHEETS_MAX_FOR_GRANULAR_REFRESH)
                    hierarchyController.FullRefresh();
                else
                    hierarchyController.AddDocuments(addedSheets.list, true);
                ReloadDocsDate(addedSheets);
                filterPanel.RefreshSheetsWithoutFtsObs();
            }
        }

        /// <summary>
        /// Small batches delete only nodes found at each sheet's path location. Larger ones rebuild
        /// the tree, which also removes nodes left elsewhere.
        /// </summary>
        private void HandleRemovedSheets(PooledReadonlySheetCollection sheets)
        {
            if (sheets.list.Count > 0)
            {
                using var log = LogStopwatch.New($"2DGallery handle remove sheets: {sheets.list.Count}");

                if (sheets.list.Count > SHEETS_MAX_FOR_GRANULAR_REFRESH)
                    hierarchyController.FullRefresh();
                else
                    hierarchyController.DeleteSheets(sheets.list);

                filterPanel.RefreshSheetsWithoutFtsObs();
            }
        }

        /// <summary>
        /// For batches up to the limit, each live sheet is looked up in the folder its path points
        /// to. If it is not there but exists elsewhere, its path changed: the stale node is removed
        /// locally and the sheet is queued for re-adding. If it is found in place, its data is
        /// refreshed and filtered again. Removed sheets just lose their node.
        /// </summary>
        private void HandleChangedSheets(PooledReadonlySheetCollection sheets)
        {
            void tryRefreshSelection()
            {
                tablePresenter.UnselectByCondition(node => node.isFiltered);
            }

            if (sheets.list.Count > 0)
            {
                using var log = LogStopwatch.New($"2DGallery handle changed sheets: {sheets.list.Count}");

                bool needRefreshSelection = false;

                if (sheets.list.Count > SHEETS_MAX_FOR_GRANULAR_REFRESH)
                {
                    hierarchyController.FullRefresh();
                }
                else
                {
                    // Pooled list of moved sheets. They are added again after the loop without
                    // duplicate checks, because their old nodes were just deleted.
                    using var _ = ListPool<ralveto.Project.Sheet>.Get(out var notFoundList);
                    foreach (var sheet in sheets.list)
                    {
                        if (!sheet.removed)
                        {
                            var fileNode = hierarchyController.FindSheetByUUIDAtPathLocation(sheet);
                            if (fileNode == null)
                            {
                                var foundFileNode = hierarchyController.RootFolder.FindByUUID(sheet);
                                if (foundFileNode != null)
                                {
                                    hierarchyController.DeleteNode(foundFileNode, localOnly: true);
                                    notFoundList.Add(sheet);
                                }
                            }
                            else
                            {
                                hierarchyController.RefreshSheetData(fileNode);
                                // DoFilter reports whether the filtered flag flipped. Only then
                                // does the list need redrawing, and a selected node that just
                                // became filtered out must be unselected after the loop.
                                if (DoFilter(fileNode))
                                {
                                    if (fileNode.isFiltered && fileNode.IsSelected)
                                    {
                                        needRefreshSelection = true;
                                    }
                                    view.TableView.ListBuilder.SetDirty();
                                }
                            }
                        }
                        else
                        {
                            var foundFileNode = hierarchyController.RootFolder.FindByUUID(sheet);
                            if (foundFileNode != null)
                            {
                                hierarchyController.DeleteNode(foundFileNode, localOnly: true);
                            }
                        }
                    }
                    if (notFoundList.Count > 0)
                    {
                        hierarchyController.AddDocuments(notFoundList, checkIfAlreadyExists: false);
                    }
                }

                
                if (needRefreshSelection)
                {
                    tryRefreshSelection();
                }
                // The tree labels, the breadcrumb and the info panel are repainted for every
                // non-empty batch, whichever refresh path ran.
                view.TreeView.RefreshPresentersView();
                pathBuilder.RefreshByFolder(tablePresenter.CurrentFolder);
                RefreshInfo();
            }
        }

        /// <summary>
        /// Closing sheets clears the whole tree and the history, then opens the root, which becomes
        /// the only history entry. Events arriving after OnDestroy are ignored.
        /// </summary>
        private void HandleClosedSheets(PooledReadonlySheetCollection docs)
        {
            if (destroyed) return;

            hierarchyController.Clear();
            pathBuilder.ClearHistory();

            OpenFolder(hierarchyController.RootFolder, true);
            filterPanel.RefreshSheetsWithoutFtsObs();
        }

        /// <summary>
        /// Folders are matched by name only, files by sheet and description. It returns true when
        /// isFiltered changed. For example, a visible sheet whose new title fails the filter goes
        /// from false to true, so the method returns true.
        /// </summary>
        private bool DoFilter(DocumentNode node)
        {
            var previous = node.isFiltered;
            if (node.IsFolder)
                node.isFiltered = !filterCore.MatchFolderFilter(node.Name);
            else
                node.isFiltered = !filterCore.MatchFilter(node.Sheet, node.Description);

            return node.isFiltered != previous;
        }

        private void ReloadDocsDate(PooledReadonlySheetCollection sheets)
        {
            SheetCDEDate.Loader.Instance.RefreshSome(sheets.list);
        }

        /// <summary>
        /// Runs after each unblocked hierarchy change. The tree view is rebuilt from scratch and
        /// history drops deleted folders. If the table shows a folder, it goes to the root when
        /// that folder was deleted, and otherwise reloads the folder's children while keeping the
        /// selection. A filtered Custom listing is left as it is.
        /// </summary>
        private void HierarchyChangedHandler()
        {
            treeViewPanel.RebuildView();
            pathBuilder.ValidateHistory();

            if (tablePresenter.RefreshSource == TablePresenter.NodesSource.Folder)
            {
                if (tablePresenter.CurrentFolder.IsDeleted)
                {
                    OpenRoot();
                }
                else
                {
                    tablePresenter.RefreshByCurrentFolder();
                    treeViewPanel.SelectNodeAndExpandPath(tablePresenter.CurrentFolder);
                }
            }

            UpdateIssuesCounter();
        }

        private void OnDestroy()
        {
            destroyed = true;
        }

        /// <summary>
        /// Only schedules the recount. Repeated calls just restart the one-second window.
        /// </summary>
        private void UpdateIssuesCounter()
        {
            updateIssuesCounter = true;
            updateIssuesCounterTimeLeft = updateIssuesCounterTime;
        }

        /// <summary>
        /// Message and modal boxes are overlays, so switching to them leaves visibility unchanged.
        /// Any other screen shows the gallery only if it is the sheets gallery screen. On the
        /// hidden-to-shown transition, the gallery notifies the global sheet context and repaints
        /// nodes. It also reloads CDE dates if the last full load was an hour or more ago, and logs
        /// an open event.
        /// </summary>
        protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            var wasVisibleBeforeChange = IsActive;
            isVisible.Value = to == ScreensEnum.SHEETS_GALLERY_SCREEN;

            if (wasVisibleBeforeChange != IsActive && IsActive)
            {
                CurrentSheetGlobalContext.Instance.HandleSheetGalleryOpened();

                hierarchyController.RootFolder.RunAction(n => n.RefreshView());
                if (SheetCDEDate.Loader.Instance.GetTimeSinceLastRefreshedAll().TotalHours >= 1)
                    SheetCDEDate.Loader.Instance.RefreshAll();

                StatisticController.Event_OpenGallery();
            }
        }

        /// <summary>
        /// Everything that depends on the selection is refreshed here: tag rights, the info panel,
        /// Move To and Export state, the Import toggle and both context menus. The More toggle is
        /// enabled only when its menu ends up non-empty.
        /// </summary>
        private void SelectionChangedHandler()
        {
            canEditTags.RefreshSheets(tablePresenter.SelectedNodes);
            RefreshInfo();

            moveToButtonActive.SetHasSelection(tablePresenter.SelectedCount > 0);
            view.Toolbar.ExportToggle.SetIsInteractable(tablePresenter.SelectedCount > 0);

            RefreshImportButtonInteractable();
            RefreshContextMenuOptions();
            RefreshMoreButtonInteractable();
        }

        /// <summary>
        /// Opens the folder picker for the current selection; with nothing selected it does
        /// nothing. The selection is copied into a pooled list so it stays fixed while the popup is
        /// open. A temporary handler marks in the statistics that a folder was created inside the
        /// popup. The close callback removes that handler, performs or cancels the move, and
        /// returns the list to its pool.
        /// </summary>
        private void MoveToButtonClickHandler(StatisticController.EnterPoint enterPoint)
        {
            var stats = StatisticController.StatsMoveBuilder.CreateFromPopup(enterPoint);

            IDisposable listDisposer = null;
            List<DocumentNode> selectedNodes = null;
            if (tablePresenter.SelectedNodes.Count > 0)
            {
                Action<MoveNodesPopup.CreateFolderRequest> createFolderRequestedHandler = _ => stats.SetNewFolderCreated(true);
                listDisposer = ListPool<DocumentNode>.Get(out  selectedNodes);
                selectedNodes.AddRange(tablePresenter.SelectedNodes);
                view.MoveNodesPopup.Open(selectedNodes, hierarchyController.RootFolder, folderToMove =>
                {
                    view.MoveNodesPopup.OnCreateFolderRequested -= createFolderRequestedHandler;
                    if (folderToMove != null)
                    {
                        MoveNodesToFolder(selectedNodes, folderToMove, stats);
                        tablePresenter.ClearSelection();
                    }
                    else
                        stats.Cancel();
                    listDisposer?.Dispose();
                });
                view.MoveNodesPopup.OnCreateFolderRequested += createFolderRequestedHandler;
            }
        }

        /// <summary>
        /// Only sibling folders count as clashes, and exclude lets a renamed folder ignore itself.
        /// A parent whose child list is null gives an empty sibling list.
        /// </summary>
        private string GetUniqueNameBetweenChildFolders(string name, DocumentFolderNode parent, DocumentNode exclude)
        {
            using var _ = ListPool<string>.Get(out var siblingsNames);
            if (parent.Children != null)
            {
                foreach (var node in parent.Children)
                {
                    if (node != exclude && node.IsFolder)
                        siblingsNames.Add(node.Name);
                }
            }

            return DocumentHelperShared.GenerateNewName(name, siblingsNames);
        }

        /// <summary>
        /// Right-clicking an unselected node replaces the selection with that node. Right-clicking
        /// an already selected node keeps a multi-selection intact. The menu shows the prebuilt
        /// right-click list.
        /// </summary>
        private void OpenRightClickContextMenu(DocumentNode node)
        {
            if (!node.IsSelected)
                tablePresenter.SelectItem(node, addToSelection: false);

            view.ContextMenu.SetOptions(rightClickContextMenuOptions);
            view.ContextMenu.OpenByMouse();
        }

        private void OnUserRightsChangedHandler()
        {
            RefreshContextMenuOptions();
            RefreshMoreButtonInteractable();
        }

        private void RefreshMoreButtonInteractable()
        {
            view.Toolbar.MoreToggle.SetIsInteractable(moreButtonContextMenuOptions.Count > 0);
        }

        /// <summary>
        /// Rebuilds both menu lists from scratch on every selection or permission change. Each
        /// TryToAdd method decides on its own whether its entry goes into the right-click list, the
        /// More list or both. Delete is added after StartNextGroup, so it sits in a group of its
        /// own at the end.
        /// </summary>
        private void RefreshContextMenuOptions()
        {
            var info = CalculateContextMenuInfo();

            rightClickContextMenuOptions.Clear();
            moreButtonContextMenuOptions.Clear();

            var buttonBuilder = new DropdownButtonsBuilder();

            TryToAddExportOptions(buttonBuilder);
            TryToAddSortOption(buttonBuilder);
            TryToAddNewFolderOption(buttonBuilder);
            TryToAddMoveToOption(buttonBuilder);
            TryToAddRenameOption(info, buttonBuilder);
            TryToAddEditTagsOption(buttonBuilder);
            TryToAddDetachFromDocsOption(info, buttonBuilder);
            TryToAddRefreshFromCDEOption(info, buttonBuilder);

            buttonBuilder.StartNextGroup();

            TryToAddDeleteOption(info, buttonBuilder);
        }

        /// <summary>
        /// Needs edit rights plus DELETE rights on every selected sheet. A separate option is built
        /// for each list, so the statistic records whether the delete came from the context menu or
        /// the toolbar. The click reads the selection at click time.
        /// </summary>
        private void TryToAddDeleteOption(ContextMenuCalcInfo info, DropdownButtonsBuilder buttonBuilder)
        {
            if (canEdit2D.Value && info.HasRightsToDeleteAllSelectedNodes)
            {
                rightClickContextMenuOptions.Add(BuildOption(StatisticController.EnterPoint.Context));
                moreButtonContextMenuOptions.Add(BuildOption(StatisticController.EnterPoint.Toolbar));
            }

            DropdownOptions BuildOption(StatisticController.EnterPoint enterPoint)
            {
                return buttonBuilder
                       .BuildButton("Delete")
                       .WithStyle(DropdownOptions.StyleEnum.Red)
                       .OnClick(() => DeleteSheets(tablePresenter.SelectedNodes, enterPoint))
                       .CreateOption();
            }
        }

        /// <summary>
        /// Reloads CDE dates for all sheets regardless of the selection, then repaints every node.
        /// The same option object goes into both lists.
        /// </summary>
        private void TryToAddRefreshFromCDEOption(ContextMenuCalcInfo info, DropdownButtonsBuilder buttonBuilder)
        {
            if (info.CanRefreshCDEDate)
            {
                var runCDERefreshOption = buttonBuilder
                                          .BuildButton("DocumentsGallery.RefreshFromCDE")
                                          .OnClick(() =>
                                          {
                                              StatisticController.Event_RefreshSheetDates();
                                              SheetCDEDate.Loader.Instance.RefreshAll();
                                              hierarchyController.RootFolder.RunAction(n => n.RefreshView());
                                          })
                                          .CreateOption();
                rightClickContextMenuOptions.Add(runCDERefreshOption);
                moreButtonContextMenuOptions.Add(runCDERefreshOption);
            }
        }

        /// <summary>
        /// Shown when at least one selected sheet has the detach right. That flag is only computed
        /// when the project has CDE-connected sheets.
        /// </summary>
        private void TryToAddDetachFromDocsOption(ContextMenuCalcInfo info, DropdownButtonsBuilder buttonBuilder)
        {
            if (info.HasRightsToDetachAnySheetFromDoc)
            {
                rightClickContextMenuOptions.Add(BuildOption(StatisticController.EnterPoint.Context));
                moreButtonContextMenuOptions.Add(BuildOption(StatisticController.EnterPoint.Toolbar));
            }

            DropdownOptions BuildOption(StatisticController.EnterPoint enterPoint)
            {
                return buttonBuilder
                       .BuildButton("DocumentsGallery.DetachFromDoc")
                       .OnClick(() =>
                       {
                           new DetachSheetsFromCDEOperation(tablePresenter.SelectedNodes, enterPoint, DetachSheetsFromDocsPopup.Instance).Run();
                       })
                       .CreateOption();
            }
        }

        /// <summary>
        /// Listed when every selected sheet has RENAME rights, but clickable only with exactly one
        /// node selected, which is why the click can read index 0. Folders and sheets open
        /// different rename dialogs.
        /// </summary>
        private void TryToAddRenameOption(ContextMenuCalcInfo info, DropdownButtonsBuilder buttonBuilder)
        {
            if (info.HasRightsToRenameAllSelectedSheets)
            {
                rightClickContextMenuOptions.Add(BuildOption(StatisticController.EnterPoint.Context));
                moreButtonContextMenuOptions.Add(BuildOption(StatisticController.EnterPoint.Toolbar));
            }

            DropdownOptions BuildOption(StatisticController.EnterPoint enterPoint)
            {
                return buttonBuilder
                       .BuildButton("Rename")
                       .WithInteractableCondition(() => tablePresenter.SelectedCount == 1)
                       .OnClick(() =>
                       {
                           var selectedNode = tablePresenter.SelectedNodes[0];
                           if (selectedNode.IsFolder)
                               OpenRenameFolderPopup(selectedNode, enterPoint);
                           else
                               OpenRenameSheetPopup(selectedNode, enterPoint);
                       })
                       .CreateOption();
            }
        }

        /// <summary>
        /// The callback applies the new name only on success, but logs the rename statistic either
        /// way.
        /// </summary>
        private void OpenRenameFolderPopup(DocumentNode node, StatisticController.EnterPoint enterPoint)
        {
            view.RenamePopup.OpenToRenameFolder(node.Name, (success, newName) =>
            {
                if (success)
                    ChangeFolderName(node, newName);

                StatisticController.Event_Rename(success, StatisticController.RenamedObject.Folder, enterPoint);
            });
        }

        private void OpenRenameSheetPopup(DocumentNode node, StatisticController.EnterPoint enterPoint)
        {
            view.RenamePopup.OpenToRenameSheet(node.Name, node.Description, (success, number, title) =>
            {
                if (success)
                    ChangeSheetNumberAndTitle(node, number, title);

                StatisticController.Event_Rename(success, StatisticController.RenamedObject.File, enterPoint);
            });
        }

        /// <summary>
        /// Shown when 2D editing is enabled or the selection's sheets allow tag edits. With 2D
        /// editing on, the entry needs a selection to be clickable. The popup receives every sheet
        /// under the selected nodes, and the info panel refreshes only when the popup reports a
        /// change.
        /// </summary>
        private void TryToAddEditTagsOption(DropdownButtonsBuilder buttonBuilder)
        {
            bool isEditTagsVisible() => RuntimeProperties.Instance.IsEdit2dEnabled.Value || canEditTags.Value;
            if (!isEditTagsVisible())
                return;

            var option = buttonBuilder
                         .BuildButton("DocumentsGallery.AddRemoveTags")
                         .WithInteractableCondition(() => !RuntimeProperties.Instance.IsEdit2dEnabled.Value || tablePresenter.SelectedCount > 0)
                         .OnClick(() =>
                         {
                             var sheets = new List<ralveto.Project.Sheet>();
                             foreach (var fileNode in tablePresenter.SelectedNodes)
                                 sheets.AddRange(fileNode.GetSheets());

                             view.EditTagsPopup.Open(sheets, res =>
                             {
                                 if (res)
                                     RefreshInfo();
                             });
                         })
                         .CreateOption();

            moreButtonContextMenuOptions.Add(option);
            rightClickContextMenuOptions.Add(option);
        }

        /// <summary>
        /// Right-click only, and it reuses the toolbar button's active state, which already
        /// combines selection and edit rights.
        /// </summary>
        private void TryToAddMoveToOption(DropdownButtonsBuilder buttonBuilder)
        {
            if (!moveToButtonActive.Value)
                return;

            var option = buttonBuilder
                         .BuildButton("DocumentsGallery.MoveTo")
                         .OnClick(() => MoveToButtonClickHandler(StatisticController.EnterPoint.Context))
                         .CreateOption();

            rightClickContextMenuOptions.Add(option);
        }

        /// <summary>
        /// Right-click only, offered while 2D editing rights are present. It uses the same dialog
        /// as the toolbar button.
        /// </summary>
        private void TryToAddNewFolderOption(DropdownButtonsBuilder buttonBuilder)
        {
            if (!canEdit2D.Value)
                return;

            var option = buttonBuilder
                         .BuildButton("DocumentsGallery.NewFolder")
                         .OnClick(() => CreateFolderButtonClickHandler(StatisticController.EnterPoint.Context))
                         .CreateOption();

            rightClickContextMenuOptions.Add(option);
        }

        /// <summary>
        /// More menu only, listed when 2D editing is enabled, and clickable only while change
        /// operations are enabled.
        /// </summary>
        private void TryToAddSortOption(DropdownButtonsBuilder buttonBuilder)
        {
            if (!RuntimeProperties.Instance.IsEdit2dEnabled.Value)
                return;

            var option = buttonBuilder
                         .BuildButton("DocumentsGallery.Sort")
                         .WithInteractableCondition(() => RuntimePropertiesShared.Instance.IsChangeOperationsEnabled.Value)
                         .OnClick(OpenResortPopup)
                         .CreateOption();
            moreButtonContextMenuOptions.Add(option);
        }

        /// <summary>
        /// Right-click only. The toolbar uses its own Export toggle, built from the same option
        /// source.
        /// </summary>
        private void TryToAddExportOptions(DropdownButtonsBuilder buttonBuilder)
        {
            if (!isExportAvailable)
                return;

            foreach (var exportMenuOption in GetExportMenuOptions(StatisticController.EnterPoint.Context))
            {
                var option = buttonBuilder
                             .BuildButton(exportMenuOption.menuTitle)
                             .WithInteractableCondition(exportMenuOption.getIsAvailable)
                             .OnClick(exportMenuOption.click)
                             .CreateOption();
                rightClickContextMenuOptions.Add(option);
            }
        }

        /// <summary>
        /// Rename and delete start true whenever something is selected, and are cleared by the
        /// first selected sheet lacking that right. With CDE sheets in the project, the CDE refresh
        /// is allowed when nothing is selected or when any selected sheet is connected. Detach is
        /// allowed when any selected sheet has the detach right. ListChecker runs all these checks
        /// in one pass over the sheets.
        /// </summary>
        private ContextMenuCalcInfo CalculateContextMenuInfo()
        {
            ContextMenuCalcInfo info = default;

            info.HasRightsToDeleteAllSelectedNodes = tablePresenter.SelectedCount > 0;
            info.HasRightsToRenameAllSelectedSheets = tablePresenter.SelectedCount > 0;

            // For example, with selected sheets S1 holding all rights and S2 lacking RENAME, S2
            // clears HasRightsToRenameAllSelectedSheets, while the delete flag stays true.
            var checker = new ListChecker<ralveto.Project.Sheet>(tablePresenter.GetSelectedSheets().ToList())
                .FindFirst(sheet => !sheet.HasActionRights(SheetsHelper.eSheetActions.RENAME), _ => info.HasRightsToRenameAllSelectedSheets = false)
                .FindFirst(
                    sheet => !sheet.HasActionRights(SheetsHelper.eSheetActions.DELETE),
                    _ => info.HasRightsToDeleteAllSelectedNodes = false
                );
            if (hasCdeSheets.Value)
            {
                info.CanRefreshCDEDate = tablePresenter.SelectedCount == 0;
                checker
                    .FindFirst(SheetsHelper.IsConnectedToCDE, _ => info.CanRefreshCDEDate = true)
                    .FindFirst(sheet => sheet.HasActionRights(SheetsHelper.eSheetActions.DETACH_FROM_CDE), _ => info.HasRightsToDetachAnySheetFromDoc = true);
            }
            // With no selected sheets, StartCheck returns at once and the defaults set above
            // stand.
            checker.StartCheck();

            return info;
        }

        /// <summary>
        /// Yields a title, an availability check and an action for each export format. PDF appears
        /// only when its feature is enabled, and Excel appears whenever export is available.
        /// hasSelectedSheets is computed once when enumeration starts, so each check reports the
        /// selection as it was when the menu was built.
        /// </summary>
        IEnumerable<(string menuTitle, Func<bool> getIsAvailable, Action click)> GetExportMenuOptions(StatisticController.EnterPoint enterPoint)
        {
            if (!isExportAvailable)
                yield break;

            var hasSelectedSheets = (tablePresenter.SelectedCount > 0) && tablePresenter.GetSelectedSheets().Any();
            if (RuntimeProperties.Instance.IsExportSheetToPdfEnabled.Value)
            {
                yield return ("Export to PDF", () => hasSelectedSheets, () => ExportToPdf(enterPoint));
            }

            yield return ("DocumentsGallery.Export.ToExcel", () => hasSelectedSheets, () => ExportToExcel(enterPoint));
        }

        private void SetupMoreButtonContextMenu()
        {
            view.ContextMenu.SetOptions(moreButtonContextMenuOptions);
        }

        /// <summary>
        /// Binds a toggle to a shared dropdown. Toggling on fills the options and opens the
        /// dropdown at the toggle; toggling off hides it only if this toggle opened it. The
        /// callback in the connection untoggles the toggle and clears openedByToggle when the
        /// dropdown invokes it.
        /// </summary>
        internal static void SetupDropdown(ToggleButton7 toggle, AppProfiler.Dropdown dropdown, Action setupOptions)
        {
            var openedByToggle = false;
            var connection = new AppProfiler.Dropdown.Connection(() =>
            {
                toggle.SetIsToggled(false, true);
                openedByToggle = false;
            });

            toggle.OnIsToggledChanged += value =>
            {
                if (value)
                {
                    openedByToggle = true;
                    setupOptions?.Invoke();
                    dropdown.OpenBySquareButton(toggle.transform as RectTransform, true, connection);
                }
                else if (openedByToggle)
                {
                    dropdown.Hide();
                }
            };
        }

        /// <summary>
        /// The Export toggle is hidden entirely, and never wired, on builds without export.
        /// </summary>
        private void SetupExportMenu()
        {
            view.Toolbar.ExportToggle.gameObject.SetActive(isExportAvailable);
            if (isExportAvailable)
                SetupDropdown(view.Toolbar.ExportToggle, view.ContextMenu, SetupExportOptions);
        }

        private void SetupExportOptions()
        {
            var buttonBuilder = new DropdownButtonsBuilder();
            var options = new List<DropdownOptions>();
            foreach (var exportMenuOption in GetExportMenuOptions(StatisticController.EnterPoint.Toolbar))
            {
                var option = buttonBuilder
                             .BuildButton(exportMenuOption.menuTitle)
                             .WithInteractableCondition(exportMenuOption.getIsAvailable)
                             .OnClick(exportMenuOption.click)
                             .CreateOption();
                options.Add(option);
            }

            view.ContextMenu.SetOptions(options);
        }

        private void SetupImportMenu()
        {
            SetupDropdown(view.Toolbar.ImportToggle, view.ContextMenu, SetupImportOptions);
        }

        private void SetupImportOptions()
        {
            using var _ = ListPool<DropdownOptions>.Get(out var options);
            FillImportMenuOptions(options);
            view.ContextMenu.SetOptions(options);
        }

        /// <summary>
        /// Adds "from file" on standalone builds and "from docs" for cloud projects. Each entry's
        /// last argument is the edit-rights flag read when the menu is filled. Both imports target
        /// the folder shown in the table, falling back to the root.
        /// </summary>
        private void FillImportMenuOptions(List<DropdownOptions> options)
        {
            if (isImportFromFileAvailable)
            {
                var showImportCommand = canEdit2D.Value;
                // The statistic records whether the file import succeeded and how many paths were
                // chosen.
                options.Add(new DropdownOptions("DocumentsGallery.Import.FromFile".LocalizeString(), null, null, () =>
                            {
                                var folderPath = GetCurrentFolderPath();
                                SheetsImport.Instance.SelectFilesFromFileSystemAndImport(folderPath, null, (success, paths) =>
                                {
                                    StatisticController.Event_ImportFromFile(success, paths.Count);
                                });
                            }, 0, showImportCommand
                    )
                );
            }

            if (isImportFromDocsAvailable)
            {
                var showImportCommand = canEdit2D.Value;

                // Shows the CDE gallery and starts an upload-to-2D operation whose destination is
                // the current folder path.
                options.Add(new DropdownOptions("DocumentsGallery.Import.FromDocs".LocalizeString(), null, null, () =>
                {
                    var folderPath = GetCurrentFolderPath();

                    var galleryFromCde = cde.Gallery.Instance;
                    galleryFromCde.ShowHistoryOrDefault();
                    galleryFromCde.StartToSheet2DOperation(vim.StatActionType.CDESwitchTo2DInterfaceForUploadOperation, null, folderPath);

                    StatisticController.Event_ImportFromDocs();
                },
                        0,
                        showImportCommand));
            }

            List<string> GetCurrentFolderPath()
            {
                var currentFolder = tablePresenter.CurrentFolder ?? hierarchyController.RootFolder;
                currentFolder ??= hierarchyController.RootFolder;
                return currentFolder.GetPath();
            }
        }

        /// <summary>
        /// Declared async void. The operation shows its results popup and performs the deletion
        /// through DeleteNodes with localOnly false. Only a successful run refreshes issue counts
        /// and clears the selection.
        /// </summary>
        private async void DeleteSheets(IReadOnlyCollection<DocumentNode> nodes, StatisticController.EnterPoint enterPoint)
        {
            var op = new DeleteSheetsOperation(nodes, view.OperationResultsPopup, enterPoint, n => hierarchyController.DeleteNodes(n, localOnly: false));
            if (await op.Run())
            {
                UpdateIssuesCounter();
                tablePresenter.ClearSelection();
            }
        }

        private void RefreshInfo()
        {
            infoPanel.Refresh(tablePresenter.SelectedNodes);
        }

        /// <summary>
        /// Interactable only with edit rights and at least one available import source.
        /// </summary>
        private void RefreshImportButtonInteractable()
        {
            view.Toolbar.ImportToggle.SetIsInteractable(canEdit2D.Value && (isImportFromFileAvailable || isImportFromDocsAvailable));
        }

        /// <summary>
        /// Creates the folder inside the folder shown in the table, or in the root when none is
        /// shown, then selects it and scrolls to it. The statistic records whether the dialog was
        /// confirmed.
        /// </summary>
        private void CreateFolderButtonClickHandler(StatisticController.EnterPoint entryPoint)
        {
            view.RenamePopup.OpenToCreateFolder(UserText.DocumentsGalleryNewFolder, (success, name) =>
            {
                if (success)
                {
                    var base_folder = (tablePresenter.CurrentFolder == null) ? hierarchyController.RootFolder : tablePresenter.CurrentFolder;
                    var new_folder = CreateFolder(base_folder, name);

                    tablePresenter.SelectItem(new_folder, false);
                    tablePresenter.FocusOnItem(new_folder);
                }

                StatisticController.Event_AddNewFolder(success, entryPoint);
            });
        }

        /// <summary>
        /// With a filter active, the whole subtree under the current folder, but not the folder
        /// itself, is filtered again and the matches are listed flat, so nested files appear
        /// directly in the table. Without one, every node in the tree is unfiltered and the current
        /// folder is shown again. In both cases, previously selected nodes still present in the new
        /// list are selected again.
        /// </summary>
        private void HandleOnFilterChanged()
        {
            if (filterCore.IsActive)
            {
                using var nodesPoolDisposer = ListPool<DocumentNode>.Get(out var nodes);

                var selectedNodes = tablePresenter.SelectedNodes.ToList();
                tablePresenter.CurrentFolder.RunAction(n =>
                {
                    if (n == tablePresenter.CurrentFolder)
                        return;

                    DoFilter(n);

                    if (!n.isFiltered)
                        nodes.Add(n);
                });

                tablePresenter.RefreshAsFiltered(nodes);

                // For example, if A, B and C were selected and only B and C pass the filter, B and
                // C stay selected and the table focuses on C.
                selectedNodes.RemoveAll(n => !tableViewModel.Nodes.Contains(n));
                if (selectedNodes.Count > 0)
                {
                    tablePresenter.SelectItems(selectedNodes);
                    tablePresenter.FocusOnItem(selectedNodes[^1]);
                }
            }
            else
            {
                var selectedNodes = tablePresenter.SelectedNodes.ToList();
                hierarchyController.RootFolder.RunAction(n => { n.isFiltered = false; });
                tablePresenter.RefreshByFolder(tablePresenter.CurrentFolder);

                selectedNodes.RemoveAll(n => !tableViewModel.Nodes.Contains(n));
                if (selectedNodes.Count > 0)
                {
                    tablePresenter.SelectItems(selectedNodes);
                    tablePresenter.FocusOnItem(selectedNodes[^1]);
                }
            }
        }

        /// <summary>
        /// Folders are ignored. The table takes input focus. When the helper yields a viewport, the
        /// sheet opens over the 3D scene in that viewport, loading the scene if needed. Otherwise
        /// it opens as a normal sheet.
        /// </summary>
        private void TryOpenNodeOverlay(DocumentNode node)
        {
            if (node.Sheet == null)
                return;

            FocusConsumer(tablePresenter);
            var viewPort = SheetsHelper.GetFirstOverlayIfSingle(node.Sheet);
            if (viewPort == null)
            {
                OpenFile(node);
                return;
            }

            OpenSheetIn3DStrategy.LoadSceneIfNotLoaderAndOpenSheetIn3D(
                node.Sheet,
                viewPort,
                coroutineHolder: this,
                SheetStatistics.SectionCutOverSheetStatisticEvent.Source.FromGallery
            );
        }

        /// <summary>
        /// Expands the selection into a flat, ordered list of files. Folders are replaced by their
        /// files recursively, each level sorted by the table's comparison for that folder. A hash
        /// set drops files reached twice, such as a file selected both directly and through its
        /// parent folder. An empty result cancels the statistic; otherwise the export operation
        /// runs.
        /// </summary>
        private void ExportToPdf(StatisticController.EnterPoint enterPoint)
        {
            var stats = new StatisticController.StatsExportBuilder(enterPoint, StatisticController.ExportFormat.PDF);

            var selectedFiles = new List<DocumentNode>();
            using var _ = HashSetPool<DocumentNode>.Get(out var uniqueItems);
            var comparison = view.TableView.GetComparison(tablePresenter.CurrentFolder);

            AddNodeFilesToList(tablePresenter.SelectedNodes, comparison);
            // Sorts a pooled copy when a comparison exists, otherwise keeps the given order, then
            // recurses through AddNodeFilesToListInternal.
            void AddNodeFilesToList(IEnumerable<DocumentNode> nodes, Comparison<DocumentNode> comparison)
            {
                if (comparison != null)
                {
                    using var __ = ListPool<DocumentNode>.Get(out var sortedNodes);

                    sortedNodes.AddRange(nodes);
                    sortedNodes.Sort(comparison);

                    foreach (var node in sortedNodes)
                        AddNodeFilesToListInternal(node);
                }
                else
                {
                    foreach (var node in nodes)
                        AddNodeFilesToListInternal(node);
                }
            }

            void AddNodeFilesToListInternal(DocumentNode parentNode)
            {
                if (parentNode.IsFolder)
                {
                    var fillingComparison = view.TableView.GetComparison(parentNode as DocumentFolderNode);
                    AddNodeFilesToList(parentNode.Children, fillingComparison);
                }
                else
                {
                    if (uniqueItems.Add(parentNode))
                        selectedFiles.Add(parentNode);
                }
            }

            if (selectedFiles.Count <= 0)
            {
                stats.Cancel();
                return;
            }

            new ExportToPdfOperation(
                    selectedFiles,
                    Export2PDFController.Instance,
                    IssueFilteringHost.Instance,
                    view.OperationResultsPopup,
                    isVisible,
                    stats
                )
                .Run();
        }

        /// <summary>
        /// Collects every file under the selected nodes, then asks for a target .xlsx path. The
        /// default name is the single sheet's name or "&lt;project title&gt; sheets", with
        /// characters invalid in file names replaced. The pooled list is returned in the dialog
        /// callback. ExportSheetsToExcel has already copied its rows by then, since it builds them
        /// before its first await.
        /// </summary>
        private void ExportToExcel(StatisticController.EnterPoint enterPoint)
        {
            var disposer = ListPool<DocumentNode>.Get(out var selectedFiles);
            var stats = new StatisticController.StatsExportBuilder(enterPoint, StatisticController.ExportFormat.Excel);

            foreach (var node in tablePresenter.SelectedNodes)
                node.RunAction(n =>
                {
                    if (!n.IsFolder)
                        selectedFiles.Add(n);
                });

            if (selectedFiles.Count <= 0)
            {
                stats.Cancel();
                return;
            }

            stats.SetCount(selectedFiles.Count);
            var filter = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter("xlsx", "Microsoft Excel"));

            var targetFileName = string.Empty;
            if (selectedFiles.Count == 1)
            {
                targetFileName = ProjectHelperShared.ReplaceInvalidCharsInFileOrFolderName(selectedFiles[0].Name);
            }
            else
            {
                targetFileName = ProjectHelperShared.ReplaceInvalidCharsInFileOrFolderName($"{LoadedProject.Instance.Title} sheets");
            }

            NativeDialogs.ShowSaveFileDialog((result, path) =>
            {
                if (result)
                {
                    // The extension check ignores case, so "a.XLSX" is kept as is and "a" becomes
                    // "a.xlsx".
                    if (!path.ToLowerInvariant().EndsWith(".xlsx"))
                        path += ".xlsx";

                    ExportSheetsToExcel(selectedFiles, path);
                    stats.Finish();
                }
                else
                {
                    stats.Cancel();
                }

                ((IDisposable)disposer).Dispose();
            }, targetFileName, filter, "xlsx");
        }

        /// <summary>
        /// Builds one row per file before the first await, numbering rows from 1 in list order
        /// through index++ inside Select, then exports through ViewerMaster. Success reveals the
        /// file and shows a notice; failure is only logged.
        /// </summary>
        private async void ExportSheetsToExcel(List<DocumentNode> nodes, string path)
        {
            int index = 1;

            var exportSheets = nodes.Select(s => ToExportSheetData(s, index++)).ToList();
            var exportPayload = new DorviLin.ExportSheetsToExcelPayload()
            {
                TargetPath = path
            };
            var result = await DorviLin.ViewerMaster.Instance.ExportSheetsToExcelAsync(default, null, exportPayload, exportSheets);

            if (result.IsOk)
            {
                path.TryShowPathInExplorer();
                OperationNotification.Instance.ShowSuccess("List of sheets exported");
                Statistics.AddStat(vim.StatActionType.ExportListOfSheets);
            }
            else
                Debug.LogError($"Can't export sheets. Error: {result}");

            return;

            static DorviLin.ExportSheetData ToExportSheetData(DocumentNode file, int index)
            {
                var sheet = file.Sheet;
                var description = sheet.GetDescription();

                return new DorviLin.ExportSheetData
                {
                    LineNumber = index,
                    SheetNumber = sheet.Name(),
                    SheetName = description,
                    CDE = GetCdeName(),
                    LastSync = sheet.GetLastBodySynDate_UTC() ?? default,
                    Author = AccountController.Instance.GetUserName(sheet.Revision().author),
                    Revision = sheet.GetDescription("Revision Number"),
                    SourceFileName = sheet.GetSourceFileName(),
                    InternalId = sheet.GetInternalId(),
                    TotalIssues = file.IssuesCount.ToString(),
                    Tags = sheet.tags != null ? sheet.tags.FormString() : string.Empty,
                    Hierarchy = sheet.FullPath() + "-" + description,
                };

                // Known provider keys map to localized integration titles. Any other value is
                // passed through unchanged.
                string GetCdeName()
                {
                    return sheet.CdeProvider switch
                    {
                        "box" => UserText.GetLocalizedString("Integrations.Box.Title"),
                        "sharepoint" => UserText.GetLocalizedString("Integrations.Sharepoint.Title"),
                        "procore" => UserText.GetLocalizedString("Integrations.Procore.Title"),
                        "forge" => UserText.GetLocalizedString("Integrations.Forge.Title"),
                        "asite" => UserText.GetLocalizedString("Integrations.Asite.Title"),
                        _ => sheet.CdeProvider,
                    };
                }
            }
        }

        /// <summary>
        /// Offers the project's sheet-group keys, except null and "name", as extra sort columns,
        /// prefilled with the stored rules. A confirmed result is saved to the visual tab model and
        /// applied at once; cancelling only logs the statistic.
        /// </summary>
        private void OpenResortPopup()
        {
            var project = LoadedProject.Instance;
            if (project == null)
                return;

            var cdeColumns = new HashSet<string>();
            var groups = project.GetSheetGroups();
            if (groups != null)
            {
                foreach (var key in groups.Keys)
                {
                    if (key != null && key != "name")
                        cdeColumns.Add(key);
                }
            }

            var currentConditions = GetSortingConditionsFromVim();
            SheetSortingPopup.Instance.Open(cdeColumns.ToList(), currentConditions, result =>
            {
                StatisticController.Event_GlobalSort(!result.IsCancel);

                if (!result.IsCancel)
                {
                    CacheSortingConditions(result.Conditions);
                    ResortDocuments();
                }
            });
        }

        /// <summary>
        /// Rebuilds the comparer from the stored rules and resorts the whole tree. With no stored
        /// rules, the conditions are null.
        /// </summary>
        private void ResortDocuments()
        {
            var conditions = GetSortingConditionsFromVim();
            hierarchyController.SetNodeComparer(new global::Gallery2DCustomSorting(conditions));
        }

        /// <summary>
        /// Returns null rather than an empty list when no rules are stored.
        /// </summary>
        private List<Gallery2DSortingCondition> GetSortingConditionsFromVim()
        {
            var conditions2D = VisualTabModelImpl.Instance.Sorting2dRules;
            if (conditions2D.rules?.Count > 0)
            {
                var list = new List<Gallery2DSortingCondition>();
                foreach (var r in conditions2D.rules)
                    list.Add(new Gallery2DSortingCondition(r.parameterName, r.ascending));

                return list;
            }

            return null;
        }

        /// <summary>
        /// Null or empty conditions store a default struct with no rule list. The model is updated
        /// and ApplyChanges is called.
        /// </summary>
        private static void CacheSortingConditions(List<Gallery2DSortingCondition> conditions)
        {
            vim.SSorting2dRules conditions2D = default;
            if (conditions?.Count > 0)
            {
                var rules = new List<vim.SSorting2dRule>();
                foreach (var c in conditions)
                    rules.Add(new vim.SSorting2dRule { parameterName = c.parameter, ascending = c.accending });

                conditions2D.rules = rules;
            }

            VisualTabModelImpl.Instance.Sorting2dRules = conditions2D;
            VisualTabModelImpl.Instance.ApplyChanges();
        }

        /// <summary>
        /// True while the gallery screen is the one shown, as set by ProcessStateChanging. Update
        /// does nothing otherwise.
        /// </summary>
        public bool IsActive => isVisible.Value;

        /// <summary>
        /// The tree panel and the table start in that focus order. Clicking either one moves it to
        /// the front.
        /// </summary>
        private void InitHotkeys()
        {
            interactableConsumers = new List<IToggleConsumer>
            {
                treeViewPanel,
                tablePresenter
            };

            browserKeysConsumer.HandleBack += HandleBackButtonClick;
            browserKeysConsumer.HandleForward += HandleForwardButtonClick;

            treeViewPanel.OnInteracted += () => FocusConsumer(treeViewPanel);
            tablePresenter.OnInteracted += () => FocusConsumer(tablePresenter);

            // Tab focuses interactableConsumers[1]. Because FocusConsumer moves it to the front,
            // the next Tab picks the other one, so presses alternate between the tree and the
            // table.
            triggers = new List<TriggerData>(1)
            {
                new TriggerData("Switch focus", () => FocusConsumer(interactableConsumers[1]), new HotKeyConfig(KeyCode.Tab))
            };
        }

        private void HandleBackButtonClick()
        {
            pathBuilder.MoveBack();
        }

        private void HandleForwardButtonClick()
        {
            pathBuilder.MoveForward();
        }

        private void InitAddConsumers()
        {
            addConsumers = new List<IToggleConsumer>
            {
                view.ToolbarWithPath,
                infoPanel,
                popupsContainer,
            };
        }

        /// <summary>
        /// The filter panel, the browser back and forward keys and the Tab trigger see every input.
        /// Each active add-consumer then receives it. Finally, only the first active interactable
        /// consumer does, so with both panels visible only the focused one handles keys.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            view.FilterPanelView.Consume(inputData);
            browserKeysConsumer.Consume(inputData);
            Strategy.Consume(inputData, triggers);

            foreach (var addConsumer in addConsumers)
            {
                if (addConsumer.IsActive)
                    addConsumer.Consume(inputData);
            }

            for (var i = 0; i < interactableConsumers.Count; i++)
            {
                if (interactableConsumers[i].IsActive)
                {
                    interactableConsumers[i].Consume(inputData);
                    break;
                }
            }
        }

        public void Fill(Input2Log log)
        {
            log.Add("documents gallery");
            browserKeysConsumer.Fill(log);
        }

        /// <summary>
        /// Moves the consumer to index 0 and shifts the other one down. For example, [tree, table]
        /// with the table focused becomes [table, tree].
        /// </summary>
        private void FocusConsumer(IToggleConsumer consumer)
        {
            if (interactableConsumers[0] != consumer)
            {
                interactableConsumers.Remove(consumer);
                interactableConsumers.Insert(0, consumer);
            }
        }

        /// <summary>
        /// Runs several find-first queries over one list in a single pass. Each callback fires at
        /// most once, for the first item meeting its condition, and the scan stops as soon as every
        /// query has fired. A null condition or callback is logged and the query is skipped.
        /// </summary>
        private class ListChecker<T>
        {
            private readonly IReadOnlyCollection<T> list;
            private readonly List<FindForConfig> findForConfigs = new();

            public ListChecker(IReadOnlyCollection<T> list)
            {
                this.list = list;
            }

            public ListChecker<T> FindFirst(Func<T, bool> condition, Action<T> onFound)
            {
                if (condition == null || onFound == null)
                {
                    Debug.LogError("condition or found handler is null");
                    return this;
                }

                findForConfigs.Add(new FindForConfig(condition, onFound));
                return this;
            }

            public void StartCheck()
            {
                // An empty list or no queries means no callback runs.
                if (list.IsNullOrEmptyRO() || findForConfigs.IsNullOrEmpty())
                    return;

                // Works on a pooled copy, so removing satisfied queries leaves findForConfigs
                // intact.
                using var _ = ListPool<FindForConfig>.Get(out var searchList);
                searchList.AddRange(findForConfigs);

                foreach (var item in list)
                {
                    // Iterates backwards, so RemoveAt does not shift the queries still to be
                    // checked for this item.
                    for (int i = searchList.Count - 1; i >= 0; i--)
                    {
                        if (searchList[i].Condition(item))
                        {
                            searchList[i].OnFound(item);
                            searchList.RemoveAt(i);
                        }
                    }

                    if (searchList.Count == 0)
                        break;
                }
            }

            private struct FindForConfig
            {
                public Func<T, bool> Condition;
                public Action<T> OnFound;

                public FindForConfig(Func<T, bool> condition, Action<T> found)
                {
                    Condition = condition;
                    OnFound = found;
                }
            }
        }

        /// <summary>
        /// All flags default to false. CalculateContextMenuInfo sets the ones that apply.
        /// </summary>
        private struct ContextMenuCalcInfo
        {
            public bool CanRefreshCDEDate;
            public bool HasRightsToDetachAnySheetFromDoc;
            public bool HasRightsToRenameAllSelectedSheets;
            public bool HasRightsToDeleteAllSelectedNodes;
        }

        /// <summary>
        /// Owns the node tree under RootFolder and keeps it matching the sheets' paths. In a sheet
        /// path, the entries before the last are folder names under the root, and the last entry is
        /// the sheet's own name. It creates nodes and forwards their click events as its own. It
        /// raises OnHierarchyChanged through FireChangeEvent, which stays silent while
        /// changeEventBlockers is above zero, so a batch produces one notification.
        /// </summary>
        protected class HierarchyController
        {
            private DocumentNodeView nodeViewPrefab;
            private IComparer<DocumentNode> nodeComparer;
            /// <summary>
            /// Nesting counter. Each batch method increments it before its work and decrements it
            /// after, then fires once; inner calls only fire at depth zero.
            /// </summary>
            private int changeEventBlockers;

            public DocumentFolderNode RootFolder { get; }

            public event Action OnHierarchyChanged;
            public event Action<DocumentFolderNode> OnFolderClicked;
            public event Action<DocumentFolderNode> OnFolderOpenClicked;
            public event Action<DocumentFolderNode> OnFolderCheckboxClicked;
            public event Action<DocumentFileNode> OnFileClicked;
            public event Action<DocumentFileNode> OnFileOpenClicked;
            public event Action<DocumentFileNode> OnFileCheckboxClicked;
            public event Action<DocumentNode> OnOpenContextMenuRequested;
            public event Action<DocumentNode> OnHasOverlayButtonClicked;

            public HierarchyController(IComparer<DocumentNode> nodeComparer, DocumentNodeView nodeViewPrefab)
            {
                this.nodeComparer = nodeComparer;
                this.nodeViewPrefab = nodeViewPrefab;

                RootFolder = new DocumentFolderNode(RootFolderName, nodeComparer, nodeViewPrefab);
            }

            /// <summary>
            /// The comparer is kept for folders created later, the existing tree is resorted, and
            /// one change event is raised.
            /// </summary>
            public void SetNodeComparer(IComparer<DocumentNode> comparer)
            {
                nodeComparer = comparer;
                RootFolder.ResortChildrenRecursively(comparer);
                FireChangeEvent();
            }

            /// <summary>
            /// Releases every node, then empties the root's child list. A root with no child list
            /// is left as is.
            /// </summary>
            public void Clear()
            {
                if (RootFolder.Children == null)
                    return;

                RootFolder.RunAction(node => node.Release());
                RootFolder.Children.Clear();
            }

            /// <summary>
            /// Mark-and-sweep rebuild against the current sheet list. Folders start marked and
            /// files unmarked. Each live sheet found at its path location is refreshed and marks
            /// its node and ancestors. Unmarked nodes are then deleted locally, so files whose
            /// sheet moved or vanished disappear while empty folders stay. Deleting before
            /// re-adding sheets not found at their path keeps a moved sheet's stale node from
            /// making the duplicate check skip it.
            /// </summary>
            public void FullRefresh()
            {
                using var log = LogStopwatch.New("2DGallery full refresh");
                using var _1 = SheetsHelper.GetSheetsPooled(out var sheets);
                using var _2 = ListPool<ralveto.Project.Sheet>.Get(out var notFound);

                RootFolder.RunAction(t => t.InPlace = t.IsFolder);
                RootFolder.InPlace = true;

                foreach (var sheet in sheets)
                {
                    if (!sheet.removed)
                    {
                        var node1 = FindSheetByUUIDAtPathLocation(sheet);
                        if (node1 != null)
                        {
                            RefreshSheetData(node1);

                            // mark path to node as found
                            for (DocumentNode n = node1; n != null; n = n.Parent)
                                n.InPlace = true;
                        }
                        else
                        {
                            notFound.Add(sheet);
                        }
                    }
                }

                DeleteNodesByCondition(RootFolder, n => !n.InPlace, localOnly: true);

                foreach (var sheet in notFound)
                    AddDocument(sheet, checkIfAlreadyExists: true);

                RootFolder.RunAction(t => t.InPlace = true);
                FireChangeEvent();
            }

            /// <summary>
            /// Adds the sheets inside one blocked batch, updates the full-screen next and previous
            /// state, and then fires a single change event.
            /// </summary>
            public void AddDocuments(IReadOnlyCollection<ralveto.Project.Sheet> addedSheets, bool checkIfAlreadyExists)
            {
                changeEventBlockers++;

                using var log = LogStopwatch.New($"2DGallery add sheets: {addedSheets.Count}, with check: {checkIfAlreadyExists}");

                foreach (var sheet in addedSheets)
                    AddDocument(sheet, checkIfAlreadyExists);

                RefreshSheetFullscreenNextPrevState();
                changeEventBlockers--;
                FireChangeEvent();
            }

            /// <summary>
            /// Walks or creates the folders named by path[0..Count-2] below the root, then adds the
            /// file there. For example, path [A, B, S1] finds or creates Root/A/B and puts S1 in B.
            /// Only folders match a name, so a file named A does not block creating a folder A.
            /// Blocking keeps each folder creation from firing its own change event.
            /// </summary>
            public void AddDocument(ralveto.Project.Sheet sheet, bool checkIfAlreadyExists)
            {
                if (checkIfAlreadyExists && RootFolder.FindByUUID(sheet) != null)
                    return;

                var currentFolder = RootFolder;
                changeEventBlockers++;

                for (var i = 0; i < sheet.path.Count - 1; i++)
                {
                    var folderName = sheet.path[i];
                    var childFolder = currentFolder.Children?.Find(ch => ch.IsFolder && ch.Name == folderName);
                    currentFolder = (childFolder as DocumentFolderNode) ?? CreateFolder(folderName, currentFolder);
                }

                CreateFile(sheet, currentFolder);
                changeEventBlockers--;
                FireChangeEvent();
            }

            public void AddChild(DocumentNode node, DocumentFolderNode parent)
            {
                parent.AddChild(node);
            }

            /// <summary>
            /// Detaches the node from its old parent and attaches it to the new one. It then
            /// rewrites the stored path of the node's sheet and of every descendant sheet.
            /// </summary>
            public void MoveNode(DocumentNode node, DocumentFolderNode parent)
            {
                node.Parent?.Children.Remove(node);
                AddChild(node, parent);
                RecalcNodePath(node);
            }

            public void MoveNodes(List<DocumentNode> nodes, DocumentFolderNode parent)
            {
                changeEventBlockers++;
                foreach (var node in nodes)
                {
                    MoveNode(node, parent);
                }

                changeEventBlockers--;
                FireChangeEvent();
            }

            /// <summary>
            /// Recursive: a folder itself has no sheet, but every sheet below it gets a path
            /// rebuilt from its new position.
            /// </summary>
            public void RecalcNodePath(DocumentNode node)
            {
                if (node.Sheet != null)
                {
                    using var _ = ListPool<string>.Get(out var path);
                    GetPath(node, path);
                    SetSheetPath(node.Sheet, path);
                }

                if (node.Children != null)
                {
                    foreach (var childNode in node.Children)
                    {
                        RecalcNodePath(childNode);
                    }
                }
            }

            public void DeleteSheets(IEnumerable<ralveto.Project.Sheet> sheets)
            {
                changeEventBlockers++;

                foreach (var sheet in sheets)
                    DeleteSheet(sheet);

                changeEventBlockers--;
                FireChangeEvent();
            }

            /// <summary>
            /// Only a node found at the sheet's path location is removed.
            /// </summary>
            public void DeleteSheet(ralveto.Project.Sheet sheet)
            {
                var node = FindSheetByUUIDAtPathLocation(sheet);
                if (node != null)
                {
                    changeEventBlockers++;
                    DeleteNode(node, localOnly: true);
                    changeEventBlockers--;
                    FireChangeEvent();
                }
            }

            /// <summary>
            /// Deletes the node and its whole subtree, since the condition accepts every node, and
            /// passes localOnly on to DeleteBy. Inside a batch, its change event is suppressed.
            /// </summary>
            public void DeleteNode(DocumentNode node, bool localOnly)
            {
                node.DeleteBy(_ => true, localOnly);
                node.Parent?.Children.Remove(node);
                FireChangeEvent();
            }

            public void DeleteNodes(List<DocumentNode> nodes, bool localOnly)
            {
                changeEventBlockers++;

                foreach (var node in nodes)
                    DeleteNode(node, localOnly);

                changeEventBlockers--;
                FireChangeEvent();
            }

            /// <summary>
            /// Looks only in the folder the sheet's path points to and matches by UUID, so a sheet
            /// whose node sits elsewhere yields null. HandleChangedSheets and FullRefresh use that
            /// null to detect moved sheets.
            /// </summary>
            public DocumentFileNode FindSheetByUUIDAtPathLocation(ralveto.Project.Sheet sheet)
            {
                var folder = FindFolderBySheetPath(sheet);
                var node = folder?.Children?.Find(n => n.Sheet?.UUID == sheet.UUID);
                return node as DocumentFileNode;
            }

            /// <summary>
            /// Follows path[0..Count-2] from the root, matching any child by name. It returns null
            /// if a step is missing or lands on a file. A path with one entry, or none, returns the
            /// root.
            /// </summary>
            public DocumentFolderNode FindFolderBySheetPath(ralveto.Project.Sheet sheet)
            {
                DocumentNode currentNode = RootFolder;
                var path = sheet.path;
                for (var i = 0; i < path.Count - 1; i++)
                {
                    currentNode = currentNode.Children?.Find(n => n.Name == path[i]);
                    if (currentNode == null)
                        break;
                }

                return currentNode as DocumentFolderNode;
            }

            /// <summary>
            /// Unlike FindFolderBySheetPath, it follows every entry, so the last one names the node
            /// itself; [A, B] returns folder B. A null or empty path returns null.
            /// </summary>
            public DocumentNode FindNodeByPath(List<string> path)
            {
                if (path.IsNullOrEmpty())
                    return null;

                var currentNode = RootFolder as DocumentNode;
                for (var i = 0; i < path.Count; i++)
                {
                    if (currentNode?.Children == null)
                        return null;

                    currentNode = currentNode.Children.Find(n => n.Name == path[i]);
                }

                return currentNode;
            }

            public void RefreshSheetData(DocumentFileNode fileNode)
            {
                fileNode.RefreshData();
                fileNode.RefreshView();
            }

            /// <summary>
            /// Overwrites the sheet's path list in place and saves only when IsChanged reports
            /// true.
            /// </summary>
            private void SetSheetPath(ralveto.Project.Sheet sheet, List<string> path)
            {
                sheet.path.Clear();
                sheet.path.AddRange(path);

                if (sheet.IsChanged())
                    sheet.SaveChanges();
            }

            /// <summary>
            /// Collects names from the node up to, but not including, the root, then reverses them.
            /// For example, sheet S in Root/A/B gives [A, B, S], the layout AddDocument reads back.
            /// </summary>
            private void GetPath(DocumentNode node, List<string> path)
            {
                path.Add(node.Name);
                var currentFolder = node.Parent;
                while (currentFolder != null && currentFolder != RootFolder)
                {
                    path.Add(currentFolder.Name);
                    currentFolder = currentFolder.Parent;
                }

                path.Reverse();
            }

            /// <summary>
            /// AddDocuments calls this after adding sheets, so the full-screen view recomputes its
            /// next and previous state.
            /// </summary>
            private void RefreshSheetFullscreenNextPrevState()
            {
                SheetFullscreenLogic.Instance.RefreshNextPrevState();
            }

            /// <summary>
            /// New folders get the current comparer. A title click with Shift or Control acts as a
            /// selection click; without them it opens the folder. The node is attached and a change
            /// event fires, unless blocked.
            /// </summary>
            public DocumentFolderNode CreateFolder(string folderName, DocumentFolderNode parent)
            {
                var node = new DocumentFolderNode(folderName, nodeComparer, nodeViewPrefab);

                node.OnClicked += () => OnFolderClicked?.Invoke(node);
                node.OnOpenButtonClicked += () => OnFolderOpenClicked?.Invoke(node);
                node.OnCheckboxClicked += () => OnFolderCheckboxClicked?.Invoke(node);
                node.OnRightClicked += () => RightClickHandler(node);
                node.OnTitleClicked += () =>
                {
                    if (InputHelper.IsAnyShiftPressed || InputHelper.IsAnyControlPressed)
                        OnFolderClicked?.Invoke(node);
                    else
                        OnFolderOpenClicked?.Invoke(node);
                };

                AddChild(node, parent);
                FireChangeEvent();

                return node;
            }

            /// <summary>
            /// Data is loaded only while a project is loaded. Unlike CreateFolder, it fires no
            /// change event; AddDocument fires one after it.
            /// </summary>
            private DocumentFileNode CreateFile(ralveto.Project.Sheet sheet, DocumentFolderNode parent)
            {
                var node = new DocumentFileNode(sheet, nodeViewPrefab);
                if (LoadedProject.Instance != null)
                {
                    node.RefreshData();
                }

                node.OnClicked += () => OnFileClicked?.Invoke(node);
                node.OnOpenButtonClicked += () => OnFileOpenClicked?.Invoke(node);
                node.OnCheckboxClicked += () => OnFileCheckboxClicked?.Invoke(node);
                node.OnRightClicked += () => RightClickHandler(node);
                node.OnTitleClicked += () =>
                {
                    if (InputHelper.IsAnyShiftPressed || InputHelper.IsAnyControlPressed)
                        OnFileClicked?.Invoke(node);
                    else
                        OnFileOpenClicked?.Invoke(node);
                };
                node.OnHasOverlayClicked += () => OnHasOverlayButtonClicked?.Invoke(node);
                AddChild(node, parent);

                return node;
            }

            private void RightClickHandler(DocumentNode node)
            {
                OnOpenContextMenuRequested?.Invoke(node);
            }

            /// <summary>
            /// Public so callers outside a batch can notify directly. Below zero counts as
            /// unblocked too.
            /// </summary>
            public void FireChangeEvent()
            {
                if (changeEventBlockers <= 0)
                    OnHierarchyChanged?.Invoke();
            }

            /// <summary>
            /// Deletes matching nodes under node via DeleteBy. If node itself ended up deleted, it
            /// is also detached from its parent.
            /// </summary>
            private void DeleteNodesByCondition(DocumentNode node, Func<DocumentNode, bool> condition, bool localOnly)
            {
                node.DeleteBy(condition, localOnly);

                if (node.IsDeleted && node.Parent != null)
                {
                    node.Parent.Children.Remove(node);
                    node.SetParent(null);
                }
            }
        }

        /// <summary>
        /// Drives the breadcrumb toolbar and a browser-like folder history. It never opens folders
        /// itself; it raises OnOpenFolderRequested, which the gallery routes to OpenFolder. While a
        /// filter is active, the breadcrumb is replaced by a search tip naming the folder being
        /// searched.
        /// </summary>
        private class PathViewConnector
        {
            private const string searchTipLocKey = "DocumentsGallery.PathToFile.SearchTip";

            public delegate void OpenFolderRequest(DocumentFolderNode folder, bool updateHistory);

            public event OpenFolderRequest OnOpenFolderRequested;

            private ToolbarWithFilePath pathView;
            private DocumentFolderNode rootFolder;

            private List<DocumentFolderNode> history = new();
            /// <summary>
            /// Index of the current entry in history. It is -1 after ClearHistory.
            /// </summary>
            private int historyCursor;

            private List<ElementPresenter> pathPresenters = new();
            private bool isFilterActive;

            public PathViewConnector(ToolbarWithFilePath view, DocumentFolderNode rootFolder, SheetFilterCore filterCore)
            {
                pathView = view;
                this.rootFolder = rootFolder;

                filterCore.OnFilterValueChanged += () => SetIsFilterActive(filterCore.IsActive);

                pathView.OnHomeButtonClicked += () => OpenFolder(rootFolder, true);
                pathView.OnPrevButtonClicked += MoveBack;
                pathView.OnNextButtonClicked += MoveForward;

                RefreshView();
            }

            /// <summary>
            /// Builds crumbs from the folder up to the root, excluding the root, and reverses them;
            /// Root/A/B gives [A, B]. The root or null shows an empty path. Each crumb opens its
            /// folder and records history.
            /// </summary>
            public void RefreshByFolder(DocumentFolderNode folder)
            {
                pathPresenters.Clear();
                if (folder == null || folder == rootFolder)
                {
                    RefreshView();
                    return;
                }

                while (folder != null && folder != rootFolder)
                {
                    // Copy for the closure, because folder changes as the loop climbs.
                    var local = folder;
                    pathPresenters.Add(new ElementPresenter(folder.Name, DefaultIconType.Folder, () => OpenFolder(local, true)));
                    folder = folder.Parent;
                }

                pathPresenters.Reverse();
                RefreshView();
            }

            /// <summary>
            /// A repeat of the current entry is ignored. Adding after going back drops the forward
            /// entries first, as a browser does. With [Root, A, B] and the cursor on Root, opening
            /// C gives [Root, C] with the cursor on C.
            /// </summary>
            public void HistoryAddNode(DocumentFolderNode node)
            {
                if (history.Count > 0 && history[historyCursor] == node)
                    return;

                if (history.Count == 0 || historyCursor == history.Count - 1)
                    history.Add(node);
                else
                {
                    history.RemoveRange(historyCursor + 1, history.Count - (historyCursor + 1));
                    history.Add(node);
                }

                historyCursor = history.Count - 1;
                RefreshHistoryButtons();
            }

            /// <summary>
            /// Removes deleted folders and moves the cursor to the newest remaining entry, whatever
            /// position it had before.
            /// </summary>
            public void ValidateHistory()
            {
                history.RemoveAll(f => f.IsDeleted);
                historyCursor = history.Count - 1;
                RefreshHistoryButtons();
            }

            private void SetIsFilterActive(bool value)
            {
                if (isFilterActive != value)
                {
                    isFilterActive = value;
                    RefreshView();
                }
            }
            /// <summary>
            /// With a filter active, the tip names the deepest crumb, or the root when the path is
            /// empty. Otherwise the crumbs are shown, or the path is cleared.
            /// </summary>
            private void RefreshView()
            {
                if (isFilterActive)
                {
                    var rootLocation = rootFolder.Name;
                    if (!pathPresenters.IsNullOrEmpty())
                        rootLocation = pathPresenters[^1].Caption;

                    pathView.RefreshAsFilteredView(searchTipLocKey.LocalizeString().FormatString(rootLocation));
                }
                else
                {
                    if(!pathPresenters.IsNullOrEmpty())
                        pathView.RefreshAsCommonView(pathPresenters);
                    else
                        pathView.ClearPath();

                }
            }

            public void ClearHistory()
            {
                history.Clear();
                historyCursor = -1;
                RefreshHistoryButtons();
            }

            /// <summary>
            /// Passes the names of the neighbouring entries. Null means the back or forward button
            /// has nothing to go to.
            /// </summary>
            private void RefreshHistoryButtons()
            {
                string prevName = null;
                string nextName = null;

                if (historyCursor > 0)
                    prevName = history[historyCursor - 1].Name;

                if (historyCursor < history.Count - 1)
                    nextName = history[historyCursor + 1].Name;

                pathView.RefreshButtonsInteractable(prevName, nextName);
            }

            /// <summary>
            /// Opens with updateHistory false, so moving through history never adds entries.
            /// </summary>
            public void MoveBack()
            {
                if (historyCursor <= 0)
                    return;

                historyCursor--;
                OpenFolder(history[historyCursor], false);

                RefreshHistoryButtons();
            }

            public void MoveForward()
            {
                if (historyCursor >= history.Count - 1)
                    return;

                historyCursor++;
                OpenFolder(history[historyCursor], false);

                RefreshHistoryButtons();
            }

            private void OpenFolder(DocumentFolderNode folder, bool updateHistory)
            {
                OnOpenFolderRequested?.Invoke(folder, updateHistory);
            }
        }

        /// <summary>
        /// Shows a folder's children, or a flat filtered list, in the table and owns the selection.
        /// Selection changes are batched with selectionChangeEventBlockers: a method raises it,
        /// changes node flags, lowers it and calls SelectionChangedHandler once. That handler
        /// rebuilds selectedNodes from the model and raises OnSelectionChanged. The class also
        /// handles table hotkeys, row dragging and sort-by-date waits.
        /// </summary>
        private class TablePresenter : IToggleConsumer, IDragNDropHandler
        {
            /// <summary>
            /// Folder while listing CurrentFolder's children, Custom while listing filter results.
            /// The refresh and sorting paths check it.
            /// </summary>
            public enum NodesSource
            {
                Folder,
                Custom,
            }

            private readonly INodesContainerContext context;
            private readonly DocumentsTableView tableView;
            private readonly SelInspector.ScrollOnBorder scrollOnBorder;
            private readonly RectTransform dragArea;
            private readonly ApplySortingPopup applySortingPopup;

            private readonly List<DocumentNode> selectedNodes = new List<DocumentNode>();
            private int selectionChangeEventBlockers;

            /// <summary>
            /// Set while a sort by the date column waits for the CDE date loader.
            /// TryCancelWaitingForCdeUpdateTask cancels it and drops the reference.
            /// </summary>
            private CancellationTokenSource waitingForCDELoaderCancelToken;

            public TableViewModel Model { get; private set; }

            public DocumentFolderNode CurrentFolder;
            public DocumentNode LastInteracted { get; private set; }
            public CheckboxStatesEnum SelectionState { get; private set; }

            public int SelectedCount => selectedNodes.Count;

            public NodesSource RefreshSource { get; private set; }

            public IReadOnlyList<DocumentNode> SelectedNodes => selectedNodes;

            private bool blockSelectionChange => selectionChangeEventBlockers > 0;

            public event Action OnInteracted;
            public event Action OnSelectionChanged;

            private static SheetCDEDate.Loader cdeDataLoader => SheetCDEDate.Loader.Instance;

            private List<TriggerData> triggers;
            private UpDownArrowsConsumer arrowsConsumer;

            private CustomHeightListBuilder5 listBuilder => tableView.ListBuilder;
            private RectTransform viewContainer => tableView.Container;

            /// <summary>
            /// Hiding the table cancels any pending sort-by-date wait.
            /// </summary>
            public bool IsActive
            {
                get => tableView.IsActive;
                set
                {
                    if (tableView.IsActive == value)
                        return;

                    tableView.IsActive = value;
                    if (!value)
                    {
                        TryCancelWaitingForCdeUpdateTask();
                    }
                }
            }

            /// <summary>
            /// scrollOnBorder receives pointer positions during Drag. The header checkbox selects
            /// all when checked and clears the selection in any other state.
            /// </summary>
            public TablePresenter(
                INodesContainerContext context,
                TableViewModel tableViewModel,
                DocumentsTableView tableView,
                RectTransform dragArea,
                ApplySortingPopup applySortingPopup,
                IGetEventedProperty<bool> needEnableMultipleOverlays)
            {
                this.context = context;
                this.dragArea = dragArea;
                this.applySortingPopup = applySortingPopup;
                this.tableView = tableView;
                Model = tableViewModel;

                tableView.Init();
                scrollOnBorder = new SelInspector.ScrollOnBorder(listBuilder.scrollView, viewContainer, 0.1f, false, true);

                InitHotkeys(listBuilder);
                tableView.Initialize(tableViewModel, needEnableMultipleOverlays);

                tableView.MainCheckboxStateChanged += state =>
                {
                    if (state == CheckboxStatesEnum.Checked)
                        SelectAll();
                    else
                        ClearSelection();
                };

                tableView.SortInfo.OnChanged += TableViewSortInfoChanged;
                tableView.SetIsSortingEnabled(true);
                tableView.OnResetSortingToDefaultRequested += ResetSortingToDefault;
            }

            /// <summary>
            /// Steps through presenters in display order from the sheet's row, skipping folder
            /// rows, and returns the first file row in that direction. It returns null at either
            /// end or when the sheet is not listed.
            /// </summary>
            public DocumentFileNode FindAdjacentFileNode(ralveto.Project.Sheet sheet, bool forward)
            {
                var items = tableView.GetPresenters();
                var currentIdx = TypeHelperShared.FindIndex(items, p => p.Sheet == sheet);
                if (currentIdx == -1)
                    return null;

                var increment = 1;
                if (!forward)
                    increment = -1;

                currentIdx += increment;
                while (currentIdx < items.Count && currentIdx >= 0)
                {
                    if (items[currentIdx].Sheet != null)
                        return items[currentIdx] as DocumentFileNode;

                    currentIdx += increment;
                }

                return null;
            }

            public void ProjectClosedHandler()
            {
                TryCancelWaitingForCdeUpdateTask();
            }

            public IEnumerable<ralveto.Project.Sheet> GetSelectedSheets()
            {
                foreach (var node in SelectedNodes)
                    foreach (var sheet in node.GetSheets())
                        yield return sheet;
            }

            /// <summary>
            /// Replaces the list with the folder's children and clears the selection and
            /// LastInteracted. A folder with no child list empties the table. Column presets follow
            /// whether folders and sheets are present.
            /// </summary>
            public void RefreshByFolder(DocumentFolderNode folder)
            {
                RefreshSource = NodesSource.Folder;
                CurrentFolder = folder;

                if (folder.Children != null)
                    SetElements(folder.Children);
                else
                    Clear();

                tableView.RefreshColumnStatePreset(Model.HasFolders, Model.HasSheets);
                TryCancelWaitingForCdeUpdateTask();
            }

            /// <summary>
            /// Leaves CurrentFolder unchanged, so the breadcrumb and later navigation still refer
            /// to it. The current sort is applied to the new list.
            /// </summary>
            public void RefreshAsFiltered(IEnumerable<DocumentNode> nodes)
            {
                RefreshSource = NodesSource.Custom;
                SetElements(nodes);
                tableView.RunSortByCurrentSortInfo();

                TryCancelWaitingForCdeUpdateTask();
            }

            /// <summary>
            /// Unlike RefreshByFolder, this keeps node selection flags and LastInteracted, then
            /// recomputes the selection from them. A missing or deleted folder empties the table.
            /// </summary>
            public void RefreshByCurrentFolder()
            {
                if (CurrentFolder == null || CurrentFolder.IsDeleted)
                {
                    Clear();
                    return;
                }

                Model.SetNodes(CurrentFolder.Children, filterCore.IsActive);
                tableView.RefreshColumnStatePreset(Model.HasFolders, Model.HasSheets);
                TryCancelWaitingForCdeUpdateTask();

                SelectionChangedHandler(false);
            }

            /// <summary>
            /// With addToSelection false, the selection becomes just this node. The nested
            /// ClearSelection cannot fire its own event because of the blocker, so listeners see a
            /// single change.
            /// </summary>
            public void SelectItem(DocumentNode node, bool addToSelection)
            {
                selectionChangeEventBlockers++;

                if (!addToSelection)
                    ClearSelection();

                node.SetIsSelected(true);

                selectionChangeEventBlockers--;
                SelectionChangedHandler(false);
            }

            public void SelectItems(List<DocumentNode> nodes)
            {
                selectionChangeEventBlockers++;

                ClearSelection();
                foreach (var node in nodes)
                    node.SetIsSelected(true);

                selectionChangeEventBlockers--;
                SelectionChangedHandler(false);
            }

            /// <summary>
            /// Fires a change only if something was unselected. The blocker keeps
            /// SelectionChangedHandler from rebuilding selectedNodes while the loop enumerates it.
            /// </summary>
            public void UnselectByCondition(Func<DocumentNode, bool> condition)
            {
                selectionChangeEventBlockers++;

                bool somethingUnSelected = false;
                foreach (var node in selectedNodes.Where(condition))
                {
                    node.SetIsSelected(false);
                    somethingUnSelected = true;
                }

                selectionChangeEventBlockers--;
                if(somethingUnSelected)
                    SelectionChangedHandler(false);
            }

            public void FocusOnItem(DocumentNode node)
            {
                tableView.FocusOnElement(node);
            }

            public void SetLastInteracted(DocumentNode node)
            {
                LastInteracted = node;
            }

            /// <summary>
            /// Shift selects the range from LastInteracted to the node, and Control keeps the
            /// existing selection. Without Shift, a plain click clears everything first, while
            /// Control toggles just this node. Because the plain path clears before toggling, a
            /// plain click on an already selected node leaves it as the only selection.
            /// </summary>
            public void NodeClickedHandler(DocumentNode node)
            {
                var controlPressed = InputHelper.IsAnyControlPressed;
                var shiftPressed = InputHelper.IsAnyShiftPressed;

                selectionChangeEventBlockers++;

                if (shiftPressed)
                {
                    if (!controlPressed)
                        ClearSelection();

                    UIHelperShared.ShiftToggle(tableView.Presenters, LastInteracted, node, out var nodesToChange, out var state);
                    ChangeNodesSelectState(nodesToChange, state);
                }
                else
                {
                    if (!controlPressed)
                        ClearSelection();
                    node.SetIsSelected(!node.IsSelected);
                    SetLastInteracted(node);
                }

                selectionChangeEventBlockers--;
                SelectionChangedHandler(false);

                OnInteracted?.Invoke();
            }

            /// <summary>
            /// Works like NodeClickedHandler but never clears. A checkbox click toggles one node,
            /// and Shift toggles a range from LastInteracted.
            /// </summary>
            public void NodeCheckboxClickedHandler(DocumentNode node)
            {
                var shiftPressed = InputHelper.IsAnyShiftPressed;

                selectionChangeEventBlockers++;

                if (shiftPressed)
                {
                    UIHelperShared.ShiftToggle(tableView.Presenters, LastInteracted, node, out var nodesToChange, out var state);
                    ChangeNodesSelectState(nodesToChange, state);
                }
                else
                {
                    node.SetIsSelected(!node.IsSelected);
                    SetLastInteracted(node);
                }

                selectionChangeEventBlockers--;
                SelectionChangedHandler(false);

                OnInteracted?.Invoke();
            }

            public void SelectAll()
            {
                foreach (var node in Model.Nodes)
                    node.SetIsSelected(true);

                SelectionChangedHandler(false);
                OnInteracted?.Invoke();
            }

            /// <summary>
            /// Clear empties the model and the anchor first, then the new nodes are loaded with
            /// nothing selected.
            /// </summary>
            private void SetElements(IEnumerable<DocumentNode> nodes)
            {
                Clear();

                Model.SetNodes(nodes, filterCore.IsActive);
                ClearSelection();
            }

            private void Clear()
            {
                ClearSelection();
                LastInteracted = null;
                Model.SetNodes(null, filterCore.IsActive);
                TryCancelWaitingForCdeUpdateTask();
            }

            public void ClearSelection()
            {
                foreach (var node in Model.Nodes)
                    node.SetIsSelected(false);

                SelectionChangedHandler(true);
            }

            /// <summary>
            /// Rebuilds selectedNodes from model nodes that are selected and not filtered. The
            /// header state compares that count with the model's node count: 3 of 10 gives Mixed,
            /// 10 of 10 gives Checked, 0 gives None. selectionCleared skips the scan and forces
            /// None. Nothing happens while blocked.
            /// </summary>
            private void SelectionChangedHandler(bool selectionCleared)
            {
                if (blockSelectionChange)
                    return;

                selectedNodes.Clear();
                if (Model.Nodes.Count == 0 || selectionCleared)
                    SelectionState = CheckboxStatesEnum.None;
                else
                {
                    selectedNodes.AddRange(Model.Nodes.Where(n => n.IsSelected && !n.isFiltered));

                    if (SelectedCount == 0)
                        SelectionState = CheckboxStatesEnum.None;
                    else if (SelectedCount < Model.Nodes.Count)
                        SelectionState = CheckboxStatesEnum.Mixed;
                    else
                        SelectionState = CheckboxStatesEnum.Checked;
                }

                tableView.RefreshSelection(SelectedCount, SelectionState);
                OnSelectionChanged?.Invoke();
            }

            private static void ChangeNodesSelectState(List<DocumentNode> nodes, bool state)
            {
                foreach (var node in nodes)
                    node.SetIsSelected(state);
            }

            /// <summary>
            /// Ignored for filtered lists and when no folder is shown.
            /// </summary>
            private void TableViewSortInfoChanged()
            {
                if(RefreshSource == NodesSource.Custom || CurrentFolder == null)
                    return;

                TryHandleSortByDateColumn(tableView.SortInfo.SortedByColumn);
            }

            private void ResetSortingToDefault()
            {
                tableView.RefreshPresenters(Model.Nodes);
                tableView.SetSortInfoAndReorder(null, true);
            }

            /// <summary>
            /// Only a sort by the date column while the CDE date loader is running needs handling.
            /// It shows the apply-sorting popup, waits for the loader, then reorders by the current
            /// sort column so the rows reflect the loaded dates.
            /// </summary>
            private void TryHandleSortByDateColumn(ui6.tableView.ColumnPresenterBase<DocumentNode, DocumentNodeView> sortedByColumn)
            {
                if (sortedByColumn == null)
                    return;

                if (tableView.DateColumn != sortedByColumn)
                    return;

                if (!cdeDataLoader.IsUpdateRunning)
                    return;

                waitingForCDELoaderCancelToken = new CancellationTokenSource();

                WaitForCdeUpdateTask(
                        waitingForCDELoaderCancelToken.Token,
                        () =>
                        {
                            tableView.Reorder(tableView.SortInfo.SortedByColumn.Compare, tableView.SortInfo.SortedAsc);
                            waitingForCDELoaderCancelToken.Dispose();
                            waitingForCDELoaderCancelToken = null;
                        }
                    )
                    .HandleExceptions();
            }

            /// <summary>
            /// Cancels the current wait, if any, and drops the reference. It is called on hide, on
            /// project close and on every list refresh.
            /// </summary>
            private void TryCancelWaitingForCdeUpdateTask()
            {
                if (waitingForCDELoaderCancelToken != null && !waitingForCDELoaderCancelToken.IsCancellationRequested)
                    waitingForCDELoaderCancelToken.Cancel();

                waitingForCDELoaderCancelToken = null;
            }

            /// <summary>
            /// Polls every 200 ms until the loader stops or the token is cancelled, then hides the
            /// popup and runs the callback.
            /// </summary>
            private async Task WaitForCdeUpdateTask(CancellationToken token, Action endCallback)
            {
                applySortingPopup.SetIsVisible(true);
                while (cdeDataLoader.IsUpdateRunning && !token.IsCancellationRequested)
                {
                    await Task.Delay(200);
                }

                applySortingPopup.SetIsVisible(false);
                endCallback?.Invoke();
            }

            /// <summary>
            /// A drag may start only inside the drag area and over an instantiated row.
            /// </summary>
            public bool CanStartDrag(Vector2 screenMousePos)
            {
                if (!RectTransformUtility.RectangleContainsScreenPoint(dragArea, screenMousePos))
                    return false;

                return GetNodeOnScreenPos(screenMousePos) != null;
            }

            /// <summary>
            /// Dragging an unselected row first makes it the only selection. Then the selected
            /// model nodes are put into the drag context, and the scroll view's own drag is stopped
            /// so the list does not scroll with the pointer.
            /// </summary>
            public bool StartDrag(Vector2 screenMousePos, DragNDropController.Context ctx)
            {
                bool result = false;

                if (!RectTransformUtility.RectangleContainsScreenPoint(dragArea, screenMousePos))
                    return result;

                var overNode = GetNodeOnScreenPos(screenMousePos);
                if (overNode != null)
                {
                    result = true;

                    if (!overNode.IsSelected)
                        SelectItem(overNode, false);

                    FillContext();
                }

                if (result)
                    tableView.StopScrollRectDrag();

                return result;

                void FillContext()
                {
                    ctx.DraggedNodes.AddRange(Model.Nodes.Where(n => n.IsSelected));
                    ctx.DragHandler = this;
                }
            }

            public void OnStartDragGesture()
            {
                tableView.StopScrollRectDrag();
            }

            /// <summary>
            /// Each move feeds scrollOnBorder and looks for a row under the pointer that the
            /// context accepts as a drop target. A match places the stroke on it and stores it as a
            /// folder target. Otherwise the stroke is hidden and the target cleared.
            /// </summary>
            public bool Drag(Vector2 screenMousePos, DragNDropController.Context ctx)
            {
                tableView.StopScrollRectDrag();
                bool result = false;

                scrollOnBorder.OnMouseHover(screenMousePos.AdoptScreenToUI());
                var node = GetNodeOnScreenPos(screenMousePos);
                if (node != null && ctx.IsValidDropTarget(node))
                {
                    RefreshDropStrokePosAndSize(node, ctx);
                    ctx.DropTarget = node as DocumentFolderNode;
                    result = true;
                }
                else
                {
                    ctx.HideDropStroke();
                    ctx.DropTarget = null;
                }

                return result;
            }

            /// <summary>
            /// x comes from the list container. y is the row's position plus its rect centre scaled
            /// by the UI DPI factor, so the stroke is centred on the row. The size is the container
            /// width by the node's height.
            /// </summary>
            private void RefreshDropStrokePosAndSize(DocumentNode node, DragNDropController.Context ctx)
            {
                var itemRT = node.GetViewContainer();

                Vector2 strokePos = new Vector2(viewContainer.position.x, 0);
                if (itemRT != null)
                    strokePos.y = itemRT.position.y + itemRT.rect.center.y * RetinaSupport.uiDPIScale;

                Vector2 strokeSize = new Vector2(viewContainer.rect.width, node.height);
                ctx.RefreshDropStroke(strokePos, strokeSize);
            }

            /// <summary>
            /// Tests only the rows currently instantiated by the list builder, between the first
            /// and last active indexes. A -1 from either index means no rows are active.
            /// </summary>
            private DocumentNode GetNodeOnScreenPos(Vector2 screenPos)
            {
                if (!RectTransformUtility.RectangleContainsScreenPoint(viewContainer, screenPos))
                    return null;

                var (first, last) = listBuilder.GetActiveElements();
                if (first == -1 || last == -1)
                    return null;

                var presenters = tableView.GetPresenters();
                for (int i = first; i <= last; i++)
                {
                    var item = presenters[i];
                    if (item.ContainsPoint(screenPos))
                        return item;
                }

                return null;
            }

            /// <summary>
            /// Ctrl+A selects all, Enter opens the single selected node, and Backspace goes to the
            /// parent folder. Up and down move the selection, and the list builder adds its own
            /// navigation triggers.
            /// </summary>
            private void InitHotkeys(IListBuilder listBuilder)
            {
                arrowsConsumer = new UpDownArrowsConsumer();
                arrowsConsumer.HandleArrow += (isDown, args) =>
                {
                    ConsumeArrow(isDown);
                };

                triggers = new List<TriggerData>
                {
                    new TriggerData("Select all", ConsumeSelectAll, new HotKeyConfig(KeyCode.A, HotkeyOptions.Default, KeyCode.LeftControl)),
                    new TriggerData("Enter", ConsumeEnter, new HotKeyConfig(KeyCode.Return)),
                    new TriggerData("Backspace", ConsumeBackspace, new HotKeyConfig(KeyCode.Backspace)),
                };
                triggers.AddRange(HelperV5.GetListBuilderNavigationTriggers(listBuilder));
            }

            public void Consume(IReusableData inputData)
            {
                arrowsConsumer.Consume(inputData);
                Strategy.Consume(inputData, triggers);
            }

            public void Fill(Input2Log log)
            {
                log.Add("Tree view");
            }

            private void ConsumeSelectAll()
            {
                SelectAll();
            }

            /// <summary>
            /// Acts only with exactly one node selected. A folder opens in the table with history,
            /// and a file opens through the gallery, which may complete a pending pick.
            /// </summary>
            private void ConsumeEnter()
            {
                if (SelectedCount == 1)
                {
                    var selectedNode = Model.Nodes.FirstOrDefault(n => n.IsSelected && !n.isFiltered);
                    if (selectedNode == null)
                        return;

                    if (selectedNode.IsFolder)
                        context.OpenFolder(selectedNode as DocumentFolderNode, true);
                    else
                        context.OpenFile(selectedNode);
                }
            }

            private void ConsumeBackspace()
            {
                if (CurrentFolder != null && CurrentFolder.Parent != null)
                    context.OpenFolder(CurrentFolder.Parent, true);
            }

            /// <summary>
            /// With no anchor, the first arrow press selects the first row. Otherwise the selection
            /// moves one row from LastInteracted and stops at either end. An anchor no longer in
            /// the list gives IndexOf -1, so Down selects row 0 and Up does nothing.
            /// </summary>
            private void ConsumeArrow(bool isDown)
            {
                if (Model.Nodes.Count == 0)
                    return;

                DocumentNode node = null;
                if (LastInteracted == null)
                {
                    node = Model.Nodes[0];
                }
                else
                {
                    var index = Model.Nodes.IndexOf(LastInteracted) + (isDown ? 1 : -1);
                    if (index < 0 || index >= Model.Nodes.Count)
                        return;

                    node = Model.Nodes[index];
                }

                SelectItem(node, false);
                tableView.FocusOnElement(node);
                SetLastInteracted(node);
            }
        }

        /// <summary>
        /// Side panel showing only folders, as a tree mirrored from the hierarchy. It is rebuilt on
        /// each hierarchy change and keeps expansion in each folder's IsExpandedInTreeView. User
        /// selection turns into OpenFolder calls. It accepts drops onto folders and expands a
        /// hovered folder after a delay.
        /// </summary>
        private class TreeViewPanel : IToggleConsumer, IDragNDropHandler
        {
            /// <summary>
            /// Seconds a drag must hover over the same folder before that folder expands.
            /// </summary>
            private const float expandNodeOnDragAfter = 1.5f;

            private DocumentsGallery2View.PanelContainer container;
            private DocumentsTreeView treeView;

            private DocumentFolderNode rootFolder;
            private DocumentsTreeView.Presenter rootFolderPresenter;

            private ITreeViewContext context;

            private RectTransform treeViewContainer;

            private EventedProperty<bool> isVisible = new EventedProperty<bool>();

            private DocumentsGalleryGesturesHandler panelsGestureHandler;

            // drag n drop helper fields
            private float expandTimerEndAt;
            private DocumentsTreeView.Presenter expandTimerTarget;

            /// <summary>
            /// Caption for the tree's root row, separate from the hierarchy root's own name.
            /// </summary>
            private static string RootFolderName => UserText.All;

            public event Action OnInteracted;
            /// <summary>
            /// Visibility drives the container's active state. Only user-caused tree selection
            /// opens a folder, so code-driven selection from SelectNodeAndExpandPath does not
            /// trigger another navigation.
            /// </summary>
            public TreeViewPanel(
                DocumentsGallery2View.PanelContainer container, DocumentsTreeView treeView, DocumentFolderNode rootFolder,
                ITreeViewContext context, bool isVisible, DocumentsGalleryGesturesHandler panelsGestureHandler)
            {
                this.treeView = treeView;
                treeViewContainer = treeView.transform as RectTransform;
                this.rootFolder = rootFolder;
                this.context = context;
                this.panelsGestureHandler = panelsGestureHandler;

                this.container = container;
                this.isVisible.SetHandlerAndCall(value => container.Container.gameObject.SetActive(value));

                container.CloseButton.onClick.AddListener(OnButtonCloseClickedHandler);
                this.isVisible.Value = isVisible;

                treeView.OnSelectionChanged += src =>
                {
                    if (src == TreeViewActionSource.User && treeView.SelectedItem != null)
                    {
                        context.OpenFolder(treeView.SelectedItem.Folder, true);
                    }
                };
            }
            /// <summary>
            /// Two-way link: the toggle sets visibility and logs the statistic, and visibility
            /// changes, such as the close button, set the toggle without a second round trip.
            /// </summary>
            public void LinkWithToggle(ToggleButton7 toggle)
            {
                toggle.OnIsToggledChanged += value =>
                {
                    isVisible.Value = value;
                    StatisticController.Event_FolderTree(value);
                };
                toggle.SetIsToggled(isVisible.Value, true);

                isVisible.SetHandlerAndCall(value => toggle.SetIsToggled(value, true));
            }

            /// <summary>
            /// Throws away all presenters and recreates them from the node tree, then selects the
            /// root with source Auto. Callers such as HierarchyChangedHandler and OpenFolder select
            /// the actual folder afterwards.
            /// </summary>
            public void RebuildView()
            {
                using var _ = ListPool<DocumentsTreeView.Presenter>.Get(out var result);

                treeView.Clear();
                CreateRootFolderPresenter();
                result.Add(rootFolderPresenter);

                if (rootFolder.Children != null)
                {
                    rootFolderPresenter.Children?.Clear();
                    foreach (var node in rootFolder.Children)
                        ConvertToPresenters(node, rootFolderPresenter);
                }

                treeView.Refresh(result);
                treeView.SelectItem(rootFolderPresenter, TreeViewActionSource.Auto);
            }

            /// <summary>
            /// Builds the chain from node up to, but not including, the root, then walks down from
            /// the root presenter, expanding each level until it reaches node's presenter. For
            /// Root/A/B it expands Root and A and selects B; for the root it selects the root at
            /// once. A missing level ends with nothing selected. expandNode also expands the
            /// target.
            /// </summary>
            public void SelectNodeAndExpandPath(DocumentNode node, bool expandNode = false)
            {
                if (node == null || rootFolderPresenter == null)
                {
                    treeView.SelectItem(null, TreeViewActionSource.Auto);
                    return;
                }

                using var _ = ListPool<DocumentNode>.Get(out var path);
                path.Add(node);

                for (var p = node.Parent; p != null && p != rootFolder; p = p.Parent)
                    path.Add(p);

                var deepLoop = rootFolderPresenter;
                for (int i = path.Count - 1; i >= 0; i--)
                {
                    if (deepLoop.Folder == node)
                        break;

                    if (!deepLoop.IsExpanded)
                        treeView.SetIsPresenterExpanded(deepLoop, true);

                    var pathNode = path[i];
                    deepLoop = deepLoop?.Children?.FirstOrDefault(p => p.Folder == pathNode);

                    if (deepLoop == null)
                        break;
                }

                treeView.SelectItem(deepLoop, TreeViewActionSource.Auto);

                if (expandNode)
                    treeView.SetIsPresenterExpanded(deepLoop, true);
            }

            public void ExpandRootFolder()
            {
                treeView.SetIsPresenterExpanded(rootFolderPresenter, true);
            }

            private void CreateRootFolderPresenter()
            {
                rootFolderPresenter = new DocumentsTreeView.Presenter(rootFolder);
                rootFolderPresenter.SetName(RootFolderName);

                rootFolderPresenter.OnClicked += () => PresenterClickedHandler(rootFolderPresenter);
                rootFolderPresenter.SetIsExpanded(rootFolder.IsExpandedInTreeView);
            }

            /// <summary>
            /// Files are skipped, so the tree lists folders only. Each folder presenter writes its
            /// expanded state back to the folder node, so it survives the next rebuild.
            /// </summary>
            private void ConvertToPresenters(DocumentNode node, DocumentsTreeView.Presenter parent)
            {
                if (!node.IsFolder)
                    return;

                var folder = (DocumentFolderNode) node;
                var presenter = new DocumentsTreeView.Presenter(folder);

                presenter.SetIsExpanded(folder.IsExpandedInTreeView);
                presenter.OnClicked += () => PresenterClickedHandler(presenter);
                presenter.OnExpandedStateChanged += () => folder.IsExpandedInTreeView = presenter.IsExpanded;

                presenter.SetParent(parent);
                parent.AddChild(presenter);

                if (folder.Children != null)
                {
                    foreach (var child in folder.Children)
                        ConvertToPresenters(child, presenter);
                }
            }

            /// <summary>
            /// Clicks always claim input focus, but open the folder only if it is not the one
            /// already shown.
            /// </summary>
            private void PresenterClickedHandler(DocumentsTreeView.Presenter presenter)
            {
                OnInteracted?.Invoke();
                if (context.GetCurrentFolder() != presenter.Folder)
                    context.OpenFolder(presenter.Folder, true);
            }

            public void RefreshLocalization()
            {
                rootFolderPresenter?.SetName(RootFolderName);
                treeView?.RefreshElementsMaxWidth();
            }

            /// <summary>
            /// Ignored while a panel resize drag is in progress.
            /// </summary>
            private void OnButtonCloseClickedHandler()
            {
                if (panelsGestureHandler.IsDragging)
                    return;

                isVisible.Value = false;

                StatisticController.Event_FolderTree(false);
            }

            /// <summary>
            /// The tree is a drop target only; drags never start here.
            /// </summary>
            public bool CanStartDrag(Vector2 screenMousePose)
            {
                return false;
            }

            public void OnStartDragGesture()
            {
            }

            public bool StartDrag(Vector2 mouseScreenPos, DragNDropController.Context ctx)
            {
                return false;
            }

            /// <summary>
            /// Sets the hovered folder as the drop target when valid. The hover timer restarts
            /// whenever the target changes, so a collapsed folder reached at time t expands at t +
            /// 1.5 s if the pointer stays on it. Leaving valid targets clears the timer target.
            /// </summary>
            public bool Drag(Vector2 mouseScreenPos, DragNDropController.Context ctx)
            {
                if (!MouseOverContainer(mouseScreenPos))
                    return false;

                bool result = false;
                var node = GetNodeInPosition(mouseScreenPos);

                if (node != null && ctx.IsValidDropTarget(node.Folder))
                {
                    ctx.DropTarget = node.Folder;
                    RefreshDropStroke(node, ctx);
                    result = true;
                }

                if (result)
                {
                    if (expandTimerTarget != node)
                    {
                        expandTimerTarget = node;
                        expandTimerEndAt = Time.realtimeSinceStartup + expandNodeOnDragAfter;
                    }

                    if (!node.IsExpanded && expandTimerEndAt <= Time.realtimeSinceStartup)
                        treeView.SetIsPresenterExpanded(node, true);
                }
                else
                    expandTimerTarget = null;

                return result;
            }

            private bool MouseOverContainer(Vector2 mouseScreenPos)
            {
                return RectTransformUtility.RectangleContainsScreenPoint(container.Container, mouseScreenPos);
            }

            /// <summary>
            /// Checks only the rows currently instantiated by the tree's list builder.
            /// </summary>
            private DocumentsTreeView.Presenter GetNodeInPosition(Vector2 pos)
            {
                var (start, finish) = treeView.ListBuilder.GetActiveElements();
                for (int i = start; i <= finish; ++i)
                {
                    var item = treeView.Presenters[i];
                    if (item.ContainsPoint(pos))
                        return item;
                }

                return null;
            }

            private void RefreshDropStroke(DocumentsTreeView.Presenter item, DragNDropController.Context ctx)
            {
                Vector2 strokePos = new Vector2(treeViewContainer.position.x, 0);
                var itemRT = item.ViewContainer;
                if (itemRT != null)
                    strokePos.y = itemRT.position.y + itemRT.rect.center.y * RetinaSupport.uiDPIScale;

                Vector2 strokeSize = new Vector2(treeViewContainer.rect.width, item.height);
                ctx.RefreshDropStroke(strokePos, strokeSize);
            }

            public void Consume(IReusableData inputData)
            {
                treeView.Consume(inputData);
            }

            public void Fill(Input2Log log)
            {
                log.Add("Documents gallery tree view");
            }

            public bool IsActive => isVisible.Value;
        }

        /// <summary>
        /// Callbacks the table uses for Enter and Backspace navigation. The gallery implements
        /// them.
        /// </summary>
        protected interface INodesContainerContext
        {
            void OpenFolder(DocumentFolderNode node, bool updateHistory);
            void OpenFile(DocumentNode node);
        }

        /// <summary>
        /// Callbacks the tree panel uses to open folders and to skip reopening the folder already
        /// shown.
        /// </summary>
        protected interface ITreeViewContext
        {
            void OpenFolder(DocumentFolderNode folder, bool updateHistory);
            DocumentFolderNode GetCurrentFolder();
        }
    }
}
