// Stand-in for Unity's XR module (UnityEngine.XR): the device list the host registers; no headset is attached.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0,
        HeadMounted = 1,
        Camera = 2,
        HeldInHand = 4,
        HandTracking = 8,
        EyeTracking = 16,
        TrackedDevice = 32,
        Controller = 64,
        TrackingReference = 128,
        Left = 256,
        Right = 512,
        Simulated6DOF = 1024,
    }

    public struct InputDevice
    {
        public InputDevice(string name, string manufacturer, string serialNumber, InputDeviceCharacteristics characteristics)
        {
            this.name = name;
            this.manufacturer = manufacturer;
            this.serialNumber = serialNumber;
            this.characteristics = characteristics;
        }

        public string name { get; }
        public string manufacturer { get; }
        public string serialNumber { get; }
        public InputDeviceCharacteristics characteristics { get; }
        public bool isValid => name != null;
    }

    public static class InputDevices
    {
        private static readonly List<InputDevice> devices = new List<InputDevice>();

        /// <summary>Host side: makes a device known.</summary>
        public static void Register(InputDevice device) => devices.Add(device);

        public static void GetDevices(List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            inputDevices.AddRange(devices);
        }

        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            foreach (var device in devices)
            {
                if ((device.characteristics & desiredCharacteristics) == desiredCharacteristics)
                {
                    inputDevices.Add(device);
                }
            }
        }
    }

    public static class XRSettings
    {
        public static float eyeTextureResolutionScale { get; set; } = 1f;
        public static string loadedDeviceName { get; set; } = string.Empty;
        public static bool enabled { get; set; }
    }

    public static class InputTracking
    {
        public static int RecenterCount { get; private set; }

        public static void Recenter() => RecenterCount++;
    }
}
