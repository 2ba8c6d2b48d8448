/*
 * Forwards SpaceWareEvent input to the camera. On Android and iPhone the component starts
 * disabled, so Unity skips its Start and it never subscribes.
 */
using common;
using InteractiveCamera;
using UnityEngine;


public class SpaceWareInput : InteractiveCamera.Input
{
    protected override void Awake()
    {
        base.Awake();

        enabled = Application.platform != RuntimePlatform.Android && !(Application.platform == RuntimePlatform.IPhonePlayer);
    }

    protected override void Start()
    {
        base.Start();

        Events.Subscribe<SpaceWareEvent>(OnSpaceWareEvent);
    }

    public void OnSpaceWareEvent(SpaceWareEvent ev)
    {
        // Events pass when navigation mode is already on, or when a scene root exists and the
        // screen allows navigation.
        if (NavigationManager.IsThisNavigationMode == false)
        {
            if (Scene.vimRoot == null || !NavigationManager.IsThisNavigationCompatibleState)
                return;
        }

        advancedCamera.InjectSpaceWare(ev);
    }
}
