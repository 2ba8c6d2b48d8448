/*
 * Keeps one shared camera viewport, built from UI margins supplied by at most one connected
 * evented property, and applies it to the 3D camera. Connecting, disconnecting, a margin change, a
 * resolution change or the screenshot toggle all lead to UpdateRegularRect. That method works out
 * a normalized rect from the margins and the UI3 screen size. When the rect differs, or an update
 * is forced, SetRect stores the rect and margins, assigns the camera rect unless VR is active,
 * calls DisableScreenshot and raises OnChanged. The getters turn the stored margins into native
 * pixel rects by scaling them with the UI DPI scale.
 */
using System;
using aux;
using UnityEngine;

/// <summary>
/// Обеспечивает доступность текущего прямоугольника выводимой камеры в других инстансах.
/// </summary>
public class CameraArea
{
    public static CameraArea Instance => LSingleton<CameraArea>.Instance;

    public event Action OnChanged;

    /// <summary>
    /// Only one property feeds margins at a time, and ChangeHandler is attached to this one alone.
    /// </summary>
    IGetEventedProperty<RectOffsetStruct> currentConnection; // Используется для отмены подписки на старом ивенте.

    /// <summary>
    /// The static wrappers only forward to the singleton instance.
    /// </summary>
    public static void ConnectHandlerS(IGetEventedProperty<RectOffsetStruct> connection)
    {
        Instance.ConnectHandler(connection);
    }

    public static void DisconnectHandlerS(IGetEventedProperty<RectOffsetStruct> connection)
    {
        Instance.DisconnectHandler(connection);
    }

    public static void ToggleHandler(IGetEventedProperty<RectOffsetStruct> connection, bool on)
    {
        if (on)
        {
            Instance.ConnectHandler(connection);
        }
        else
        {
            Instance.DisconnectHandler(connection);
        }
    }

    /// <summary>
    /// Normalized viewport; the default (0, 0, 1, 1) is the whole screen.
    /// </summary>
    Rect currentRect = new Rect(0, 0, 1, 1);
    /// <summary>
    /// Margins in UI units from the last applied update; GetCurrentNativeMargins scales these, not
    /// the live property value.
    /// </summary>
    RectOffsetStruct currentMargins_UI = new RectOffsetStruct(0, 0, 0, 0);

    /// <param name="forceFullscreen">We need this for screenshots.</param>
    bool forceFullscreen = false;

    /// <summary>
    /// A resolution change forces the camera rect to be reassigned even when the normalized rect is
    /// unchanged.
    /// </summary>
    public CameraArea()
    {
        Events.Subscribe<ResolutionChange>(HandleResolutionChanged);
    }

    /// <summary>
    /// Reconnecting the same property does nothing. A different one detaches the old handler first,
    /// so the old property can no longer trigger refreshes, then applies the new margins at once.
    /// Passing null acts as a disconnect, because Subscribe skips null and the margins fall back to
    /// zero.
    /// </summary>
    public void ConnectHandler(IGetEventedProperty<RectOffsetStruct> connection)
    {
        if (connection != currentConnection)
        {
            Unsubscribe(currentConnection);

            currentConnection = connection;

            Subscribe(currentConnection);

            Refresh();
        }
    }

    /// <summary>
    /// Ignores a property that is not the current one, so a stale caller cannot drop a newer
    /// connection.
    /// </summary>
    public void DisconnectHandler(IGetEventedProperty<RectOffsetStruct> connection)
    {
        if (currentConnection != null && currentConnection == connection)
        {
            Unsubscribe(currentConnection);

            currentConnection = null;

            Refresh();
        }
    }

    public void ToggleFullscreenForScreenshot(bool forceFullscreen)
    {
        if (this.forceFullscreen != forceFullscreen)
        {
            this.forceFullscreen = forceFullscreen;

            UpdateRegularRect(true);
        }
    }

    /// <summary>
    /// Native pixels with origin at the top. Example: screen 1920x1080, UI margins left 10, right
    /// 0, top 20, bottom 30, DPI scale 2 gives RectInt(20, 40, 1900, 980).
    /// </summary>
    public RectInt GetCurrentRectInScreen_TopY0() // WARNING!!! If NATIVE_UI.
    {
        int width = UnityHelpersShared.NativeScreenWidth;
        int height = UnityHelpersShared.NativeScreenHeight;

        RectOffsetStruct multipliedMargins_UI = GetCurrentNativeMargins();

        return SubtractMarginsFromRect_TopY0(width, height, multipliedMargins_UI);
    }

    /// <summary>
    /// With excludeMargins false the margins are ignored and the full native screen is returned.
    /// </summary>
    public RectInt GetCurrentRectInScreen_BottomY0(bool excludeMargins = true) // WARNING!!! If NATIVE_UI.
    {
        var width = UnityHelpersShared.NativeScreenWidth;
        var height = UnityHelpersShared.NativeScreenHeight;

        RectOffsetStruct multipliedMargins_UI = GetCurrentNativeMargins();

        if (excludeMargins)
        {
            return SubtractMarginsFromRect_BottomY0(width, height, multipliedMargins_UI);
        }
        else
        {
            return new RectInt(0, 0, width, height);
        }
    }

