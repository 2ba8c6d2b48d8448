/*
 * Drives the scene-and-scheduler window: it turns a list of HeadData into a tree of ScenePresenter
 * rows, wires the singleton viewer's buttons, menus and gestures to the controller's public
 * events, and keeps column order and widths across sessions. Show records which window state
 * opened the window and marks the column layout for saving; Hide, quit and pause write that layout
 * to PlayerPrefs as JSON, and the constructor reads it back through FixDataIfNotValid. Pointer
 * gestures pass through a DragAndDropHelper that calls back into DragStartHandled and
 * EndDragHandler, with draggedElement holding what is being dragged between those calls. Preset
 * menus are rebuilt from LoadUnloadModelsManager each time they open.
 */
namespace ui.screens.SceneAndScheduler
{
    using aux;
    using notifications;
    using Properties;
    using static Properties.InputWindow;
    using SelInspector;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using ui6;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Public surface for the window: other code drives it through ApplyData, Show, Hide and the
    /// selection setters, and listens to the button and presenter events declared below.
    /// </summary>
    public class SceneAndSchedulerController : ISceneAndSchedulerController, IAdvancedGestureHandler, input2.IToggleConsumer
    {
        public static SceneAndSchedulerController Instance => LSingleton<SceneAndSchedulerController>.Instance;
        public const int DEFAULT_COLUMN_WIDTH = 162;
        public const int MIN_COLUMN_WIDTH = 70;

        private SceneAndSchedulerSearch searchController;
        private ScrollOnBorder scrollOnBorder;
        private DropdownGestureBlocker dropdownsGestureBlocker;
        private DragAndDropHelper dragAndDropHelper;
        private List<input2.TriggerData> triggers;
        /// <summary>
        /// Row totals rebuilt by Spawn on every ApplyData; items without a parent count as scenes
        /// and all others as models.
        /// </summary>
        public int countAll;
        public int countAllScenes;
        public int countAllModels;

        /// <summary>
        /// Rights that drive the Rename and Remove buttons; both combine the selection count with
        /// canEditSelectedHeads, and are built in the constructor.
        /// </summary>
        private ManageModelsRightsObs canRenameSelectedHead;
        private ManageModelsRightsObs canRemoveSelectedHeads;
        private CanEditSelectedHeads canEditSelectedHeads;
        
        /// <summary>
        /// The state passed to the last Show; Hide ignores calls from any other state, and
        /// RefreshSelectedText checks it to decide whether the copy-column button is managed.
        /// </summary>
        private SceneAndSchedulerHelper.WindowState openedBy;
        public List<ScenePresenter> ScenePresenters = new List<ScenePresenter>();
        
        public IGetEventedProperty<bool> CanRenameSelectedHead => this.canRenameSelectedHead;
        public IGetEventedProperty<bool> CanRemoveSelectedHeads => this.canRemoveSelectedHeads;

        /// <summary>
        /// Resolved through the singleton on every access, so the viewer must exist before the
        /// controller is constructed.
        /// </summary>
        private SceneAndSchedulerViewer viewer => Singleton<SceneAndSchedulerViewer>.Instance;
        private settings.ApplicationOptions CurrentSettings => Singleton<SettingsService>.Instance.CurrentSettings;

        /// <summary>
        /// Set by Show and cleared by the first SaveColumnsData after it, so the column layout is
        /// written at most once per opening of the window.
        /// </summary>
        private bool needSave;

        public bool IsActive => viewer.IsActive;
        public bool IsScheduleExportAvailable { get; private set; }

        /// <summary>
        /// Extra key consumers added through AddKeyConsumer; Consume feeds them after this
        /// controller's own hotkeys.
        /// </summary>
        private input2.tools.ConsumersQueueAll keyConsumers = new input2.tools.ConsumersQueueAll("Scene and scheduler", true);

        private IInputWindowConnector inputWindowConnector = new Connector("SceneAndSchedulerController");
        
        public event Action<IScenePresenter> Presenter_OnCheckboxClicked;
        public event Action<IScenePresenter> Presenter_OnClicked;
        public event Action<IScenePresenter> Presenter_OnRightClicked;
        public event Action RemoveBtn_OnClicked;
        public event Action ExportBtn_OnClicked;
        public event Action RenameBtn_OnClicked;
        public event Action AcceptBtn_OnClicked;
        public event Action CancelBtn_OnClicked;
        public event Action OnSelectAllHotKeyPressed;
        public event Action OnButtonScheduleClicked;
        public event Action InfoBtn_OnClicked;
        public event Action OnSearchFieldFilteringEnded;
        public event Action OnMainCheckboxClicked;

        /// <summary>
        /// Number of currently selected items, set from outside; it gates the export button and the
        /// rename and remove rights.
        /// </summary>
        public EventedProperty<int> countSelected = new EventedProperty<int>();

        public SceneAndSchedulerHelper.WindowState OpenedBy => openedBy;

        /// <summary>
        /// PlayerPrefs key for the saved column layout; renaming it leaves earlier saved layouts
        /// unread, and every user falls back to the defaults.
        /// </summary>
        private string SaveKeyMain = "SceneAndSchedulerV5_columns";

