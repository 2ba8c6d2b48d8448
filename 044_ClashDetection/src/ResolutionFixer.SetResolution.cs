/*
 * Applies window size and mode changes and tracks the ones the user makes. Each Set* method
 * computes a target size, records it in previousFrameWindowState and passes it through the
 * attempt-limited ChangeResolution. It then saves the mode, and for windowed mode the
 * UI-scale-normalized size, to PlayerPrefs. The per-frame check compares the last seen state with
 * the live screen and arms a delayed request that Worker applies later. After each applied change,
 * a ResolutionChange event is sent at the end of the frame.
 */
using aux;
using input2;
using UnityEngine;

public sealed partial class ResolutionFixer : MonoBehaviour //   in this class all methods are private
{
    (int, int) NormilizeSize(int w, int h)
    {
        // Sizes at or above the UI-scaled minimum pass through unchanged. With scale 2 the minimum
        // is 2048x1536, so a 1920x1080 request becomes 2048x1536 in a player build. The editor
        // only logs and keeps the size.
        if (w >= MinWidth && h >= MinHeight)
        {
            return (w, h);
        }

        Debug.Log($"requested size is less then the minimum: {Screen.width}x{Screen.height}, min: {MinWidth}x{MinHeight}, dpi: {Screen.dpi}\nsystem is going to set minimum size");

        if (!Application.isEditor)
        {
            w = Mathf.Max(MinWidth, w);
            h = Mathf.Max(MinHeight, h);
        }

        return (w, h);
    }

    #region webgl

    void SetSizeInWindowedMode(int w, int h)
    {
        var (validW, validH) = NormilizeSize(w, h);
        w = validW;
        h = validH;

        // Once the attempt budget is spent, repeats of the same windowed request are dropped until
        // something resets currentAttemptIndex; a new size resets it in ChangeResolution.
        if (currentAttemptIndex >= totalNumberOfAttempt && previousAttemptWindowState.width == w && previousAttemptWindowState.height == h && previousAttemptWindowState.screenMode == FullScreenMode.Windowed)
        {
            LogAfterAppStarts.Log($"___ set up WINDOWED mode was skipped");
            return;
        }

        // Only the size is recorded, so the next frame check does not report this resize as a user
        // change; the mode is picked up by that check.
        previousFrameWindowState.width = w;
        previousFrameWindowState.height = h;

        LogAfterAppStarts.Log($"___ set WINDOWED mode: {w}x{h}");
        ChangeResolution(w, h, FullScreenMode.Windowed);
        SaveWindowState(PlatformHelper.WindowStateMode);
        // Normalized values are the size divided by the UI scale and floored; at scale 1.5,
        // 1800x1200 is saved as 1200x800.
        SaveWindowedSize(previousFrameWindowState.normalizedWidth, previousFrameWindowState.normalizedHeight);
    }

    void SetMaxSizeInFullScreenMode()
    {
        var (w, h) = DisplayResolution;
        // The request is skipped when the screen already matches the display size and mode, which
        // avoids a redundant mode change and save.
        if (Screen.width == w && Screen.height == h && PlatformHelper.WindowStateMode == FullScreenMode.FullScreenWindow)
        {
            LogAfterAppStarts.Log($"___ set up FULLSCREEN mode was skipped");
            return;
        }

        previousFrameWindowState.width = w;
        previousFrameWindowState.height = h;

        LogAfterAppStarts.Log($"___ set max size for FULLSCREEN mode: {w}x{h}");
        ChangeResolution(w, h, FullScreenMode.FullScreenWindow);
        SaveWindowState(PlatformHelper.WindowStateMode);
    }

    /// <summary>
    /// Mirrors the full-screen path for MaximizedWindow; on Windows players the lower-level
    /// SetResolution maximizes through PlatformHelper instead.
    /// </summary>
    void SetMaxSizeInMaximizedScreenMode()
    {
        var (w, h) = DisplayResolution;
        if (Screen.width == w && Screen.height == h && PlatformHelper.WindowStateMode == FullScreenMode.MaximizedWindow)
        {
            LogAfterAppStarts.Log($"___ set up MAXIMIZED mode was skipped");
            return;
        }

        previousFrameWindowState.width = w;
        previousFrameWindowState.height = h;

        LogAfterAppStarts.Log($"___ set max size for MAXIMIZED mode: {w}x{h}");
        ChangeResolution(w, h, FullScreenMode.MaximizedWindow);
        SaveWindowState(PlatformHelper.WindowStateMode);
    }

