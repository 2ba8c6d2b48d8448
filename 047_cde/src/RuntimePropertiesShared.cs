/*
 * Holds the shared runtime flags that UI and scene code read through the static Instance. These
 * cover platform flags, connection and project-state observers, per-operation project-rights
 * observers, and integration permissions built by combining them. Each observer field is created
 * at construction but is started only when Awake calls its Awake or Init. The composite flags are
 * assigned after that inside Awake, so they are null until Awake has run. Subclasses supply the
 * three renderer-disable flags and may override InitCaveAndVR. Awake also keeps the EventSystem
 * drag threshold scaled to the UI DPI, deferring the first application until an EventSystem
 * exists.
 */
using aux;
using JetBrains.Annotations;
using integration.asite;
using forge = integration.forge;
using box = integration.box;
using vim;
using procore = integration.procore;
using sharepoint = integration.sharepoint;
using UnityEngine.EventSystems;
using UnityEngine;
using ralveto;

public abstract class RuntimePropertiesShared : MonoBehaviour, IRuntimePropertiesShared
{
    /// <summary>
    /// Drag threshold in unscaled UI pixels; ApplyPixelDragThreshold multiplies it by
    /// RetinaSupport.uiDPIScale and rounds up.
    /// </summary>
    private const int pixelDragThresholdNotScaledValue = 5;

    /// <summary>
    /// Created here but initialised as the very first step of Awake; the private setter keeps it
    /// the same instance that Awake initialised.
    /// </summary>
    public FlyAndCollisions flyAndCollisions { get; private set; } = new FlyAndCollisions();

    private readonly HasAny3dObjectSelected _hasAny3dObjectSelected = new HasAny3dObjectSelected();
    private readonly UserConnectionStatusObserver _isEverythingConnected = new UserConnectionStatusObserver();
    private readonly InternetStatusObserver _isInternetConnected = new InternetStatusObserver();
    private readonly IsLoadedCloudProjectObserver _isLoadedCloudProject = new IsLoadedCloudProjectObserver();
    private readonly IsLoaded3dSceneObserver _isLoaded3dScene = new IsLoaded3dSceneObserver();
    private readonly IsLoadedProjectHas3dSceneObserver _isLoadedProjectHasScene = new IsLoadedProjectHas3dSceneObserver();
    private readonly IsProjectChangeableObserver _isChangeOperationsEnabled = new IsProjectChangeableObserver();
    /// <summary>
    /// One ProjectRightsObserver per Marker.OP operation; each of these fields is started by its
    /// own Awake call inside Awake before any composite wraps it.
    /// </summary>
    private readonly ProjectRightsObserver _isManageStampsOperationEnabled = new ProjectRightsObserver(Marker.OP.ManageIssuePreset);
    private readonly ProjectRightsObserver _isCreateIssueOperationEnabled = new ProjectRightsObserver(Marker.OP.CreateMarker);
    private readonly ProjectRightsObserver _isCreateTagOperationEnabled = new ProjectRightsObserver(Marker.OP.CreateTag);
    private readonly ProjectRightsObserver _isExportSheetToPdfEnabled = new ProjectRightsObserver(Marker.OP.ExportSheetsToPdf);
    private readonly ProjectRightsObserver _isManageFavoriteAttribOperationEnabled = new ProjectRightsObserver(Marker.OP.ManageFavoriteAttribs);
    private readonly ProjectRightsObserver _isManageAppearanceTemplatesEnabled = new ProjectRightsObserver(Marker.OP.ManageAppearanceTemplates);
    private readonly ProjectRightsObserver _isAppend2dEnabled = new ProjectRightsObserver(Marker.OP.Append2d);
    private readonly ProjectRightsObserver _isEdit2dEnabled = new ProjectRightsObserver(Marker.OP.Edit2d);
    private readonly RegularIssuesCreationDisabledObserver _regularIssuesCreationDisabled = new RegularIssuesCreationDisabledObserver();
    /// <summary>
    /// Awake starts this one late, just before the negated flag used by the object-properties
    /// rights is derived from it.
    /// </summary>
    private IsIOSSharedLocationProp _isIOSSharedLocation = new IsIOSSharedLocationProp();
    
    
    /// <summary>
    /// Integration observers are exposed directly and each is started in Awake; the Box one is also
    /// combined into the Box shortcut flags.
    /// </summary>
    public procore.ProcoreIntegrationActiveObserver IsProcoreIntegrationActive { get; } =
        new procore.ProcoreIntegrationActiveObserver();
    public procore.ProcoreRFIActiveObserver IsProcoreRfiIntegrationActive { get; } =
        new procore.ProcoreRFIActiveObserver();
    public forge.ForgeIntegrationActiveObserver IsForgeIntegrationActive { get; } = 
        new forge.ForgeIntegrationActiveObserver();
    public box.BoxIntegrationActiveObserver IsBoxIntegrationActive { get; } = 
        new box.BoxIntegrationActiveObserver();
    public sharepoint.SharepointIntegrationActiveObserver IsSharepointIntegrationActive { get; } = 
        new sharepoint.SharepointIntegrationActiveObserver();
    public AsiteIntegrationActiveObserver IsAsiteIntegrationActive { get; } =
        new AsiteIntegrationActiveObserver();

