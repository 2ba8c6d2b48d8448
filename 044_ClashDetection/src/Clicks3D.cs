/*
 * Routes pointer input from three sources (mouse, touch and an Xbox gamepad in VR) to the single
 * IClicks3DConnection that is currently connected, and runs the 3D tooltip and teleport cursor
 * along the way. The constructor builds each source with a detection predicate that decides when
 * the source may act, then wires the source's events to the private handlers here. Tick clears the
 * teleport cursor and tooltip while UI has focus or hover or navigation mode is on, then advances
 * all three sources. Mouse and touch handlers drop input while UI is focused or hovered; Xbox and
 * VR handlers check for a camera-share observer. With no connection, clicks are still detected but
 * go nowhere.
 */
using application.logic;
using aux;
using System.Linq;
using UnityEngine;
using System;
using ui7;
using V50;
using static ralveto.Project.Props5;

public class Clicks3D
{
    /// <summary>
    /// Each source is created and subscribed once in the constructor; its events call back into the
    /// handlers below.
    /// </summary>
    MouseClicks3D mouseClicks;
    TouchClicks3D touchClicks;
    XBoxClicks3D xboxClicks;
    
    /// <summary>
    /// Set only through SetCursor, so it holds the last cursor this class requested; other code can
    /// read it but not write it.
    /// </summary>
    public static CursorManager.CURSOR cursor { get; private set; }
    
    /// <summary>
    /// Only one connection at a time; every forward goes through a null check or ?. so a null
    /// connection drops input silently.
    /// </summary>
    IClicks3DConnection currentConnection;
    
    public static Clicks3D Instance => LSingleton<Clicks3D>.Instance;

    
    /// <summary>
    /// Subscribe runs last, so xboxClicks already exists by the time a gamepad event can reach
    /// OnGamepadButtonsHolded.
    /// </summary>
    public Clicks3D()
    {
        InitMouseClicks();
        InitTouchClicks();
        InitXBoxClicks();
        Subscribe();
    }
    
    static T singleton<T>() where T : MonoBehaviour
    {
        return Singleton<T>.Instance;
    }
    
    public void HandleUserMovedCameraWithKeys()
    {
        mouseClicks.HandleUserMovedCameraWithKeys();
    }

    /// <summary>
    /// Replaces any earlier connection without telling it.
    /// </summary>
    public void ConnectHandler(IClicks3DConnection connection)
    {
        currentConnection = connection;
    }

    /// <summary>
    /// Clears only when the caller is the current connection, so a late disconnect cannot drop a
    /// newer one: A connects, B connects, A disconnects, and B stays connected.
    /// </summary>
    public void DisconnectHandler(IClicks3DConnection connection)
    {
        if (currentConnection != null && currentConnection == connection)
        {
            currentConnection = null;
        }
    }

    /// <summary>
    /// The sources tick even while UI blocks; the blocking check here only resets the teleport
    /// cursor (kept in the sheet full-view screen) and hides the tooltip.
    /// </summary>
    public void Tick()
    {
        if (UIHelper.IsAnyElementFocusedOrHovered || NavigationManager.IsThisNavigationMode)
        {
            if (FeaturesController.Instance.CurrentState != ScreensEnum.SHEET_FULLVIEW_SCREEN)
            {
                ClearTeleportCursor();
            }
            LSingleton<Tooltip3D>.Instance.Hide();
        }
        
        mouseClicks.Tick();
        touchClicks.Tick();
        xboxClicks.Tick();
    }

    /// <summary>
    /// The map gives a camera position, not a UI one, so the hit comes from GetHitByCamPos and goes
    /// straight to issue handling; a hit with no issue object does nothing.
    /// </summary>
    public void ClickOnIssueFromMap(Vector2 cameraPos)
    {
        Hit3D hit = Clicks3DHelperShared.GetHitByCamPos(cameraPos);
        Clicks3DHelper.IssueClick(hit);
    }

    /// <summary>
    /// VR clicks are dropped while the VR GUI is shown or this client only observes a shared
    /// camera.
    /// </summary>
    public void VR_Click(Ray ray)
    {
        if (!VRGUI.IsGUIVisible() && !FeaturesController.IsCameraShareObserver())
        {
            currentConnection?.HandleClickVR(ray);
        }
    }

    public void VR_SecondClick(Ray ray)
    {
        if (!VRGUI.IsGUIVisible() && !FeaturesController.IsCameraShareObserver())
        {
            currentConnection?.HandleSecondClickVR(ray);
        }
    }

    void Subscribe()
    {
        Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
    }

    /// <summary>
    /// Only the B button leads to a press; other held buttons are ignored.
    /// </summary>
    void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
    {
        if (ev.buttons.Contains(GamepadButtons.XBoxControllerBButton))
        {
            xboxClicks.HandlePress();
        }
    }

