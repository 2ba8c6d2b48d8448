/*
 * Declares a COM-imported sub-entity class whose single OnModified member the runtime forwards to
 * the COM object, with no event source declared.
 */
namespace AXDBLib {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [Guid("9E665DF1-60B8-4A8E-A329-A7130E13E993")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComImport()]
    public class AcadSubEntityClass : IAcadSubEntity, AcadSubEntity {
        
        /// <summary>
        /// The COM object implements this call, which is reached through the dispatch identifier
        /// above.
        /// </summary>
        [DispId(1024)]
        [TypeLibFunc(1024)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void OnModified();
    }
}
