using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using System;
using System.Linq;

namespace XR
{
    static public class Helper
    {
        static public void LogAction(InputAction action)
        {
            var v1Bool = TryReadBoolValue(action);
            var v1Float = TryReadFloatValue(action);
            var v2 = TryReadVector2Value(action);
            // Logs only when the action shows a value or a state change this frame; a threshold of
            // 0.01 hides resting stick and trigger noise.
            if (v1Bool || Mathf.Abs(v1Float) > 0.01f || !aux.MarkupHelper.Math2d.ApproximatelySame(v2, Vector2.zero, 0.01f)
                || action.WasPressedThisFrame() || action.WasReleasedThisFrame() || action.WasPerformedThisFrame()
                )
                Debug.LogWarning($"{action.name} {action.phase}" + $" WasPressedThisFrame:{action.WasPressedThisFrame()}" + $" WasReleasedThisFrame:{action.WasReleasedThisFrame()}" + $" WasPerformedThisFrame:{action.WasPerformedThisFrame()}" + $" {v1Bool} {v1Float} {v2}");
        }

        static public bool TryReadBoolValue(InputAction action)
        {
            try
            {
                // Reading as the wrong type throws, so each Try reader returns the default and
                // LogAction can probe all three types.
                return action?.ReadValue<bool>() ?? false;
            }
            // будет InvalidOperationException: Cannot read value of type 'Boolean' from control 
            // 'usage=LeftHand/primary' of type 'Button' as an integer 
            // if action expects float, e.g. ButtonA actions; also try/catch is faster then .expectedControlType.valueType
            catch 
            {
                return false;
            }
        }
        
        static public float TryReadFloatValue(InputAction action)
        {
            try
            {
                return action?.ReadValue<float>() ?? 0f;
            }
            // will be InvalidOperationException if action value returns bool, eg: ButtonA actions return True
            // reason old API is pressed = action.ReadValue<float>() > 0; not expects other values
            catch
            {
                return 0f;
            }
        }
        
        static public Vector2 TryReadVector2Value(InputAction action)
        {
            try
            {
                return action?.ReadValue<Vector2>() ?? Vector2.zero;
            }
            // will be if action value differ, e.g. Inspect returns float/bool, SecondaryAxisClick returns bool
            // reason oldAPI is pressed = action.ReadValue<Vector2>() != Vector2.zero; not expects other values
            catch
            {
                return Vector2.zero;
            }
        }

        /// <summary>
        /// Unlike the Try readers, these let a type mismatch throw to the caller.
        /// </summary>
        static public bool ReadBoolValue(InputAction action)
        {
            return action?.ReadValue<bool>() ?? false;
        }

        static public float ReadFloatValue(InputAction action)
        {
            return action?.ReadValue<float>() ?? 0f;
        }

        static public Vector2 ReadVector2Value(InputAction action)
        {
            return action?.ReadValue<Vector2>() ?? Vector2.zero;
        }
        
        static public void LogDevice(InputDevice device)
        {
            var allValues = aux.EnumUtil.GetValues<InputDeviceCharacteristics>();
            string l = "";
            foreach (var characteristic in allValues) 
            {
                // None is zero, and any value ANDed with zero equals zero, so it would be listed
                // for every device.
                if (characteristic != InputDeviceCharacteristics.None)
                {
                    if ((device.characteristics & characteristic) == characteristic)
                        l += $"{characteristic} ";
                }
            }
            Debug.Log($"XR device: {device.name}, manufacturer: {device.manufacturer}, {device.serialNumber}, characteristics: {l}");
        }
    }
    
    /// <summary>
    /// Call Tick once per frame; IsDown and IsUp are true only on the tick where the pressed state
    /// changes.
    /// </summary>
    public class InputActionBoolUpDownTracker
    {
        private InputActionReference action;

        private bool wasPressed;

        public bool IsDown { get; private set; }
        public bool IsPressed { get; private set; }
        public bool IsUp { get; private set; }
            
        public bool Value { get; private set; }

        public InputActionBoolUpDownTracker(InputActionReference action)
        {
            this.action = action;
        }

        public void Tick()
        {
            Value = Helper.ReadBoolValue(action);
            IsPressed = Value;
            IsDown = !wasPressed && IsPressed;
            IsUp = wasPressed && !IsPressed;
            wasPressed = IsPressed;
        }
    }

    public class InputActionFloatUpDownTracker
    {
        private InputActionReference action;
        float downThreshold;

        private bool wasPressed;

        public bool IsDown { get; private set; }
        public bool IsPressed { get; private set; }
        public bool IsUp { get; private set; }
            
        public float Value { get; private set; }

        public InputActionFloatUpDownTracker(InputActionReference action, float downThreshold)
        {
            this.action = action;
            this.downThreshold = downThreshold;
        }

        public void Tick()
        {
            Value = Helper.ReadFloatValue(action);
            // Uses the absolute value, so negative axis values also count as pressed; the
            // comparison is strict, so a value equal to the threshold is not pressed.
            IsPressed =  Mathf.Abs(Value) > downThreshold;
            IsDown = !wasPressed && IsPressed;
            IsUp = wasPressed && !IsPressed;
            wasPressed = IsPressed;
        }
    }

    public class InputActionVector2UpDownTracker
    {
        private InputActionReference action;
        float downThreshold;

        private bool wasPressed;

        public bool IsDown { get; private set; }
        public bool IsPressed { get; private set; }
        public bool IsUp { get; private set; }
            
        public Vector2 Value { get; private set; }

        public InputActionVector2UpDownTracker(InputActionReference action, float downThreshold)
        {
            this.action = action;
            this.downThreshold = downThreshold;
        }

        public void Tick()
        {
            Value = Helper.ReadVector2Value(action);
            // Each axis is tested separately, not the length: with threshold 0.5, (0.4, 0.4) is
            // not pressed although its length is about 0.57.
            IsPressed =  Mathf.Abs(Value.x) > downThreshold || Mathf.Abs(Value.y) > downThreshold;
            IsDown = !wasPressed && IsPressed;
            IsUp = wasPressed && !IsPressed;
            wasPressed = IsPressed;
        }
    }
}
