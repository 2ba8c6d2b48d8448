/*
 * Gamepad counterpart of pointer clicks. HandlePress turns presses into single and double clicks,
 * and Tick, called every frame, manages a hover state. Gamepad movement events or right-stick
 * input end hover and wait for the camera to stop. The stop starts a hover timer with a snapshot
 * of the camera pose, and hover begins once HOVER_DELAY passes with the pose unchanged.
 */
using aux;
using System;
using UnityEngine;

public class XBoxClicks3D
{
    /// <summary>
    /// Seconds the camera must stay still after stopping before hover starts.
    /// </summary>
    const float HOVER_DELAY = 0.5f;
    public const float DOUBLE_CLICK_INTERVAL = 0.35f;
    private Func<bool> detectXBoxInteractions;
    private float lastClickTime;
    private bool waitingForDoubleClick;
    private float startHoverAt;
    private bool isHovered;
    private Transform camera => UnityHelpersShared.Camera3d.transform;
    private Vector3 cameraPosOnHoverStart;
    private Quaternion cameraRotationOnHoverStart;

    private WaitForCameraIntertia waitForCameraMovement;

    public event Action OnClick;
    public event Action OnSecondClick;
    public event Action OnHoverStart;
    public event Action OnHoverEnd;

    public XBoxClicks3D(Func<bool> detectXBoxInteractions)
    {
        this.detectXBoxInteractions = detectXBoxInteractions;
        Events.Subscribe<MovementAxisGamepad>(MovementAxisGamepadHandler);
        waitForCameraMovement = new WaitForCameraIntertia(camera);
        waitForCameraMovement.CameraStopped += ResetHover;
    }


    public void Tick()
    {
        // A startHoverAt of 0 means no timer is running. Example: a stop at 12.0 starts hover on
        // the first Tick after 12.5 if the pose has not changed.
        bool timeToHover = startHoverAt != 0f && Time.time - startHoverAt > HOVER_DELAY;
        if (!isHovered && timeToHover)
        {
            // The camera moved since the snapshot, so the timer is dropped and hover waits for the
            // next stop.
            if (CameraPositionChanged())
            {
                SetIsHovered(false);
                startHoverAt = 0f;
            }
            else
            {
                SetIsHovered(true);
            }
        }

        waitForCameraMovement.Tick();

        HandleRightStick();

    }

    public void HandlePress()
    {
        // Same pattern as touch clicks, with a 0.35-second window; lastClickTime updates on every
        // press.
        if(waitingForDoubleClick && Time.time - lastClickTime < DOUBLE_CLICK_INTERVAL)
        {
            waitingForDoubleClick = false;
            OnSecondClick?.Invoke();
        }
        else
        {
            waitingForDoubleClick = true;
            OnClick?.Invoke();
        }
        lastClickTime = Time.time;
    }

    private void MovementAxisGamepadHandler(MovementAxisGamepad eventObject)
    {
        // Any gamepad movement event stops the timer and waits for the camera to settle again.
        startHoverAt = 0;
        waitForCameraMovement.StartWait();
        SetIsHovered(false);
    }

    private void HandleRightStick()
    {
        // Adds the absolute values from both input sources. Any deflection restarts the wait after
        // the stop check in Tick, so the wait keeps resetting while the stick is held.
        float right = GamepadRightAnalog.GetXAxis(true).Abs() + Input.GetAxis("Right Stick X Axis").Abs();
        float left = GamepadRightAnalog.GetYAxis(true).Abs() + Input.GetAxis("Right Stick Y Axis").Abs();
        if (right > 0 || left > 0)
        {
            waitForCameraMovement.StartWait();
            SetIsHovered(false);
        }
    }

    #region
    /// <summary>
    /// Fires CameraStopped on the first Tick whose camera pose equals the one recorded on the
    /// previous Tick or by StartWait, then stops waiting until StartWait is called again.
    /// </summary>
    class WaitForCameraIntertia
    {
        Transform camera;
        bool waiting;
        Vector3 lastCameraPos;
        Vector3 lastCameraRot;

        public event Action CameraStopped;

        public WaitForCameraIntertia(Transform camera)
        {
            this.camera = camera;
        }

        public void Tick()
        {
            if (!waiting)
            {
                return;
            }
            if (camera.position != lastCameraPos || camera.rotation.eulerAngles != lastCameraRot)
            {
                RefreshLastCameraPos();
            }
            else
            {
                waiting = false;
                CameraStopped?.Invoke();
            }

        }
        public void StartWait()
        {
            waiting = true;
            RefreshLastCameraPos();
        }

        void RefreshLastCameraPos()
        {
            lastCameraPos = camera.position;
            lastCameraRot = camera.rotation.eulerAngles;
        }



    }
    #endregion

    /// <summary>
    /// Runs when the camera stops: hover is cleared, the timer starts now, and the pose is saved
    /// for CameraPositionChanged.
    /// </summary>
    private void ResetHover()
    {
        SetIsHovered(false);
        ResetHoverTime();
        cameraPosOnHoverStart = camera.position;
        cameraRotationOnHoverStart = camera.rotation;
    }

    private void ResetHoverTime()
    {
        startHoverAt = Time.time;
    }

    private bool CameraPositionChanged()
    {
        return cameraPosOnHoverStart != camera.position || cameraRotationOnHoverStart != camera.rotation;
    }

    /// <summary>
    /// Does nothing when the value is unchanged, so events fire only on changes. Every change
    /// clears startHoverAt, so the timer does not run again while hovered.
    /// </summary>
    private void SetIsHovered(bool value)
    {
        if (isHovered == value)
        {
            return;
        }
        startHoverAt = 0;
        isHovered = value;
        if (isHovered)
        {
            OnHoverStart?.Invoke();
        }
        else
        {
            OnHoverEnd?.Invoke();
        }
    }

}
