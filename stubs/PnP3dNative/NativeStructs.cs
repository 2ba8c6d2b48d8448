// Stand-in for the native Plant 3D piping classes (AcPpDb3d*/AcPp3d*, C++) that 035_Autodesk's wrappers
// point at: opaque structs, and DllImport declarations for the native members the wrappers call.
// The native library exists only inside the Plant 3D host.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>Module-level native helpers of the mixed-mode assembly: operator new/delete and the migrator.</summary>
internal static unsafe class NativeModule
{
    internal const string Lib = "PnP3dNative";

    /// <summary>operator new: zeroed memory from the process heap.</summary>
    public static void* @new(ulong size)
    {
        IntPtr p = Marshal.AllocHGlobal((IntPtr)(long)size);
        byte* b = (byte*)p.ToPointer();
        for (ulong i = 0; i < size; i++) b[i] = 0;
        return p.ToPointer();
    }

    /// <summary>operator delete for memory from @new.</summary>
    public static void delete(void* p, ulong size)
    {
        if (p != null) Marshal.FreeHGlobal(new IntPtr(p));
    }

    [DllImport(Lib, EntryPoint = "MigrateToCurrent3DPart")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool MigrateToCurrent3DPart(AcDbDatabase* db);
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcPp3dPair
{
    private long storage;
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPair_Construct")] public static extern unsafe AcPp3dPair* Construct(AcPp3dPair* self, AcPp3dPair* source);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPair_Destruct")] public static extern unsafe void Destruct(AcPp3dPair* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPair_getObjectId")] public static extern unsafe AcDbObjectId* getObjectId(AcPp3dPair* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPair_getPort")] public static extern unsafe AcPp3dPort* getPort(AcPp3dPair* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPair_setPort")] public static extern unsafe void setPort(AcPp3dPair* self, AcPp3dPort* port);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPair_isUnresolved")][return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool isUnresolved(AcPp3dPair* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPair_isDrawingOnly")][return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool isDrawingOnly(AcPp3dPair* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPair_clear")] public static extern unsafe void clear(AcPp3dPair* self);
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcPp3dPort
{
    private long storage;
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPort_Construct")] public static extern unsafe AcPp3dPort* Construct(AcPp3dPort* self, AcPp3dPort* source);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPort_delete_nothrow")] public static extern unsafe void delete_nothrow(AcPp3dPort* self);
    /// <summary>Frees the port's memory after delete_nothrow has destroyed it.</summary>
    public static unsafe void delete(AcPp3dPort* self, int size) => NativeModule.delete(self, (ulong)size);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPort_name")] private static extern unsafe ushort* _name(AcPp3dPort* self);
    public unsafe ushort* name() { fixed (AcPp3dPort* p = &this) return _name(p); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPort_isEngagedBy")] private static extern unsafe double _isEngagedBy(AcPp3dPort* self);
    public unsafe double isEngagedBy() { fixed (AcPp3dPort* p = &this) return _isEngagedBy(p); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPort_engage")] private static extern unsafe void _engage(AcPp3dPort* self, double value);
    public unsafe void engage(double value) { fixed (AcPp3dPort* p = &this) _engage(p, value); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPort_isDynamic")] [return: MarshalAs(UnmanagedType.U1)] private static extern unsafe bool _isDynamic(AcPp3dPort* self);
    public unsafe bool isDynamic() { fixed (AcPp3dPort* p = &this) return _isDynamic(p); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPort_setDynamic")] private static extern unsafe void _setDynamic(AcPp3dPort* self, bool value);
    public unsafe void setDynamic(bool value) { fixed (AcPp3dPort* p = &this) _setDynamic(p, value); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPort_endType")] private static extern unsafe ushort* _endType(AcPp3dPort* self);
    public unsafe ushort* endType() { fixed (AcPp3dPort* p = &this) return _endType(p); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPort_isNull")] [return: MarshalAs(UnmanagedType.U1)] private static extern unsafe bool _isNull(AcPp3dPort* self);
    public unsafe bool isNull() { fixed (AcPp3dPort* p = &this) return _isNull(p); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPort_setNull")] private static extern unsafe void _setNull(AcPp3dPort* self);
    public unsafe void setNull() { fixed (AcPp3dPort* p = &this) _setNull(p); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPort_isSymbolic")] [return: MarshalAs(UnmanagedType.U1)] private static extern unsafe bool _isSymbolic(AcPp3dPort* self);
    public unsafe bool isSymbolic() { fixed (AcPp3dPort* p = &this) return _isSymbolic(p); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPort_setSymbolic")] private static extern unsafe void _setSymbolic(AcPp3dPort* self, bool value);
    public unsafe void setSymbolic(bool value) { fixed (AcPp3dPort* p = &this) _setSymbolic(p, value); }
}

internal partial struct AcPp3dConnection
{
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_Destruct")] public static extern unsafe void Destruct(AcPp3dConnection* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_getPair1")] public static extern unsafe AcPp3dPair* getPair1(AcPp3dConnection* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_getPair2")] public static extern unsafe AcPp3dPair* getPair2(AcPp3dConnection* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_setPair1")] public static extern unsafe void setPair1(AcPp3dConnection* self, AcPp3dPair* pair);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_setPair2")] public static extern unsafe void setPair2(AcPp3dConnection* self, AcPp3dPair* pair);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_getObjectId1")] public static extern unsafe AcDbObjectId* getObjectId1(AcPp3dConnection* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_getObjectId2")] public static extern unsafe AcDbObjectId* getObjectId2(AcPp3dConnection* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_getPort1")] public static extern unsafe AcPp3dPort* getPort1(AcPp3dConnection* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_getPort2")] public static extern unsafe AcPp3dPort* getPort2(AcPp3dConnection* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_setPort1")] public static extern unsafe void setPort1(AcPp3dConnection* self, AcPp3dPort* port);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_setPort2")] public static extern unsafe void setPort2(AcPp3dConnection* self, AcPp3dPort* port);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_isExternal")][return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool isExternal(AcPp3dConnection* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_isDrawingOnly")][return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool isDrawingOnly(AcPp3dConnection* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnection_clear")] public static extern unsafe void clear(AcPp3dConnection* self);
}

