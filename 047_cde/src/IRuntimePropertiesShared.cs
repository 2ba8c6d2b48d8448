// Written from its callers: the runtime switches shared code reads (RuntimePropertiesShared.Instance).
using JetBrains.Annotations;
using UnityEngine.EventSystems;
using UnityEngine;
using aux;
using integration.asite;
using forge = integration.forge;
using box = integration.box;
using procore = integration.procore;
using sharepoint = integration.sharepoint;
using ralveto;
using vim;

    public interface IRuntimePropertiesShared
    {
        AnyTrueProps CanAddAnyIntegration { get; }
        IGetEventedProperty<bool> CaveOrVr { get; }
        IGetEventedProperty<bool> CaveSystem { get; }
        IGetEventedProperty<bool> GridsRendererTemporarilyDisabled { get; }
        AsiteIntegrationActiveObserver IsAsiteIntegrationActive { get; }
        box.BoxIntegrationActiveObserver IsBoxIntegrationActive { get; }
        IGetEventedProperty<bool> IsChangeOperationsEnabled { get; }
        IGetEventedProperty<bool> IsCreate2dEnabled { get; }
        IGetEventedProperty<bool> IsExportSheetToPdfEnabled { get; }
        forge.ForgeIntegrationActiveObserver IsForgeIntegrationActive { get; }
        IGetEventedProperty<bool> IsIOSSharedLocation { get; }
        IGetEventedProperty<bool> IsInternetConnected { get; }
        IGetEventedProperty<bool> IsLoaded3dScene { get; }
        IGetEventedProperty<bool> IsLoadedCloudProject { get; }
        IGetEventedProperty<bool> IsLoadedProjectHasScene { get; }
        procore.ProcoreIntegrationActiveObserver IsProcoreIntegrationActive { get; }
        procore.ProcoreRFIActiveObserver IsProcoreRfiIntegrationActive { get; }
        sharepoint.SharepointIntegrationActiveObserver IsSharepointIntegrationActive { get; }
        IGetEventedProperty<bool> ObjectsRendererTemporarilyDisabled { get; }
        IGetEventedProperty<bool> ToneMappingTemporarilyDisabled { get; }
        FlyAndCollisions flyAndCollisions { get; }
    }
