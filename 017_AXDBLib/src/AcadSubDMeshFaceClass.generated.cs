/*
 * Declares a COM-imported mesh-face class with event support that exposes only OnModified,
 * dispatched by the runtime to the COM object.
 */
namespace AXDBLib {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [Guid("531A2A4D-0858-4C9D-9304-99B3E0BEDDB6")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces("AXDBLib.IAcadObjectEvents\x00\x00")]
    [ComImport()]
    public class AcadSubDMeshFaceClass : IAcadSubDMeshFace, AcadSubDMeshFace, IAcadObjectEvents_Event {
        
        /// <summary>
        /// No managed body exists, so calling this reaches the COM object through the dispatch
        /// identifier above.
        /// </summary>
        [DispId(1024)]
        [TypeLibFunc(1024)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void OnModified();
    }
}
