/*
 * Declares a COM-imported mesh-vertex class with event support whose single OnModified member is
 * forwarded by the runtime to the COM object.
 */
namespace AXDBLib {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("DB7C5F97-E520-4AA0-A16E-B068BC778ACB")]
    [ComSourceInterfaces("AXDBLib.IAcadObjectEvents\x00\x00")]
    [ComImport()]
    public class AcadSubDMeshVertexClass : IAcadSubDMeshVertex, AcadSubDMeshVertex, IAcadObjectEvents_Event {
        
        /// <summary>
        /// The call is routed by dispatch identifier, and the type-library flag is carried
        /// alongside it.
        /// </summary>
        [DispId(1024)]
        [TypeLibFunc(1024)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void OnModified();
    }
}
