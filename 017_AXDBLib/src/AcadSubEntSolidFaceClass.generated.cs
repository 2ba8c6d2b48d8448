/*
 * Declares a COM-imported solid-face class with a single runtime-forwarded OnModified member and
 * no declared event source interface.
 */
namespace AXDBLib {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [Guid("FEC95969-B15A-4F1F-8EE7-B340F9641CC5")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComImport()]
    public class AcadSubEntSolidFaceClass : IAcadSubEntSolidFace, AcadSubEntSolidFace {
        
        /// <summary>
        /// The COM object supplies the implementation, reached through the dispatch identifier and
        /// type-library flag above.
        /// </summary>
        [DispId(1024)]
        [TypeLibFunc(1024)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void OnModified();
    }
}