    /// <summary>
    /// Gamepad input counts only in VR with its GUI hidden, and where picking is allowed.
    /// </summary>
    bool DetectXBoxInteractions()
    {
        return VRManagerShared.Active && !VRGUI.IsGUIVisible() && ClicksAllowedInCurrentMode();
    }

    /// <summary>
    /// An unfocused window or a pointer outside it disables mouse input before the other checks
    /// run.
    /// </summary>
    bool DetectMouseInteractions()
    {
        if(!Application.isFocused || InputHelper.IsMouseOutsideWindow)
        {
            return false;
        }
        
        return Input.mousePresent && 
        
               // If this is false - it is considered a mouse but may be a _Mouse emulation from OS for touchscreens_
               // And because we handle these emulated mouse events like a touchscreen we don't want to treat it like mouse events
               Input.touchCount == 0 &&
               
               // obviously we don't want to use mouse clicks and scroll wheel clicks in UI screens like reports and so on
               ClicksAllowedInCurrentMode();
    }

    /// <summary>
    /// One touch or none passes; at two or more touches the count check fails and touch clicks
    /// stop.
    /// </summary>
    bool DetectTouchInteractions()
    {
        return UnityHelpersShared.TouchablePlatform && 
               Input.touchCount <= 1 &&
               ClicksAllowedInCurrentMode();
    }