    /// <summary>
    /// Each side is rounded separately after scaling.
    /// </summary>
    public RectOffsetStruct GetCurrentNativeMargins()
    {
        float cacheMul = GetMarginsMultiplier();
        return currentMargins_UI.GetMultiplied(cacheMul);
    }

    public float GetMarginsMultiplier()
    {
        return RetinaSupport.uiDPIScale;
    }

    void Subscribe(IGetEventedProperty<RectOffsetStruct> connection)
    {
        if (connection != null)
        {
            connection.OnChanged += ChangeHandler;
        }
    }

    void Unsubscribe(IGetEventedProperty<RectOffsetStruct> connection)
    {
        if (connection != null)
        {
            connection.OnChanged -= ChangeHandler;
        }
    }

    /// <summary>
    /// Ивент поступает в момент, когда значения информации о области, в которой выводится строка, изменяется при повороте и сжатии экрана (в частности).
    /// </summary>
    void HandleResolutionChanged(ResolutionChange eventObject)
    {
        UpdateRegularRect(true);
    }

    void ChangeHandler(RectOffsetStruct s)
    {
        Refresh();
    }

    /// <summary>
    /// Not forced, so an unchanged rect neither touches the camera nor raises OnChanged.
    /// </summary>
    void Refresh()
    {
        UpdateRegularRect(false);
    }

    void UpdateRegularRect(bool forceUpdateCameraRect)
    {
        RectOffsetStruct margins;
        // Screenshot mode ignores the connected margins; without a connection the margins are zero
        // too.
        if (forceFullscreen)
        {
            margins = new RectOffsetStruct(0, 0, 0, 0);
        }
        else
        {
            margins = currentConnection?.Value ?? new RectOffsetStruct(0, 0, 0, 0);
        }

        Rect newRect = GetUIRect(margins);
        if (currentRect != newRect || forceUpdateCameraRect)
        {
            SetRect(margins, newRect);
        }
    }

    /// <summary>
    /// State is stored before OnChanged fires, so listeners that call the getters see the new
    /// margins.
    /// </summary>
    void SetRect(RectOffsetStruct margins, Rect newRect)
    {
        currentRect = newRect;
        currentMargins_UI = margins;

        // In VR the camera rect is left alone, but the state is still updated and the event still
        // fires.
        if (!VRManagerShared.Active)
        {
            UnityHelpersShared.Camera3d.rect = newRect;
        }

        DisableScreenshot.Call();

        OnChanged?.Invoke();
    }

    static RectInt UIRect_BottomY0(RectOffsetStruct margins) // if UI3 is setup, then UI3 values. 
    {
        int width = UnityHelpersShared.ui3ScreenWidth;
        int height = UnityHelpersShared.ui3ScreenHeight;

        return SubtractMarginsFromRect_BottomY0(width, height, margins);
    }

    /// <summary>
    /// Margins are not clamped; margins wider than the screen give a negative width or height.
    /// </summary>
    static RectInt SubtractMarginsFromRect_BottomY0(int width, int height, RectOffsetStruct margins) // if UI3 is setup, then UI3 values. 
    {
        int left = margins.left;
        int bottom = margins.bottom;
        int newWidth = width - margins.left - margins.right;
        int newHeight = height - margins.bottom - margins.top;

        return new RectInt(left, bottom, newWidth, newHeight);
    }

    static RectInt SubtractMarginsFromRect_TopY0(int width, int height, RectOffsetStruct margins) // if UI3 is setup, then UI3 values. 
    {
        int left = margins.left;
        int top = margins.top;
        int newWidth = width - margins.left - margins.right;
        int newHeight = height - margins.bottom - margins.top;

        return new RectInt(left, top, newWidth, newHeight);
    }

    /// <summary>
    /// Example: UI3 screen 1000x500, margins left 100, bottom 50, right 0, top 0 gives RectInt(100,
    /// 50, 900, 450), which becomes Rect(0.1, 0.1, 0.9, 0.9).
    /// </summary>
    static Rect GetUIRect(RectOffsetStruct margins) // if UI3 is setup, then UI3 values. 
    {
        // WARNING!!! If NATIVE_UI, that must be correct anyway (aware of stretching because of UI scale).
        // WARNING!!! See UIUtils.cs also.

        RectInt fullRectInUI = UIRect_BottomY0(margins);

        float ui3ScreenWidth = UnityHelpersShared.ui3ScreenWidth;
        float ui3ScreenHeight = UnityHelpersShared.ui3ScreenHeight;

        return new Rect(
            fullRectInUI.x / ui3ScreenWidth,
            fullRectInUI.y / ui3ScreenHeight,
            fullRectInUI.width / ui3ScreenWidth,
            fullRectInUI.height / ui3ScreenHeight
        );
    }
}
