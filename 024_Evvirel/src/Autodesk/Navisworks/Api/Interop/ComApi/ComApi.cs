/*
 * Declares .NET views of COM interfaces so managed code can call into Navisworks objects. Two are
 * collections that can be walked with foreach, and the others are small geometry types: a box, a
 * position, a rotation, a transform and two kinds of 3D vector. Each interface is marked ComImport
 * with a Guid, so the runtime gets it from a COM object by asking for that interface ID.
 * TypeIdentifier lets it count as equal to an interface with the same Guid declared in another
 * assembly. No member has a body, so Guids, DispIds and member order must stay exactly as
 * declared.
 */
namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;

    /// <summary>
    /// Collection of clash tests; DefaultMember names Item as the member that late-bound callers
    /// use when they index the object without giving a member name.
    /// </summary>
    [Guid("70B97F15-34BB-11D5-A06A-00B0D011BBC8")]
    [ComImport]
    [DefaultMember("Item")]
    [TypeIdentifier]
    public interface InwClashTestsColl : InwCollBase
    {
        /// <summary>
        /// DispId -4 is the standard COM id for a new enumerator. The custom marshaler wraps the
        /// IEnumVARIANT that the COM side returns in a managed IEnumerator, which is what lets
        /// foreach walk the collection.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalCookie="", MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [DispId(-4)]
        IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Comments collection, built the same way as the clash tests collection but with its own
    /// interface Guid.
    /// </summary>
    [ComImport]
    [DefaultMember("Item")]
    [Guid("2106EB14-AE4B-11D4-A05E-00B0D011BBC8")]
    [TypeIdentifier]
    public interface InwCommentsColl : InwCollBase
    {
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalCookie="", MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        IEnumerator GetEnumerator();
    }

    [ComImport]
    [Guid("9DDD7BBB-ABDB-11D4-A05E-00B0D011BBC8")]
    [TypeIdentifier]
    public interface InwLBox3f : InwBase
    {
        /// <summary>
        /// Corner points of the box as position interfaces; each getter and setter pair shares one
        /// DispId, as COM property get/put pairs do.
        /// </summary>
        [DispId(0x60030000)]
        InwLPos3f min_pos { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] [DispId(0x60030000)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: MarshalAs(UnmanagedType.Interface), In] [DispId(0x60030000)] set; }
        [DispId(0x60030002)]
        InwLPos3f max_pos { [DispId(0x60030002)] [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x60030002)] [MethodImpl(MethodImplOptions.InternalCall)] [param: MarshalAs(UnmanagedType.Interface), In] set; }
    }

    [Guid("9DDD7BAC-ABDB-11D4-A05E-00B0D011BBC8")]
    [ComImport]
    [TypeIdentifier]
    public interface InwLPos3f : InwLBaseVec3f
    {
        /// <summary>
        /// The three coordinates are doubles, and each is read or written by its own COM property
        /// call.
        /// </summary>
        [DispId(0x60030000)]
        double data1 { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60030000)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60030000)] set; }
        [DispId(0x60030002)]
        double data2 { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60030002)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60030002)] set; }
        [DispId(0x60030004)]
        double data3 { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60030004)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [DispId(0x60030004)] set; }
    }

    [ComImport]
    [Guid("8C0A7558-BB1B-11D4-A060-00B0D011BBC8")]
    [TypeIdentifier]
    public interface InwLRotation3f : InwBase
    {
        /// <summary>
        /// Read-only, with no setter; the axis comes separately from GetAxis as a unit-vector
        /// interface.
        /// </summary>
        [DispId(0x60030001)]
        double angle { [DispId(0x60030001)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x60030002)]
        [return: MarshalAs(UnmanagedType.Interface)]
        InwLUnitVec3f GetAxis();
    }

    [Guid("96E07BA0-5FDF-11D5-A06E-00B0D011BBC8")]
    [ComImport]
    [TypeIdentifier]
    public interface InwLTransform3f : InwBase
    {
        /// <summary>
        /// Typed as object because UnmanagedType.Struct marshals a VARIANT, so callers must cast or
        /// unpack the value themselves.
        /// </summary>
        [DispId(0x60030000)]
        object Matrix { [DispId(0x60030000)] [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Struct)] get; }
    }

    [Guid("9DDD7BBD-ABDB-11D4-A05E-00B0D011BBC8")]
    [ComImport]
    [TypeIdentifier]
    public interface InwLUnitVec3f : InwLBaseVec3f
    {
        [DispId(0x60030000)]
        double data1 { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60030000)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60030000)] [param: In] set; }
        [DispId(0x60030002)]
        double data2 { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60030002)] get; [DispId(0x60030002)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        [DispId(0x60030004)]
        double data3 { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60030004)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60030004)] set; }
    }

    [Guid("2106EB10-AE4B-11D4-A05E-00B0D011BBC8")]
    [ComImport]
    [TypeIdentifier]
    public interface InwLVec3f : InwLBaseVec3f
    {
        [DispId(0x60030000)]
        double data1 { [DispId(0x60030000)] [MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x60030000)] [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        [DispId(0x60030002)]
        double data2 { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60030002)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [DispId(0x60030002)] set; }
        [DispId(0x60030004)]
        double data3 { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0x60030004)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [DispId(0x60030004)] set; }
    }
}