        /// <summary>
        /// Wires the viewer once: the saved column layout is applied first, and only then does the
        /// controller subscribe to column size and drag events, so the initial layout reaches no
        /// presenters (the list is still empty at that point).
        /// </summary>
        public SceneAndSchedulerController()
        {
            this.dropdownsGestureBlocker = new DropdownGestureBlocker(viewer.sceneAndScheduleContextMenu, viewer.LoadUnloadContextMenu, viewer.LoadUnloadPresetListDropdown);
            this.LoadColumnsData();

            this.viewer.columnBuilder.OnRefreshSize += this.ColumnBuilder_OnRefreshSize;
            this.viewer.columnBuilder.OnStartDrag += this.ColumnBuilder_OnStartDrag;

            this.viewer.mainColumn.MainColumn = true;
            this.viewer.mainCheckbox.OnClick.AddListener(()=> this.OnMainCheckboxClicked?.Invoke());
            
            this.viewer.buttonExpandCallapseAll.onClick.AddListener(ExpandCollapseAllGroupButtonClickHandler);

            // The search controller receives the same list object as the list builder, so clearing
            // and refilling ScenePresenters in place is visible to both without relinking.
            this.searchController = new SceneAndSchedulerSearch(this.viewer.Filter, this.ScenePresenters);
            this.searchController.OnFilteringEnded += SearchFieldFilteringEndedHandler;
            this.searchController.OnScrollToSelectedPresenterRequested += this.SearchController_OnScrollToSelectedPresenterRequested;

            this.scrollOnBorder = new ScrollOnBorder(this.viewer.addScroll, this.viewer.columnBuilder.viewport, ScrollOnBorder.DefaultAreaPercent, true, false);
            this.viewer.listBuilder.LinkList(this.ScenePresenters);

            // The input window's blocker is taken lazily through a delegate, so the input window
            // does not need to be created before this controller.
            DynamicWindowGestureBlocker p = new DynamicWindowGestureBlocker(Singleton<InputWindow>.IsInstantiated, ()=> Singleton<InputWindow>.Instance.GetBlocker());
            // The gesture system gets this controller together with the click, input-window and
            // dropdown blockers as its handlers.
            this.viewer.gestureSystem.Refresh(new List<IGestureHandler>()
            {
                this,
                Singleton<ClicksBlockerPanel5>.Instance.GetBloker(),
                p,
                this.dropdownsGestureBlocker
            });

            this.viewer.InfoButton.onClick.AddListener(() => this.InfoBtn_OnClicked?.Invoke());
            
            this.viewer.ContextMenuButton.BeforeOpening += this.RebuildContextMenuDropdownOptions;
            this.viewer.PresetListButton.BeforeOpening += this.BuildPresetListDropdownOptions;
            this.viewer.SaveModelSelectionButton.onClick.AddListener(this.ContextMenu_CreateNewPresetClicked);
            
            this.viewer.CloseButton.onClick.AddListener(()=> this.CancelBtn_OnClicked?.Invoke());

            this.viewer.OnApplicationQuitEvent += OnApplicationQuit;
            this.viewer.OnApplicationPauseEvent += OnApplicationPause;
            this.viewer.OnUpdate += Tick;
            
            viewer.SceneAndSchedule_CopyColumnBtn.onClick.AddListener(OnCopyColumnBtnClicked);
            viewer.LoadUnload_CopyColumnBtn.onClick.AddListener(OnCopyColumnBtnClicked);
            
            viewer.ButtonScheduleExport.onClick.AddListener(() => this.OnButtonScheduleClicked?.Invoke());
            
            RefreshIsScheduleExportAvailable();

            this.viewer.RemoveBtn.onClick.AddListener(() => this.RemoveBtn_OnClicked?.Invoke());
            this.viewer.ExportBtn.onClick.AddListener(() => this.ExportBtn_OnClicked?.Invoke());
            // Export is shown only on the standalone PC build.
            this.viewer.ExportBtn.gameObject.SetActive(RuntimePropertiesShared.IsPcStandalone.Value);
            this.viewer.RenameBtn.onClick.AddListener(() => this.RenameBtn_OnClicked?.Invoke());

            foreach (Button acceptButton in this.viewer.AcceptButtons) {
                acceptButton.onClick.AddListener(() => this.AcceptBtn_OnClicked?.Invoke());
            }

            foreach (Button cancelButton in this.viewer.CancelButtons) {
                cancelButton.onClick.AddListener(() => this.CancelBtn_OnClicked?.Invoke());
            }

            // The export button is interactable only while at least one item is selected.
            countSelected.SetHandlerAndCall(value => this.viewer.ButtonScheduleExport.interactable = (value > 0));
            canEditSelectedHeads = new CanEditSelectedHeads();
            // Rename requires exactly one selected item, edit rights on the selected heads, and
            // object property assignment enabled; with two selected, count == 1 fails and the
            // button stays disabled.
            canRenameSelectedHead = new ManageModelsRightsObs(countSelected, count => count == 1, new AllTrueProps(canEditSelectedHeads, RuntimeProperties.Instance.IsAssignObjectPropertiesEnabled));
            canRenameSelectedHead.SetHandlerAndCall(value => viewer.RenameBtn.interactable = value);
            // Remove only needs one or more selected items plus edit rights on them.
            canRemoveSelectedHeads = new ManageModelsRightsObs(countSelected, count => count > 0, canEditSelectedHeads);
            canRemoveSelectedHeads.SetHandlerAndCall(value => viewer.RemoveBtn.interactable = value);

            // The helper calls DragStartHandled when a drag may begin and EndDragHandler when it
            // ends, whatever its argument.
            dragAndDropHelper = new DragAndDropHelper(DragStartHandled, _ => { EndDragHandler(); });
            aux.LSingleton<input2.Input2>.Instance.RegisterMainLogic(this);
            InitHotkeys();

            // The preset list button is interactable only while the project has presets.
            LoadUnloadModelsManager.Instance.HasPresetsOnProject.SetHandlerAndCall(value =>
            {
                this.viewer.PresetListButton.interactable = value;
            });
            LoadUnloadModelsManager.Instance.OnPresetSelected += SelectionPresetSelectedHandler;
            LoadUnloadModelsManager.Instance.OnCurrentPresetChanged += CurrentSelectionPresetChangedHandler;



            // Rights
            ProjectRightsObserver projectRights = new ProjectRightsObserver(vim.Marker.OP.ManageLighting);
            projectRights.Awake();

            projectRights.SetHandlerAndCall(value =>
            {
                this.viewer.ContextMenuButton.gameObject.SetActive(value);
                this.viewer.InfoButton.gameObject.SetActive(!value);
            });

            // When the combined property is true the save-selection button is shown and the
            // presets dropdown hidden, and the reverse when it is false.
            new SaveModelsSelectionVisibleProp(projectRights, LoadUnloadModelsManager.Instance.HasPresetsOnProject).SetHandlerAndCall(value =>
            {
                this.viewer.SaveModelSelectionButtonContainer.gameObject.SetActive(value);
                this.viewer.PresetsDropdownContainer.SetActive(!value);
            });
        }

