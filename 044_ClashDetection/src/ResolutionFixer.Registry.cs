/*
 * Subscribed to quit in Start. When the app closes in exclusive or borderless full-screen, this
 * rewrites Unity's Screenmanager preferences and this class's own mode and size keys. The next
 * start then reads Windowed mode and the remembered windowed size.
 */
using UnityEngine;
using aux;

public sealed partial class ResolutionFixer : MonoBehaviour
{
    #region logic

    void UpdateRegistry(bool silentQuit)
    {
        FullScreenMode windowMode = PlatformHelper.WindowStateMode;
        bool isFullScreenMode = windowMode == FullScreenMode.ExclusiveFullScreen || windowMode == FullScreenMode.FullScreenWindow;
        if (!isFullScreenMode)
        {
            return;
        }

        // Only full-screen modes reach here; windowed or maximized quits keep the preferences
        // saved last.
        UpdateInitialWindowState(windowedModeState);
    }

    static void UpdateInitialWindowState(WindowState state)
    {
        var (unityScreemManagerFullScreen, value) = ("Screenmanager Fullscreen mode", (int)FullScreenMode.Windowed);
        var (unityScreemManagerUseNative, useNative) = ("Screenmanager Resolution Use Native", 0);
        var (unityScreenManagerW, w) = ("Screenmanager Resolution Width", state.width);
        var (unityScreenManagerH, h) = ("Screenmanager Resolution Height", state.height);

        PlayerPrefs.SetInt(unityScreemManagerFullScreen, value);
        PlayerPrefs.SetInt(unityScreemManagerUseNative, useNative);

        // Only this copy becomes Windowed; WindowState is a struct, so windowedModeState keeps its
        // own mode.
        state.screenMode = FullScreenMode.Windowed;
        PlayerPrefs.SetInt(unityScreenManagerW, w);
        PlayerPrefs.SetInt(unityScreenManagerH, h);
        SaveWindowState(state.screenMode);
        // The normalized size is saved, as SetSizeInWindowedMode saves it; Start multiplies it
        // by the UI scale again.
        SaveWindowedSize(state.normalizedWidth, state.normalizedHeight);

        Debug.Log($"window registry data was updated...\n{state}\n {unityScreemManagerFullScreen}: {value}\n{unityScreemManagerUseNative}: {useNative}");
    }
    #endregion
}
