/*
 * Publishes application-wide boolean state as evented properties backed by observer objects,
 * reachable through the singleton Instance. Awake first runs the base setup, then wakes the
 * observers and takes the camera flag once; later camera changes need RefreshHasCameraProp.
 * InitCaveAndVR combines the CAVE bridge flags and the VR flag into aggregate properties.
 */
using aux;
using UnityEngine;
using vim;
using static vim.Marker;

public class RuntimeProperties : RuntimePropertiesShared
{
    public static RuntimeProperties Instance => Singleton<RuntimeProperties>.Instance;        
    
    public IGetEventedProperty<bool> isManageIssueTagsAcrossProjectOperationEnabled =>
        _isManageIssueTagsAcrossProjectOperationEnabled;
    
    
    public bool IsEnableImport3d => _isEnableImport3d.GetValue();
    public bool IsExistsCads => _isExistsCads.GetValue();

    public IGetEventedProperty<bool> HasClashOperationObserver => _hasClashOperationObserver;

    public IGetEventedProperty<bool> HasHideOrTransparencyOrIsolateOpeation => _hasHideOrTransparencyOrIsolateOpeation;
    public IGetEventedProperty<bool> HasAny3dObjectPostSelected => _hasAny3dObjectPostSelected;
    public IGetEventedProperty<bool> HasSelectedClashIssueObserver => _hasSelectedClashIssueObserver;
    public IGetEventedProperty<bool> HasSelectedIssueObserver => _hasSelectedIssueObserver;
    public IGetEventedProperty<bool> HasCamera => _hasCamera;
    
    public SelectedClashDetectionClashExistsObserver HasSelectedCdClashObserver { get; } =
        new SelectedClashDetectionClashExistsObserver();

    private ProjectRightsObserver _isManageIssueTagsAcrossProjectOperationEnabled = new ProjectRightsObserver(OP.TAG);
    private readonly IsEnableImport3d _isEnableImport3d = new IsEnableImport3d();
    private readonly IsExistCads _isExistsCads = new IsExistCads();
    private readonly ClashExistsObserver _hasClashOperationObserver =  new ClashExistsObserver();
    private readonly HasHideOrTransparencyOrIsolateOpeation _hasHideOrTransparencyOrIsolateOpeation = new HasHideOrTransparencyOrIsolateOpeation();
    private readonly HasAny3dObjectPostSelected _hasAny3dObjectPostSelected = new HasAny3dObjectPostSelected();
    private readonly HasSelectedClashIssueObserver _hasSelectedClashIssueObserver = new HasSelectedClashIssueObserver();
    private readonly HasSelectedIssueObserver _hasSelectedIssueObserver = new HasSelectedIssueObserver();
    private readonly EventedProperty<bool> _hasCamera = new EventedProperty<bool>();
    /// <summary>
    /// Each read builds a fresh property holding false, so these three flags always report false
    /// here.
    /// </summary>
    public override IGetEventedProperty<bool> ObjectsRendererTemporarilyDisabled => new EventedProperty<bool>(false);
    public override IGetEventedProperty<bool> GridsRendererTemporarilyDisabled => new EventedProperty<bool>(false);
    public override IGetEventedProperty<bool> ToneMappingTemporarilyDisabled => new EventedProperty<bool>(false);
    
    /// <summary>
    /// True only when running standalone and the new scheduler is turned on.
    /// </summary>
    public static bool IsSchedulerNew => RuntimePropertiesShared.IsStandalone.Value && ralveto.Utils.UseNewScheduler();
    public void RefreshHasCameraProp()
    {
        _hasCamera.Value = PhotoTaker.HasCamera();
    }
    
    protected override void Awake()
    {
        base.Awake();
        _hasSelectedIssueObserver.Awake();
        _hasSelectedClashIssueObserver.Awake();
        _isManageIssueTagsAcrossProjectOperationEnabled.Awake();
        HasSelectedCdClashObserver.Awake();
        _hasHideOrTransparencyOrIsolateOpeation.Awake();
        _isEnableImport3d.Awake();
        _isExistsCads.Awake();
        _hasAny3dObjectPostSelected.Awake();
        RefreshHasCameraProp();
    }
    
    /// <summary>
    /// CaveSystem is true when either bridge reports active. CaveOrVr adds a property built from
    /// the value VRManagerShared.Active has when this runs.
    /// </summary>
    protected override void InitCaveAndVR()
    {
        CaveSystem = new AnyTrueProps(
        ViewerIglooControllerBridge.IsActiveProp,
        SublimeViewerBridge.IsActiveProp
        );

        CaveOrVr = new AnyTrueProps(CaveSystem, new EventedProperty<bool>(VRManagerShared.Active));
    }
}