    /// <summary>
    /// Abstract: each concrete subclass decides where these renderer and tone-mapping disable flags
    /// come from, since nothing in this class sets them.
    /// </summary>
    public abstract IGetEventedProperty<bool> ObjectsRendererTemporarilyDisabled
    {
        get;
    }
    public abstract IGetEventedProperty<bool> GridsRendererTemporarilyDisabled
    {
        get;
    }
    public abstract IGetEventedProperty<bool> ToneMappingTemporarilyDisabled
    {
        get;
    }
    /// <summary>
    /// Every Can* composite is assigned once in Awake and is null before it; each attach/detach
    /// flag pairs CanOperateWithIntegrations with a rights observer for that operation.
    /// </summary>
    public AllTrueProps CanOperateWithIntegrations { get; private set; }
    public AnyTrueProps CanChangeAnyIntegration { get; private set; }
    public AnyTrueProps CanAddAnyIntegration { get; private set; }
    public AllTrueProps CanAttachProjectToProcore { get; private set; }
    public AllTrueProps CanDetachProjectFromProcore { get; private set; }
    public AllTrueProps CanAttachProjectToForge { get; private set; }
    public AllTrueProps CanDetachProjectFromForge { get; private set; }
    public AllTrueProps CanAddBoxShortcut { get; private set; }
    public AllTrueProps CanRemoveBoxShortcut { get; private set; }
    public AllTrueProps CanAttachProjectToSharepoint { get; private set; }
    public AllTrueProps CanDetachProjectFromSharepoint { get; private set; }
    public AllTrueProps CanAttachProjectToAsite { get; private set; }
    public AllTrueProps CanDetachProjectFromAsite { get; private set; }


    private AllTrueProps _isManageObjectPropertiesEnabled;
    public IGetEventedProperty<bool> HasAny3dObjectSelected => _hasAny3dObjectSelected;

    public IGetEventedProperty<bool> IsEverythingConnected => _isEverythingConnected;
    public IGetEventedProperty<bool> IsInternetConnected => _isInternetConnected;
    public IGetEventedProperty<bool> IsLoadedCloudProject => _isLoadedCloudProject;

    public IGetEventedProperty<bool> IsLoaded3dScene => _isLoaded3dScene;
    public IGetEventedProperty<bool> IsLoadedProjectHasScene => _isLoadedProjectHasScene;
    public IGetEventedProperty<bool> IsChangeOperationsEnabled => _isChangeOperationsEnabled;
    public IGetEventedProperty<bool> IsManageStampsOperationEnabled { get { return _isManageStampsOperationEnabled; } }
    public IGetEventedProperty<bool> IsCreateIssueOperationEnabled { get { return _isCreateIssueOperationEnabled; } }
    public IGetEventedProperty<bool> IsCreateTagOperationEnabled { get { return _isCreateTagOperationEnabled; } }
    public IGetEventedProperty<bool> IsManageObjectPropertiesEnabled => _isManageObjectPropertiesEnabled;
    private AllTrueProps _isAssignObjectPropertiesEnabled;
    public IGetEventedProperty<bool> IsAssignObjectPropertiesEnabled => _isAssignObjectPropertiesEnabled;
    public IGetEventedProperty<bool> IsExportSheetToPdfEnabled => _isExportSheetToPdfEnabled;
    private AnyTrueProps _isAssignOrManageObjectPropertiesEnabled;

