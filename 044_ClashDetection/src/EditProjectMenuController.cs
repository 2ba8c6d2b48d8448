/*
 * Controls the project edit menu. Initialize binds each entry to opening its screen or the scene
 * and scheduler window, and decides which entries are shown at all. Refresh works out which
 * entries are interactable from the loaded project, the user's login, operation rights, CAD
 * presence and revision-control availability. The combo box is interactable only if at least one
 * entry is. Nothing here listens for those inputs, so Refresh has to be called again when they
 * change.
 */
using application.logic;
using aux;
using config;
using System;
using UnityEngine;
using ui.common;
using vim;
using ralveto;
using ui5;
using amazon.lib;

[Serializable]
public sealed class EditProjectMenuController
{
    [SerializeField]
	private ExpandableComboBox editMenuComboBox;

    [Space]
    [SerializeField]
    private Element projectPropertiesElement;

    [SerializeField]
    private Element sceneAndShedulerElement;

	[SerializeField]
    private Element visualsElement;

    [SerializeField]
    private Element projectOptimizationElement;

    [SerializeField]
    private Element integrationsElement;

    public void Refresh()
    {
        // With no loaded project every derived flag is false, so all entries and the combo box
        // become non-interactable. The exist checks guard the p.IsEnable calls.
        Project p = LoadedProject.Instance;
        bool exist = p != null;
        bool changeWobjectOperation = !LoadedProject.AllChangeOperationsDisabled();
        bool isExistCad = exist && RuntimeProperties.Instance.IsExistsCads;
        bool isUserLogin = UserInfo.IsLogin;
        bool isSharepointCoreAvailable = RevisionControl.IsSPCoreAvalable();

        bool CanRenameProject = exist && p.IsEnable(Marker.OP.RENAME);
        bool CanViewSchedule = exist && p.IsEnable(Marker.OP.READ_SCHEDULE);

        // Common gate for every entry: a loaded project, change operations not globally disabled,
        // and a logged-in user.
        bool allOperationsAllowedToView = exist && changeWobjectOperation && isUserLogin;
        bool isCanChangeSharedProjectInfo = allOperationsAllowedToView && p.IsEnable(Marker.OP.READ_SHARED_PROJECT_INFO);
        projectPropertiesElement.Interactable = isCanChangeSharedProjectInfo;

        bool isProjectSchedulerConditionsDone = ProjectHelperShared.IsSceneDescriptionValid;
        // Scene and scheduler needs a valid scene description plus rename or schedule-read rights.
        // Visuals and optimization below share one condition, which requires CADs and
        // schedule-read rights.
        bool sceneAndShedulerElementCondition = isProjectSchedulerConditionsDone && allOperationsAllowedToView && isSharepointCoreAvailable && (CanRenameProject || CanViewSchedule);
        sceneAndShedulerElement.Interactable = sceneAndShedulerElementCondition;

        bool visualsElementCondition = allOperationsAllowedToView && isSharepointCoreAvailable && isExistCad && CanViewSchedule;
        visualsElement.Interactable = visualsElementCondition;

        bool projectOptimizationElementCondition = allOperationsAllowedToView && isSharepointCoreAvailable && isExistCad && CanViewSchedule;
        projectOptimizationElement.Interactable = projectOptimizationElementCondition;

        var hasAnyIntegrations = allOperationsAllowedToView && RuntimeProperties.Instance.CanChangeAnyIntegration.Value;
        integrationsElement.Interactable = hasAnyIntegrations;

        editMenuComboBox.Interactable = isCanChangeSharedProjectInfo || sceneAndShedulerElementCondition 
            || visualsElementCondition || projectOptimizationElementCondition || hasAnyIntegrations;
    }

	public void Initialize()
    {
		projectPropertiesElement.clickCallback += () => 
        {
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN;
		};

		sceneAndShedulerElement.clickCallback += () => 
        {
			LSingleton<SceneAndSchedulerV5>.Instance.Open();
		};

		visualsElement.clickCallback += () =>
		{
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN;
		};

        projectOptimizationElement.clickCallback += () =>
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN;
        };

        integrationsElement.clickCallback += () =>
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.INTEGRATION_LIST_SCREEN;
        };

        bool isVrActive = VRManagerShared.Active;
        bool isBinaryConsolidated = StartupSettings.IsBinaryConsolidated;

        // The menu's toggle button is hidden for consolidated binaries and while VR is active,
        // whatever Refresh computes.
        editMenuComboBox.ToggleButon.setEnabled(!isBinaryConsolidated && !isVrActive);

        bool isSpCoreAvailable = RevisionControl.IsSPCoreAvalable();
        // Without revision-control core these two entries are hidden, and Refresh also keeps them
        // non-interactable.
        sceneAndShedulerElement.setEnabled(isSpCoreAvailable);
        visualsElement.setEnabled(isSpCoreAvailable);
    }
}
