/*
 * Declares a COM-imported mesh-edge class with event support whose only member, OnModified, is
 * forwarded by the runtime to the COM object.
 */
namespace AXDBLib {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces("AXDBLib.IAcadObjectEvents\x00\x00")]
    [Guid("F47D13B6-D75A-4D10-8908-27C979AE26FA")]
    [ComImport()]
    public class AcadSubDMeshEdgeClass : IAcadSubDMeshEdge, AcadSubDMeshEdge, IAcadObjectEvents_Event {
        
        /// <summary>
        /// The body lives in the COM object. The attribute pair gives its dispatch identifier and a
        /// type-library flag.
        /// </summary>
        [DispId(1024)]
        [TypeLibFunc(1024)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void OnModified();
    }
}
