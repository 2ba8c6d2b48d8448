/*
 * The preset editor window itself: it owns the canvas, the two custom-height list builders for
 * presets and properties, the row prefabs, the alerts, the buttons and the drag ghost. Awake turns
 * each button click into a parameterless event, so listeners never handle the widgets directly,
 * and builds the edge auto-scroller for the properties scroll view. Presenter lists are linked
 * through ElementsHolderCustom wrappers and redrawn after SetPresetListDirty or
 * SetPropertiesListDirty. Visibility is only the canvas's enabled flag, so hiding the window
 * leaves its GameObjects and listeners in place.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.UI;

public class PresetEditorViewer : MonoBehaviour
{
    public ui6.CustomHeightListBuilder5 presetListBuilder;
    public ui6.CustomHeightListBuilder5 propertiesListBuilder;
    [SerializeField] Canvas canvas;

    public PresetEditorElementPreset presetPrefab;
    public PresetEditorElementProperty propertyPrefab;

    [SerializeField] GameObject moreThanOneLayer;
    public GameObject noPremissionAlert;
    public GameObject CantEditDefaultPresetAlert;
    [SerializeField] GameObject bottomLayer;

    [SerializeField] Button btnApply;
    [SerializeField] Button btnCancel;
    public Button btnCreateNewPreset;
    public Button btnImport;
    [SerializeField] Button btnCross;
    public Button btnExport;
    public AppProfiler.DropdownButton btnContextMenu;
    public AppProfiler.Dropdown ContextDropdown;

    public PresetEditorAddPropBtn btnAddProp;
    [SerializeField] SearchSetDropdownGhost ghost;
    public ScrollRect propertiesScroll;
    public PresetEditorScrollOnBorder scrollOnBorder;

    [Header("No any preset layout")]
    public GameObject NoPresetLayout;
    public Button NoPresetLayoutCreatePresetBtn;

    public static PresetEditorViewer Instance => Singleton<PresetEditorViewer>.Instance;
    /// <summary>
    /// Row height comes from the shared UI element height, which preset presenters also use as
    /// their minimum row height.
    /// </summary>
    public static float ROW_HEIGHT => HelperV5.UIElementHeight;
    public bool IsActive => canvas.enabled;
    public event Action OnApplyClicked;
    public event Action OnCancelClicked;
    public event Action OnCreateNewPresetClicked;
    public event Action OnContextMenuClicked;
    public event Action OnCloseBtnClicked;
    public event Action OnImportBtnClicked;
    public event Action OnCreateNewPropClicked;
    public event Action OnExportBtnClicked;

    private void Awake()
    {
        presetListBuilder.IsActive = true;
        propertiesListBuilder.IsActive = true;

        btnCancel.onClick.AddListener(() => { OnCancelClicked?.Invoke(); });
        btnApply.onClick.AddListener(() => { OnApplyClicked?.Invoke(); });
        btnCreateNewPreset.onClick.AddListener(() => { OnCreateNewPresetClicked?.Invoke(); });
        // The context-menu event is raised from BeforeOpening, ahead of the dropdown showing,
        // rather than from a click listener.
        btnContextMenu.BeforeOpening += () => { OnContextMenuClicked?.Invoke(); };
        btnCross.onClick.AddListener(() => { OnCloseBtnClicked?.Invoke(); });
        btnImport.onClick.AddListener(() => { OnImportBtnClicked?.Invoke(); });
        btnExport.onClick.AddListener(() => { OnExportBtnClicked?.Invoke(); });

        btnAddProp.OnClick += () => { OnCreateNewPropClicked?.Invoke(); };

        // scrollOnBorder is null until Awake runs, and nothing in this class calls its Tick.
        scrollOnBorder = new PresetEditorScrollOnBorder(propertiesScroll);
    }

    public void SetIsVisible(bool value)
    {
        canvas.enabled = value;
    }

    public void LinkPresetList(List<PresetEditorPresetPresenter> list)
    {
        // A new holder wraps the given list on every call.
        var holder = new ui6.ElementsHolderCustom<PresetEditorPresetPresenter>(list);
        presetListBuilder.LinkList(holder);
    }

    public void SetPresetListDirty() => presetListBuilder.SetDirty();

    public void LinkPropList(List<Properties.IProp> list)
    {
        var holder = new ui6.ElementsHolderCustom<Properties.IProp>(list);
        propertiesListBuilder.LinkList(holder);
    }
    public void SetPropertiesListDirty() => propertiesListBuilder.SetDirty();

    public void SetSelectedCount(int i)
    {
        // For example, 0 selected hides the multi-selection layer and disables the context menu, 1
        // enables the menu, and 2 or more also shows the layer.
        moreThanOneLayer.SetActive(i > 1);
        btnContextMenu.interactable = i > 0;
    }

    public void SetHasPermissionToEdit(bool value, bool isCurPresetDefault)
    {
        // Without permission, exactly one alert shows: the default-preset alert when the current
        // preset is the default, otherwise the no-permission alert. With permission, both alerts
        // hide, and the add-property button is filtered out whenever editing is not allowed.
        noPremissionAlert.SetActive(!value && !isCurPresetDefault);
        CantEditDefaultPresetAlert.SetActive(!value & isCurPresetDefault);
        btnAddProp.isFiltered = !value;
    }

    public void SetIsEditingState(bool value)
    {
        bottomLayer.SetActive(value);
    }

    public void ToggleGhost(bool value)
    {
        ghost.IsActive = value;
    }

    public void SetGhostSize(Vector2 size)
    {
        ghost.SetSize(size);
    }

    public void UpdateGhostPosition()
    {
        ghost.UpdatePositionByMouse();
    }

    public void BtnExportSetIsInteractable(bool value)
    {
        btnExport.interactable = value;
    }
}
