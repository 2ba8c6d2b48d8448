/*
 * Declares a COM-imported spline class whose members have no managed bodies, so the runtime
 * forwards each call to the COM object created for the class identifier. No automatic class
 * interface is generated, so callers work through the implemented interfaces. Object events arrive
 * through the generated event interface. The members fall into two groups: a shared entity group
 * with dispatch identifiers from 1026 upward, and a spline group numbered 14 to 25 for control
 * points, fit points, weights, order, offset and direction. Parameters and results typed as object
 * are passed as VARIANTs, so the COM server alone decides their concrete contents.
 */
namespace AXDBLib {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    /// <summary>
    /// With ComImport, this Guid is the class identifier that activation uses when the class is
    /// constructed, so editing it binds to a different COM class. ComSourceInterfaces names the
    /// event interface in a null-separated list that ends with a double null.
    /// </summary>
    [Guid("6FE64BEC-800C-4E24-8EBF-3408BFFB71ED")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces("AXDBLib.IAcadObjectEvents\x00\x00")]
    [ComImport()]
    public class AcadSplineClass : IAcadSpline, AcadSpline, IAcadObjectEvents_Event {
        
        /// <summary>
        /// AppName goes over as a BSTR. The two out VARIANTs are filled by the server and must be
        /// unpacked by the caller.
        /// </summary>
        [DispId(1026)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetXData([In()] [MarshalAs(UnmanagedType.BStr)] string AppName, [MarshalAs(UnmanagedType.Struct)] out object XDataType, [MarshalAs(UnmanagedType.Struct)] out object XDataValue);
        
        /// <summary>
        /// Takes the same pair of VARIANTs that GetXData hands out, so values read there can be
        /// passed back unchanged.
        /// </summary>
        [DispId(1027)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetXData([In()] [MarshalAs(UnmanagedType.Struct)] object XDataType, [In()] [MarshalAs(UnmanagedType.Struct)] object XDataValue);

        /// <summary>
        /// The wrapper has no fields, so nothing managed is cleared here. All effects happen in the
        /// COM object.
        /// </summary>
        [DispId(1028)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Delete();

        /// <summary>
        /// The result is marshaled as an interface and typed as AcadDictionary. Copy and Mirror, by
        /// contrast, return a bare IDispatch that the caller must cast.
        /// </summary>
        [DispId(1033)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern AcadDictionary GetExtensionDictionary();

        /// <summary>
        /// Unlike its neighbours, this member carries an extra type-library flag. Dispatch still
        /// uses the identifier above.
        /// </summary>
        [DispId(1141)]
        [TypeLibFunc(64)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Erase();

        /// <summary>
        /// The count is passed as int and the angle as double. The centre travels as a VARIANT, and
        /// the server's result comes back as one.
        /// </summary>
        [DispId(1285)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object ArrayPolar([In()] int NumberOfObjects, [In()] double AngleToFill, [In()] [MarshalAs(UnmanagedType.Struct)] object CenterPoint);
        
        /// <summary>
        /// Three int counts and three double spacings are passed by value. The result comes back as
        /// a single VARIANT.
        /// </summary>
        [DispId(1286)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object ArrayRectangular([In()] int NumberOfRows, [In()] int NumberOfColumns, [In()] int NumberOfLevels, [In()] double DistBetweenRows, [In()] double DistBetweenCols, [In()] double DistBetweenLevels);
        
        /// <summary>
        /// In COM interop a bool parameter marshals by default as VARIANT_BOOL.
        /// </summary>
        [DispId(1287)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Highlight([In()] bool HighlightFlag);
        
        /// <summary>
        /// Returns an IDispatch wrapped as object. Cast it to the interface you need before calling
        /// members on it.
        /// </summary>
        [DispId(1288)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        public virtual extern object Copy();
        
        [DispId(1289)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Move([In()] [MarshalAs(UnmanagedType.Struct)] object FromPoint, [In()] [MarshalAs(UnmanagedType.Struct)] object ToPoint);
        
        [DispId(1290)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Rotate([In()] [MarshalAs(UnmanagedType.Struct)] object BasePoint, [In()] double RotationAngle);
        
        [DispId(1291)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Rotate3D([In()] [MarshalAs(UnmanagedType.Struct)] object Point1, [In()] [MarshalAs(UnmanagedType.Struct)] object Point2, [In()] double RotationAngle);

        /// <summary>
        /// Like Copy, the result is an IDispatch typed as object.
        /// </summary>
        [DispId(1292)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        public virtual extern object Mirror([In()] [MarshalAs(UnmanagedType.Struct)] object Point1, [In()] [MarshalAs(UnmanagedType.Struct)] object Point2);
        
        [DispId(1293)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        public virtual extern object Mirror3D([In()] [MarshalAs(UnmanagedType.Struct)] object Point1, [In()] [MarshalAs(UnmanagedType.Struct)] object Point2, [In()] [MarshalAs(UnmanagedType.Struct)] object point3);
        
        [DispId(1294)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void ScaleEntity([In()] [MarshalAs(UnmanagedType.Struct)] object BasePoint, [In()] double ScaleFactor);
        
        [DispId(1295)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void TransformBy([In()] [MarshalAs(UnmanagedType.Struct)] object TransformationMatrix);
        
        [DispId(1296)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Update();
        
        /// <summary>
        /// Both corners are out VARIANTs. Neither holds anything useful until the call returns
        /// without throwing.
        /// </summary>
        [DispId(1297)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetBoundingBox([MarshalAs(UnmanagedType.Struct)] out object MinPoint, [MarshalAs(UnmanagedType.Struct)] out object MaxPoint);
        
        /// <summary>
        /// The other object must support IDispatch. The extend option crosses as an enum, and the
        /// result is a VARIANT.
        /// </summary>
        [DispId(1298)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object IntersectWith([In()] [MarshalAs(UnmanagedType.IDispatch)] object IntersectObject, [In()] AcExtendOption option);
        
        /// <summary>
        /// The index is passed as an int by value. Its valid range is checked only by the server,
        /// so an out-of-range index surfaces as a COM exception.
        /// </summary>
        [DispId(14)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetControlPoint([In()] int Index, [In()] [MarshalAs(UnmanagedType.Struct)] object controlPoint);
        
        /// <summary>
        /// This reads a point in the same VARIANT form that SetControlPoint writes.
        /// </summary>
        [DispId(15)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object GetControlPoint([In()] int Index);
        
        [DispId(16)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetFitPoint([In()] int Index, [In()] [MarshalAs(UnmanagedType.Struct)] object fitPoint);
        
        [DispId(17)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object GetFitPoint([In()] int Index);
        
        /// <summary>
        /// The weight is a double tied to an index, and GetWeight reads it back as a double.
        /// </summary>
        [DispId(18)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetWeight([In()] int Index, [In()] double weight);
        
        [DispId(19)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern double GetWeight([In()] int Index);
        
        /// <summary>
        /// This inserts at the given index, where SetFitPoint overwrites the point already there.
        /// </summary>
        [DispId(20)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void AddFitPoint([In()] int Index, [In()] [MarshalAs(UnmanagedType.Struct)] object fitPoint);
        
        [DispId(21)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void DeleteFitPoint([In()] int Index);
        
        [DispId(22)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void ElevateOrder([In()] int Order);
        
        /// <summary>
        /// The distance is a double. The result is a VARIANT rather than a typed object, so callers
        /// inspect it before use.
        /// </summary>
        [DispId(23)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object Offset([In()] double Distance);
        
        /// <summary>
        /// Takes no arguments and returns nothing, so any failure shows up only as a COM exception.
        /// </summary>
        [DispId(24)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void PurgeFitData();
        
        [DispId(25)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Reverse();
    }
}
