/*
 * Managed mirrors of native OpenVR overlay, texture and event structures, passed across the
 * interop boundary with System.Runtime.InteropServices. Structs without a StructLayout attribute
 * get sequential layout, so field order and field types fix the byte layout that native code reads
 * and writes. VREvent_t pairs a header of event type, device index and age with a data field for
 * the event's payload.
 */
using System;
using System.Runtime.InteropServices;

namespace Valve.VR
{    
    /// <summary>
    /// Members take implicit values from 0, so ButtonPress_0 is 0, ButtonPress_3 is 3 and
    /// ApplicationQuit is 6; inserting a member in the middle would shift every later value.
    /// </summary>
    public enum VRMessageOverlayResponse
    {
        ButtonPress_0,
        ButtonPress_1,
        ButtonPress_2,
        ButtonPress_3,
        CouldntFindSystemOverlay,
        CouldntFindOrCreateClientOverlay,
        ApplicationQuit,
    }

    /// <summary>
    /// Values run consecutively from 0 to 15 and the enum has no Flags attribute, so each member is
    /// a single index rather than a bit mask, for example Curved is 1 and VisibleInDashboard is 15.
    /// </summary>
    public enum VROverlayFlags
    {
        None = 0,
        Curved = 1,
        RGSS4X = 2,
        NoDashboardTab = 3,
        AcceptsGamepadEvents = 4,
        ShowGamepadFocus = 5,
        SendVRScrollEvents = 6,
        SendVRTouchpadEvents = 7,
        ShowTouchPadScrollWheel = 8,
        TransferOwnershipToInternalProcess = 9,
        SideBySide_Parallel = 10,
        SideBySide_Crossed = 11,
        Panorama = 12,
        StereoPanorama = 13,
        SortWithNonSceneOverlays = 14,
        VisibleInDashboard = 15,
    }

    public enum VROverlayInputMethod
    {
        None = 0,
        Mouse = 1,
    }

    /// <summary>
    /// Explicit layout puts both fields at offset 0 so they overlap like a C union; writing one and
    /// reading the other reinterprets the same bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct VROverlayIntersectionMaskPrimitive_Data_t
    {
        [FieldOffset(0)]
        public IntersectionMaskRectangle_t m_Rectangle;
        [FieldOffset(0)]
        public IntersectionMaskCircle_t m_Circle;
    }

    public struct VROverlayIntersectionMaskPrimitive_t
    {
        /// <summary>
        /// The type tag sits beside the overlapping data so a reader can tell which of its two
        /// views was written.
        /// </summary>
        public EVROverlayIntersectionMaskPrimitiveType m_nPrimitiveType;
        public VROverlayIntersectionMaskPrimitive_Data_t m_Primitive;
    }

    public struct VROverlayIntersectionParams_t
    {
        public HmdVector3_t vSource;
        public HmdVector3_t vDirection;
        public ETrackingUniverseOrigin eOrigin;
    }

    public struct VROverlayIntersectionResults_t
    {
        public HmdVector3_t vPoint;
        public HmdVector3_t vNormal;
        public HmdVector2_t vUVs;
        public float fDistance;
    }

    public enum VROverlayTransformType
    {
        VROverlayTransform_Absolute,
        VROverlayTransform_TrackedDeviceRelative,
        VROverlayTransform_SystemOverlay,
        VROverlayTransform_TrackedComponent,
    }

    public struct VRTextureBounds_t
    {
        public float uMin;
        public float vMin;
        public float uMax;
        public float vMax;
    }

    /// <summary>
    /// The four IntPtr fields are pointer-sized, so the struct's size and the offsets of the uint
    /// fields after them differ between 32-bit and 64-bit processes.
    /// </summary>
    public struct VRVulkanTextureData_t
    {
        public ulong m_nImage;
        public IntPtr m_pDevice;
        public IntPtr m_pPhysicalDevice;
        public IntPtr m_pInstance;
        public IntPtr m_pQueue;
        public uint m_nQueueFamilyIndex;
        public uint m_nWidth;
        public uint m_nHeight;
        public uint m_nFormat;
        public uint m_nSampleCount;
    }

    #region EVREvent Structs
    public struct VREvent_Reserved_t
    {
        public ulong reserved0;
        public ulong reserved1;
    }

    public struct VREvent_Mouse_t
    {
        public float x;
        public float y;
        public uint button;
    }

    public struct VREvent_Scroll_t
    {
        public float xdelta;
        public float ydelta;
        public uint repeatCount;
    }

    public struct VREvent_Process_t
    {
        public uint pid;
        public uint oldPid;
        /// <summary>
        /// MarshalAs I1 marshals the bool as one byte instead of the default four-byte Windows
        /// BOOL; dropping it changes the struct's size and the offset of any field after it.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool bForced;
    }

    public struct VREvent_Notification_t
    {
        public ulong ulUserValue;
        public uint notificationId;
    }

    public struct VREvent_Overlay_t
    {
        public ulong overlayHandle;
    }

    public struct VREvent_Status_t
    {
        public uint statusState;
    }

    /// <summary>
    /// Eight separate byte fields keep the input bytes inline in the struct, whereas a managed byte
    /// array field would be a reference and not match a fixed native layout.
    /// </summary>
    public struct VREvent_Keyboard_t
    {
        public byte cNewInput0;
        public byte cNewInput1;
        public byte cNewInput2;
        public byte cNewInput3;
        public byte cNewInput4;
        public byte cNewInput5;
        public byte cNewInput6;
        public byte cNewInput7;
        public ulong uUserValue;
    }

    public struct VREvent_Ipd_t
    {
        public float ipdMeters;
    }

    public struct VREvent_PerformanceTest_t
    {
        public uint m_nFidelityLevel;
    }

    public struct VREvent_SeatedZeroPoseReset_t
    {
        [MarshalAs(UnmanagedType.I1)]
        public bool bResetBySystemMenu;
    }

    public struct VREvent_Screenshot_t
    {
        public uint handle;
        public uint type;
    }

    public struct VREvent_ScreenshotProgress_t
    {
        public float progress;
    }

    public struct VREvent_EditingCameraSurface_t
    {
        public ulong overlayHandle;
        public uint nVisualMode;
    }

    public struct VREvent_MessageOverlay_t
    {
        public uint unVRMessageOverlayResponse;
    }

    public struct VREvent_Property_t
    {
        public ulong container;
        public ETrackedDeviceProperty prop;
    }

    public struct VREvent_TouchPadMove_t
    {
        [MarshalAs(UnmanagedType.I1)]
        public bool bFingerDown;
        public float flSecondsFingerDown;
        public float fValueXFirst;
        public float fValueYFirst;
        public float fValueXRaw;
        public float fValueYRaw;
    }
    #endregion

    /// <summary>
    /// Field order must match the native event header; data comes last and holds the event-specific
    /// payload.
    /// </summary>
    public struct VREvent_t
    {
        public uint eventType;
        public uint trackedDeviceIndex;
        public float eventAgeSeconds;
        public VREvent_Data_t data;
    }
}
