// Stand-in for Unity's Input System package (UnityEngine.InputSystem): an action holds the value and
// press state the host (or a test) feeds in; nothing reads real devices.
using System;
using UnityEngine;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled,
    }

    public sealed class InputAction
    {
        private object value;
        private int pressedFrame = -1;
        private int releasedFrame = -1;
        private int performedFrame = -1;

        public InputAction(string name = null)
        {
            this.name = name;
        }

        public string name { get; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;

        public void Enable()
        {
            enabled = true;
            if (phase == InputActionPhase.Disabled)
            {
                phase = InputActionPhase.Waiting;
            }
        }

        public void Disable()
        {
            enabled = false;
            phase = InputActionPhase.Disabled;
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            return value is TValue v ? v : default;
        }

        public bool WasPressedThisFrame() => pressedFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => releasedFrame == Time.frameCount;
        public bool WasPerformedThisFrame() => performedFrame == Time.frameCount;

        /// <summary>Host side: sets the action's value for the current frame (a non-default value presses it).</summary>
        public void SetValue<TValue>(TValue newValue) where TValue : struct
        {
            bool wasDown = value != null && !value.Equals(default(TValue));
            bool isDown = !newValue.Equals(default(TValue));
            value = newValue;
            if (isDown && !wasDown)
            {
                pressedFrame = performedFrame = Time.frameCount;
                phase = InputActionPhase.Performed;
            }
            else if (!isDown && wasDown)
            {
                releasedFrame = Time.frameCount;
                phase = enabled ? InputActionPhase.Waiting : InputActionPhase.Disabled;
            }
        }
    }

    public class InputActionReference : ScriptableObject
    {
        private InputAction _action;

        public InputAction action => _action ??= new InputAction(name);

        public static implicit operator InputAction(InputActionReference reference) => reference?.action;

        public static InputActionReference Create(InputAction action)
        {
            return new InputActionReference { _action = action };
        }
    }

    public struct InputActionProperty
    {
        private readonly InputActionReference reference;
        private readonly InputAction ownAction;

        public InputActionProperty(InputAction action)
        {
            reference = null;
            ownAction = action;
        }

        public InputActionProperty(InputActionReference reference)
        {
            this.reference = reference;
            ownAction = null;
        }

        public InputAction action => reference != null ? reference.action : ownAction;
    }
}

namespace UnityEngine.InputSystem.XR
{
    /// <summary>Drives its transform from the pose actions; here it only holds them.</summary>
    public class TrackedPoseDriver : MonoBehaviour
    {
        public InputActionProperty positionInput { get; set; } = new InputActionProperty(new InputAction("position"));
        public InputActionProperty rotationInput { get; set; } = new InputActionProperty(new InputAction("rotation"));
    }
}
