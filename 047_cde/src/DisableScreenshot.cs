/*
 * Throttles calls to SceneBuilder.RefreshRender(false): callers raise a request through the static
 * Call, and Update performs at most one refresh per accumulateMs while requests are enabled.
 * Requests collapse into one pending flag taken at most once per frame, and setting EnableRequest
 * to false drops any pending one.
 */
using System;
using aux;
using UnityEngine;

public class DisableScreenshot : MonoBehaviour
{
    private DateTime lastDisableCall;
    [SerializeField] private float accumulateMs = 1000.0f;

    private void Start()
    {
        SettingsServiceBase.Instance.CurrentSettings.ScreenShotIntervalChanged += CurrentSettings_ScreenShotIntervalChanged;
        RefreshAccumulateValue();
    }

    private void CurrentSettings_ScreenShotIntervalChanged(int obj)
    {
        RefreshAccumulateValue();
    }

    private void RefreshAccumulateValue()
    {
        // Half the screenshot interval, capped at 1000 ms: an interval of 600 gives 300, one of
        // 5000 gives 1000.
        accumulateMs = Mathf.Min(1000, 0.5f * SettingsServiceBase.Instance.CurrentSettings.ScreenShotInterval);
    }

    private int calledFrame;
    private bool callDisable;

    public static void Call()
    {
        Singleton<DisableScreenshot>.Instance.AccumulateRequest();
    }

    private void AccumulateRequest()
    {
        if (Time.frameCount == calledFrame)
            return; //call once in frame

        calledFrame = Time.frameCount;
        if (!callDisable)
            callDisable = true;
    }

    private void ClearRequest()
    {
        // Stamping the current frame also makes any further Call in this same frame return early.
        calledFrame = Time.frameCount;
        callDisable = false;
    }

    private bool enableRequest = true;

    public static bool EnableRequest
    {
        get { return Singleton<DisableScreenshot>.Instance.enableRequest; }
        set
        {
            var instance = Singleton<DisableScreenshot>.Instance;
            instance.enableRequest = value;
            if (!value)
                instance.ClearRequest();
        }
    }

    private void Update()
    {
        if (enableRequest)
        {
            if (callDisable)
            {
                if ((DateTime.Now - lastDisableCall).TotalMilliseconds > accumulateMs)
                {
                    lastDisableCall = DateTime.Now;

                    callDisable = false;
                    SceneBuilder.RefreshRender(false);
                }
            }
        }
    }
}