    public IGetEventedProperty<bool> IsAssignOrManageObjectPropertiesEnabled
    {
        get
        {
            // Built on first read from the current values of the assign and manage fields. If it
            // is read before Awake, those fields are still null and the cached composite is built
            // from them. Read it only after Awake.
            if (_isAssignOrManageObjectPropertiesEnabled == null)
            {
                _isAssignOrManageObjectPropertiesEnabled = new AnyTrueProps(IsAssignObjectPropertiesEnabled, IsManageObjectPropertiesEnabled);
            }

            return _isAssignOrManageObjectPropertiesEnabled;
        }
    }
    public IGetEventedProperty<bool> IsManageFavoriteAttribOperationEnabled { get { return _isManageFavoriteAttribOperationEnabled; } }
    public IGetEventedProperty<bool> IsManageAppearanceTemplatesEnabled { get { return _isManageAppearanceTemplatesEnabled; } }

    private AllTrueProps _manageStampsButtonInteractableFlags;
    public IGetEventedProperty<bool> ManageStampsInteractableFlags => _manageStampsButtonInteractableFlags;

    private AllTrueProps _createIssueInteractableFlags;
    public IGetEventedProperty<bool> CreateIssueInteractableFlags => _createIssueInteractableFlags;

    public IGetEventedProperty<bool> IsAppend2dEnabled => _isAppend2dEnabled;
    public IGetEventedProperty<bool> IsEdit2dEnabled => _isEdit2dEnabled;
    /// <summary>
    /// Assigned in Awake as an AnyTrueProps over the append and edit 2D rights observers.
    /// </summary>
    public IGetEventedProperty<bool> IsCreate2dEnabled
    {
        get;
        private set;
    }
    public IGetEventedProperty<bool> RegularIssuesCreationDisabled { get { return _regularIssuesCreationDisabled; } }

    /// <summary>
    /// Set by InitCaveAndVR during Awake; the protected setter lets subclasses supply their own
    /// props.
    /// </summary>
    public IGetEventedProperty<bool> CaveOrVr { get; protected set; }
    public IGetEventedProperty<bool> CaveSystem { get; protected set; }
    public IGetEventedProperty<bool> IsIOSSharedLocation => _isIOSSharedLocation;


    /// <summary>
    /// Defaults describe a PC standalone build that is neither iOS nor Android; nothing in this
    /// class changes them, and IsIOSSharedLocationProp reads IsIOs.Value on each refresh.
    /// </summary>
    public static EventedPropertyGet<bool> IsIOs = new EventedPropertyGet<bool>(false, null);
    public static EventedPropertyGet<bool> IsAndroid = new EventedPropertyGet<bool>(false, null); 
    /// <summary>
    /// Static initializers run in textual order, so IsIOs and IsAndroid already exist when IsTablet
    /// is built from them; moving this line above them would pass nulls.
    /// </summary>
    public static IGetEventedProperty<bool> IsTablet = new AnyTrueProps(IsIOs, IsAndroid);
    public static EventedPropertyGet<bool> IsStandalone = new EventedPropertyGet<bool>(true, null);
    public static EventedPropertyGet<bool> IsPcStandalone = new EventedPropertyGet<bool>(true, null);
    public static EventedPropertyGet<bool> IsMacStandalone = new EventedPropertyGet<bool>(false, null);
    /// <summary>
    /// Resolved through SingletonShared keyed by the interface, so callers get whichever concrete
    /// subclass registered itself.
    /// </summary>
    public static IRuntimePropertiesShared Instance => SingletonShared<IRuntimePropertiesShared>.Instance;

    protected RuntimePropertiesShared() { }


