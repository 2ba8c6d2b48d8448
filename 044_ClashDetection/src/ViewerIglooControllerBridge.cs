/*
 * Switches the viewer into igloo mode when any command-line argument contains "-igloo", then gives
 * camera control either to the viewer camera or to the igloo player. Awake creates the igloo from
 * the prefab and hides its crosshairs. It also subscribes to settings, the navigation toggle and
 * feature screen changes, and the last two rerun HandleControllerChange. HandleControllerChange
 * either makes the igloo follow Camera3d and enables AdvancedCamera, or, when the igloo drives
 * navigation or the map screen is shown, stops following and disables AdvancedCamera. While the
 * igloo navigates, Update pushes the igloo camera pose to the platform layer every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using application.logic;
using aux;
using settings;
using System.Linq;

public class ViewerIglooControllerBridge : MonoBehaviour
{
    public bool forceIglooInEditor = false;
    public IglooManager iglooPrefab;

    [NonSerialized]
    public IglooManager igloo;
    [NonSerialized]
    PlayerManager playerManager;

    Camera[] iglooCameras;

    EventedProperty<bool> _isActive = new EventedProperty<bool>();
    /// <summary>
    /// These static accessors go through the singleton instance, so they require it to exist.
    /// </summary>
    public static IGetEventedProperty<bool> IsActiveProp => Singleton<ViewerIglooControllerBridge>.Instance._isActive;
    public static bool IsActive => IsActiveProp.Value;

    /// <summary>
    /// True only in igloo mode while the igloo, not the viewer camera, drives navigation.
    /// </summary>
    public static bool IsActiveAndIgooControlsNavigation()
    {
        return IsActive && Singleton<ViewerIglooControllerBridge>.Instance.iglooControlsNavigation;
    }

    GameObject IGlooCrosshair => Singleton<AdvancedCamera>.Instance.iglooCrosshair;

    public EventedProperty<bool> IglooFollowRotationProp = new EventedProperty<bool>(false);
    public bool IglooFollowRotation => IglooFollowRotationProp.Value;

    public EventedProperty<bool> iglooControlsNavigationProp = new EventedProperty<bool>(false);
    public bool iglooControlsNavigation => iglooControlsNavigationProp.Value;

    public void ToggleCrosshair(bool enable)
	{
		if(IGlooCrosshair != null)
			IGlooCrosshair.SetActive(enable);
	}

    public void SwitchIglooControlsNavigation(bool iglooControls)
	{
        iglooControlsNavigationProp.Value = iglooControls;
	}


    public void SwitchIglooControlsNavigation()
    {
        iglooControlsNavigationProp.Value = !iglooControlsNavigationProp.Value;
    }

    void Awake()
    {
        var args = PlatformHelper.CommandLineArguments;
        _isActive.Value = false;
        foreach (var arg in args)
            if (arg.Contains("-igloo")) 
                _isActive.Value = true;

        
        // Without the flag nothing is created or subscribed, so later handlers must bail out
        // through _isActive or IsActive.
        if (!_isActive.Value)
            return;

        advancedCamera = Singleton<AdvancedCamera>.Instance;

        Debug.LogWarning($"iglooModeIsActive");

        Statistics.AddStat(vim.StatActionType.IglooModeActivated);
        if (IGlooCrosshair != null)
            IGlooCrosshair.SetActive(true);

        HeadManager.OnCameraCreated += HeadManager_OnCameraCreated;

        igloo = Instantiate(iglooPrefab);
        igloo.CreateIgloo(null, UnityHelpersShared.Camera3d.gameObject);
        playerManager = igloo.PlayerManager;
        playerManager.vrController.crosshair.SetActive(false);
        playerManager.pointer.crosshair.gameObject.SetActive(false);

        // Applies the initial follow state before the change handlers are attached.
        HandleControllerChange();

        camSettings.VisibilityDistanceChanged += (float d) => HandleVisibilityDistChanged();
        camSettings.OnIglooWideChanged += HandleIglooWideChanged;
        iglooControlsNavigationProp.OnChanged += (bool val) => HandleControllerChange();
        IglooFollowRotationProp.OnChanged += HandleIglooFollowRotationChanged;
        Singleton<FeaturesController>.Instance.CurrentStateChanged += (val, val2) => HandleControllerChange();
    }

    /// <summary>
    /// Each new head camera gets an ObjectsRenderer and has the cave-excluded layer bits cleared
    /// from its culling mask.
    /// </summary>
    private void HeadManager_OnCameraCreated(Camera camera)
    {
        camera.gameObject.AddComponent<ObjectsRenderer>();
        camera.cullingMask &= ~AdvancedCameraHelper.caveCamerasExcludes;
        

    }

    private void Igloo_onCameraCreated(GameObject createdCamera)
    {
        // Defers the visibility update by three seconds through a coroutine.
        StartCoroutine(ExecuteAfterTime(3));
    }

    IEnumerator ExecuteAfterTime(float time)
    {
        yield return new WaitForSeconds(time);
        HandleVisibilityDistChanged();
    }

    [NonSerialized]
    InputSystem.KeyboardMapping currentKeyMap;
    AdvancedCamera advancedCamera;

    void Update()
    {
        if (!IsActive)
            return;

        // Keys are resent to the igloo input helper only when the current mapping differs from the
        // one last seen.
        if (currentKeyMap != InputSystem.Instance.CurrentMapping)
        {
            currentKeyMap = InputSystem.Instance.CurrentMapping;
            IglooIntegration.IglooInputHelper.RefreshKeys(
                currentKeyMap.MoveForward,
                currentKeyMap.MoveBack,
                currentKeyMap.MoveLeft,
                currentKeyMap.MoveRight);
        }

        // The map screen is excluded here, matching HandleControllerChange, so the pose is not
        // pushed there.
        if (IsActive && iglooControlsNavigation && 
            Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MAP_SCREEN)
        {
            var tr = playerManager.m_Camera.transform;
            SingletonShared<IPlatformSpecific>.Instance.SetCameraTransformation(tr.position, tr.forward, tr.up);
        }
    }
    
    void HandleVisibilityDistChanged()
    {
    }

    ApplicationOptions camSettings => Singleton<SettingsService>.Instance.CurrentSettings;

    private void HandleIglooWideChanged()
    {
	}

    private void HandleIglooFollowRotationChanged(bool obj)
	{
		
	}

    void HandleControllerChange()
    {
        if (!_isActive.Value)
            return;

        // The map screen forces igloo player control even when the viewer would otherwise drive
        // navigation.
        if (iglooControlsNavigation ||
            Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN)
        {
            DontFollow();
            advancedCamera.SetEnabled(false, this);
        }
        else
        {
            Follow(UnityHelpersShared.Camera3d.gameObject);
            advancedCamera.SetEnabled(true, this);
        }
    }

    void Follow(GameObject go)
    {
        SwitchFollow(go);
    }

    void DontFollow()
    {
        SwitchFollow(null);
    }

    void SwitchFollow(GameObject go)
    {
        var iglooGameObject = this.igloo.igloo;
        var followScript = iglooGameObject.GetComponent<FollowObjectTransform>();
        // Following and the igloo player are exclusive: the follow script is enabled exactly when
        // go is non-null, and UsePlayer exactly when it is null.
        followScript.enabled = go != null;
        followScript.followObject = go;
        iglooGameObject.GetComponent<PlayerManager>().UsePlayer = go==null;

        if (go == null)
        {
            Debug.Log("Igloo-evvirel - follow trasform deactivated, igloo player system enabled");
        }
        else
        {
            Debug.Log("Igloo - follow trasform assigned, igloo player system disabled");
        }
    }

    public void SetEnableCameras(bool state)
    {
    }
}