        /// <summary>
        /// Schedule export is offered only on the standalone PC build and only when the new
        /// scheduler is off; the button's GameObject follows the result.
        /// </summary>
        public void RefreshIsScheduleExportAvailable()
        {
            this.IsScheduleExportAvailable = RuntimePropertiesShared.IsPcStandalone.Value && !RuntimeProperties.IsSchedulerNew;
            viewer.ButtonScheduleExport.gameObject.SetActive(IsScheduleExportAvailable);
        }

        public void RefreshSelectionStats(int selected, int all, int selectedScenes, int selectedModels)
        {
            RefreshSelectedText(selected, all, selectedScenes, selectedModels);
        }

        public void SetMainCheckboxState(CheckboxState state)
        {
            this.viewer.mainCheckbox.SetState((int)state);
        }
        
        public void SetSelectedHeads(IReadOnlyList<HeadData> selectedHeads)
        {
            this.canEditSelectedHeads.SetSelectedHeads(selectedHeads);
        }

        public void AddKeyConsumer(input2.IToggleConsumer consumer) {
            this.keyConsumers.Register(consumer);
        }

        /// <summary>
        /// Rebuilds all rows: old presenters are released first, counters reset, then each root and
        /// its subtree is spawned in natural name order. The caller's list, and each node's
        /// Children list, are sorted in place. With no item selected yet, the status text shows the
        /// totals counted during spawning.
        /// </summary>
        public void ApplyData(List<HeadData> data)
        {
            this.ClearAndReleaseOldData();

            this.countAll = 0;
            this.countAllModels = 0;
            this.countAllScenes = 0;
            
            data.Sort(HeadDataComparison);
            for (int i = 0; i < data.Count; i++)
            {
                ScenePresenter presenter = this.Spawn(data[i], 0);
                this.ScenePresenters.Add(presenter);
            }
            
            this.viewer.listBuilder.SetDirty();

            this.RefreshSelectionStats(0, this.countAll, this.countAllModels, this.countAllScenes);
        }
        
        /// <summary>
        /// needSave is set here so the layout is written on the next Hide, quit or pause; the
        /// window state is applied after visibility so the correct toolbar and bottom layer are
        /// active, and the bottom button layouts are marked for rebuild.
        /// </summary>
        public void Show(SceneAndSchedulerHelper.WindowState source)
        {
            this.openedBy = source;
            this.needSave = true;
            this.SetIsVisible(true);
            this.SetWindowState(source);
            this.viewer.columnBuilder.RefreshColumnsCaption();
            LayoutRebuilder.MarkLayoutForRebuild(this.viewer.LayoutGroupBottomButtonsByUser);
            LayoutRebuilder.MarkLayoutForRebuild(this.viewer.LayoutGroupBottomButtonsBeforeLoad3D);
        }

        /// <summary>
        /// Only the state that opened the window may close it; a Hide from another state is
        /// ignored. Closing saves the column layout and releases all rows.
        /// </summary>
        public void Hide(SceneAndSchedulerHelper.WindowState source)
        {
            if(this.openedBy == source)
            {
                this.SetIsVisible(false);
                SaveColumnsData();
                this.Clear();
            }
        }

