// Stand-in for the Oculus Integration package's input and UI-input classes (OVRInput, OVRManager,
// OVRInputModule, OVRPointerEventData) as the viewer's VR code calls them. There is no headset:
// buttons read as not pressed, recentring only counts; the pointer event data holds its ray.
using UnityEngine;
using UnityEngine.EventSystems;

public static class OVRInput
{
    public enum RawButton { None, A, B, X, Y, Start, LIndexTrigger, RIndexTrigger, LHandTrigger, RHandTrigger }

    public enum Controller { None, LTouch, RTouch, Touch, Remote, Gamepad, Active }

    /// <summary>True on the frame the button went down; no controller is connected here.</summary>
    public static bool GetDown(RawButton button, Controller controller = Controller.Active) => false;
}

public class OVRManager : MonoBehaviour
{
    public class OVRDisplay
    {
        /// <summary>How many times the pose was recentred.</summary>
        public int Recentred { get; private set; }

        public void RecenterPose() => Recentred++;
    }

    public static readonly OVRDisplay display = new OVRDisplay();
}

/// <summary>The UI input module driven by the headset pointer; with useOnlyOVRInput it ignores the mouse.</summary>
public class OVRInputModule : PointerInputModule
{
    public bool useOnlyOVRInput;

    public override void Process()
    {
    }
}

/// <summary>Pointer event data of a ray in the world (the VR pointer) and where a swipe started.</summary>
public class OVRPointerEventData : PointerEventData
{
    public Ray worldSpaceRay;
    public Vector2 swipeStart;

    public OVRPointerEventData(EventSystem eventSystem) : base(eventSystem)
    {
    }
}
