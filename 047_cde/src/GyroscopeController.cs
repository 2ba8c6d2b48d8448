/*
 * While the gyroscope is enabled, each frame turns its unbiased rotation rate into degrees turned
 * this frame and dispatches that immediately as a GyroAxesChange event.
 */
using System;
using UnityEngine;

public sealed class GyroscopeController : MonoBehaviour
{
    public static GyroscopeController Instance => aux.Singleton<GyroscopeController>.Instance;

    public static bool IsGyroscopeSupported => SystemInfo.supportsGyroscope;

    public bool IsActivated
    {
        get => Input.gyro.enabled;
        set
        {
            if (!IsGyroscopeSupported || Input.gyro.enabled == value)
                return;

            Input.gyro.enabled = value;
            OnIsActivatedWasChanged?.Invoke();
        }
    }

    public event Action OnIsActivatedWasChanged;

    void Awake()
    {
        // Without a gyroscope the component is disabled, so Update never runs.
        enabled = IsGyroscopeSupported;
        if (Input.gyro.enabled && !IsGyroscopeSupported)
            Input.gyro.enabled = false;
    }

    void Update()
    {
        if (!IsActivated)
            return;

        SendRotationEvent();
    }

    private void SendRotationEvent()
    {
        // Rates are in radians per second, and x takes the negated y rate. Example: a y rate of
        // 0.5 and deltaTime 0.02 give x ≈ -0.5 × 0.02 × 57.3 ≈ -0.57 degrees.
        var stateAxes = new Vector2(-Input.gyro.rotationRateUnbiased.y, Input.gyro.rotationRateUnbiased.x) * Time.deltaTime * Mathf.Rad2Deg;
        if (Mathf.Approximately(stateAxes.x, 0) && Mathf.Approximately(stateAxes.y, 0))
            return;

        Events.CallSync(new GyroAxesChange()
        {
            stateAxes = stateAxes
        });
    }
}
