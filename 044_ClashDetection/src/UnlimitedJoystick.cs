/*
 * A floating on-screen joystick driven by touch callbacks. A began touch centres the background
 * under the finger. Each moved touch adds 0.7 of its delta to a tracked point, clamped to a circle
 * around the background centre, and the knob rect follows that point. The knob offset becomes
 * axes, sent every frame as MovementAxesChange while active, and an ended touch deactivates the
 * joystick and zeroes the axes. Positions are kept in GUI coordinates, with y flipped from Touch
 * space, and drawing through OnGUI happens only while active, scaled by the UI scale.
 */
using System;
using UnityEngine;
using aux;

public class UnlimitedJoystick : MonoBehaviour
{
    public Texture2D backTexture;
    [SerializeField]
    private Texture2D backTexture2;
    public Texture2D texture;
    public Vector2 joystickSize = new Vector2(64, 64);
    /// <summary>
    /// Background rect before the transform offset; OnBeganTouch rewrites its x and y so its centre
    /// sits on the touch.
    /// </summary>
    public Rect backPos;
    public bool Activated { get; protected set; }

    [SerializeField]
    float _maxDistanceFromCenter = 68;


    Rect joystickPos;

    Rect JoystickPos
    {
        get
        {
            return joystickPos;
        }
    }

    Vector2 axes;

    Vector2 touchPos;
    /// <summary>
    /// Clamp radius scaled by the UI scale, e.g. 68 at scale 2 gives 136.
    /// </summary>
    float maxDistanceFromCenter  //  in screen space  
    {
        get { return this._maxDistanceFromCenter * UnityHelpersShared.ui3Scale; }
    }
    const float joystickSensitivity = 0.7f;

    void Awake()
    {
        Activated = false;
    }

    void OnEnable()
    {
        InitializeJoystick();
    }

    public Rect localTouchArea;

    Rect TouchArea
    {
        get
        {
            var ret = localTouchArea;
            ret.x += BackPos.x;
            ret.y += BackPos.y;
            return ret;
        }
    }

    Rect absoluteBackPos;

    Rect BackPos
    {
        get
        {
            // Adds the transform position as a fraction of the UI screen size, e.g. x 0.1 on a
            // 1000-wide screen shifts the rect by 100.
            absoluteBackPos = backPos;

            var t = transform;
            if (t != null)
            {
                absoluteBackPos.x += t.position.x * UnityHelpersShared.ui3ScreenWidth;
                absoluteBackPos.y += t.position.y * UnityHelpersShared.ui3ScreenHeight;
            }
            return absoluteBackPos;
        }
    }

    public void OnBeganTouch(Touch touch)
    {
        if (!enabled)
        {
            return;
        }

        var convertedTouchPosition = touch.position;
        // Touch y grows upward from the bottom while GUI y grows downward, so it is flipped.
        convertedTouchPosition.y = UnityHelpersShared.NativeScreenHeight - convertedTouchPosition.y;
        backPos.x = convertedTouchPosition.x - backPos.width * 0.5f;
        backPos.y = convertedTouchPosition.y - backPos.height * 0.5f;
        touchPos = touch.position;
        touchPos.y = UnityHelpersShared.NativeScreenHeight - touchPos.y;
    }

    public void OnMovedTouch(Touch touch)
    {
        if (!enabled)
        {
            return;
        }

        // The y delta is negated for the same flip between Touch and GUI coordinates.
        var delta = new Vector2(touch.deltaPosition.x, -touch.deltaPosition.y);
        touchPos = touchPos + delta * joystickSensitivity;

        UpdateTouchPos();
        // UpdateTouchPos runs first so the axes are computed from the clamped knob position.
        UpdateAxes();
        Activated = true;
    }

    public void OnEndedTouch()
    {
        if (!enabled)
        {
            return;
        }

        Activated = false;
        axes = Vector2.zero;
    }

    void InitializeJoystick()
    {
        joystickPos = InitRect;
        // The tracked point starts at the knob centre.
        touchPos = new Vector3(joystickPos.x + joystickSize.x / 2, joystickPos.y + joystickSize.y / 2, 0);
        axes = Vector2.zero;
    }

    Rect InitRect
    {
        get
        {
            var result = BackPos;
            result.x = result.x + (result.width - joystickSize.x) / 2;
            result.y = result.y + (result.height - joystickSize.y) / 2;
            result.width = joystickSize.x;
            result.height = joystickSize.y;
            return result;
        }
    }

    void OnGUI()
    {
        OnDraw();
    }

    void Update()
    {
        if (Activated)
            Events.CallSync(new MovementAxesChange() { stateAxes = axes });
    }

    void OnDraw()
    {
        if (!Activated) return;

        GUI.Box(TouchArea, string.Empty, GUIStyle.none);

        var backPos = BackPos;

        // Scales the drawn rects about their centres, so scaling does not shift them.
        backPos.position = BackPos.center - BackPos.size * UnityHelpersShared.ui3Scale * 0.5f;
        backPos.size *= UnityHelpersShared.ui3Scale;
        var joyPos = JoystickPos;
        joyPos.position = JoystickPos.center - JoystickPos.size * UnityHelpersShared.ui3Scale * 0.5f;
        joyPos.size = JoystickPos.size * UnityHelpersShared.ui3Scale;

        if (backTexture != null)
        {
            GUI.DrawTexture(backPos, backTexture);
        }
        if (backTexture2 != null)
        {
            GUI.DrawTexture(backPos, backTexture2);
        }

        GUI.DrawTexture(joyPos, texture);
    }

    void UpdateAxes()
    {
        // Because the knob centre equals the clamped point, the axis length never exceeds 1. With
        // a radius of 68 and the knob 34 right of centre, x becomes 0.5 after negation; y is
        // positive when the knob is above centre.
        axes = (BackPos.center - JoystickPos.center) / maxDistanceFromCenter;
        axes.x *= -1;
    }

    void UpdateTouchPos()
    {
        // With a radius of 68 and the point 100 right of centre, the point is pulled back to 68
        // along the same direction.
        if (Vector3.Distance(touchPos, BackPos.center) > maxDistanceFromCenter)
        {
            var dir = touchPos - BackPos.center;
            dir.Normalize();
            touchPos = BackPos.center + dir * maxDistanceFromCenter;
        }

        joystickPos.x = touchPos.x - joystickPos.width / 2;
        joystickPos.y = touchPos.y - joystickPos.height / 2;
    }
}
