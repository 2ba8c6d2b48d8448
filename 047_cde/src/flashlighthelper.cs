/// <summary>
/// Keeps a flashlight on/off flag in a static field; availability is reported as true, and
/// SetFlashlightState returns true only when the stored flag actually changes.
/// </summary>
public static class FlashlightHelper
{
    static bool _debugFlashlightToggle = false;
    public static bool GetFlashlightAvailability()
    {
        return true;
    }
    public static bool GetFlashlightState()
    {
        return _debugFlashlightToggle;
    }
    public static bool SetFlashlightState(bool state)
    {
        bool stateChanged = false;
        if (_debugFlashlightToggle != state)
        {
            _debugFlashlightToggle = state;
            stateChanged = true;
        }
        return stateChanged;
    }
}
