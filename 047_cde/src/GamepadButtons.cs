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
}
