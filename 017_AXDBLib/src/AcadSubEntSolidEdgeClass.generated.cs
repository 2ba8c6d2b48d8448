/*
 * Declares a COM-imported solid-edge class exposing only OnModified. Unlike the mesh classes, it
 * declares no event source interface.
 */
namespace AXDBLib {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("AF487F16-02BD-45E0-A244-0E83B0448E79")]
    [ComImport()]
    public class AcadSubEntSolidEdgeClass : IAcadSubEntSolidEdge, AcadSubEntSolidEdge {
        
        /// <summary>
        /// Without a managed body, the runtime forwards this to the COM object through the dispatch
        /// identifier.
        /// </summary>
        [DispId(1024)]
        [TypeLibFunc(1024)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void OnModified();
    }
}