    protected virtual void Awake()
    {
        // Observers are started first and only then wrapped in composites, so every composite
        // below is built from already started objects.
        flyAndCollisions.Init();
        _isInternetConnected.Awake();
        _isEverythingConnected.Awake();
        _isLoadedCloudProject.Awake();
        _isLoadedProjectHasScene.Awake();
        _isLoaded3dScene.Init();
        _isChangeOperationsEnabled.Awake();
        _isCreateIssueOperationEnabled.Awake();
        _isManageStampsOperationEnabled.Awake();
        _isCreateTagOperationEnabled.Awake();
        _hasAny3dObjectSelected.Awake();
        _isAppend2dEnabled.Awake();
        _isEdit2dEnabled.Awake();
        IsProcoreIntegrationActive.Awake();
        IsProcoreRfiIntegrationActive.Awake();
        IsForgeIntegrationActive.Awake();
        IsBoxIntegrationActive.Awake();
        IsSharepointIntegrationActive.Awake();
        IsAsiteIntegrationActive.Awake();
        _isManageFavoriteAttribOperationEnabled.Awake();
        _isManageAppearanceTemplatesEnabled.Awake();
        _isExportSheetToPdfEnabled.Awake();
        // Runs before the composites so CaveSystem and CaveOrVr are non-null for readers such as
        // Scene's screenshot coroutine.
        InitCaveAndVR();
        // The stamps and issue button flags combine the project-changeable flag with the matching
        // right.
        _manageStampsButtonInteractableFlags = new AllTrueProps(_isChangeOperationsEnabled, _isManageStampsOperationEnabled);
        _createIssueInteractableFlags = new AllTrueProps(_isChangeOperationsEnabled, IsCreateIssueOperationEnabled);
        IsCreate2dEnabled = new AnyTrueProps(_isAppend2dEnabled, _isEdit2dEnabled);
      
        // Base gate for every integration change: connection status, a changeable project and a
        // loaded cloud project; each attach/detach flag below adds one rights observer to it.
        CanOperateWithIntegrations = new AllTrueProps(_isEverythingConnected,
            _isChangeOperationsEnabled, _isLoadedCloudProject);

        // Rights observers needed only inside composites are locals, each started with Awake
        // before being combined.
        var isCreatePBIE = new ProjectRightsObserver(Marker.OP.AttachProjectToProcore);
        isCreatePBIE.Awake();
        var isDeletePBIE = new ProjectRightsObserver(Marker.OP.DetachProjectFromProcore);
        isDeletePBIE.Awake();

        CanAttachProjectToProcore = new AllTrueProps(CanOperateWithIntegrations, isCreatePBIE);
        CanDetachProjectFromProcore = new AllTrueProps(CanOperateWithIntegrations, isDeletePBIE);

        var isCreateAECCIE = new ProjectRightsObserver(Marker.OP.AttachProjectToForge);
        isCreateAECCIE.Awake();

        var isDeleteAECCIE = new ProjectRightsObserver(Marker.OP.DetachProjectFromForge);
        isDeleteAECCIE.Awake();

        CanAttachProjectToForge = new AllTrueProps(CanOperateWithIntegrations, isCreateAECCIE);
        CanDetachProjectFromForge = new AllTrueProps(CanOperateWithIntegrations, isDeleteAECCIE);


        var isCreateSharepointIE = new ProjectRightsObserver(Marker.OP.AttachProjectToSharePoint);
        isCreateSharepointIE.Awake();
        var isDeleteSharepointIE = new ProjectRightsObserver(Marker.OP.DetachProjectFromSharePoint);
        isDeleteSharepointIE.Awake();

        CanAttachProjectToSharepoint = new AllTrueProps(CanOperateWithIntegrations, isCreateSharepointIE);
        CanDetachProjectFromSharepoint = new AllTrueProps(CanOperateWithIntegrations, isDeleteSharepointIE);

        var isCreateAsiteIE = new ProjectRightsObserver(Marker.OP.AttachProjectToAsite);
        isCreateAsiteIE.Awake();
        var isDeleteAsiteIE = new ProjectRightsObserver(Marker.OP.DetachProjectFromAsite);
        isDeleteAsiteIE.Awake();
        CanAttachProjectToAsite = new AllTrueProps(CanOperateWithIntegrations, isCreateAsiteIE);
        CanDetachProjectFromAsite = new AllTrueProps(CanOperateWithIntegrations, isDeleteAsiteIE);

        var isAddBoxShortscutIE = new ProjectRightsObserver(Marker.OP.ChangeConnectedShortcutsToExternalService);
        isAddBoxShortscutIE.Awake();

      
        var isEdiBoxShortcutIE = new ProjectRightsObserver(Marker.OP.AttachProjectToBox);
        isEdiBoxShortcutIE.Awake();

        var isBoxForgeOnMown = new ProjectRightsObserver(Marker.OP.DetachProjectFromBox);
        isBoxForgeOnMown.Awake();

        // Adding a Box shortcut needs the integration gate and the shortcut-change right. It also
        // needs either an active Box integration or the attach-to-Box right. Removal mirrors this
        // with the detach-to-Box right.
        CanAddBoxShortcut = new AllTrueProps(CanOperateWithIntegrations, isAddBoxShortscutIE,
            new AnyTrueProps(IsBoxIntegrationActive, isEdiBoxShortcutIE));
        CanRemoveBoxShortcut = new AllTrueProps(CanOperateWithIntegrations, isAddBoxShortscutIE,
            new AnyTrueProps(IsBoxIntegrationActive, isBoxForgeOnMown));


        // Covers the Procore, Forge and SharePoint attach/detach flags plus both Box shortcut
        // flags.
        CanChangeAnyIntegration = new AnyTrueProps(
            CanAttachProjectToProcore, CanDetachProjectFromProcore,
            CanAttachProjectToForge, CanDetachProjectFromForge,
            CanAttachProjectToSharepoint, CanDetachProjectFromSharepoint, CanAddBoxShortcut, CanRemoveBoxShortcut);

        // Only the adding side: the three attach flags and the add-shortcut flag.
        CanAddAnyIntegration = new AnyTrueProps(
            CanAttachProjectToProcore, CanAttachProjectToForge, CanAttachProjectToSharepoint, CanAddBoxShortcut);

       
        // Applies the scaled threshold now and again on every UI scale change, because the value
        // depends on RetinaSupport.uiDPIScale.
        RefreshPixelDragThreshold(); // UI pixelDragThreshold

        RetinaSupport.OnUIScaleChanged += (_1, _2) =>
        {
            RefreshPixelDragThreshold(); // UI pixelDragThreshold
        };


        // Started before PropertyNot is built from it, so the negation wraps a live observer.
        _isIOSSharedLocation.Awake();
        PropertyNot isNotIOSSharedLocation = new PropertyNot(_isIOSSharedLocation);


        // The assign and manage object-property rights are each combined with the negated iOS
        // shared-location flag, so both also depend on that flag through PropertyNot.
        ProjectRightsObserver propertiesObserver = new ProjectRightsObserver(Marker.OP.AssignObjectProperties);
        propertiesObserver.Awake();
        _isAssignObjectPropertiesEnabled = new AllTrueProps(propertiesObserver, isNotIOSSharedLocation);

        ProjectRightsObserver isManagePropertiesEnabled = new ProjectRightsObserver(Marker.OP.ManageObjectProperties);
        isManagePropertiesEnabled.Awake();
        _isManageObjectPropertiesEnabled = new AllTrueProps(isManagePropertiesEnabled, isNotIOSSharedLocation);
    }

