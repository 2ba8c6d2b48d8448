/*
 * Abstract base for VR controller input. Subclasses report button, pad and trigger states, the
 * gaze transform and raycast toggling. The base keeps a single flag that decides whether the right
 * pad drives navigation or GUI scrolling, so the two pad-usage properties are always opposite.
 */
using UnityEngine;

public abstract class BaseVRControllersInput : MonoBehaviour
{
    public abstract bool IsClashToggler_Down();
    public abstract Transform GazeTransform { get; }
    public bool UseRightPadForNavigation { get {return _useRightPadForNavigation;} }
    public bool UseRightPadForGuiScroll { get {return !_useRightPadForNavigation;} }
    /// <summary>
    /// Starts as navigation. UpdateRightPadFunction(true) stores false here, which makes
    /// UseRightPadForGuiScroll true.
    /// </summary>
    private bool _useRightPadForNavigation = true;

    public abstract bool IsBothControllersActive();
    public abstract bool IsRightPadBottom_Down();
    public abstract bool IsRightPadBottom_Pressed();
    public abstract bool IsRightPadTop_Down();
    public abstract bool IsRightPadTop_Pressed();
    public abstract bool IsRightPad_Up();
    public abstract Vector2 RightPad_Value();
    public abstract bool IsRightPadRight_Down();
    public abstract bool IsRightPadLeft_Down();
    public abstract float IsRightPadVertical_Value();
    public abstract bool IsRightTrigger_Down();
    public abstract bool IsRightTrigger_Up();
    public abstract bool IsToggleUIButton_Down();
    public abstract void ToggleRaycast(bool enabled);

    private void ToggleRightPadUsage(bool forNavigation)
    {
        _useRightPadForNavigation = forNavigation;
    }

    public void UpdateRightPadFunction(bool useForScroll)
    {
        ToggleRightPadUsage(!useForScroll);
    }
}
