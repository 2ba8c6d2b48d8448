/*
 * Keeps a preset editor window in step with the presets held by PropertiesPresetController. It
 * shows each preset as a presenter in presetList, lets the user select presets, and edits the
 * ordered property attributes of the one preset selected. Controller events add, change or remove
 * presenters in place, and a full rebuild waits until the window is visible, tracked by
 * refreshOnActivated. Each selection change rebuilds the property panel through SetCurrentPreset,
 * which returns to default mode. Adding, removing, reordering or retargeting a property switches
 * to edit mode until ApplyEditing writes the list back or CancelEditing rebuilds it from the
 * stored preset. Gestures and keys arrive from Panels3D, and Awake must run first to wire the
 * viewer, the selection and all subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ui6;
using aux;
using vim;
using UnityEngine.UI;
using static vim.Marker;
using System.Text.Json.Nodes;
using input2;
using UnityEngine.EventSystems;
using Vector2 = UnityEngine.Vector2;

/// <summary>
/// Registers itself with Panels3D in Awake as a gesture handler and a key consumer, so the gesture
/// and IConsumer members near the end are its input entry points.
/// </summary>
public class PresetEditorController : MonoBehaviour, IGestureHandler, IInteractableConsumer, IToggleConsumer, IConsumer
{
    public static PresetEditorController Instance { get { return Singleton<PresetEditorController>.Instance; } }
    /// <summary>
    /// Presenters for every loaded preset. PresetList_OnChange keeps them sorted: the default
    /// preset first, then the rest by name.
    /// </summary>
    private EventedList<PresetEditorPresetPresenter> presetList = new EventedList<PresetEditorPresetPresenter>();
    /// <summary>
    /// Elements drawn in the property panel, in display order. While a preset is shown,
    /// viewer.btnAddProp is always the last entry; it is empty when no single preset is shown.
    /// </summary>
    private List<Properties.IProp> drawedElementsInPropList = new List<Properties.IProp>();
    /// <summary>
    /// Blocks gestures over open dropdowns inside property rows; Awake gives it
    /// GetActiveDropdownsGesturesBlockers to collect their rects.
    /// </summary>
    public DynamicGesturesHandler5 DropdownGestureBlocker { get; } = new DynamicGesturesHandler5();
    /// <summary>
    /// Backing value of IsActive. Every input handler checks it so a hidden editor ignores input.
    /// </summary>
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    public PresetEditorSelection Selection;
    /// <summary>
    /// Preset whose properties fill the panel. It is null when zero or several presets are
    /// selected.
    /// </summary>
    private PropertiesPresetData selectedPreset;
    /// <summary>
    /// Null until the first EnterToDefaultMode; ChangeCurrentMode closes and replaces it.
    /// </summary>
    private SSet.IMode currentMode;
    /// <summary>
    /// True while property changes exist only in the panel. Most actions call ApplyEditing first
    /// when this holds, so those changes are saved before anything else.
    /// </summary>
    private bool isCurrentModeEdit => currentMode != null && currentMode is PresetEditor.EditMode;
    public bool IsDragging => draggedProperty != null;

    //Import/export
    Properties.InputWindow.Connector inputWindowConnector = new Properties.InputWindow.Connector("Properties preset editor");
    /// <summary>
    /// File extension used both by the import file filter and by the export save dialog.
    /// </summary>
    private const string presetExt = "fpps";

    /// <summary>
    /// Set when a preset reload arrives while hidden, and once in Awake, so the next show rebuilds
    /// presetList.
    /// </summary>
    private bool refreshOnActivated;

    public bool IsActive => VisibleProp.Value;

    /// <summary>
    /// Caller that opened the window. CloseWithoutSaving compares against it, so other callers
    /// cannot close the window.
    /// </summary>
    public Connector currentConnector { get; private set; }
    //ui
    List<AppProfiler.DropdownOptions> options = new List<AppProfiler.DropdownOptions>();

    //Hotkeys
    List<TriggerData> triggers;

    //Drag
    PresetEditorPropertyPresenter draggedProperty;

    /// <summary>
    /// Handed to each mode object so modes can reach the viewer and show or hide the window.
    /// </summary>
    private Context context;

    private PropertiesPresetController presetController { get { return PropertiesPresetController.Instance; } }
    private PresetEditorViewer viewer { get { return PresetEditorViewer.Instance; } }
    /// <summary>
    /// Scrolls the property list when a dragged row nears its edge; Drag feeds it the mouse
    /// position.
    /// </summary>
    private SelInspector.ScrollOnBorder propertiesScrollOnBorder;

    public event Action CloseWindowRequested;
    public event Action OnInteracted;

    #region Unity Methods
    private void Awake()
    {
        // Links the viewer to the presenter lists before any presenters exist, so later additions
        // are drawn from these same lists.
        propertiesScrollOnBorder = new SelInspector.ScrollOnBorder(viewer.propertiesScroll, viewer.propertiesScroll.viewport, 0.1f, false, true, 40f, false, false);
        viewer.LinkPresetList(presetList.list);
        viewer.LinkPropList(drawedElementsInPropList);
        Selection = new PresetEditorSelection(presetList.list, this);

        // Tablets get no file import or export; RefreshContextMenu also leaves out Export there.
        if(RuntimePropertiesShared.IsTablet.Value == true)
        {
            viewer.btnImport.gameObject.SetActive(false);
            viewer.btnExport.gameObject.SetActive(false);
        }

        presetController.OnPresetsReloaded += PresetsList_Refresh;
        // A change of the active preset and an explicit selection of it both end in
        // OnUpdateSelectedPreset.
        presetController.OnCurrentPresetChanged += OnUpdateSelectedPreset;
        presetController.OnPresetSelected += OnUpdateSelectedPreset;
        presetController.OnAdd += PresetController_OnAdd;
        presetController.OnChanged += PresetController_OnChanged;
        presetController.OnRemove += PresetController_OnRemove;

        Selection.OnSelectionChanged += Selection_Refresh;

        viewer.OnApplyClicked += ApplyEditing;
        viewer.OnCancelClicked += CancelEditing;
        viewer.OnCreateNewPresetClicked += CreateNewPreset;
        viewer.OnContextMenuClicked += RefreshContextMenu;
        viewer.OnCloseBtnClicked += CloseClicked;
        viewer.OnImportBtnClicked += ImportBtnClicked;
        viewer.OnExportBtnClicked += ExportBtnClicked;
        viewer.OnCreateNewPropClicked += Viewer_CreateNewPropClicked;

        //Special Layout
        viewer.NoPresetLayoutCreatePresetBtn.onClick.AddListener(OnCreateNewPresetBtnClicked);

        context = new Context
        {
            controller = this,
            viewer = viewer,
        };

        iGUIHelper.RegisterUI5Msg(VisibleProp);

        // The blocker asks for dropdown rects through the callback each time it needs them, so
        // rows spawned later are covered.
        DropdownGestureBlocker.Init(GetActiveDropdownsGesturesBlockers).SetActive(true);

        presetList.OnChange += PresetList_OnChange;

        // Hooks create and import button availability to the project-wide change-operations flag.
        TypeHelperShared.SetHandlerAndCall(RuntimeProperties.Instance.IsChangeOperationsEnabled, OnChangeOperationsEnableChanged);

        InitHotkeys();

        viewer.SetGhostSize(new Vector2(260, 60));

        LSingleton<Panels3D>.Instance.AddGestureBlocker(DropdownGestureBlocker);
        LSingleton<Panels3D>.Instance.AddGestureBlocker(this, GestureHandlersBuilder.Priority.Default, true);
        LSingleton<Panels3D>.Instance.AddKeyConsumer(this);

        // Forces the first SetIsVisible(true) to build presetList from the controller.
        refreshOnActivated = true;
    }

    /// <summary>
    /// Gates only creation and import. Export follows the selection count instead, in
    /// Selection_Refresh.
    /// </summary>
    private void OnChangeOperationsEnableChanged(bool value)
    {
        viewer.btnCreateNewPreset.interactable = value;
        viewer.NoPresetLayoutCreatePresetBtn.interactable = value;
        viewer.btnImport.interactable = value;
    }

    void OnCreateNewPresetBtnClicked()
    {
        CreateNewPreset();
    }

    /// <summary>
    /// Runs after each unblocked list change. It shows the empty layout when no presets exist and
    /// re-sorts the presenters. For example, "b", "Default" (flagged default) and "a" end up as
    /// Default, a, b. Sorting the inner list directly raises no further OnChange.
    /// </summary>
    private void PresetList_OnChange()
    {
        viewer.NoPresetLayout.SetActive(presetList.Count == 0);

        if (presetList.Count > 0)
        {
            presetList.list.Sort((a, b) => 
            {
                if (a.IsDefault)
                    return -1;

                if (b.IsDefault)
                    return 1;

                return a.preset.Name.CompareTo(b.preset.Name);
            });
        }
    }

    /// <summary>
    /// Edge scrolling is only needed while a property row is being dragged.
    /// </summary>
    private void Update()
    {
        if(IsDragging == true)
        {
            viewer.scrollOnBorder.Tick();
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Records the owner before showing, because SetIsVisible does all the loading.
    /// </summary>
    public void Open(Connector connector)
    {
        currentConnector = connector;
        SetIsVisible(true);
    }

    /// <summary>
    /// Pending property edits are thrown away through CancelEditing rather than saved before
    /// hiding.
    /// </summary>
    public void CloseWithoutSaving(Connector connector)
    {
        if(currentConnector == connector)
        {
            if (isCurrentModeEdit == true)
                CancelEditing();

            SetIsVisible(false);
        }
    }

    #endregion

    #region Contructors

    /// <summary>
    /// Lets mode objects show or hide the editor even though SetIsVisible is private.
    /// </summary>
    public struct Context
    {
        public PresetEditorController controller;
        public PresetEditorViewer viewer;

        public void SetIsVisible(bool value) { controller.SetIsVisible(value); }
    }

    /// <summary>
    /// Identity token for callers. Only the instance that opened the window counts in
    /// CloseWithoutSaving.
    /// </summary>
    public class Connector
    {
        public string Name { get; private set; }

        public Connector(string name)
        {
            Name = name;
        }
    }

    #endregion

    #region Private Methods
    /// <summary>
    /// Hiding releases the owner and closes any rename window. Showing resets to default mode, runs
    /// a deferred rebuild if one is pending, marks the active preset, loads its properties and then
    /// scrolls to and selects its presenter. If no presenter matches the active preset's GUID, the
    /// selection and panel are cleared and the list scrolls to the top.
    /// </summary>
    private void SetIsVisible(bool value)
    {
        if (value == false)
        {
            currentConnector = null;
            inputWindowConnector?.CallCloseWindow();
        }
        else
            HelperV5.HackRefreshCanvasPixelPerfect(this.gameObject);

        viewer.SetIsVisible(value);
        VisibleProp.Value = value;

        if (value == true)
        {
            OnInteracted?.Invoke();

            EnterToDefaultMode();

            if (refreshOnActivated == true)
            {
                refreshOnActivated = false;
                PresetsList_Refresh();
            }

            RefreshCurrentPreset();
            // Fills the panel with the active preset before its presenter is looked up, so
            // something is shown even if the selection step finds nothing.
            SetCurrentPreset(presetController.CurrentPreset);

            var presenter = presetList.list.Find(p => p.preset.GUID == presetController.CurrentPreset.GUID);

            if (presenter != null)
                ScrollToPreset(presenter.GUID, true);
            else
            {
                Selection.ClearSelection();
                SetCurrentPreset(null);
                viewer.presetListBuilder.ScrollToTop();
            }
        }
    }

    /// <summary>
    /// Events stay blocked during the loop so the list sorts once, on unblock, which fires OnChange
    /// even when nothing was removed. The decrement after RemoveAt revisits the shifted slot:
    /// removing index 1 moves the old index 2 there, and i-- then i++ checks index 1 again. Unsaved
    /// edits are dropped only when a selected preset was removed.
    /// </summary>
    private void PresetController_OnRemove(List<PropertiesPresetData> list)
    {
        bool needRefreshSelection = false;

        presetList.SetEventIsBlocked(true);

        for (int i = 0; i < presetList.Count; i++)
        {
            if (list.Find(p => p.GUID == presetList[i].GUID) != null)
            {
                if (presetList[i].IsSelected == true)
                    needRefreshSelection = true;

                presetList[i].Release();
                presetList.RemoveAt(i);
                i--;
            }
        }

        presetList.SetEventIsBlocked(false);

        viewer.SetPresetListDirty();

        if (needRefreshSelection == true)
        {
            if (isCurrentModeEdit)
                CancelEditing();

            Selection.RefreshSelection();
        }
    }

    /// <summary>
    /// Changed presets keep their presenters; only the name and shared flag are pushed in. A
    /// selected preset that changed drops unsaved edits and reloads through RefreshSelection.
    /// </summary>
    private void PresetController_OnChanged(List<PropertiesPresetData> list)
    {
        bool needRefreshSelection = false;

        foreach (var preset in list)
        {
            var presenter = presetList.list.Find(p => p.GUID == preset.GUID);

            if (presenter != null)
            {
                presenter.SetName(preset.Name);
                presenter.SetIsShared(preset.IsShared);

                if (presenter.IsSelected)
                    needRefreshSelection = true;
            }
        }

        if(needRefreshSelection == true)
        {
            if (isCurrentModeEdit)
                CancelEditing();

            Selection.RefreshSelection();
        }
    }

    /// <summary>
    /// Spawning under a block gives one OnChange, and one sort, for the whole batch rather than one
    /// per preset.
    /// </summary>
    private void PresetController_OnAdd(List<PropertiesPresetData> list)
    {
        presetList.SetEventIsBlocked(true);

        foreach (var preset in list)
        {
            SpawnPreset(preset);
        }

        presetList.SetEventIsBlocked(false);

        viewer.SetPresetListDirty();
    }

    /// <summary>
    /// While hidden it only flags the rebuild. Otherwise every presenter is released, the list is
    /// cleared, which fires OnChange and shows the empty layout, and the selection is emptied
    /// before respawning.
    /// </summary>
    private void PresetsList_Refresh()
    {
        if(IsActive == false)
        {
            refreshOnActivated = true;
            return;
        }

        foreach (var presenter in presetList.list)
        {
            presenter.Release();
        }

        presetList.Clear();

        Selection.ClearSelection();

        //Each presenter fires an OnShow event in presetListBuilder. If an event handler modifies the list
        //of presenters, an InvalidOperationException will be thrown due to the list being modified
        //while it is being iterated over. To prevent this exception, we should temporarily block events
        //that trigger the list modification.

        presetList.SetEventIsBlocked(true);

        foreach (var preset in PropertiesPresetController.Instance.PresetList)
        {
            SpawnPreset(preset);
        }

        presetList.SetEventIsBlocked(false);

        viewer.SetPresetListDirty();
    }

    /// <summary>
    /// A new presenter starts selected if Selection already holds the preset, and is marked default
    /// only when it is the controller's DefaultPreset object itself. The click handlers capture
    /// this presenter, so each event reports which row fired it.
    /// </summary>
    private PresetEditorPresetPresenter SpawnPreset(PropertiesPresetData preset)
    {
        var presenter = new PresetEditorPresetPresenter(preset, viewer.presetPrefab, Selection.IsSelected(preset), preset == PropertiesPresetController.Instance.DefaultPreset);
        presenter.OnClick += () => Presenter_OnClick(presenter);
        presenter.OnToggleClick += () => Presenter_ToggleOnClick(presenter);
        presenter.OnRightClick += () => Presenter_OnRightClick(presenter);
        presenter.OnDoubleClick += () => Presenter_OnDoubleClick(presenter);
        presenter.OnChangedHeight += () => viewer.SetPresetListDirty();

        // The active preset is matched by GUID, not by reference.
        presenter.IsCurrentPreset = preset.GUID == presetController.CurrentPreset.GUID;
        presetList.Add(presenter);

        return presenter;
    }

    /// <summary>
    /// Double-click makes the preset the active one in the controller and logs a usage stat.
    /// </summary>
    private void Presenter_OnDoubleClick(PresetEditorPresetPresenter presenter)
    {
        PropertiesPresetController.Instance.SelectPreset(presenter.preset, true);
        Statistics.AddStat(StatActionType.ww_makepresetactive);
    }

    private void Presenter_OnClick(PresetEditorPresetPresenter presenter)
    {
        Selection.Select(presenter);
    }

    private void Presenter_ToggleOnClick(PresetEditorPresetPresenter presenter)
    {
        Selection.ToggleIsSelected(presenter, true);
    }

    /// <summary>
    /// Right-clicking an unselected row selects it first, so the menu acts on that row.
    /// Right-clicking inside an existing selection keeps the selection.
    /// </summary>
    private void Presenter_OnRightClick(PresetEditorPresetPresenter presenter)
    {
        if (presenter.IsSelected == false)
            Selection.Select(presenter);

        OpenContextMenu();
    }

    /// <summary>
    /// Recomputes the active marker on every presenter by GUID; does nothing while hidden.
    /// </summary>
    private void RefreshCurrentPreset()
    {
        if (IsActive == false)
            return;

        var preset = PropertiesPresetController.Instance.CurrentPreset;

        foreach (var presenter in presetList.list)
        {
            presenter.IsCurrentPreset = presenter.GUID == preset.GUID;
        }
    }

    /// <summary>
    /// Because ApplyEditing calls this method again after it has left edit mode, the nested call
    /// skips the apply and cannot loop. Export is enabled only when something is selected. The
    /// property panel is filled only for a single selection; with three presets selected,
    /// selectedPreset becomes null and the panel empties.
    /// </summary>
    private void Selection_Refresh()
    {
        if (IsActive == false)
            return;

        //we can get this signal while editing presets
        //for example, when we update name of preset

        if (isCurrentModeEdit == true)
            ApplyEditing();

        viewer.SetSelectedCount(Selection.Count);
        viewer.BtnExportSetIsInteractable(Selection.Count != 0);

        if (Selection.Count == 1)
        {
            selectedPreset = Selection.selectedPresets[0];
        }
        else
            selectedPreset = null;
        SetCurrentPreset(selectedPreset);
    }

    private void CloseClicked()
    {
        CloseWindowRequested?.Invoke();
    }

    /// <summary>
    /// Also refreshes the name on the row of the shown preset, found by reference. The rebuild
    /// through SetCurrentPreset returns to default mode, so unapplied property edits are not kept.
    /// </summary>
    private void OnUpdateSelectedPreset()
    {
        RefreshCurrentPreset();

        foreach (var presenter in presetList.list)
        {
            if (presenter.preset == selectedPreset)
            {
                presenter.SetName(selectedPreset.Name);
                break;
            }
        }

        SetCurrentPreset(selectedPreset);
    }

    /// <summary>
    /// Releases the old panel first. Editing requires change operations to be enabled and
    /// CanEditPreset to pass. The add button is appended after the property rows, which
    /// Viewer_CreateNewPropClicked relies on. The panel always ends in default mode.
    /// </summary>
    private void SetCurrentPreset(PropertiesPresetData preset)
    {
        selectedPreset = preset;
        ReleaseAllProperties();

        bool hasPermission = false;

        if (preset != null)
        {
            hasPermission = !LoadedProject.AllChangeOperationsDisabled() && CanEditPreset(preset);

            foreach (var attrib in selectedPreset.attribs)
            {
                var presenter = SpawnPropertyPresenter(attrib, hasPermission);
                drawedElementsInPropList.Add(presenter);
            }

            drawedElementsInPropList.Add(viewer.btnAddProp);
        }

        // A null preset counts as editable for the viewer, since the panel is then empty. The
        // second argument flags the default preset.
        viewer.SetHasPermissionToEdit(preset == null | hasPermission, preset == presetController.DefaultPreset);

        viewer.SetPropertiesListDirty();

        EnterToDefaultMode();
    }

    /// <summary>
    /// Presets marked non-editable are always refused. A shared preset is editable only when the
    /// project allows sharing and is not local; a shared preset in a local project gives false.
    /// </summary>
    private bool CanEditPreset(PropertiesPresetData preset)
    {
        if (preset.CanBeEdited == false)
        {
            return false;
        }

        bool ProjectCanManageShareOperation = LoadedProject.IsProjectOperationEnabled(OP.Share) && LoadedProject.Instance.IsLocal == false;
        if (preset.IsShared  && !ProjectCanManageShareOperation)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Null data makes an empty row for a new property; data?.Get() passes the null through.
    /// </summary>
    private PresetEditorPropertyPresenter SpawnPropertyPresenter(FavoriteAttrib.Attrib data, bool canEdit)
    {
        var prop = new PresetEditorPropertyPresenter(data?.Get(), viewer.propertyPrefab, canEdit);
        prop.OnRemoveBtnClicked += () => PropPresenter_OnRemoveBtnClick(prop);
        prop.OnUserChangeCatOrProp += () => PropPresenter_OnUserCatOrPropChanged(prop);
        return prop;
    }


    /// <summary>
    /// Stores the attribute of the newly chosen property, or null when none is chosen. ApplyEditing
    /// later skips rows with a null attribute.
    /// </summary>
    private void PropPresenter_OnUserCatOrPropChanged(PresetEditorPropertyPresenter presenter)
    {
        var cat = presenter.GetCategory();
        var prop = presenter.GetProperty();
        presenter.SetAttrib(prop == null ? null : prop.Attribute);
        EnterToEditMode();
    }

    private void PropPresenter_OnRemoveBtnClick(PresetEditorPropertyPresenter presenter)
    {
        RemoveProp(presenter);
    }


    /// <summary>
    /// Releases every element, including the add button entry, before the list is emptied.
    /// </summary>
    private void ReleaseAllProperties()
    {
        foreach (var prop in drawedElementsInPropList)
        {
            prop.Release();
        }

        drawedElementsInPropList.Clear();
    }

    public void SelectPreset(PropertiesPresetData preset)
    {
        // A null preset only clears the selection, because the lookup that follows is skipped.
        Selection.ClearSelection(preset == null);

        // Matched by GUID, so a different object for the same preset still finds its row.
        var presenter = preset == null ? null : presetList.list.Find(p => p.preset.GUID == preset.GUID);
        if (presenter != null)
            Selection.ToggleIsSelected(presenter, true, true);
    }

    #endregion

    #region ButtonsActions

    /// <summary>
    /// New presets are based on the default preset. The callback selects and scrolls to the new row
    /// if its presenter already exists by then; otherwise ScrollToPreset does nothing.
    /// </summary>
    private void CreateNewPreset()
    {
        var onCreate = new Action<PropertiesPresetData>((preset) =>
        {
            ScrollToPreset(preset.GUID, true);
        });

        PropertiesHelper.CreateNewPreset(PropertiesPresetController.eNewSetBasedOnCaption.DEFAULT, presetController.DefaultPreset,  onCreate);
    }

    /// <summary>
    /// An unknown GUID is ignored, both for selecting and for scrolling.
    /// </summary>
    private void ScrollToPreset(Guid guid, bool selectIt)
    {
        var presenter = presetList.list.Find(p => p.preset.GUID == guid);
        if(presenter != null)
        {
            if(selectIt == true)
                Selection.Select(presenter);

            viewer.presetListBuilder.FocusOnElem(presenter, 0, false, false);
        }
    }

    /// <summary>
    /// Inserting at Count - 1 keeps the add button last. This holds only while a preset is shown,
    /// since the button is present only then.
    /// </summary>
    private void Viewer_CreateNewPropClicked()
    {
        var presenter = SpawnPropertyPresenter(null, true);

        //Add property before special "Add prop btn"
        drawedElementsInPropList.Insert(drawedElementsInPropList.Count - 1, presenter);

        viewer.SetPropertiesListDirty();

        EnterToEditMode();
    }

    /// <summary>
    /// Applies pending edits before the file dialog takes focus, then offers only files with the
    /// preset extension.
    /// </summary>
    private void ImportBtnClicked()
    {
        Statistics.AddStat(StatActionType.presetimport_click);

        if (isCurrentModeEdit == true)
            ApplyEditing();

        var dialogParams = new Dictionary<string, string>
        {
            { $"Preset (*.{presetExt})", "*." + presetExt }
        };

        NativeDialogs.OpenSelectFileDialog(OnLoadPreset, dialogParams, false, null);
    }

    /// <summary>
    /// Only the first chosen path is read. Imported presets become unshared, and are rebuilt with
    /// unique names before reaching the controller.
    /// </summary>
    private void OnLoadPreset(bool state, string[] path)
    {
        if (state == true && path.Length != 0)
        {
            var presets = new List<FavoriteAttrib>();
            Dictionary<Guid, int> ids = null;

            vim.Marker.api.FavoriteAttribs.Import(path[0], out presets, out ids);

            MakeAllPresetsAsUnshare(presets);
            AddImportedPresetsAsNew(presets);

            presetController.AddFavAttribs(presets);
        }
    }

    /// <summary>
    /// Shared state is reset by setting the share field to 0.
    /// </summary>
    private void MakeAllPresetsAsUnshare(List<FavoriteAttrib> presets)
    {
        foreach (var preset in presets)
        {
            preset.share = 0;
        }
    }

    /// <summary>
    /// Replaces the list's contents in place. Each pass removes index 0 and steps i back, so the
    /// loop drains the list front to back. Each entry becomes a fresh FavoriteAttrib with a unique
    /// name and a copied attribute list, and AddRange then puts them back in the same order.
    /// </summary>
    private void AddImportedPresetsAsNew(List<FavoriteAttrib> attribs)
    {
        var imported = new List<FavoriteAttrib>();

        for (int i = 0; i < attribs.Count; i++)
        {
            var preset = attribs[i];

            attribs.RemoveAt(i);
            i--;

            var newPreset = new FavoriteAttrib(GetUniqName(preset.Name))
            {
                Attribs = new List<FavoriteAttrib.Attrib>(preset.Attribs)
            };

            imported.Add(newPreset);
        }

        attribs.AddRange(imported);

        imported.Clear();
    }

    /// <summary>
    /// Uniqueness is checked only against the controller's current preset names. With "A" and "A_2"
    /// existing, "A" becomes "A_3"; suffixes start at 2.
    /// </summary>
    private string GetUniqName(string name)
    {
        List<string> existNames = new List<string>();

        presetController.PresetList.ForEach(p => existNames.Add(p.Name));

        if(existNames.Contains(name) == false)
        {
            return name;
        }
        else
        {
            int postfix = 2;
            while (existNames.Contains(name + "_" + postfix) == true) { postfix++; }
            existNames.Clear();
            return name + "_" + postfix;
        }
    }

    private void ExportBtnClicked()
    {
        Export();
        Statistics.AddStat(StatActionType.presetexport_click);
    }

    /// <summary>
    /// Exports every selected preset to one file after applying pending edits. On success the file
    /// is shown in the system file browser; failures are only logged.
    /// </summary>
    private void Export()
    {
        if (isCurrentModeEdit == true)
            ApplyEditing();

        var list = new List<vim.FavoriteAttrib>();

        foreach (var preset in Selection.selectedPresets)
        {
            list.Add(preset.ToVimFavAttrib());
        }

        var ext = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter(presetExt, "Preset"));

        NativeDialogs.ShowSaveFileDialog((state, path) =>
        {
            if (state == true)
            {
                var result = vim.Marker.api.FavoriteAttribs.Export(path, list, null);

                if (result.IsOk)
                    TypeHelperShared.TryShowPathInExplorer(path);
                else
                    Debug.LogError($"Can't export preset. Error: {result}");
            }
        }, "presets", ext, presetExt);
    }

    /// <summary>
    /// Rebuilt each time the menu opens, so entries match the current selection and permissions.
    /// Sharing entries appear only when the project allows sharing and is not local. Duplicate, Set
    /// active and Rename need exactly one selected preset. Delete is enabled only when every
    /// selected preset passes CanEditPreset and change operations are allowed.
    /// </summary>
    public void RefreshContextMenu()
    {
        options.Clear();

        bool canChange = !LoadedProject.AllChangeOperationsDisabled();
        bool projectShareCan = LoadedProject.IsProjectOperationEnabled(OP.Share);
        
        eShareCommand shareCommand = eShareCommand.NONE;
        if (projectShareCan && !LoadedProject.Instance.IsLocal)
        {
            shareCommand = GetAvailableShareCommand();
        }

        bool hasAllEditedPresets = LoadedProject.AllChangeOperationsDisabled() == false && (Selection.selectedPresets.Find(p => CanEditPreset(p) == false) == null);

        if (RuntimePropertiesShared.IsTablet.Value == false) 
        {
            options.Add(new AppProfiler.DropdownOptions(UserText.Export, null, null, () => CMExport()));
        }

        PropertiesPresetData firstPreset = Selection.Count > 0 ? Selection.selectedPresets[0] : null;
        if (shareCommand == eShareCommand.UNSHARE)
            options.Add(new AppProfiler.DropdownOptions(UserText.Unshare, null, null, () => CMUnshare()));
        else if (shareCommand == eShareCommand.SHARE)
            options.Add(new AppProfiler.DropdownOptions(UserText.Share, null, null, () => CMShare()));

        if (Selection.Count == 1)
        {
            options.Add(new AppProfiler.DropdownOptions(UserText.Duplicate, null, null, () => CMDuplicate(), 0, canChange));
            options.Add(new AppProfiler.DropdownOptions(UserText.PresetEditor_SetActive, null, null, () => CMSetActive(), 0, canChange));
            options.Add(new AppProfiler.DropdownOptions(UserText.Rename, null, null, () => CMRename(), 0, canChange && CanEditPreset(firstPreset)));
        }

        options.Add(new AppProfiler.DropdownOptions(UserText.Delete, null, null, () => CMDelete(), 0, hasAllEditedPresets));

        viewer.ContextDropdown.SetOptions(options);
    }

    /// <summary>
    /// With one preset selected, it gives the toggle of that preset's state, or NONE if it cannot
    /// be edited. With several, it gives SHARE if any editable one is unshared, else UNSHARE; two
    /// shared presets give UNSHARE. An empty selection gives NONE.
    /// </summary>
    private eShareCommand GetAvailableShareCommand()
    {
        eShareCommand shareCommand = eShareCommand.NONE;

        if (Selection.selectedPresets.Count == 1)
        {
            PropertiesPresetData firstPreset = Selection.selectedPresets[0];
            if (firstPreset.CanBeEdited)
            {
                if (firstPreset.IsShared)
                    shareCommand = eShareCommand.UNSHARE;
                else
                    shareCommand = eShareCommand.SHARE;
            }
        }
        else if (Selection.selectedPresets.Count > 1)
        {
            bool CanShared = false;
            foreach (var preset in Selection.selectedPresets)
            {
                if (preset.CanBeEdited == true && preset.IsShared == false)
                {
                    CanShared = true;
                    break;
                }
            }

            if (CanShared == true)
                shareCommand = eShareCommand.SHARE;
            else
                shareCommand = eShareCommand.UNSHARE;
        }

        return shareCommand;
    }


    public void OpenContextMenu()
    {
        RefreshContextMenu();
        viewer.ContextDropdown.OpenByMouse();
    }

    private void CMExport()
    {
        Export();
        Statistics.AddStat(StatActionType.presetexport_click);
    }

    private enum WindowState { Normal, Edit }

    private enum eShareCommand { NONE, SHARE, UNSHARE }

    private void CMShare()
    {
        SetIsSharedPreset(true);
    }

    private void CMUnshare()
    {
        SetIsSharedPreset(false);
    }

    /// <summary>
    /// Only editable presets change their flag, but the whole selection is handed to the controller
    /// for the update.
    /// </summary>
    private void SetIsSharedPreset(bool value)
    {
        if (isCurrentModeEdit == true)
            ApplyEditing();

        foreach (var preset in Selection.selectedPresets)
        {
            if (preset.CanBeEdited == true)
                preset.IsShared = value;
        }

        presetController.TryUpdatePresets(Selection.selectedPresets);
    }

    /// <summary>
    /// The controller reports removals back through PresetController_OnRemove, which updates the
    /// rows.
    /// </summary>
    private void CMDelete()
    {
        presetController.RemovePresets(Selection.selectedPresets);
        Selection.ClearSelection();
    }

    /// <summary>
    /// The copy is saved first so its presenter can exist before ScrollToPreset looks it up by
    /// GUID.
    /// </summary>
    private void CMDuplicate()
    {
        if (isCurrentModeEdit == true)
            ApplyEditing();

        var copy = presetController.GetCopyOfPreset(selectedPreset);

        presetController.SaveNewPreset(copy);

        ScrollToPreset(copy.GUID, true);
    }

    /// <summary>
    /// Sets the selected preset as active for user.
    /// </summary>
    private void CMSetActive()
    {
        if (isCurrentModeEdit == true)
            ApplyEditing();

        PropertiesPresetController.Instance.SelectPreset(selectedPreset, true);
        Statistics.AddStat(StatActionType.ww_makepresetactive_click);
    }

    /// <summary>
    /// Only offered for a single selection, so selectedPreset is set when the dialog opens. An
    /// empty name falls back to the default new-preset caption. Pending edits are applied before
    /// renaming, and the input starts with the current name.
    /// </summary>
    private void CMRename()
    {
        var whenCancel = new Action<string>((name) => { /* do nothing */ });

        var whenOK = new Action<string>((newName) =>
        {
            if (isCurrentModeEdit == true)
                ApplyEditing();

            if (selectedPreset != null)
            {
                if (string.IsNullOrEmpty(newName))
                    newName = UserText.Properites_NewPreset;
                selectedPreset.Name = newName;
                presetController.TryUpdatePresets(new List<PropertiesPresetData> { selectedPreset });
            }
        });

        Properties.InputWindow.Instance.Show(inputWindowConnector, UserText.Properites_RenamePreset, UserText.PresetEditor_RenemaPresetCaption, "", whenCancel, whenOK);
        Properties.InputWindow.Instance.SetInputText(selectedPreset.Name);
    }

    #endregion

    #region Editing
    /// <summary>
    /// Leaves edit mode first so the closing Selection_Refresh does not apply again. The attribute
    /// list is rebuilt from the rows in display order, skipping the add button and rows without an
    /// attribute. Duplicates are removed before saving, and the panel then reloads from the saved
    /// data. A preset must be shown when this is called.
    /// </summary>
    public void ApplyEditing()
    {
        EnterToDefaultMode();

        selectedPreset.attribs.Clear();
        var newAttrPresetList = new List<vim.FavoriteAttrib.Attrib>();

        foreach (var pr in drawedElementsInPropList)
        {
            if (pr is PresetEditorPropertyPresenter presenter)
            {
                if (presenter.attrib != null)
                    selectedPreset.attribs.Add(new FavoriteAttrib.Attrib(presenter.attrib));
            }
        }

        presetController.RemoveAllDuplicatesFromPreset(selectedPreset);
        presetController.TryUpdatePresets(new List<PropertiesPresetData> { selectedPreset });

        Selection_Refresh();
    }

    /// <summary>
    /// Discards panel changes by leaving edit mode and rebuilding the panel from the stored preset
    /// through Selection_Refresh.
    /// </summary>
    public void CancelEditing()
    {
        EnterToDefaultMode();
        Selection_Refresh();
    }
    #endregion

    #region Props Functions

    /// <summary>
    /// Removing a row only changes the panel; the preset itself changes on ApplyEditing.
    /// </summary>
    public void RemoveProp(PresetEditorPropertyPresenter presenter)
    {
        EnterToEditMode();
        drawedElementsInPropList.Remove(presenter);
        presenter.Release();
        viewer.SetPropertiesListDirty();
    }

    #endregion

    #region Drag
    public void StartDrag(PresetEditorPropertyPresenter props)
    {
        draggedProperty = props;
        viewer.SetPropertiesListDirty();
        viewer.ToggleGhost(true);
    }

    private void StopDrag()
    {
        draggedProperty = null;
        viewer.ToggleGhost(false);
        viewer.SetPropertiesListDirty();
    }

    /// <summary>
    /// The dragged row is removed before the target index is read, so the index refers to the
    /// shortened list. Example: in [A, B, C, add], dropping A below C leaves [B, C, add], where C
    /// is at 1; adding 1 gives 2, so the result is [B, C, A, add].
    /// </summary>
    void Drop(PresetEditorPropertyPresenter target, bool top)
    {
        if (draggedProperty == target)
            return;

        drawedElementsInPropList.Remove(draggedProperty);

        int targetIndex = drawedElementsInPropList.IndexOf(target);

        if (!top)
            targetIndex++;

        drawedElementsInPropList.Insert(targetIndex, draggedProperty);
        target.HideDropBorders();

        EnterToEditMode();
    }

    #endregion

    #region Mode

    private void EnterToDefaultMode()
    {
        ChangeCurrentMode(() => new PresetEditor.DefaultMode(context));
    }

    private void EnterToEditMode()
    {
        ChangeCurrentMode(() => new PresetEditor.EditMode(context));
    }

    /// <summary>
    /// The old mode is closed before the factory runs, so the new mode is built and activated only
    /// after the old one is gone.
    /// </summary>
    private void ChangeCurrentMode(Func<SSet.IMode> modeGetter)
    {
        currentMode?.Close();
        currentMode = modeGetter.Invoke();
        currentMode.Activate();
    }

    #endregion

    #region DynamicGesturesHandlers

    /// <summary>
    /// Asks every element in the property panel, including the add button entry, for its open
    /// dropdown rects.
    /// </summary>
    private void GetActiveDropdownsGesturesBlockers(List<RectTransform> list)
    {
        foreach (var propPresenter in drawedElementsInPropList)
            propPresenter.GetActiveDropdownGesturesHandlers(list);
    }

    #endregion

    #region Gesture

    /// <summary>
    /// Returns false only while hidden. The cursor becomes a drag cursor when any panel element
    /// claims the hover.
    /// </summary>
    public bool Hover(Vector2 mouse)
    {
        if (IsActive == false)
            return false;

        bool consume = IsConsume(mouse);
        bool isDragConsumer = false;
        foreach (var prop in drawedElementsInPropList)
        {
            if (prop.ConsumeHover(mouse) == true)
            {
                isDragConsumer = true;
                break;
            }
        }

        if (consume == true)
            CursorManager.SetCursor(isDragConsumer ? CursorManager.CURSOR.CURSOR_DRAG : CursorManager.CURSOR.CURSOR_ARROW);

        return true;
    }

    /// <summary>
    /// The first element that accepts the drag becomes the dragged row. Ending the scroll view's
    /// own drag stops the list from scrolling along with the pointer.
    /// </summary>
    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        if (IsActive == false)
            return false;

        bool startDrag = false;
        if (IsConsume(mouseFrom) == true)
        {

            foreach (var prop in drawedElementsInPropList)
            {
                if (prop.ConsumeDragStart(mouseFrom, delta) == true)
                {
                    startDrag = true;
                    StartDrag(prop as PresetEditorPropertyPresenter);
                    break;
                }
            }

            if (startDrag == true)
            {
                viewer.ToggleGhost(startDrag);
                viewer.propertiesScroll.OnEndDrag(new PointerEventData(EventSystem.current));
            }
        }

        return true;
    }

    /// <summary>
    /// While a row is dragged, every other element receives the movement.
    /// </summary>
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        if(IsDragging == true)
        {
            viewer.UpdateGhostPosition();
            propertiesScrollOnBorder.OnMouseHover(mouseFrom);

            foreach (var prop in drawedElementsInPropList)
            {
                if (prop != draggedProperty)
                {
                    prop.ConsumeDrag(mouseFrom, delta);
                }
            }
        }
    }

    /// <summary>
    /// Must implements
    /// </summary>
    public void FinishDrag()
    {
        // Every element ends its drag state first. The first other element to accept the drop at
        // the UI-space mouse position gets the dragged row, placed above it when the raw screen y
        // lies above its position. The drag state is cleared whether or not a drop happened.
        if (IsDragging == true)
        {
            var mousePos = aux.UnityHelpersShared.AdoptScreenToUI(Input.mousePosition);

            foreach (var prop in drawedElementsInPropList)
                prop.EndDrag();

            foreach (var prop in drawedElementsInPropList)
            {
                if (prop != draggedProperty && prop.ConsumeDrop(mousePos) == true)
                {
                    bool isUp = Input.mousePosition.y > (prop as PresetEditorPropertyPresenter).GetPositionY();
                    Drop(prop as PresetEditorPropertyPresenter, isUp);
                    break;
                }
            }

            StopDrag();
        }
    }

    /// <summary>
    /// The mouse position is not used; visibility alone decides.
    /// </summary>
    private bool IsConsume(Vector2 mouse)
    {
        return IsActive;
    }

    /// <summary>
    /// Never blocks mouse down, while the gestures below are claimed whenever the editor is
    /// visible.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public bool Click(Vector2 mouse)
    {
        return IsActive;
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return IsActive;
    }

    public bool Press(Vector2 mouse)
    {
        return IsActive;
    }

    public bool Wheel(Vector2 center, float value)
    {
        return IsActive;
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return IsActive;
    }
    #endregion

    #region Hotkeys
    /// <summary>
    /// Ctrl+A selects every visible preset.
    /// </summary>
    private void InitHotkeys()
    {
        triggers = new List<TriggerData>()
        {
            new TriggerData("Select all", KeyCtrlAHandler, new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)),
        };
    }

    private void KeyCtrlAHandler()
    {
        Selection.SelectAllVisible();
    }
    #endregion

    #region IConsumer

    /// <summary>
    /// While visible, hotkeys run first, then every panel element gets the input. All input data is
    /// then marked consumed.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        if (IsActive)
        {
            Strategy.Consume(inputData, triggers);
            drawedElementsInPropList.ForEach(p => p.ConsumeInput(inputData));
            inputData.ConsumeAllData();
        }
    }

    public void Fill(Input2Log log) { }

    #endregion

    #region Helper Classes

    /// <summary>
    /// A list wrapper that raises OnChange on Add, RemoveAt and Clear. While blocked, those events
    /// are held back, and unblocking raises one OnChange. Writes through the indexer or the exposed
    /// list raise nothing.
    /// </summary>
    private class EventedList<T>
    {
        public List<T> list;
        public int Count => list?.Count ?? 0;

        bool blockEvent = false;

        public event Action OnChange;

        public EventedList()
        {
            list = new List<T>();
        }

        /// <summary>
        /// Fires only on a blocked-to-unblocked change. For example, blocking, adding five items
        /// and unblocking raises one event, while unblocking an already unblocked list raises none.
        /// </summary>
        public void SetEventIsBlocked(bool value)
        {
            var old = blockEvent;

            blockEvent = value;

            if (value != old && value == false)
                CallOnChange();
        }

        public void Add(T obj)
        {
            list.Add(obj);
            CallOnChange();
        }

        public void RemoveAt(int i)
        {
            list.RemoveAt(i);
            CallOnChange();
        }

        public void Clear()
        {
            list.Clear();
            CallOnChange();
        }

        private void CallOnChange()
        {
            if (blockEvent == false)
                OnChange?.Invoke();
        }


        public T this[int index]
        {
            get => list[index];
            set => list[index] = value;
        }
    }
    #endregion
}
