// Stand-in for the rest of OpenVR's C# binding (openvr_api.cs, Valve.VR) that 044's
// Valve/VR/vr_structs.cs is a part of: the vector, mask and event-data types its structs hold.
// Compiled into 047_cde (see its csproj) beside that part; no headset and no openvr_api calls.
using System.Runtime.InteropServices;

namespace Valve.VR
{
    public enum ETrackingUniverseOrigin
    {
        TrackingUniverseSeated = 0,
        TrackingUniverseStanding = 1,
        TrackingUniverseRawAndUncalibrated = 2,
    }

    public enum ETrackedDeviceProperty
    {
        Prop_Invalid = 0,
    }

    public enum EVROverlayIntersectionMaskPrimitiveType
    {
        OverlayIntersectionPrimitiveType_Rectangle = 0,
        OverlayIntersectionPrimitiveType_Circle = 1,
    }

    public struct HmdVector2_t
    {
        public float v0;
        public float v1;
    }

    public struct HmdVector3_t
    {
        public float v0;
        public float v1;
        public float v2;
    }

    public struct IntersectionMaskRectangle_t
    {
        public float m_flTopLeftX;
        public float m_flTopLeftY;
        public float m_flWidth;
        public float m_flHeight;
    }

    public struct IntersectionMaskCircle_t
    {
        public float m_flCenterX;
        public float m_flCenterY;
        public float m_flRadius;
    }

    /// <summary>The event payload: one of the event structs, all at offset 0 (a C union).</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct VREvent_Data_t
    {
        [FieldOffset(0)] public VREvent_Reserved_t reserved;
        [FieldOffset(0)] public VREvent_Mouse_t mouse;
        [FieldOffset(0)] public VREvent_Scroll_t scroll;
        [FieldOffset(0)] public VREvent_Process_t process;
        [FieldOffset(0)] public VREvent_Notification_t notification;
        [FieldOffset(0)] public VREvent_Overlay_t overlay;
        [FieldOffset(0)] public VREvent_Status_t status;
        [FieldOffset(0)] public VREvent_Keyboard_t keyboard;
        [FieldOffset(0)] public VREvent_Ipd_t ipd;
        [FieldOffset(0)] public VREvent_PerformanceTest_t performanceTest;
        [FieldOffset(0)] public VREvent_SeatedZeroPoseReset_t seatedZeroPoseReset;
        [FieldOffset(0)] public VREvent_Screenshot_t screenshot;
        [FieldOffset(0)] public VREvent_ScreenshotProgress_t screenshotProgress;
        [FieldOffset(0)] public VREvent_EditingCameraSurface_t cameraSurface;
        [FieldOffset(0)] public VREvent_MessageOverlay_t messageOverlay;
        [FieldOffset(0)] public VREvent_Property_t property;
        [FieldOffset(0)] public VREvent_TouchPadMove_t touchPadMove;
    }
}
