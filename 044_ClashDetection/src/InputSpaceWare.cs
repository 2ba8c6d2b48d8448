/*
 * Wraps a native plugin that reports three move axes, three rotate axes and a buttons integer, and
 * also tracks a gamepad state flag used to correct stick readings. InputSystem calls Init once
 * with a sensitivity, polls Get each frame, calls ResetCache after consuming an event, and calls
 * Close on destroy. Tick recomputes IsSpinningBugPresent from the current gamepad axes. While the
 * flag is set, GamepadRightAnalog and InputSystem subtract the correction constants below.
 */
using System.Runtime.InteropServices;
using UnityEngine;

public static class InputSpaceWare
{
    /// <summary>
    /// Library name used by every native import in this class.
    /// </summary>
    const string pluginName = "Spaceware";
    [DllImport(pluginName, CharSet = CharSet.Ansi)]
    static extern void SpaceWare_Init(System.IntPtr hWnd, string applicationId);
    [DllImport(pluginName)]
    static extern bool SpaceWare_Exist();
    [DllImport(pluginName)]
    static extern bool SpaceWare_DoesEventPresent();
    [DllImport(pluginName)]
    static extern void SpaceWare_Get(ref float mx, ref float my, ref float mz, ref float rx, ref float ry, ref float rz, ref int buttons);
    [DllImport(pluginName)]
    static extern void SpaceWare_ShowPropertyDialog();
    [DllImport(pluginName)]
    static extern void SpaceWare_ResetCache();
    [DllImport(pluginName)]
    static extern void SpaceWare_SetSensitivity(float sensetivity);
    [DllImport(pluginName)]
    static extern void SpaceWare_Close();
    [DllImport(pluginName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    static extern void SpaceWare_SetLogCallback(
        [MarshalAs(UnmanagedType.FunctionPtr)] LogCallbackDelegate callback
    );
    [DllImport(pluginName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    static extern void SpaceWare_SetErrorCallback(
        [MarshalAs(UnmanagedType.FunctionPtr)] LogCallbackDelegate callback
    );

    /// <summary>
    /// Both properties call into the plugin on every access, with no caching.
    /// </summary>
    public static bool Exist => SpaceWare_Exist();
    public static bool DoesEventPresent => SpaceWare_DoesEventPresent();
    /// <summary>
    /// Marshals the native message as an ANSI C string; the log callback and the error callback
    /// both use this signature.
    /// </summary>
    private delegate void LogCallbackDelegate(
        [MarshalAs(UnmanagedType.LPStr)] string message);

    /// <summary>
    /// The attribute lets this static method be handed to native code in AOT builds; each message
    /// goes to the Unity log with a fixed prefix.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(LogCallbackDelegate))]
    static void LogCallback(string message)
    {
        Debug.LogFormat("________ InputSpaceWare: {0}", message);
    }

    [AOT.MonoPInvokeCallback(typeof(LogCallbackDelegate))]
    static void ErrorCallback(string message)
    {
        Debug.LogErrorFormat("________ InputSpaceWare: {0}", message);
    }

    /// <summary>
    /// Both callbacks are registered before SpaceWare_Init, so messages produced during it already
    /// have a handler. Sensitivity is applied after init, and Exist is queried once for the log
    /// line.
    /// </summary>
    public static void Init(float sensitivity)
    {
        SpaceWare_SetLogCallback(LogCallback);
        SpaceWare_SetErrorCallback(ErrorCallback);
        SpaceWare_Init(aux.PlatformHelperShared.MainWindowHandler, "Beldelin");
        SpaceWare_SetSensitivity(sensitivity);
        Debug.LogFormat("________ spaceWare was initialized / exist: {0}, sensitivity: {1}", Exist, sensitivity);
    }

    public static void Close()
    {
        SpaceWare_Close();
    }

    /// <summary>
    /// Returns null when the plugin reports no pending event. Otherwise it returns a new
    /// SpaceWareEvent whose move, rotate and buttons fields the plugin fills in place through ref
    /// arguments.
    /// </summary>
    public static SpaceWareEvent Get()
    {
        if (!SpaceWare_DoesEventPresent())
        {
            return null;
        }
        var evt = new SpaceWareEvent();
        SpaceWare_Get(
            ref evt.move.x,
            ref evt.move.y,
            ref evt.move.z,
            ref evt.rotate.x,
            ref evt.rotate.y,
            ref evt.rotate.z,
            ref evt.buttons
        );
        return evt;
    }

    public static void ShowPropertyDialog()
    {
        SpaceWare_ShowPropertyDialog();
    }

    public static void SetSensitivity(float sensitivity)
    {
        SpaceWare_SetSensitivity(sensitivity);
    }

    public static void ResetCache()
    {
        SpaceWare_ResetCache();
    }

    /// <summary>
    /// DetermineIsSpinningBugPresent checks the left stick against these values for exact equality.
    /// InputSystem subtracts them while the flag is set, so these exact readings become 0; for
    /// example, -1 - (-1) = 0.
    /// </summary>
    public const float horizontalCorrection = -1f;
    public const float verticalCorrection = 1f;
    /// <summary>
    /// DetermineIsSpinningBugPresent matches right-stick readings against these values within
    /// 0.00001. GamepadRightAnalog subtracts them when adjusted, so a reading of exactly this value
    /// becomes 0.
    /// </summary>
    public const float spinningCorrectionX = -0.1111111f;
    public const float spinningCorrectionY = 0.1111111f;

    private static bool _isSpinningBugPresent = false;

    public static bool IsSpinningBugPresent
    {
        get { return _isSpinningBugPresent; }
        // The setter logs only on an actual change, so calling Tick every frame does not flood the
        // log.
        private set
        {
            if (_isSpinningBugPresent == value) return;
            Debug.LogFormat("_____ IsSpinningBugPresent will changed: {0} => {1}", _isSpinningBugPresent, value);
            _isSpinningBugPresent = value;
        }
    }

    /// <summary>
    /// InputSystem.Update calls this before its focus check, so the flag stays current even while
    /// the window is unfocused.
    /// </summary>
    public static void Tick()
    {
        IsSpinningBugPresent = DetermineIsSpinningBugPresent();
    }

    /// <summary>
    /// True only when all four readings sit at their constants at once: left stick exactly (-1, 1)
    /// and right stick within 0.00001 of the spinning constants. Any mismatch returns false early.
    /// The right stick is read unadjusted so the result does not depend on the flag being computed,
    /// and these reads may trigger GamepadRightAnalog.Init.
    /// </summary>
    public static bool DetermineIsSpinningBugPresent()
    {
        if (Input.GetAxis("HorizontalGamepad") != horizontalCorrection)
        {
            return false;
        }

        if (Input.GetAxis("VerticalGamepad") != verticalCorrection)
        {
            return false;
        }

        if (Mathf.Abs(GamepadRightAnalog.GetXAxis(adjusted: false) - spinningCorrectionX) > 0.00001f)
        {
            return false;
        }

        if (Mathf.Abs(GamepadRightAnalog.GetYAxis(adjusted: false) - spinningCorrectionY) > 0.00001f)
        {
            return false;
        }

        return true;
    }


}
