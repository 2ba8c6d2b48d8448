// Written from its callers (AppEntryPointBase sets the platform's AR manager; the camera, gestures and
// panels ask whether AR is on), as VRManagerShared does for VR.
public static class ARManagerShared
{
    public static IARManager Instance { get; private set; }

    public static void SetInstance(IARManager instance)
    {
        Instance = instance;
    }

    /// <summary> AR counts as active only when an instance is set and an AR device is used. </summary>
    public static bool Active => Instance != null && Instance.ARActive;

    /// <summary> Without AR the head (camera) turns freely; an AR device may not allow it. </summary>
    public static bool CanRotateHead => Instance == null || !Instance.ARActive || Instance.CanRotateHead;
}
