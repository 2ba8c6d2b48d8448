// Written from BottomToolbar_ui7.Start and the layouts' fields and handlers: Init wires each toolbar control to
// the logic class, handler or setting it stands for. The clash controls show while a clash operation exists and
// the connection lets the unhide/isolate block show; the regular isolate controls show in its place otherwise.
using aux;
using Evvirel.Clashes;
using input2;
using settings;
using UnityEngine;
using static SceneBuilder;

public partial class BottomToolbar_ui7
{
    public partial class Container3DLayout
    {
        public void Init(BottomToolbar_ui7 context)
        {
            this.context = context;
            var clashOperation = LSingleton<ClashOperation>.Instance;
            var clashExists = new EventedProperty<bool>(clashOperation.Exists);
            clashOperation.OnChanged += () => clashExists.Value = clashOperation.Exists;
            unhideAndIsolateBlock_CanBeVisible = new EventedProperty<bool>(false);
            visibleClashToolbar = new AllTrueProps(unhideAndIsolateBlock_CanBeVisible, clashExists);
            visibleRegularToolbar = new AllTrueProps(unhideAndIsolateBlock_CanBeVisible, new PropertyNot(clashExists));

            selectedElementsText.Init();
            clashOperation.OnChanged += RefreshSelectionColor;
            SettingsService.Instance.CurrentSettings.SelectionColor.OnChanged += _ => RefreshSelectionColor();
            RefreshSelectionColor();

            ButtonNewViewpoint.onClick.AddListener(() => context.currentConnection?.HandleCreateViewpoint());
            InitUndoButton();
            InitRedoButton();
            walkLogic = new WalkToggle(ToggleWalk);
            walkLogic.Init();
            gyroscopeLogic = new GyroscopeToggleLogic(ToggleGyroscope);
            gyroscopeLogic.Init();

            InitClashSwitchVisualToggle(visibleClashToolbar, ClashSettings.Visual.AS_IS, vim.StatActionType.bottom_toolbar_clash_show_click, ToggleShowClash);
            InitClashSwitchVisualToggle(visibleClashToolbar, ClashSettings.Visual.ISOLATE_IN_TRASPARENCY, vim.StatActionType.bottom_toolbar_clash_isolate_in_transparency_click, ToggleClashIsolateInTransparency);
            InitClashSwitchVisualToggle(visibleClashToolbar, ClashSettings.Visual.ISOLATE, vim.StatActionType.bottom_toolbar_clash_isolate_click, ToggleClashIsolate);
            visibleClashToolbar.SetHandlerAndCall(ToggleSwitchClashOpaque.gameObject.SetActive);
            ToggleSwitchClashOpaque.OnClick.AddListener(ClashOpaqueToggleClickHandler);
            visibleClashToolbar.SetHandlerAndCall(ToggleSwitchClashSection.gameObject.SetActive);
            LSingleton<ClashSettings>.Instance.useSectionProp.SetHandlerAndCall(ToggleSwitchClashSection.SetState);
            ToggleSwitchClashSection.OnClick.AddListener(clashOperation.HandleClashSectionBoxClick);

            buttonChangeIsolate.Init(visibleRegularToolbar);
            isolateInTransparencyLogic = new SimpleIsolateToggle(VisualOperationEnum.Isolate, visibleRegularToolbar, ButtonIsolateInTransparency, vim.StatActionType.bottom_toolbar_isolate_in_transparency_click);
            isolateInTransparencyLogic.Init();
            isolateLogic = new SimpleIsolateToggle(VisualOperationEnum.Remove, visibleRegularToolbar, ButtonIsolate, vim.StatActionType.bottom_toolbar_isolate_click);
            isolateLogic.Init();
            visibleRegularToolbar.SetHandlerAndCall(ButtonHide.gameObject.SetActive);
            ButtonHide.onClick.AddListener(HideSelected);

            sectionLogic = new BottomToolbar.ClearSectionToggle(ToggleSwitchSection);
            sectionLogic.Init();
            showCurrentSheet3DLogic = new BottomToolbar.ShowCurrentSheet3DToggle(ToggleSheetVisible);
            showCurrentSheet3DLogic.Init();
            testFitLogic = new BottomToolbar.TestFitToggle(ToggleTestFit);

            LinkToggleWithDropdown(ToggleGridsVisible, DropdownGrids, d => d.Open(), d => d.Close());
            DropdownGrids.OnGridsSelected += OnGridSelectedHandler;
            DropdownLevels.OnLevelClicked += LSingleton<GridsController>.Instance.UserSelectedLevel;
            ToggleIssueBubbles3D.AttachTo(currentSettings.ShowIssueBubblesIn3D);

            var appearances = AppearanceTemplatesManager.Instance;
            appearances.OnFieldLastUsedSetChanged += set => ButtonLastUsedAppearance.interactable = set != null;
            ButtonLastUsedAppearance.interactable = appearances.LastUsedSet != null;
            ButtonLastUsedAppearance.onClick.AddListener(() => appearances.ApplyAT_InBlokingUI(appearances.LastUsedSet, false));

            ButtonHome.onClick.AddListener(Scene3DHelperShared.Go2HomeViewPoint);
            LinkToggleWithDropdown(ToggleFitCamera, DropdownFitCamera, d => d.Open(), d => d.Close());
            DropdownFitCamera.Init(new TriggerData("Home", Scene3DHelperShared.Go2HomeViewPoint, () => SceneBuilder.Instance != null, KeyCode.Home));
            DropdownFitCamera.OnHomeClicked += Scene3DHelperShared.Go2HomeViewPoint;
            DropdownFitCamera.OnGoToCenterClicked += MoveCameraToCenter;
            DropdownFitCamera.OnZoomToFitClicked += Fit2Screen;
            DropdownFitCamera.OnFitCameraClicked += FitWithDirection;
        }
    }

    private partial class Container2DLayout
    {
        public void Init()
        {
            layoutController.Init();
            MarkupsFilter.Init();
            MarkupsFilter.OnFilterModeClicked += FilterModeClickedHandler;
            currentSettings.Pyre2dMode.SetHandlerAndCall(MarkupsFilter.SetFilterMode);
            ToggleHalftone.AttachTo(currentSettings.Halftone2dMode);
            ToggleIssuesIDs.AttachTo(currentSettings.ShowIssueIDs);
            ToggleIssueBubbles.AttachTo(currentSettings.ShowIssueBubblesIn2D);
            ToggleIssuesMarkups.AttachTo(currentSettings.ShowOtherMarkupsInIT);
        }
    }
}
