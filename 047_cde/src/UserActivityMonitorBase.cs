/*
 * Tracks whether the user has interacted within the last 60 seconds. Each frame counts keys, mouse
 * movement or scroll, touches and the subclass hook OtherUserActivity as activity. Any of these
 * resets an idle counter built from unscaled delta time, and the application is active while that
 * counter stays under 60. Flipping the flag logs the new state and raises
 * OnIsApplicationActiveWasChanged. Going inactive also stamps the time that
 * ApplicationInactivityTime measures from.
 */
using System;
using UnityEngine;
using UnityEngine.Assertions;


public abstract class UserActivityMonitorBase : MonoBehaviour, IUserActivityMonitor
{
    public bool IsApplicationActive
    {
        get => _isApplicationActive;
        private set
        {
            // Only real changes log, stamp and raise the event, so listeners fire once per
            // transition rather than every frame.
            if (_isApplicationActive == value) return;

            _isApplicationActive = value;

            if (!_isApplicationActive)
            {
                timeWhenApplicationBecameInactive = Time.realtimeSinceStartup;
            }

            Debug.LogFormat("*********** ***********\nUser is {0}",
                _isApplicationActive ? "ACTIVE" : "INACTIVE");

            OnIsApplicationActiveWasChanged?.Invoke();
        }
    }

    /// <summary>
    /// Counts from when the flag flipped, not from the last input. With the last input at 100 s,
    /// the flag flips near 160 s, and at 170 s this returns 10.
    /// </summary>
    public float ApplicationInactivityTime
    {
        get
        {
            if (!IsApplicationActive)
            {
                return Time.realtimeSinceStartup - timeWhenApplicationBecameInactive;
            }

            return 0;
        }
    }

    public event Action OnIsApplicationActiveWasChanged;

    bool _isApplicationActive = true;

    float timeWhenApplicationBecameInactive;
    const float applicationActivityInterval = 60f;
    float applicationActivityCheckTime;

    Vector3 lastFrameMousePosition = Vector3.zero;


    /// <summary>
    /// The mouse comparison must run before the stored position is refreshed, or it would never see
    /// movement.
    /// </summary>
    void Update()
    {
        CheckApplicationActivity();
        RefreshMousePosition();
    }

    void CheckApplicationActivity()
    {
        if (DoesAnyUserActivityPresent)
        {
            applicationActivityCheckTime = 0;
        }
        else
        {
            // Unscaled delta time is used here, so the countdown keeps running when timeScale is
            // zero.
            applicationActivityCheckTime += Time.unscaledDeltaTime;
        }

        IsApplicationActive = applicationActivityCheckTime < applicationActivityInterval;
    }
    
    public bool DoesMouseActivityPresent
    {
        get
        {
            if (Input.mousePresent == false) return false;

            if (Input.mousePosition != lastFrameMousePosition) return true;
            if (Input.mouseScrollDelta != Vector2.zero) return true;

            return false;
        }
    }

    public bool DoesAnyUserActivityPresent
    {
        get
        {
            if (Input.anyKey || Input.anyKeyDown) return true;
            if (DoesMouseActivityPresent) return true;
            if (Input.touchCount > 0) return true;
            if (OtherUserActivity()) return true;

            return false;
        }
    }

    protected abstract bool OtherUserActivity();

    void RefreshMousePosition()
    {
        lastFrameMousePosition = Input.mousePosition;
    }
}
