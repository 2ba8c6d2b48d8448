/*
 * Chooses a UI scale factor from the user's UI-scale setting, the startup config and the screen's
 * DPI and size. It applies that factor to iGUI and to each constant-pixel-size CanvasScaler found
 * at Start. Start subscribes to RetinaSupport scale changes, which are what actually apply the
 * factor, and to setting changes, then activates once. Activation sets the scale and starts a
 * coroutine that polls Screen.dpi about three times a second and recomputes the scale when it
 * changes. Disabling stops the polling and resets the scale to 1 unless the application is
 * quitting.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// support retina display for iGUI and canvas scale
/// </summary>
[ExecuteInEditMode]
public class RetinaSupportFull : MonoBehaviour
{
    public static RetinaSupportFull Instance
    {
        get { return aux.Singleton<RetinaSupportFull>.Instance; }
    }

    private float DefaultDPIScale => 1f;

    public static RetinaSupportFull Initialize()
    {
        return Instance;
    }

    public bool IsActive { get; private set; }

    /// <summary>
    /// True only while polling runs and the DPI it last recorded still matches the screen.
    /// </summary>
    public bool IsUIScaleValid => IsActive && Mathf.Approximately(currentDPI, Screen.dpi);

    /// <summary>
    /// Standard means off and Large means on; any other setting depends on whether a retina display
    /// is detected.
    /// </summary>
    public bool IsSupportActive
    {
        get
        {
            switch (SettingsService.Instance.CurrentSettings.UIScale.Value)
            {
                case settings.UIScaleEnum.Standard:
                    return false;
                case settings.UIScaleEnum.Large: return true;
                default: return RetinaSupport.DoesRetinaDisplayPresent;
            }
        }
    }

    void Start()
    {
        scalers = FindObjectsOfType<CanvasScaler>();

        EventsShared.OnQuit += OnAppQuit;
        RetinaSupport.OnUIScaleChanged +=
            delegate
            {
                ui3ApplyDPIScale (RetinaSupport.uiDPIScale);
                ui5ApplyDPIScale (RetinaSupport.uiDPIScale);
            };
        SettingsService.Instance.CurrentSettings.UIScale.OnChanged +=
            newMode => TryToActivate ();

        TryToActivate ();
        LogAfterAppStarts.Log (
            $"-------- {this} -------- was initialized\n" +
            $"IsSupportActive: {IsSupportActive} " +
            $"(dpi: {Screen.dpi}, is retina forcibly activated: {config.StartupSettings.IsRetinaForciblyActivated})\n" +
            $" native resolution: {aux.UnityHelpersShared.NativeScreenWidth}x{aux.UnityHelpersShared.NativeScreenHeight}\n" +
            $"uiDPIScale: {RetinaSupport.uiDPIScale}\n settings mode: {SettingsService.Instance.CurrentSettings.UIScale}");
    }

    /// <summary>
    /// Coroutines keep running when only the component is disabled, so the IsActive flag cleared in
    /// OnDisable is what ends this loop at its next wake-up.
    /// </summary>
    IEnumerator Worker()
    {
        IsActive = true;
        currentDPI = Screen.dpi;
        yield return new WaitForEndOfFrame();
        while (IsActive)
        {
            if (!Mathf.Approximately(currentDPI, Screen.dpi))
            {
                Debug.Log(
                    $"dpi was changed: {currentDPI} => {Screen.dpi}, screen: {Screen.width}x{Screen.height}\nsystem is going to determine ui scale");
                currentDPI = Screen.dpi;
                RetinaSupport.SetUIScale(DetermineDPIScale());
            }

            // Polls roughly three times a second rather than every frame.
            yield return new WaitForSeconds(0.333f);
        }
    }

    void OnAppQuit(bool silentQuit)
    {
        quitting = true;
    }

    void OnDisable()
    {
        IsActive = false;
        // During quit the current scale is left in place instead of being reset to 1.
        if (!quitting)
        {
            Deactivate();
        }
    }


    #region private behaviour

    void TryToActivate()
    {
        RetinaSupport.SetUIScale(DetermineDPIScale());
        StartCoroutine(Worker());
    }

    void Deactivate()
    {
        RetinaSupport.SetUIScale(DefaultDPIScale);
    }

    /// <summary>
    /// Standard returns 1; None with a startup UI scale other than 1 returns that value; otherwise
    /// the first valid screen condition wins, with 1 as the fallback. Example: desktop at 250 dpi,
    /// setting None and startup scale 1 falls through to the conditions, and 250 lies in 192–383,
    /// giving 2.
    /// </summary>
    float DetermineDPIScale()
    {
        switch (SettingsService.Instance.CurrentSettings.UIScale.Value)
        {
            case settings.UIScaleEnum.Standard:
                return DefaultDPIScale;
            case settings.UIScaleEnum.None:
                if (config.StartupSettings.UIScale != 1f)
                {
                    return config.StartupSettings.UIScale;
                }

                break;
        }

        foreach (var conditions in FormScreenConditions())
            if (conditions != null && conditions.IsValid())
            {
                LogAfterAppStarts.Log(
                    $"select dpi scale:\n" +
                    $"dpi: {conditions.dpiMin} < {Screen.dpi} < {conditions.dpiMax}, scale: {conditions.dpiScale}");
                return conditions.dpiScale;
            }

        LogAfterAppStarts.Log(
            $"no one screen condition is valid, default dpi scale will used: {DefaultDPIScale}\n" +
            $" dpi: {Screen.dpi}, screen size: {Screen.width}x{Screen.height} ");

        return DefaultDPIScale;
    }

    /// <summary>
    /// One candidate scale with an inclusive DPI range and a minimum screen size; a forcibly
    /// activated condition is valid for any screen.
    /// </summary>
    class ScreenScaleCondition
    {
        bool isForciblyActivated;
        public float dpiMin, dpiMax;
        public int minScreenWidth, minScreenHeight;
        public float dpiScale;

        public ScreenScaleCondition(bool isForciblyActivated = false)
        {
            this.isForciblyActivated = isForciblyActivated;
        }

        public bool IsValid()
        {
            return isForciblyActivated ||
                   Screen.dpi >= dpiMin && Screen.dpi <= dpiMax && Screen.width >= minScreenWidth &&
                   Screen.height >= minScreenHeight;
        }
    }

    private static IEnumerable<ScreenScaleCondition> FormScreenConditions()
    {
        var isForciblyActivedByUser = SettingsService.Instance.CurrentSettings.UIScale == settings.UIScaleEnum.Large;

        // On Android the conditions apply only at 2048x1536 or larger; on other platforms any
        // screen size qualifies.
        var minScreenWidth = Application.platform == RuntimePlatform.Android ? 2048 : 1;
        var minScreenHeight = Application.platform == RuntimePlatform.Android ? 1536 : 1;
        const float defaultDPI = 192;

        // DPI from 192 to 383 maps to scale 2, and this entry matches for any screen when the user
        // chose Large.
        var forciblyActivated = new ScreenScaleCondition(isForciblyActivedByUser)
        {
            dpiMin = defaultDPI,
            dpiMax = defaultDPI * 2 - 1,
            minScreenWidth = minScreenWidth, minScreenHeight = minScreenHeight,
            dpiScale = 2f
        };

        // DPI from 384 to 575 maps to scale 4; a DPI below 192 or above 575 matches neither entry
        // and falls back to 1.
        var extraHightResolution = new ScreenScaleCondition
        {
            dpiMin = defaultDPI * 2, dpiMax = defaultDPI * 3 - 1,
            minScreenWidth = minScreenWidth, minScreenHeight = minScreenHeight,
            dpiScale = 4f
        };

        return new[] {forciblyActivated, extraHightResolution};
    }

    #endregion

    /// <summary>
    /// iGUI scaling is handed to the platform-specific singleton.
    /// </summary>
    void ui3ApplyDPIScale(float dpiScale)
    {
        aux.SingletonShared<IPlatformSpecific>.Instance.ApplyDPIScaleForIGUI(dpiScale);
    }

    void ui5ApplyDPIScale(float dpiScale)
    {
        // Scalers are collected only once in Start, so canvases created later are not rescaled
        // here.
        if (scalers == null || scalers.Length == 0)
        {
            return;
        }

        var info = string.Empty;
        foreach (var scaler in scalers)
        {
            // Skips destroyed scalers, scalers in other scale modes and scalers already at the
            // target value, so the log lists only real changes.
            if (scaler == null || scaler.uiScaleMode != CanvasScaler.ScaleMode.ConstantPixelSize ||
                Mathf.Approximately(scaler.scaleFactor, dpiScale))
            {
                continue;
            }

            info += $"\n - {aux.UnityHelpersShared.FullName((Component)scaler)}, current scale: {scaler.scaleFactor}";
            scaler.scaleFactor = dpiScale;
        }

        if (!string.IsNullOrEmpty(info))
        {
            info = $"change ui5 scale to {dpiScale} for:" + info;
            Debug.Log(info);
        }
    }

    CanvasScaler[] scalers;

    float currentDPI;

    bool quitting;
}
