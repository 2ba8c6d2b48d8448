// Stand-in for the Igloo Toolkit's room objects (IglooManager, PlayerManager, FollowObjectTransform,
// HeadManager) as ViewerIglooControllerBridge uses them: the room is a GameObject with a player
// system and a follow script; the head manager reports the cameras it creates. Holds values only.
using System;
using UnityEngine;

public class IglooManager : MonoBehaviour
{
    /// <summary>The room object CreateIgloo made.</summary>
    public GameObject igloo;

    public PlayerManager PlayerManager { get; private set; }

    /// <summary>
    /// Makes the room: a player system (with its own camera, controller and pointer crosshairs) and a
    /// follow script following followObject; every room camera is reported through HeadManager.
    /// </summary>
    public void CreateIgloo(string settingsPath, GameObject followObject)
    {
        igloo = new GameObject("Igloo");
        PlayerManager = igloo.AddComponent<PlayerManager>();
        PlayerManager.m_Camera = new GameObject("IglooCamera").AddComponent<Camera>();
        PlayerManager.vrController = new GameObject("VRController").AddComponent<VRController>();
        PlayerManager.vrController.crosshair = new GameObject("Crosshair");
        PlayerManager.pointer = new GameObject("Pointer").AddComponent<PlayerPointer>();
        PlayerManager.pointer.crosshair = new GameObject("PointerCrosshair").transform;
        var follow = igloo.AddComponent<FollowObjectTransform>();
        follow.followObject = followObject;
        HeadManager.CameraCreated(PlayerManager.m_Camera);
    }
}

public class PlayerManager : MonoBehaviour
{
    public Camera m_Camera;
    public VRController vrController;
    public PlayerPointer pointer;
    /// <summary>True while the room moves by its own player system rather than a followed object.</summary>
    public bool UsePlayer = true;
}

public class VRController : MonoBehaviour
{
    public GameObject crosshair;
}

public class PlayerPointer : MonoBehaviour
{
    public Transform crosshair;
}

public class FollowObjectTransform : MonoBehaviour
{
    public GameObject followObject;
}

public static class HeadManager
{
    public static event Action<Camera> OnCameraCreated;

    internal static void CameraCreated(Camera camera) => OnCameraCreated?.Invoke(camera);
}
