/*
 * Active only on touch platforms, this input subscribes to movement, rotation and gyro axis
 * events. While IsActive is true, it injects each event's axis state into the camera as touch
 * movement, touch look or gyro look. Screen changes enable it on the 3D screens and disable it on
 * all others.
 */
using System;
using application.logic;
using aux;
using InteractiveCamera;
using UnityEngine;


public sealed class TouchCameraInput : InteractiveCamera.Input
{
    protected override void Awake()
    {
        base.Awake();

        enabled = UnityHelpersShared.TouchablePlatform;
    }

    /// <summary>
    /// Each event subscribed here is unsubscribed in InputUnsubscribe with the same handler, so the
    /// two lists must stay paired.
    /// </summary>
    protected override void InputSubscribe()
    {
        Events.Subscribe<MovementAxesChange>(OnMovementAxesChange);
        Events.Subscribe<RotationAxesChange>(OnRotationAxesChange);
        Events.Subscribe<GyroAxesChange>(OnGyroWereChanged);
    }

    protected override void InputUnsubscribe()
    {
        Events.Unsubscribe<MovementAxesChange>(OnMovementAxesChange);
        Events.Unsubscribe<RotationAxesChange>(OnRotationAxesChange);
        Events.Unsubscribe<GyroAxesChange>(OnGyroWereChanged);
    }

    protected override void OnScreenWasChanged(ScreensEnum from, ScreensEnum to)
    {
        switch (to)
        {
            case ScreensEnum.SCENE_SCREEN:
            case ScreensEnum.RULER_SCREEN:
            case ScreensEnum.TEST_FIT_SCREEN:
            case ScreensEnum.SECTION_CUT:
            case ScreensEnum.TRACK_RECORDER_SCREEN:
            case ScreensEnum.STAMPS_3D_SCREEN:
            case ScreensEnum.POSITION_3D_POINT:
                // Even on a 3D screen, the component stays off on non-touch platforms.
                enabled = UnityHelpersShared.TouchablePlatform;
                break;
            default:
            {
                enabled = false;
                break;
            }
        }
    }

    public void OnMovementAxesChange(MovementAxesChange ev)
    {
        if (IsActive == false)
            return;

        advancedCamera.InjectTouchMovement(ev.stateAxes);
    }

    public void OnGyroWereChanged(GyroAxesChange ev)
    {
        if (IsActive == false)
            return;
        
        advancedCamera?.InjectLookAxisByGyro(ev.stateAxes);
    }

    public void OnRotationAxesChange(RotationAxesChange ev)
    {
        if (IsActive == false)
            return;
        
        advancedCamera?.InjectLookAxisByTouch(ev.stateAxes);
    }
}