internal partial struct AcPp3dConnectionIterator
{
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnectionIterator_Destruct")] public static extern unsafe void Destruct(AcPp3dConnectionIterator* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnectionIterator_done")][return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool done(AcPp3dConnectionIterator* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnectionIterator_next")][return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool next(AcPp3dConnectionIterator* self, [MarshalAs(UnmanagedType.U1)] bool validateConnection);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnectionIterator_start")][return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool start(AcPp3dConnectionIterator* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dConnectionIterator_setStartPosition")] public static extern unsafe void setStartPosition(AcPp3dConnectionIterator* self, AcPp3dPair* pair);
}

internal partial struct AcPpValue
{
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpValue_Construct")] public static extern unsafe void Construct(AcPpValue* self);
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcPp3dSpecPart
{
    private long storage;
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dSpecPart_assignFrom")] public static extern unsafe void assignFrom(AcPp3dSpecPart* self, AcPp3dPartSizeProperties* source);
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcPp3dPartSizeProperties
{
    private long storage;
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPartSizeProperties_lengthUnitPropertyName")] public static extern unsafe ushort* lengthUnitPropertyName();
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcPpDb3dIsoRefDim
{
    private long storage;
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dIsoRefDim_portName")] public static extern unsafe ushort* portName();
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dIsoRefDim_referencePortName")] public static extern unsafe ushort* referencePortName();
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcPpDb3dCenterOfGravity
{
    private long storage;
    public enum CenterOfGravityType { }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dCenterOfGravity_getStatus")] public static extern unsafe CenterOfGravityType getStatus(AcPpDb3dCenterOfGravity* self);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dCenterOfGravity_setStatus")] public static extern unsafe void setStatus(AcPpDb3dCenterOfGravity* self, CenterOfGravityType status);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dCenterOfGravity_getWeight")] public static extern unsafe double getWeight(AcPpDb3dCenterOfGravity* self);
}

[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 88)]
internal struct AcPpDb3dXData
{
    private long storage;
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dXData_Destruct")] public static extern unsafe void Destruct(AcPpDb3dXData* self);
}

// Native classes used only through pointers.
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dPart { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dPipe { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dSegment { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dSupport { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dSubPart { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcPpDb3dWeldSubPart
{
    private long storage;
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dWeldSubPart_getWidth")] private static extern unsafe double _getWidth(AcPpDb3dWeldSubPart* self);
    public unsafe double getWidth() { fixed (AcPpDb3dWeldSubPart* p = &this) return _getWidth(p); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dWeldSubPart_setWidth")] private static extern unsafe void _setWidth(AcPpDb3dWeldSubPart* self, double value);
    public unsafe void setWidth(double value) { fixed (AcPpDb3dWeldSubPart* p = &this) _setWidth(p, value); }
}
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dJointMarkerSubPart { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcPpDb3dBoltSetSubPart
{
    private long storage;
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dBoltSetSubPart_getLength")] private static extern unsafe double _getLength(AcPpDb3dBoltSetSubPart* self);
    public unsafe double getLength() { fixed (AcPpDb3dBoltSetSubPart* p = &this) return _getLength(p); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dBoltSetSubPart_setLength")] private static extern unsafe void _setLength(AcPpDb3dBoltSetSubPart* self, double value);
    public unsafe void setLength(double value) { fixed (AcPpDb3dBoltSetSubPart* p = &this) _setLength(p, value); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dBoltSetSubPart_getOffset")] private static extern unsafe double _getOffset(AcPpDb3dBoltSetSubPart* self);
    public unsafe double getOffset() { fixed (AcPpDb3dBoltSetSubPart* p = &this) return _getOffset(p); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dBoltSetSubPart_setOffset")] private static extern unsafe void _setOffset(AcPpDb3dBoltSetSubPart* self, double value);
    public unsafe void setOffset(double value) { fixed (AcPpDb3dBoltSetSubPart* p = &this) _setOffset(p, value); }
}
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dBlockSubPart { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dNozzleSubPart { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dPipeInlineAsset { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dInlineAsset { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dIsoSymbol { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcPpDb3dIsoStartPointSymbol
{
    private long storage;
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dIsoStartPointSymbol_setRadius")] private static extern unsafe void _setRadius(AcPpDb3dIsoStartPointSymbol* self, double value);
    public unsafe void setRadius(double value) { fixed (AcPpDb3dIsoStartPointSymbol* p = &this) _setRadius(p, value); }
}
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcPpDb3dIsoSphereSymbol
{
    private long storage;
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dIsoSphereSymbol_setRadius")] private static extern unsafe void _setRadius(AcPpDb3dIsoSphereSymbol* self, double value);
    public unsafe void setRadius(double value) { fixed (AcPpDb3dIsoSphereSymbol* p = &this) _setRadius(p, value); }
}
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AcPpDb3dIsoArrowSymbol
{
    private long storage;
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dIsoArrowSymbol_setLength")] private static extern unsafe void _setLength(AcPpDb3dIsoArrowSymbol* self, double value);
    public unsafe void setLength(double value) { fixed (AcPpDb3dIsoArrowSymbol* p = &this) _setLength(p, value); }
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dIsoArrowSymbol_reverseDirection")] private static extern unsafe void _reverseDirection(AcPpDb3dIsoArrowSymbol* self);
    public unsafe void reverseDirection() { fixed (AcPpDb3dIsoArrowSymbol* p = &this) _reverseDirection(p); }
}
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dConnector { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dEquipment { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPpDb3dConnectionManager { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPp3dSpecPort { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPp3dNonSpecPort { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPp3dNonSpecPart { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPp3dSpecPartReader { private long storage; }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcPp3dSpecManager { private long storage; }

namespace Autodesk.ProcessPower.PnP3dObjects
{
    /// <summary>Managed twin of AcPpDb3dCenterOfGravity::CenterOfGravityType (missing from the 035 copy);
    /// values are cast by number between the two, and the copy names none.</summary>
    public enum CenterOfGravityType { }
}

namespace std
{
    /// <summary>Opaque native std:: value type that NativeValue is passed to the module functions as.</summary>
    [NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct cx { private long storage; }
}

/// <summary>Module-level native functions of the mixed-mode assembly, under their linker names.</summary>
internal static unsafe class Module1
{
    [DllImport(NativeModule.Lib, EntryPoint = "auj")] public static extern void auj(std.cx* target, std.cx* source);
    [DllImport(NativeModule.Lib, EntryPoint = "yh")] public static extern void yh(std.cx* target);
    [DllImport(NativeModule.Lib, EntryPoint = "ajz")] public static extern AcPp3dContentManager* ajz();
    [DllImport(NativeModule.Lib, EntryPoint = "ako")][return: MarshalAs(UnmanagedType.U1)] public static extern bool ako(AcPp3dSpecPartReader* reader);
}

// Native members behind the members 035's copy lacks (Part.SizeProperties.cs, PartSizeProperties.NamesAndValues.cs,
// Db3dXData.OpenMode.cs, SpecManager.SelectPartsByFilter.cs).
internal static unsafe class AcPpDb3dPartNative
{
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dPart_partSizeProperties")] public static extern AcPp3dPartSizeProperties* partSizeProperties(AcPpDb3dPart* part);
}
internal static unsafe class AcPp3dPartSizePropertiesNative
{
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPartSizeProperties_propCount")] public static extern int propCount(AcPp3dPartSizeProperties* props);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPartSizeProperties_propNameAt")] public static extern ushort* propNameAt(AcPp3dPartSizeProperties* props, int index);
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dPartSizeProperties_propValue", CharSet = CharSet.Unicode)] public static extern ushort* propValue(AcPp3dPartSizeProperties* props, string name);
}
internal static unsafe class AcPpDb3dXDataNative
{
    [DllImport(NativeModule.Lib, EntryPoint = "AcPpDb3dXData_open")][return: MarshalAs(UnmanagedType.U1)] public static extern bool open(AcPpDb3dXData* xdata, IntPtr objectId, int mode);
}
internal static unsafe class AcPp3dSpecManagerNative
{
    [DllImport(NativeModule.Lib, EntryPoint = "AcPp3dSpecManager_selectParts", CharSet = CharSet.Unicode)] public static extern AcPp3dSpecPartReader* selectParts(AcPp3dSpecManager* manager, string spec, string type, string filter);
}
