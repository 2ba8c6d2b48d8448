/*
 * Declares interop types for a native avatar library: callback delegates, enums of asset, message,
 * render part, material and texture kinds, flag sets for buttons, touches, capabilities and
 * visibility, and structs whose fields follow native layouts. IntPtr fields are raw native
 * pointers, and marshalling attributes fix the sizes of inline arrays and the encoding of strings
 * and bools.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// One callback receives a loaded asset and the other a raw native specification pointer.
/// </summary>
public delegate void assetLoadedCallback(OvrAvatarAsset asset);
public delegate void specificationCallback(IntPtr specification);

/// <summary>
/// In this and the later enums, Count equals the number of real members before it (here 4), so it
/// can serve as an array size or a loop bound.
/// </summary>
public enum ovrAvatarAssetType
{
    Mesh = 0,
    Texture = 1,
    Pose = 2,
    Material = 3,
    Count = 4,
}

/// <summary>
/// renderComponent is a raw native pointer that managed code does not read here.
/// </summary>
public struct ovrAvatarBaseComponent
{
    public Vector3 basePosition;
    public IntPtr renderComponent;
}

public struct ovrAvatarBodyComponent
{
    public ovrAvatarTransform leftEyeTransform;
    public ovrAvatarTransform rightEyeTransform;
    public ovrAvatarTransform centerEyeTransform;
    public IntPtr renderComponent;
}

/// <summary>
/// Powers of two, so buttons combine bitwise; for example One | Joystick = 9.
/// </summary>
[Flags]
public enum ovrAvatarButton
{
    One = 1,
    Two = 2,
    Three = 4,
    Joystick = 8,
}

/// <summary>
/// All = -1 sets every bit, so it contains Body, Hands and Base.
/// </summary>
[Flags]
public enum ovrAvatarCapabilities
{
    Body = 1,
    Hands = 2,
    Base = 4,
    All = -1,
}

/// <summary>
/// LPStr marshals name as a pointer to a null-terminated ANSI string.
/// </summary>
public struct ovrAvatarComponent
{
    public ovrAvatarTransform transform;
    public uint renderPartCount;
    public IntPtr renderParts;
    [MarshalAs(UnmanagedType.LPStr)]
    public string name;
}

public struct ovrAvatarControllerComponent
{
    public ovrAvatarHandInputState inputState;
    public IntPtr renderComponent;
}

public struct ovrAvatarHandComponent
{
    public ovrAvatarHandInputState inputState;
    public IntPtr renderComponent;
}

public enum ovrAvatarHandGesture
{
    Default = 0,
    GripSphere = 1,
    GripCube = 2,
    Count = 3,
}

/// <summary>
/// I1 marshals isActive as one byte instead of the default four-byte Win32 BOOL.
/// </summary>
public struct ovrAvatarHandInputState
{
    public ovrAvatarTransform transform;
    public ovrAvatarButton buttonMask;
    public ovrAvatarTouch touchMask;
    public float joystickX;
    public float joystickY;
    public float indexTrigger;
    public float handTrigger;
    [MarshalAs(UnmanagedType.I1)]
    public bool isActive;
}

public enum ovrAvatarMaterialLayerBlendMode
{
    Add = 0,
    Multiply = 1,
    Count = 2,
}

public enum ovrAvatarMaterialLayerSampleMode
{
    Color = 0,
    Texture = 1,
    TextureSingleChannel = 2,
    Parallax = 3,
    Count = 4,
}

public enum ovrAvatarMaterialMaskType
{
    None = 0,
    Positional = 1,
    ViewReflection = 2,
    Fresnel = 3,
    Pulse = 4,
    Count = 5,
}

/// <summary>
/// Each buffer pointer sits beside its count, and the bind pose is embedded inline.
/// </summary>
public struct ovrAvatarMeshAssetData
{
    public uint vertexCount;
    public IntPtr vertexBuffer;
    public uint indexCount;
    public IntPtr indexBuffer;
    public ovrAvatarSkinnedMeshPose skinnedBindPose;
}

/// <summary>
/// ByValArray with SizeConst 4 embeds each blend array inline as four elements, so the managed
/// arrays must hold four entries to match this layout.
/// </summary>
public struct ovrAvatarMeshVertex
{
    public float x;
    public float y;
    public float z;
    public float nx;
    public float ny;
    public float nz;
    public float tx;
    public float ty;
    public float tz;
    public float tw;
    public float u;
    public float v;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] blendIndices;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] blendWeights;
}

public enum ovrAvatarMessageType
{
    AvatarSpecification = 0,
    AssetLoaded = 1,
    Count = 2,
}

/// <summary>
/// Payload structs named after the AssetLoaded and AvatarSpecification message types, each pairing
/// a 64-bit id with a native pointer.
/// </summary>
public struct ovrAvatarMessage_AssetLoaded
{
    public ulong assetID;
    public IntPtr asset;
}

public struct ovrAvatarMessage_AvatarSpecification
{
    public IntPtr avatarSpec;
    public ulong oculusUserID;
}

public enum ovrAvatarRenderPartType
{
    SkinnedMeshRender = 0,
    SkinnedMeshRenderPBS = 1,
    ProjectorRender = 2,
    Count = 3,
}

public struct ovrAvatarRenderPart_ProjectorRender
{
    public ovrAvatarTransform localTransform;
    public uint componentIndex;
    public uint renderPartIndex;
    public ovrAvatarMaterialState materialState;
}

public struct ovrAvatarRenderPart_SkinnedMeshRender
{
    public ovrAvatarTransform localTransform;
    public ovrAvatarVisibilityFlags visibilityMask;
    public ulong meshAssetID;
    public ovrAvatarMaterialState materialState;
    public ovrAvatarSkinnedMeshPose skinnedPose;
}

/// <summary>
/// Compared with the plain skinned mesh part, this variant has two texture asset ids in place of a
/// material state.
/// </summary>
public struct ovrAvatarRenderPart_SkinnedMeshRenderPBS
{
    public ovrAvatarTransform localTransform;
    public ovrAvatarVisibilityFlags visibilityMask;
    public ulong meshAssetID;
    public ulong albedoTextureAssetID;
    public ulong surfaceTextureAssetID;
    public ovrAvatarSkinnedMeshPose skinnedPose;
}

/// <summary>
/// The three arrays are always 64 slots inline, whatever jointCount holds. The transforms alone
/// take 64 × 40 = 2560 bytes.
/// </summary>
public struct ovrAvatarSkinnedMeshPose
{
    public uint jointCount;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public ovrAvatarTransform[] jointTransform;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public int[] jointParents;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public IntPtr[] jointNames;
}

/// <summary>
/// textureDataSize is a 64-bit ulong, while the sizes and mip count are 32-bit.
/// </summary>
public struct ovrAvatarTextureAssetData
{
    public ovrAvatarTextureFormat format;
    public uint sizeX;
    public uint sizeY;
    public uint mipCount;
    public ulong textureDataSize;
    public IntPtr textureData;
}

public enum ovrAvatarTextureFormat
{
    RGB24 = 0,
    DXT1 = 1,
    DXT5 = 2,
    ASTC_RGB_6x6 = 3,
    Count = 4,
}

/// <summary>
/// Bit 32 has no member, so Pointing is 64; Pointing | ThumbUp = 192.
/// </summary>
[Flags]
public enum ovrAvatarTouch
{
    One = 1,
    Two = 2,
    Joystick = 4,
    ThumbRest = 8,
    Index = 16,
    Pointing = 64,
    ThumbUp = 128,
}

/// <summary>
/// 40 bytes in total: a Vector3 position (12), a Quaternion orientation (16) and a Vector3 scale
/// (12).
/// </summary>
public struct ovrAvatarTransform
{
    public Vector3 position;
    public Quaternion orientation;
    public Vector3 scale;
}

/// <summary>
/// Flags combine, so FirstPerson | ThirdPerson = 3.
/// </summary>
[Flags]
public enum ovrAvatarVisibilityFlags
{
    FirstPerson = 1,
    ThirdPerson = 2,
    SelfOccluding = 4,
}