    /// <summary>
    /// Shared by all three detectors: no picking on the map screen or when no model is loaded.
    /// </summary>
    bool ClicksAllowedInCurrentMode()
    {
        if (singleton<FeaturesController>().CurrentState == ScreensEnum.MAP_SCREEN) // User can't pick object on map
        {
            return false;
        }
        
        if (SceneBuilder.Instance == null) // There is no model
        {
            return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// A long press opens the context menu through the same handler as a mouse right-click.
    /// </summary>
    void InitTouchClicks()
    {
        touchClicks = new TouchClicks3D(DetectTouchInteractions);
        touchClicks.OnClick += Click;
        touchClicks.OnLongPress += HandleShowContextMenu;
        touchClicks.OnSecondClick += SecondClick;
        touchClicks.OnTeleportClick += HandleTeleportClick;
    }

    void InitXBoxClicks()
    {
        xboxClicks = new XBoxClicks3D(DetectXBoxInteractions);
        xboxClicks.OnClick += XboxClicks_OnClick;
        xboxClicks.OnSecondClick += XboxClicks_OnSecondClick;
        xboxClicks.OnHoverStart += XboxClicks_OnHoverStarted;
        xboxClicks.OnHoverEnd += XboxClicks_OnHoverEnded;
    }

    /// <summary>
    /// There is no pointer position here, so the hover uses the camera's forward ray and leaves
    /// tooltip placement to the connection.
    /// </summary>
    void XboxClicks_OnHoverStarted()
    {
        if (FeaturesController.IsCameraShareObserver())
        {
            return;
        }

        if (!NoUIBlock || NavigationManager.IsThisNavigationMode)
        {
            return;
        }
        
        if (currentConnection != null && currentConnection.Allows3DTooltip())
        {
            Ray? ray = UnityHelpersShared.GetCameraForwardRay();
            if (ray.HasValue)
            {
                currentConnection.HandleHoverVR(ray.Value);
            }
        }
    }

    void XboxClicks_OnHoverEnded()
    {
        Hide3DTooltip();
    }

    /// <summary>
    /// Unlike the mouse path there is no UI-block check; a missing forward ray means the press is
    /// ignored.
    /// </summary>
    void XboxClicks_OnSecondClick()
    {
        if (FeaturesController.IsCameraShareObserver())
        {
            return;
        }
        
        Ray? ray = UnityHelpersShared.GetCameraForwardRay();
        if (ray.HasValue)
        {
            currentConnection?.HandleSecondClickVR(ray.Value);
        }
    }


    void XboxClicks_OnClick()
    {
        if (FeaturesController.IsCameraShareObserver())
        {
            return;
        }
        
        Ray? ray = UnityHelpersShared.GetCameraForwardRay();
        if (ray.HasValue)
        {
            currentConnection?.HandleClickVR(ray.Value);
        }
    }

    void InitMouseClicks()
    {
        mouseClicks = new MouseClicks3D(DetectMouseInteractions);
        mouseClicks.OnClick += Click;
        mouseClicks.OnSecondClick += SecondClick;
        mouseClicks.OnRightClick += HandleMouseRightClick;
        mouseClicks.OnHoverStart += HandleMouseHoverStart;
        mouseClicks.OnHoverEnd += HandleMouseHoverEnd;
        mouseClicks.OnTeleportCursorShow += HandleMouseTeleportCursorShow;
        mouseClicks.OnTeleportCursorHide += HandleMouseTeleportCursorHide;
        mouseClicks.OnTeleportClick += HandleTeleportClick;
    }    

    bool AnyCtrlPressed()
    {
        return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    }

    void HandleMouseRightClick(Vector2 positionUI)
    {
        // On Unity project right click with control is reserved for emulation OS touch
        // Everything else is treated as just a normal right click for context menu
        if (!AnyCtrlPressed())
        {
            HandleShowContextMenu(positionUI);
        }
    }

    /// <summary>
    /// The tooltip appears only when no UI element is focused or hovered, navigation mode is off
    /// and the connection allows tooltips.
    /// </summary>
    void HandleMouseHoverStart(Vector2 positionUI)
    {
        if (!NoUIBlock || NavigationManager.IsThisNavigationMode)
        {
            return;
        }
        
        if (currentConnection != null && currentConnection.Allows3DTooltip())
        {
            Show3DTooltip(positionUI);
        }
    }

    /// <summary>
    /// Shared by mouse and touch clicks.
    /// </summary>
    void Click(Vector2 positionUI)
    {
        if (NoUIBlock)
        {
            currentConnection?.HandleClick(positionUI);
        }
    }
    
    void SecondClick(Vector2 positionUI)
    {
        if (NoUIBlock)
        {
            currentConnection?.HandleSecondClick(positionUI);
        }
    }

    void HandleMouseHoverEnd()
    {
        Hide3DTooltip();
    }

    void HandleMouseTeleportCursorShow()
    {
        if (NoUIBlock)
        {
            SetCursor(CursorManager.CURSOR.TELEPORT);
        }
    }

    /// <summary>
    /// The UI position is converted to camera coordinates, then cast as a ray from the 3D camera;
    /// the camera change is then reported to undo/redo.
    /// </summary>
    void HandleTeleportClick(Vector2 positionUI)
    {
        if(!NoUIBlock)
            return;
        if (currentConnection != null && currentConnection.AllowsTeleport())
        {
            Vector2 cameraPosition = positionUI.AdoptUIToCamera();
        
            Clicks3DHelperShared.TeleportByRay(UnityHelpersShared.Camera3d.ScreenPointToRay(cameraPosition));
            UndoRedo3D.Instance.NotifyCameraChanged(false);
        }
    }

    void HandleMouseTeleportCursorHide()
    {
        ClearTeleportCursor();
    }

    /// <summary>
    /// Only a teleport cursor is reset, so any other cursor set elsewhere stays as it is.
    /// </summary>
    void ClearTeleportCursor()
    {
        if (CursorManager.LastCursor == CursorManager.CURSOR.TELEPORT)
        {
            SetCursor(CursorManager.CURSOR.DEFAULT);
        }
    }

    /// <summary>
    /// Keeps the static cursor property in step with what CursorManager was told.
    /// </summary>
    void SetCursor(CursorManager.CURSOR val)
    {
        cursor = val;
        CursorManager.SetCursor(val);
    }

    void HandleShowContextMenu(Vector2 positionUI)
    {
        if (NoUIBlock)
        {
            currentConnection?.HandleContextMenu(positionUI);
        }
    }

    /// <summary>
    /// An object or clash under the pointer wins over an issue. The entity ID is resolved with the
    /// user's selection-resolution setting, and an empty ID shows nothing. If neither is hit, the
    /// current tooltip is left as it is, not hidden.
    /// </summary>
    void Show3DTooltip(Vector2 positionUI)
    {
        var hit = Clicks3DHelperShared.GetHitByCamPos(positionUI.AdoptUIToCamera());

        NN<SceneBuilder.Obj>? sceneObj = Clicks3DHelperShared.TryGetClickedObjectOrClash(hit);
        if (sceneObj != null)
        {
            SelectionResolver.SelectionResolutionType resolutionType = SettingsService.Instance.CurrentSettings.SelectionResolution.Value;
            EntityID entityID = SceneBuilder.Instance.TreeModel.EntityIDbyObj(sceneObj.Value.nn, resolutionType);
            if (!entityID.IsEmpty)
            {
                LSingleton<Tooltip3D>.Instance.LoadAndShowObjectProps(positionUI, entityID);
            }
        }
        else if (hit?.hitType == Hit3DType.ISSUE)
        {
            if (hit.issueObj?.issue != null)
            {
                LSingleton<Tooltip3D>.Instance.ShowIssueProps(positionUI, hit.issueObj.issue);
            }
        }
    }

    void Hide3DTooltip()
    {
        LSingleton<Tooltip3D>.Instance.Hide();
    }

    /// <summary>
    /// True whenever no UI element is focused or hovered; most handlers check it before acting.
    /// </summary>
    static bool NoUIBlock => !UIHelper.IsAnyElementFocusedOrHovered;
}
