using UnityEngine;


/// <summary>
/// A is pinned to 0, so the others follow in the order listed.
/// </summary>
public enum GamepadButtons {
    A = 0,
    B,
    X,
    Y,
    LB,
    RB,
    LT,
    RT,
    RightAxisUp,
    RightAxisDown,
    // Emulated from the right stick (wheel down/up), the right trigger, and the camera's own buttons.
    Left3,
    Right3,
    Select,
    FastMove,
    Jump,
    Up,
    Down,
    ButtonRight,

    // The names InputSystem reports the face buttons and the right bumper under (Xbox and PlayStation alike).
    Button0 = A,
    Button1 = B,
    Button2 = X,
    Button3 = Y,
    RightBump = RB,
    XBoxControllerBButton = B,
}
