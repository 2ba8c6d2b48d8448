// Stand-in for the XR Interaction Toolkit package's ActionBasedController
// (UnityEngine.XR.Interaction.Toolkit): a controller whose pose comes from input actions; like the
// TrackedPoseDriver here it holds its actions, and nothing drives them without a headset.
using UnityEngine.InputSystem;

namespace UnityEngine.XR.Interaction.Toolkit
{
    public class ActionBasedController : MonoBehaviour
    {
        public InputActionProperty positionAction { get; set; } = new InputActionProperty(new InputAction("position"));
        public InputActionProperty rotationAction { get; set; } = new InputActionProperty(new InputAction("rotation"));
        public InputActionProperty trackingStateAction { get; set; } = new InputActionProperty(new InputAction("trackingState"));
    }
}
