/*
 * Declares a COM-imported solid-vertex class exposing only OnModified, forwarded by the runtime.
 * No event source interface is declared.
 */
namespace AXDBLib {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("43CBC6C0-702E-4022-8F76-EEF4750B1640")]
    [ComImport()]
    public class AcadSubEntSolidVertexClass : IAcadSubEntSolidVertex, AcadSubEntSolidVertex {
        
        /// <summary>
        /// The attribute order differs from its siblings, but the identifier and flag values are
        /// the same.
        /// </summary>
        [TypeLibFunc(1024)]
        [DispId(1024)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void OnModified();
    }
}