    /// <summary>
    /// Catches all changes in real time:
    /// user changed window size by dragging window border.
    /// maximized window by user.
    /// switch to eth full screen from windowed.
    /// </summary>
    void CheckIfWindowSateWasChangedInPreviousFrame()
    {
        // Called every focused frame by Worker; equality means nothing changed since the last call
        // or since a Set* method recorded its target.
        bool noChanges = previousFrameWindowState.width == Screen.width && previousFrameWindowState.height == Screen.height && previousFrameWindowState.screenMode == PlatformHelper.WindowStateMode;
        if (noChanges)
        {
            return;
        }

        var oldState = previousFrameWindowState;
        previousFrameWindowState.width = Screen.width;
        previousFrameWindowState.height = Screen.height;
        previousFrameWindowState.screenMode = PlatformHelper.WindowStateMode;

        bool isScreenModeChangedFromFullScreenToWindow = oldState.screenMode == FullScreenMode.FullScreenWindow && PlatformHelper.WindowStateMode == FullScreenMode.Windowed;
        bool isScreenModeChangedFromMaximizedToWindow = oldState.screenMode == FullScreenMode.MaximizedWindow && PlatformHelper.WindowStateMode == FullScreenMode.Windowed;
        var requestedScreenState = previousFrameWindowState;
        // Leaving full-screen or maximized for windowed requests the remembered windowed size, not
        // the size at the moment of switching.
        requestedScreenState.width = isScreenModeChangedFromFullScreenToWindow || isScreenModeChangedFromMaximizedToWindow ? windowedModeState.width : Screen.width;
        requestedScreenState.height = isScreenModeChangedFromFullScreenToWindow || isScreenModeChangedFromMaximizedToWindow ? windowedModeState.height : Screen.height;

        var (desktopWidth, desktopHeight) = DisplayResolution;
        // A window that reaches exactly DisplayResolution is treated as user-maximized; dragging
        // to 1920x1080 when that is the last listed resolution requests MaximizedWindow.
        bool isWindowMaximized = oldState.screenMode == FullScreenMode.Windowed && PlatformHelper.WindowStateMode == FullScreenMode.Windowed && Screen.width == desktopWidth && Screen.height == desktopHeight;
        if (isWindowMaximized)
        {
            requestedScreenState.screenMode = FullScreenMode.MaximizedWindow;
        }

        // Only a plain windowed resize updates windowedModeState, so mode transitions and
        // maximizing never overwrite the size restored later.
        bool wasWindowStateUpdated = !isWindowMaximized && PlatformHelper.WindowStateMode == FullScreenMode.Windowed && oldState.screenMode == FullScreenMode.Windowed;
        if (wasWindowStateUpdated)
        {
            windowedModeState = previousFrameWindowState;
        }

        // The attempt budget resets and the current state becomes the last attempt, so requesting
        // it again counts as a repeat.
        currentAttemptIndex = 1;
        previousAttemptWindowState = previousFrameWindowState;

        // A state that is already pending or was last applied arms nothing and does not restart
        // the timer.
        if (requestedState.Equals(requestedScreenState))
        {
            return;
        }

        LogAfterAppStarts.Log($"____________ window size was changed:\n    {oldState} =>\n    {previousFrameWindowState}\n    requested state: {requestedScreenState}\n    resolution: {Screen.currentResolution} / ui scale: {RetinaSupport.uiDPIScale} dpi: {Screen.dpi}");
        FireResolutionChangedRequest(requestedScreenState);
    }

    /// <summary>
    /// Each call restarts the 0.333 s timer and replaces requestedState, so a burst of changes
    /// yields one resize with the latest state.
    /// </summary>
    void FireResolutionChangedRequest(WindowState state)
    {
        doesNeedChangeResolution = true;
        resolutionChangeTimer = resolutionChangeInterval;
        requestedState = state;
    }
    #endregion

    #region post resolution changed
    void FireResolutionChangeEventWithDelay()
    {
        StartCoroutine(ResolutionChangeEventRoutine());
    }
    void FireResolutionChangeEvent()
    {
        LogAfterAppStarts.Log(
            $@"fire resolution change event for
            screen: {Screen.width}x{Screen.height}
            current resolution: {Screen.currentResolution}
            dpi: {Screen.dpi}
            mode: {PlatformHelper.WindowStateMode}"
            );
        Events.CallSync(new ResolutionChange());
    }
    System.Collections.IEnumerator ResolutionChangeEventRoutine()
    {
        // Sends the event at the end of the frame in which the resize was issued.
        yield return new WaitForEndOfFrame();
        FireResolutionChangeEvent();
    }
    #endregion

    #region save state

    static void SaveWindowState(FullScreenMode state)
    {
        PlayerPrefs.SetInt(LastMainWindowScreenModeKey, (int)state);
    }
    static void SaveWindowedSize(int width, int height)
    {
        LogAfterAppStarts.Log($"saving windowed mode size: {width}x{height}");
        PlayerPrefs.SetInt(WidthInWindowedModeKey, width);
        PlayerPrefs.SetInt(HeightInWindowedModeKey, height);
    }
    #endregion
}