    /// <summary>
    /// The base version makes both flags constant false props; subclasses override it to supply
    /// other props.
    /// </summary>
    protected virtual void InitCaveAndVR()
    {
        CaveSystem = TypeHelperShared.CreateFalseProp();
        CaveOrVr = TypeHelperShared.CreateFalseProp();
    }

    /// <summary>
    /// Non-null only while a deferred application is waiting for an EventSystem;
    /// RefreshPixelDragThreshold checks it to avoid queuing a second wait.
    /// </summary>
    private DelayedCall _waitForEventSystemCall;

    void RefreshPixelDragThreshold() // UI pixelDragThreshold
    {
        // A wait is already pending, and it reads the DPI scale when it fires, so a scale change
        // in the meantime is still picked up.
        if (_waitForEventSystemCall != null)
        {
            return;
        }

        // No EventSystem yet: poll until one exists, clear the pending marker before applying,
        // then apply once.
        if (EventSystem.current == null)
        {
            _waitForEventSystemCall = new DelayedCall()
                .WaitUntilTrue(() => { return EventSystem.current != null; })
                .Start(() =>
                    {
                        _waitForEventSystemCall = null;
                        ApplyPixelDragThreshold();
                    }
                );
            return;
        }

        ApplyPixelDragThreshold();
    }

    /// <summary>
    /// Precondition: EventSystem.current must be non-null, which RefreshPixelDragThreshold checks
    /// before calling. Example: scale 1.5 gives 5 * 1.5 = 7.5, rounded up to 8; scale 1 keeps 5.
    /// </summary>
    internal static void ApplyPixelDragThreshold()
    {
        EventSystem.current.pixelDragThreshold =
            Mathf.CeilToInt(pixelDragThresholdNotScaledValue * RetinaSupport.uiDPIScale);
    }
}