        /// <summary>
        /// Walks the whole tree depth first, parent before children, including collapsed rows, and
        /// returns the first selected presenter, or null if none is selected.
        /// </summary>
        public ScenePresenter GetSelectedPresenter() {
            foreach (var i in GetEnumerationOfAllPresenters()) {
                if (i.IsSelected) {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks every descendant at any depth, but not the presenter itself; a leaf presenter
        /// returns false.
        /// </summary>
        public bool HasSelectedChild(ScenePresenter presenter) {
            foreach (var i in presenter.Children) {
                if (i.IsSelected) {
                    return true;
                }
                
                if (HasSelectedChild(i)) {
                    return true;
                }
            }

            return false;
        }

        private void OnApplicationQuit()
        {
            SaveColumnsData();
        }

        /// <summary>
        /// A true value means the application is being paused, which is when the layout is saved.
        /// </summary>
        private void OnApplicationPause(bool value)
        {
            if (value) // It's was becomes inactive
            {
                SaveColumnsData();
            }
        }

        /// <summary>
        /// Writes only once after each Show; after Hide has saved, a later quit or pause writes
        /// nothing until the window is shown again.
        /// </summary>
        void SaveColumnsData()
        {
            if (needSave)
            {
                needSave = false;
                string json = LitJson.JsonMapper.ToJson(GetCurrentData());
                PlayerPrefs.SetString(SaveKeyMain, json);
            }
        }

        /// <summary>
        /// Both arrays are indexed by display position, not by column type: order[i] holds the type
        /// shown at position i and width[i] that header's width rounded down. If the Scene column
        /// sits at position 2 with width 95.7, order[2] is Scene and width[2] is 95. SpawnedHeaders
        /// must hold at least COUNT headers.
        /// </summary>
        SaveData GetCurrentData()
        {
            SaveData data;
            int count = (int)ColumnType.COUNT;
            data.order = new int[count];
            data.width = new int[count];

            for(int i = 0; i < count; i++)
            {
                data.order[i] = (int)viewer.columnBuilder.SpawnedHeaders[i].Type;
                data.width[i] = Mathf.FloorToInt(viewer.columnBuilder.SpawnedHeaders[i].Width);
            }
            return data;
        }

        void LoadColumnsData()
        {
            SaveData data = this.LoadData();
            this.ApplyData(data);
        }
        
        /// <summary>
        /// Expects data.order to hold at least COUNT entries, which LoadData guarantees through
        /// FixDataIfNotValid; the width array is passed at its own length.
        /// </summary>
        void ApplyData(SaveData data)
        {
            ColumnType[] order = new ColumnType[(int)ColumnType.COUNT];
            for(int i = 0; i < order.Length; i++)
            {
                order[i] = (ColumnType)data.order[i];
            }

            float[] width = new float[data.width.Length];
            for (int i = 0; i < width.Length; i++)
            {
                width[i] = data.width[i];
            }

            viewer.columnBuilder.Refresh(order, width);
        }

        /// <summary>
        /// Without a saved key the struct keeps null arrays, which FixDataIfNotValid then replaces
        /// with the defaults.
        /// </summary>
        SaveData LoadData()
        {
            SaveData data = new SaveData();
            if (PlayerPrefs.HasKey(SaveKeyMain))
            {
                string json = PlayerPrefs.GetString(SaveKeyMain);
                data = LitJson.JsonMapper.ToObject<SaveData>(json);
            }
            data = FixDataIfNotValid(data);
            return data;
        }

        /// <summary>
        /// Each array is repaired on its own: a saved order of the right length is kept even when
        /// the widths are reset, and vice versa. Only null and length are checked. The default
        /// order is the identity, so position i shows ColumnType i.
        /// </summary>
        SaveData FixDataIfNotValid(SaveData data)
        {
            int count = (int)ColumnType.COUNT;
            if (data.order == null || data.order.Length != count)
            {
                data.order = new int[count];
                for (int i = 0; i < count; i++)
                {
                    data.order[i] = i;
                }
            }
            if (data.width == null || data.width.Length != count)
            {
                data.width = new int[count];
                for (int i = 0; i < count; i++)
                {
                    data.width[i] = GetColumnsDefaultWidth((ColumnType)i);
                }
            }
            return data;
        }

        /// <summary>
        /// The Scene column defaults to 92 pixels; every other column uses DEFAULT_COLUMN_WIDTH.
        /// </summary>
        int GetColumnsDefaultWidth(ColumnType type)
        {
            if(type == ColumnType.Scene)
            {
                return 92;
            }

            return SceneAndSchedulerController.DEFAULT_COLUMN_WIDTH;
        }

        /// <summary>
        /// Only the scene-and-scheduler state switches the edit-rights check on; the two
        /// load/unload states leave it as Clear left it, which is off. Both load/unload states use
        /// the same toolbar and title and differ only in the bottom layer.
        /// </summary>
        private void SetWindowState(SceneAndSchedulerHelper.WindowState state)
        {
            switch(state)
            {
                case SceneAndSchedulerHelper.WindowState.SceneAndScheduler:
                    this.EnableSceneAndSchedulerToolbar();
                    this.DisableBottomLayers();
                    this.viewer.WindowTitle.text = UserText.SceneAndSchedulerV5_Title_SceneAndScheduler;
                    this.canEditSelectedHeads.SetIsActive(true);
                    break;
                case SceneAndSchedulerHelper.WindowState.LoadUnloadLinksByUser:
                    this.EnableLoadUnloadToolbar();
                    this.EnableLoadUnloadBottomLayer();
                    this.viewer.WindowTitle.text = UserText.SceneAndSchedulerV5_Title_LoadUnloadLinks;
                    break;
                case SceneAndSchedulerHelper.WindowState.LoadUnloadLinksBefore3D:
                    this.EnableLoadUnloadToolbar();
                    this.EnableLoadUnloadBeforeLoad3DBottomLayer();
                    this.viewer.WindowTitle.text = UserText.SceneAndSchedulerV5_Title_LoadUnloadLinks;
                    break;
            }
        }

        private void EnableSceneAndSchedulerToolbar()
        {
            this.viewer.SceneAndSchedulerToolbar.SetActive(true);
            this.viewer.LoadUnloadToolbar.SetActive(false);
        }

        private void EnableLoadUnloadToolbar()
        {
            this.viewer.SceneAndSchedulerToolbar.SetActive(false);
            this.viewer.LoadUnloadToolbar.SetActive(true);
        }

        private void DisableBottomLayers()
        {
            this.viewer.LoadUnloadBeforeLoad3DBottomLayer.SetActive(false);
            this.viewer.LoadUnloadByUserBottomLayer.SetActive(false);
        }

        private void EnableLoadUnloadBeforeLoad3DBottomLayer()
        {
            this.viewer.LoadUnloadBeforeLoad3DBottomLayer.SetActive(true);
            this.viewer.LoadUnloadByUserBottomLayer.SetActive(false);
        }

        private void EnableLoadUnloadBottomLayer()
        {
            this.viewer.LoadUnloadBeforeLoad3DBottomLayer.SetActive(false);
            this.viewer.LoadUnloadByUserBottomLayer.SetActive(true);
        }

        /// <summary>
        /// Visibility covers input, canvas, list building and the pixel-perfect disabler together;
        /// notifications are paused for links while the window is visible.
        /// </summary>
        private void SetIsVisible(bool value)
        {
            this.viewer.gestureSystem.SetActive(value);
            this.viewer.IsActive = value;
            this.viewer.canvas.enabled = (value);
            this.viewer.listBuilder.IsActive = (value);
            this.viewer.PixelPerfectDisabler.IsActive = (value);

            Singleton<NotificationViewer>.Instance.TogglePauseForLinks(value);
        }

        /// <summary>
        /// The list is refreshed first so row heights are current before the offset is measured;
        /// the scroll itself waits one frame in the coroutine.
        /// </summary>
        public void ScrollTo(IScenePresenter presenter) {
            viewer.listBuilder.ForceRefresh();
            float position = GetPositionOfPresenter(presenter);
            viewer.StartCoroutine(ScrollToCrt(position));
        }

        /// <summary>
        /// Scrolls only when exactly one item is selected, so a multi-selection never jumps the
        /// list.
        /// </summary>
        private void SearchController_OnScrollToSelectedPresenterRequested()
        {
            var presenter = GetSelectedPresenter();
            
            if (countSelected.Value == 1 && presenter != null) {ScrollTo(presenter);}
        }

        /// <summary>
        /// Centers the target in the viewport, clamped at the top: a row centered 500 pixels down
        /// in a 300-pixel viewport gives an offset of 500 - 150 = 350, while a row at 100 gives 0.
        /// </summary>
        IEnumerator ScrollToCrt(float height) {
            yield return null;
            float h = viewer.addScroll.viewport.rect.height;
            UIHelperShared.SetTopOffset(viewer.addScroll, Mathf.Max(0f, height - h / 2f));
            viewer.listBuilder.SetDirty();
        }

        /// <summary>
        /// Sums the heights of every visible row above the target and adds half of the target's own
        /// height, giving its center. Rows of 20 and 20 above a 30-pixel target yield 20 + 20 + 15
        /// = 55. A presenter that is not visible yields 0.
        /// </summary>
        private float GetPositionOfPresenter(IScenePresenter presenter) {
            float result = 0f;
            bool founded = false;
            foreach (var i in GetEnumerationOfAllVisible()) {
                if (i == presenter) {
                    founded = true;
                    result += i.height / 2f;
                    break;
                } else {
                    result += i.height;
                }
            }

            if (!founded) {
                result = 0f;
            }

            return result;

        }

        /// <summary>
        /// Yields rows in display order and drops filtered rows one by one; an unfiltered child
        /// under a filtered expanded parent is still yielded.
        /// </summary>
        public IEnumerable<ScenePresenter> GetEnumerationOfAllVisible() {
            foreach (var i in ScenePresenters) {
                foreach (var j in GetEnumerationOfVisible(i)) {
                    if (!j.isFiltered) {
                        yield return j;
                    }
                }
            }
        }

        /// <summary>
        /// The presenter itself is always yielded; its children are visited only while it is
        /// expanded, recursively, so a collapsed ancestor hides its entire subtree.
        /// </summary>
        public IEnumerable<ScenePresenter> GetEnumerationOfVisible(ScenePresenter presenter) {
            yield return presenter;
            if (presenter.IsExpanded) {
                foreach (var i in presenter.Children) {
                    foreach (var j in GetEnumerationOfVisible(i)) {
                        yield return j;
                    }
                }
            }
        }
        
        /// <summary>
        /// Copies the selected data in the current column display order.
        /// </summary>
        private void OnCopyColumnBtnClicked()
        {
            CopyColumnHelper.StartSave(viewer.columnBuilder.GetColumnsTypeOrder(), ScenePresenters);
        }

        /// <summary>
        /// Shows the drag ghost sized to the width of the column being dragged.
        /// </summary>
        private void ColumnBuilder_OnStartDrag(float width)
        {
            viewer.dragGhost.gameObject.SetActive(true);
            viewer.dragGhost.SetWidth(width);
        }

        /// <summary>
        /// Gathers header widths in display order and hands the same array to every top-level
        /// presenter.
        /// </summary>
        private void ColumnBuilder_OnRefreshSize()
        {
            float[] widthes = new float[viewer.columnBuilder.SpawnedHeaders.Count];
            for (int i = 0; i < widthes.Length; i++)
            {
                widthes[i] = viewer.columnBuilder.SpawnedHeaders[i].Width;
            }

            foreach(ScenePresenter presenter in ScenePresenters)
            {
                presenter.RefreshSize(widthes);
            }
        }

        /// <summary>
        /// Called on every viewer update; ticks top-level presenters and the drag helper.
        /// </summary>
        private void Tick()
        {
            foreach (var i in ScenePresenters)
            {
                i.Tick();
            }
           

            dragAndDropHelper.Tick();
        }

        /// <summary>
        /// Resets everything tied to one opening of the window: rows, the search state, the
        /// selected heads and the edit-rights check.
        /// </summary>
        private void Clear()
        {
            ClearAndReleaseOldData();
            this.searchController.ClearSearching();
            canEditSelectedHeads.SetSelectedHeads(null);
            canEditSelectedHeads.SetIsActive(false);
        }

        /// <summary>
        /// Every presenter in every subtree is released, collapsed ones included, before the root
        /// list is emptied.
        /// </summary>
        private void ClearAndReleaseOldData()
        {
            foreach (var i in ScenePresenters)
            {
                foreach (var j in GetEnumerationOfSelfAndChildren(i))
                {
                    j.Release();
                }
                
            }
            ScenePresenters.Clear();
        }

        /// <summary>
        /// Depth-first, parent before children, ignoring expansion and filtering.
        /// </summary>
        public IEnumerable<ScenePresenter> GetEnumerationOfAllPresenters() {
            foreach (var i in ScenePresenters) {
                foreach (var j in GetEnumerationOfSelfAndChildren(i)) {
                    yield return j;
                }
            }
        }

        public IEnumerable<ScenePresenter> GetEnumerationOfSelfAndChildren(ScenePresenter presenter) {
            yield return presenter;
            foreach (var i in presenter.Children) {
                foreach (var j in GetEnumerationOfSelfAndChildren(i)) {
                    yield return j;
                }
            }
        }

        /// <summary>
        /// In the scene-and-scheduler state the copy-column button is interactable only with a
        /// selection; the other states leave it untouched. With nothing selected the text shows
        /// totals, otherwise selected-of-all with scene and model counts.
        /// </summary>
        private void RefreshSelectedText(int selected, int all, int selectedScenes, int selectedModels)
        {
            if(openedBy == SceneAndSchedulerHelper.WindowState.SceneAndScheduler)
            {
                this.viewer.SceneAndSchedule_CopyColumnBtn.interactable = (selected > 0);
            }


            string selectedString = "";
            if (selected == 0) {
                selectedString = string.Format(UserText.XitemsScenesModels, all, this.countAllScenes, this.countAllModels);
            } else {
                selectedString = string.Format(UserText.SelectedOfScenesModels, selected, all, selectedScenes, selectedModels);
            }

            this.viewer.textSelectedOf.text = selectedString;
        }

        /// <summary>
        /// Recursively builds one presenter per HeadData node, counting each node as it goes.
        /// Levels 0 and 1 start expanded, so roots and their direct children show their children
        /// while deeper nodes start collapsed. Each handler captures its own presenter. Children
        /// are sorted by name, spawned one level deeper, linked to this presenter and appended in
        /// that order.
        /// </summary>
        private ScenePresenter Spawn(HeadData data, int level)
        {
            this.countAll++;
            if(data.Parent == null)
            {
                countAllScenes++;
            }
            else
            {
                countAllModels++;
            }
            ScenePresenter presenter = new ScenePresenter(data, viewer.mainParent, viewer.addParent, viewer.mainPrefab, viewer.addPrefab);
            
            if(level < 2)
            {
                presenter.SetIsExpanded(true, false);
            }
            presenter.RefreshDataOrder(viewer.columnBuilder.SpawnedHeaders);
            presenter.OnClick += () => Presenter_OnClick(presenter);
            presenter.OnRightClick += () => Presenter_OnRightClick(presenter);
            presenter.OnCheckboxClick += () => Presenter_OnCheckboxClick(presenter);
            presenter.OnExpandClick += () => Presenter_OnExpandClick(presenter);
            data.Children.Sort(HeadDataComparison);
            foreach (var child in data.Children)
            {
                ScenePresenter spawnedChild = Spawn(child, level + 1);
                spawnedChild.SetParent(presenter);
                presenter.Children.Add(spawnedChild);
            }
            return presenter;
        }
        
        private void Presenter_OnExpandClick(ScenePresenter presenter)
        {
            SetPresenterIsExpander(presenter, !presenter.IsExpanded);
        }

        /// <summary>
        /// After the expansion changes, the presenter and its whole subtree are released and the
        /// list marked dirty so the list builder rebuilds the affected rows.
        /// </summary>
        public void SetPresenterIsExpander(IScenePresenter presenter, bool value)
        {
            presenter.SetIsExpanded(value, true);
            this.ReleaseSelfAndChilds(presenter);
            this.viewer.listBuilder.SetDirty();
        }

        /// <summary>
        /// Recurses through GetEnumerationOfChildren, releasing the given presenter first and then
        /// each descendant.
        /// </summary>
        private void ReleaseSelfAndChilds(IScenePresenter presenter)
        {
            presenter.Release();
            var enumerable = presenter.GetEnumerationOfChildren();
            if(enumerable.Any())
            {
                foreach (var child in enumerable)
                {
                    this.ReleaseSelfAndChilds(child);
                }
            }
        }

        private void Presenter_OnCheckboxClick(ScenePresenter presenter)
        {
            this.Presenter_OnCheckboxClicked?.Invoke(presenter);
        }

        private void Presenter_OnRightClick(ScenePresenter presenter)
        {
            this.Presenter_OnRightClicked?.Invoke(presenter);
        }

        /// <summary>
        /// The list is marked dirty before listeners are told, so they react to a list that will be
        /// rebuilt with the new filter.
        /// </summary>
        private void SearchFieldFilteringEndedHandler()
        {
            this.viewer.listBuilder.SetDirty();
            this.OnSearchFieldFilteringEnded?.Invoke();
        }

        /// <summary>
        /// Rebuilt just before the dropdown opens, so it always lists the current presets; each
        /// option captures its own preset, selects it and records a statistic.
        /// </summary>
        private void BuildPresetListDropdownOptions()
        {
            List<AppProfiler.DropdownOptions> options = new List<AppProfiler.DropdownOptions>();

            foreach (var preset in LoadUnloadModelsManager.Instance.PresetsList)
            {
                options.Add(new AppProfiler.DropdownOptions(preset.Name, null, null, () =>
                {
                    this.SelectPresetFromContextMenu(preset);
                    Statistics.AddStat(vim.StatActionType.SelectedPresetFromDropdown);
                }));
            }

            this.viewer.LoadUnloadPresetListDropdown.SetOptions(options);
        }

        private void SelectPresetFromContextMenu(SelectionPreset preset)
        {
            LoadUnloadModelsManager.Instance.SelectPreset(preset);
        }

        private void CurrentSelectionPresetChangedHandler()
        {
            this.RefreshSelectedPresetCaption();
        }

        private void SelectionPresetSelectedHandler(SelectionPreset preset)
        {
            this.RefreshSelectedPresetCaption();
        }

        /// <summary>
        /// Shows the selected preset's name, with an asterisk appended when it has unsaved changes,
        /// or the generic select caption when no preset is selected.
        /// </summary>
        private void RefreshSelectedPresetCaption()
        {
            SelectionPreset preset = LoadUnloadModelsManager.Instance.SelectedPreset;

            if (preset != null)
            {
                if(preset.IsChanged)
                {
                    this.viewer.SelectedPresetText.text = preset.Name + "*";
                    return;
                }

                this.viewer.SelectedPresetText.text = preset.Name;
                return;
            }

            this.viewer.SelectedPresetText.text = UserText.Select_Button;
        }

        /// <summary>
        /// Rebuilt before each opening; the trailing flag on Update is true only when the selected
        /// preset has changes, and on Rename and Delete only when a preset is selected.
        /// </summary>
        private void RebuildContextMenuDropdownOptions()
        {
            List<AppProfiler.DropdownOptions> options = new List<AppProfiler.DropdownOptions>();

            SelectionPreset preset = LoadUnloadModelsManager.Instance.SelectedPreset;

            options.Add(new AppProfiler.DropdownOptions(UserText.CreateNewPreset, null, this.viewer.LoadUnloadContextMenuMainBtn, this.ContextMenu_CreateNewPresetClicked));
            options.Add(new AppProfiler.DropdownOptions(UserText.Update, null, null, this.ContextMenu_LoadClicked, 0, preset?.IsChanged == true ));
            options.Add(new AppProfiler.DropdownOptions(UserText.Rename, null, null, this.ContextMenu_RenameClicked, 0, preset != null));
            options.Add(new AppProfiler.DropdownOptions(UserText.Delete, null, null, this.ContextMenu_DeleteClicked, 0, preset != null));

            this.viewer.LoadUnloadContextMenu.SetOptions(options);
        }

        /// <summary>
        /// Also wired to the save-model-selection button. The typed text is ignored until accepted,
        /// when it becomes the new preset's name.
        /// </summary>
        private void ContextMenu_CreateNewPresetClicked()
        {
            Action<string> onChange = (string str) => {};
            Action<string> onAccept = (string str) => LoadUnloadModelsManager.Instance.CreateNewPreset(str);

            InputWindow.Instance.Show(this.inputWindowConnector, UserText.Properites_NewPreset, UserText.LoadUnloadLinks_LinkPresetTip, "", onChange, onAccept, inputFieldValue: "");
        }

        private void ContextMenu_LoadClicked()
        {
            LoadUnloadModelsManager.Instance.UpdateCurrentPreset();
        }

        /// <summary>
        /// Pre-fills the field with the current name; it reads SelectedPreset.Name, so a preset
        /// must be selected, which the menu flag above tracks.
        /// </summary>
        private void ContextMenu_RenameClicked()
        {
            Action<string> onChange = (string str) => {};
            Action<string> onAccept = (string str) => LoadUnloadModelsManager.Instance.RenameSelectedPreset(str);

            InputWindow.Instance.Show(this.inputWindowConnector, UserText.Rename, UserText.LoadUnloadLinks_LinkPresetTip, "", onChange, onAccept, inputFieldValue: LoadUnloadModelsManager.Instance.SelectedPreset.Name);
        }

        /// <summary>
        /// The current preset is removed only when the confirmation reports success; cancelling
        /// leaves it as it is.
        /// </summary>
        private void ContextMenu_DeleteClicked()
        {
            void callback(bool success)
            {
                if (success)
                {
                    LoadUnloadModelsManager.Instance.RemoveCurrentPreset();
                }
            }

            string question = string.Format(UserText.GetLocalizedString("LoadUnloadModel.DeleteConfirmationCaption"), LoadUnloadModelsManager.Instance.SelectedPreset.Name);
            MessageBoxPopup.Instance.ShowConfirmation(question, UserText.Delete, UserText.Cancel, callback);
        }
        
        /// <summary>
        /// Outside listeners are notified before the search controller sees the click.
        /// </summary>
        private void Presenter_OnClick(ScenePresenter presenter)
        {
            this.Presenter_OnClicked?.Invoke(presenter);
            this.searchController.Presenter_OnClicked(presenter);
        }

        public bool BlockMouseDown(Vector2 mouse) {
            return false;
        }

        /// <summary>
        /// While the window is active, clicks are reported as consumed; once it is hidden they are
        /// passed on.
        /// </summary>
        public bool Click(Vector2 mouse) {
            if(IsConsumeGesture())
            {
                return true;
            }
            return false;
        }

        public bool DoubleClick(Vector2 mouse) {
            if (IsConsumeGesture()) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// While active, a press on the main column border, or on a column border, starts a
        /// resize-type press (flag true); a press on a column's drag area starts a plain press for
        /// moving the column; any other target starts nothing. The result depends only on whether
        /// the window is active.
        /// </summary>
        public bool Press(Vector2 mouse) {
            if(IsConsumeGesture())
            {
                if(!viewer.mainColumn.ConsumeHover(mouse))
                {
                    HoverTarget type = viewer.columnBuilder.ConsumeHover(mouse);
                    if(type == HoverTarget.DRAGAREA)
                    {
                        dragAndDropHelper.OnPress(mouse);
                    }
                    else if(type == HoverTarget.BORDER)
                    {
                        dragAndDropHelper.OnPress(mouse, true);
                    }
                }
                else
                {
                    dragAndDropHelper.OnPress(mouse, true);
                }
            }
            return IsConsumeGesture();
        }

        public void PressUp() {
            dragAndDropHelper.OnPressUp();
        }

        public bool RightClick(Vector2 mouse) {
            return false;
        }

        /// <summary>
        /// While active the cursor is always set, to the resize cursor on a border, a hand on a
        /// column drag area and the default elsewhere.
        /// </summary>
        public bool Hover(Vector2 mouse) {
            if (IsConsumeGesture()) {
                CursorManager.CURSOR cursor = CursorManager.CURSOR.DEFAULT;
                switch (GetCurrentHoverTarget(mouse))
                {
                    case HoverTarget.BORDER:
                        cursor = CursorManager.CURSOR.WINDOW_RIGHT;
                        break;
                    case HoverTarget.DRAGAREA:
                        cursor = CursorManager.CURSOR.HAND;
                        break;
                }

                CursorManager.SetCursor(cursor);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any hover the main column accepts is treated as a border; otherwise the column builder
        /// decides.
        /// </summary>
        HoverTarget GetCurrentHoverTarget(Vector2 mouse)
        {
            HoverTarget type = HoverTarget.NONE;
            if (viewer.mainColumn.ConsumeHover(mouse))
            {
                type = HoverTarget.BORDER;
            }
            else
            {
                type = viewer.columnBuilder.ConsumeHover(mouse);
            }
            return type;
        }

        /// <summary>
        /// Delegates to the helper, which calls DragStartHandled before accepting the drag.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta) {
            return dragAndDropHelper.OnDragStart(mouseFrom);
        }

        /// <summary>
        /// Records what the drag grabbed so Drag and EndDragHandler can branch on it; the ghost is
        /// shown only for column moves.
        /// </summary>
        private bool DragStartHandled(Vector2 mouse) {
            bool result = IsConsumeGesture();
            if (result) {
                draggedElement = GetConsumeDragStartElement(mouse, Vector2.zero);
                if (draggedElement == HoverTarget.DRAGAREA) { viewer.dragGhost.gameObject.SetActive(true); }
            }

            return result;
        }

        /// <summary>
        /// What the current drag holds: BORDER for a resize, DRAGAREA for a column move, NONE
        /// between drags.
        /// </summary>
        private HoverTarget draggedElement;
        /// <summary>
        /// The main column gets the first chance at the drag; the column builder is asked only when
        /// it returns NONE.
        /// </summary>
        HoverTarget GetConsumeDragStartElement(Vector2 mouseFrom, Vector2 delta)
        {
            HoverTarget type = HoverTarget.NONE;
            type = viewer.mainColumn.ConsumeDragStart(mouseFrom, delta);
            if (type == HoverTarget.NONE)
            {
                type = viewer.columnBuilder.ConsumeDragStart(mouseFrom, delta);
            }
            return type;
        }

        /// <summary>
        /// Border drags resize the main column if it accepts the drag, pausing pixel-perfect
        /// rendering, or otherwise the right border of a column; drop line hidden. Column drags
        /// place the drop line at the reported x position once the move has started. Both scroll
        /// near the viewport edge and act only inside the window content; leaving it hides the drop
        /// line.
        /// </summary>
        public void Drag(Vector2 mouseFrom, Vector2 delta) {
            if (draggedElement == HoverTarget.BORDER && IsConsumeGesture() && ConsumeByContent(mouseFrom))
            {
                this.scrollOnBorder.OnMouseHover(mouseFrom);
                if (viewer.mainColumn.ConsumeDrag(mouseFrom, delta))
                {
                    this.viewer.PixelPerfectDisabler.DisablePixelPerfectTemporarily();
                }
                else
                {
                    viewer.columnBuilder.ConsumeDragRightBorder(mouseFrom, delta);
                }
                viewer.DropLine.gameObject.SetActive(false);
            }
            else if(draggedElement == HoverTarget.DRAGAREA && IsConsumeGesture() && ConsumeByContent(mouseFrom))
            {
                DragResult result = viewer.columnBuilder.ConsumeDragColumn(mouseFrom, delta);
                if (result.IsStarted)
                {
                    this.scrollOnBorder.OnMouseHover(mouseFrom);
                    viewer.DropLine.transform.position = new Vector2(result.DropLinePos, viewer.DropLine.transform.position.y);
                    viewer.DropLine.gameObject.SetActive(true);
                }
            }
            else
            {
                viewer.DropLine.gameObject.SetActive(false);
            }
        }

        private bool ConsumeByContent(Vector2 mousePos)
        {
            return UnityHelpersShared.RectangleContainsUIPoint(viewer.WindowContentRT, mousePos);
        }

        public void FinishDrag() {
        }

        /// <summary>
        /// The index is reduced when moving right because removing the item first shifts later
        /// headers left. With headers A, B, C, D, dragging A onto index 3 gives 2, so A lands
        /// before D as B, C, A, D. Every top-level presenter then reorders its cells to match.
        /// </summary>
        void DropColumn(int droppedIndex)
        {
            int movedIndex = viewer.columnBuilder.draggedIndex;
            if (movedIndex < droppedIndex)
            {
                droppedIndex--;
            }

            ColumnPresenter item = viewer.columnBuilder.SpawnedHeaders[movedIndex];
            viewer.columnBuilder.SpawnedHeaders.RemoveAt(movedIndex);
            viewer.columnBuilder.SpawnedHeaders.Insert(droppedIndex, item);
            viewer.columnBuilder.RefreshPositions();

            foreach (ScenePresenter presenter in ScenePresenters)
            {
                presenter.RefreshDataOrder(viewer.columnBuilder.SpawnedHeaders);
            }
        }

        /// <summary>
        /// Wheel and zoom are consumed while the window is active, so they do not reach anything
        /// behind it.
        /// </summary>
        public bool Wheel(Vector2 center, float value) {
            return IsConsumeGesture();
        }

        public bool ZoomGesture(Vector2 center, float value) {
            return IsConsumeGesture();
        }

        bool IsConsumeGesture() {
            return IsActive;
        }

        /// <summary>
        /// Yields only the roots, not their subtrees.
        /// </summary>
        public IEnumerable<IScenePresenter> GetAllTopLevelPresenters() {
            foreach (var i in ScenePresenters) {
                yield return i;
            }
        }

        /// <summary>
        /// Runs when the helper ends a drag. A column is moved only for a drag-area drag released
        /// inside the window content over a valid drop position (index 0 or more). The drop line,
        /// ghost, dragged index and draggedElement are always reset afterwards, so the next drag
        /// starts clean.
        /// </summary>
        void EndDragHandler() {
            Vector3 mouse = UnityHelpersShared.AdoptScreenToUI(Input.mousePosition);
            
            viewer.mainColumn.EndDragging();
            
            if (ConsumeByContent(mouse))
            {
                int dropedIndex = viewer.columnBuilder.GetIndexOfDropConsumedHead(mouse);
                if (draggedElement == HoverTarget.DRAGAREA && dropedIndex >= 0)
                {
                    this.DropColumn(dropedIndex);
                    Statistics.AddStat(vim.StatActionType.Drag_and_drop_column_name_in_scene_and_scheduler);
                }
            }
            
            viewer.DropLine.gameObject.SetActive(false);
            viewer.dragGhost.gameObject.SetActive(false);
            viewer.columnBuilder.draggedIndex = -1;
            draggedElement = HoverTarget.NONE;
        }



        /// <summary>
        /// Ctrl+A with the left Control key raises OnSelectAllHotKeyPressed.
        /// </summary>
        void InitHotkeys()
        {
            triggers = new List<input2.TriggerData>();

            triggers.Add(new input2.TriggerData("Select all", KeyCtrlAHandler,
                new input2.HotKeyConfig(KeyCode.A, KeyCode.LeftControl)));
        }

        void KeyCtrlAHandler() {
            this.OnSelectAllHotKeyPressed?.Invoke();
        }

        /// <summary>
        /// This controller's own hotkeys are checked before the registered key consumers.
        /// </summary>
        public void Consume(input2.IReusableData inputData)
        {
            input2.Strategy.Consume(inputData, triggers);
            keyConsumers.Consume(inputData);
        }

        public void Fill(input2.Input2Log log)
        {
            keyConsumers.Fill(log);
        }
        
        /// <summary>
        /// Only top-level rows decide: if any root with children is expanded, every row at every
        /// depth is collapsed, otherwise all are expanded. With one root expanded, one press
        /// collapses everything and a second press expands everything.
        /// </summary>
        private void ExpandCollapseAllGroupButtonClickHandler()
        {
            bool hasExpandedPresenter()
            {
                foreach (ScenePresenter presenter in ScenePresenters)
                {
                    if (presenter.Children?.Count > 0 &&
                        presenter.IsExpanded)
                    {
                        return true;
                    }
                }
                return false;
            }

            bool hasExpanded = hasExpandedPresenter();

            foreach (var presenter in ScenePresenters)
            {
                ExpandOrCollapsePresenterAndAllChilds(presenter, !hasExpanded);
            }

            void ExpandOrCollapsePresenterAndAllChilds(ScenePresenter p, bool value)
            {
                p.SetIsExpanded(value, true);
                if(p.Children?.Count > 0)
                {
                    p.Children.ForEach(c => ExpandOrCollapsePresenterAndAllChilds(c, value));
                }
            }

            this.viewer.listBuilder.SetDirty();
        }

        /// <summary>
        /// Orders rows by name through NaturalOrderComparer; used for roots in ApplyData and for
        /// children in Spawn.
        /// </summary>
        private static int HeadDataComparison(HeadData x, HeadData y)
        {
            return NaturalOrderComparer.Instance.Compare(x.Name, y.Name);
        }

        /// <summary>
        /// JSON form of the column layout, indexed by display position: column type ints in order
        /// and floored pixel widths in width.
        /// </summary>
        [Serializable]
        struct SaveData
        {
            public int[] order;
            public int[] width;
        }
    }
}
