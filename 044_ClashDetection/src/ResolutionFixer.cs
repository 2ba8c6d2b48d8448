/*
 * Keeps the window's size and mode in line with saved preferences, the UI scale and the display.
 * Start restores windowed mode and size from PlayerPrefs and applies them. On desktop platforms,
 * OnEnable starts Worker, which checks each focused frame for monitor changes and user resizes and
 * applies pending requests after a short delay. ChangeResolution dispatches by mode, and its
 * lower-level overload limits identical repeats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using static aux.TypeHelperShared;
using UnityEngine;
using aux;

public sealed partial class ResolutionFixer : MonoBehaviour
{
    #region state

    private const int unscaledMinWidth = 1024;
    private const int unscaledMinHeight = 768;

    /// <summary>
    /// Minimums scale with the UI scale: at 1.5, 1024x768 becomes 1536x1152; the cast truncates
    /// fractions.
    /// </summary>
    public int MinWidth => (int)(unscaledMinWidth * RetinaSupport.uiDPIScale);
    public int MinHeight => (int)(unscaledMinHeight * RetinaSupport.uiDPIScale);

    /// <summary>
    /// Attempt counter limit: ChangeResolution(w,h,mode) refuses a repeat of the same request once
    /// the index reaches 3. Only two repeats get through before a reset to 1.
    /// </summary>
    const int totalNumberOfAttempt = 3;

    /// <summary>
    /// Last size and mode passed to ChangeResolution(w,h,mode), used to count identical repeats.
    /// </summary>
    WindowState previousAttemptWindowState = new();
    int currentAttemptIndex = 1;
    Rectangle windowRectCache = new ();

    #endregion

    #region logic

    void Start()
    {
        LogAfterAppStarts.Log("_____ Resolution fixer is going to initializing...");

        // https://docs.unity3d.com/560/Documentation/ScriptReference/Screen-SetResolution.html
        // The screen resolution on iPhone, iPad, Tizen, watchOS and Android devices is always the device's native resolution and can't be changed at runtime

        currentMonitorPointer = PlatformHelper.MonitorPointer;

        // Full-screen modes are turned into Windowed so startup restores a window; MaximizedWindow
        // is kept.
        var lastScreenMode = PlayerPrefs.GetInt(LastMainWindowScreenModeKey).FromInt(PlatformHelper.WindowStateMode);
        if (lastScreenMode == FullScreenMode.ExclusiveFullScreen || lastScreenMode == FullScreenMode.FullScreenWindow)
        {
            lastScreenMode = FullScreenMode.Windowed;
        }
        windowedModeState.screenMode = lastScreenMode;
        // Saved sizes are normalized, so they are multiplied by the UI scale and rounded up: 1200
        // at scale 1.5 gives 1800. Without a key the current screen size is used; in VR the
        // unscaled minimum.
        windowedModeState.width = VRManagerShared.Active ? unscaledMinWidth : PlayerPrefs.HasKey(WidthInWindowedModeKey) ? Mathf.CeilToInt(PlayerPrefs.GetInt(WidthInWindowedModeKey) * RetinaSupport.uiDPIScale) : Screen.width;
        windowedModeState.height = VRManagerShared.Active ? unscaledMinHeight : PlayerPrefs.HasKey(HeightInWindowedModeKey) ? Mathf.CeilToInt(PlayerPrefs.GetInt(HeightInWindowedModeKey) * RetinaSupport.uiDPIScale) : Screen.height;

        EventsShared.OnQuit += UpdateRegistry;
        LogAfterAppStarts.Log($"initialize window mode with: {windowedModeState}");
        ChangeResolution(windowedModeState);
    }

    void OnEnable()
    {
        if (Application.platform == RuntimePlatform.WebGLPlayer || Application.platform == RuntimePlatform.Android)
        {
            return;
        }

        // Re-enabling resets the attempt budget so an exhausted request can be sent again.
        currentAttemptIndex = 1;
        StartCoroutine(Worker());
    }

    void OnDisable()
    {
        // Clearing IsActive lets Worker's loop exit at its next check and unsubscribe from
        // UI-scale changes.
        IsActive = false;
    }

    void UdoptSizeToUIScale(float from, float to)
    {
        // Only the new scale is used. Windowed mode rescales the stored normalized size, so
        // 1200x800 at scale 2 gives 2400x1600; other modes target DisplayResolution.
        float scale = to;
        var mode = PlatformHelper.WindowStateMode;
        var (w, h) = mode == FullScreenMode.Windowed ? (Mathf.FloorToInt(windowedModeState.normalizedWidth * scale), Mathf.FloorToInt(windowedModeState.normalizedHeight * scale)) : DisplayResolution;

        Debug.Log($"ui scale changed: {from} => {to}\nadopt window size: {Screen.width}x{Screen.height} => {w}x{h}");

        var state = new WindowState() { width = w, height = h, screenMode = mode };
        FireResolutionChangedRequest(state);
    }

    IEnumerator Loger()
    {
        while (IsActive)
        {
            yield return new WaitForSeconds(10);
            Debug.Log($@"____________ screen: {Screen.width}x{Screen.height} / dpi: {Screen.dpi} / current resolution: {Screen.currentResolution}
                    window state: {PlatformHelper.WindowStateMode}
                    monitor pointer: {PlatformHelper.MonitorPointer}
                    display: {Display.main.display2string()}
                    {GetDisplaysInfo()}
                    {GetResolutionsInfo()}
                    ");
        }
    }
    static string GetDisplaysInfo()
    {
        string v = "displays: ";
        int i = 0;
        foreach(var display in Display.displays)
        {
            v += ($"\n  #{i++}: {display.display2string()}");
        }
        return v;
    }
    static string GetResolutionsInfo()
    {
        string v = "resolutions: ";
        int i = 0;
        foreach (var resolution in Screen.resolutions)
        {
            v += ($"\n  #{i++}: {resolution}");
        }
        return v;
    }

    Coroutine saveMonitorRoutine = null;
    /// <summary>
    /// While true, Worker skips its checks, so the temporary mode switch in SaveCurrentMonitor is
    /// not taken for a user change.
    /// </summary>
    public bool AreAsyncProcessesActive => saveMonitorRoutine != null;

    WindowState previousFrameWindowState = new();
    const float resolutionChangeInterval = 0.333f;
    float resolutionChangeTimer = 0;
    bool doesNeedChangeResolution = false;
    /// <summary>
    /// Pending target applied when the timer runs out; it stays set afterwards and is used to drop
    /// duplicate requests.
    /// </summary>
    WindowState requestedState = new();

    public bool IsActive { get; private set; } = false;

    IEnumerator Worker()
    {
        IsActive = true;
        yield return new WaitForEndOfFrame();

        RetinaSupport.OnUIScaleChanged += UdoptSizeToUIScale;

        while (IsActive)
        {
            // Checks need focus, no monitor save in progress and a valid UI scale; otherwise the
            // pending timer pauses too.
            if (Application.isFocused && !AreAsyncProcessesActive && Singleton<RetinaSupportFull>.Instance.IsUIScaleValid)
            {
                CheckCurrentMonitor();

                CheckIfWindowSateWasChangedInPreviousFrame();

                if (doesNeedChangeResolution)
                {
                    // Counts frame time; at 60 fps a request waits about 20 frames.
                    resolutionChangeTimer -= Time.deltaTime;
                    if (resolutionChangeTimer <= 0)
                    {
                        ChangeResolution(requestedState);
                        doesNeedChangeResolution = false;
                    }
                }
            }

            yield return new WaitForEndOfFrame();
        }

        RetinaSupport.OnUIScaleChanged -= UdoptSizeToUIScale;
    }

    /// <summary>
    /// Full-screen and maximized ignore the state's size and use DisplayResolution; every other
    /// mode, ExclusiveFullScreen included, takes the windowed path.
    /// </summary>
    void ChangeResolution(WindowState state)
    {
        switch (state.screenMode)
        {
            case FullScreenMode.FullScreenWindow:
                SetMaxSizeInFullScreenMode();
                break;
            case FullScreenMode.MaximizedWindow:
                SetMaxSizeInMaximizedScreenMode();
                break;
            default:
                SetSizeInWindowedMode(state.width, state.height);
                break;
        }

        FireResolutionChangeEventWithDelay();
    }

    bool ChangeResolution(int w, int h, FullScreenMode screenMode)
    {
        // Trace: a new request sets the index to 1 and is sent. Identical repeats raise it to 2,
        // then 3, and are sent. A fourth identical request finds 3 and returns false.
        if (currentAttemptIndex >= totalNumberOfAttempt && previousAttemptWindowState.width == w && previousAttemptWindowState.height == h && previousAttemptWindowState.screenMode == screenMode)
        {
            return false;
        }
        if (previousAttemptWindowState.width != w || previousAttemptWindowState.height != h || previousAttemptWindowState.screenMode != screenMode)
        {
            previousAttemptWindowState.width = w;
            previousAttemptWindowState.height = h;
            previousAttemptWindowState.screenMode = screenMode;
            currentAttemptIndex = 1;
        }
        else
        {
            currentAttemptIndex++;
        }

        SetResolution(w, h, screenMode);
        return true;
    }

    bool IsWindowMovingFinished
    {
        get
        {
            // Reading updates the cache, so moving counts as finished only when the rect is
            // unchanged since the previous read and the left button is up.
            bool r = windowRectCache.Equals(PlatformHelper.WindowRect);
            windowRectCache = PlatformHelper.WindowRect;
            r &= !input2.VirtualKeyCodeChecker.IsVirtualKeyPressed(input2.VKCode.VK_LBUTTON);
            return r;
        }
    }
    const float movingCheckInterval = 0.2f;
    IEnumerator SaveCurrentMonitor()
    {
        // The disposer's action clears saveMonitorRoutine, which lets AreAsyncProcessesActive
        // become false again.
        using var _ = new ActionDisposer(() => { saveMonitorRoutine = null; });

        FullScreenMode currentWindowMode = PlatformHelper.WindowStateMode;
        if (currentWindowMode != FullScreenMode.Windowed)
        {
            yield break;
        }
        while (!IsWindowMovingFinished)
        {
            yield return new WaitForSeconds(movingCheckInterval);
        }

        int currentWidth = Screen.width;
        int currentHeight = Screen.height;

        // The window switches briefly to a full-size mode for two frames, then back to windowed at
        // the same size.
        var altMode = Application.platform == RuntimePlatform.WindowsPlayer ? FullScreenMode.FullScreenWindow : FullScreenMode.MaximizedWindow;

        Screen.SetResolution(currentWidth, currentHeight, altMode);

        yield return null;
        yield return null;

        Screen.SetResolution(currentWidth, currentHeight, currentWindowMode);
    }
    static void SetResolution(int width, int height, FullScreenMode screenMode)
    {
        // Only Windows players asking for MaximizedWindow take this path; it ignores width and
        // height and does nothing in VR.
        if (Application.platform != RuntimePlatform.WindowsPlayer || screenMode != FullScreenMode.MaximizedWindow)
        {
            Screen.SetResolution(width, height, screenMode);
            return;
        }

        if (!VRManagerShared.Active) // should not maximise window on exit from vr view
        {
            PlatformHelper.MaximizeWindow();
        }
    }

    /// <summary>
    /// To avoid incorrect Screen resolution. 
    /// https://jira.unity3d.com/servicedesk/customer/portal/2/IN-26848
    /// Unity6 need  adoption first version to VRMode resolution.
    /// For one monitor screen.width and screen.height equal to the maximum resolution
    /// even if on the start of application screen.width and screen.height less. 
    /// Thus we get the last element from resolutions list.
    /// For multiMonitor.
    /// </summary>
    static (int, int) DisplayResolution
    {
        get
        {
            // Takes the last entry of Screen.resolutions; falls back to the current screen size
            // when the list is null or empty or VR is active.
            Resolution resolution = (!(Screen.resolutions?.Length > 0) || VRManagerShared.Active) ? new Resolution{width = Screen.width, height = Screen.height} : Screen.resolutions[^1]; 
            int newScreenWidth = !VRManagerShared.Active ? resolution.width : Screen.width;
            int newScreenHeight = !VRManagerShared.Active ? resolution.height : Screen.height;
            return (newScreenWidth, newScreenHeight);
        }
    }
    #endregion

}
