/*
 * Declares a COM-imported solid-node class whose only member, OnModified, is forwarded to the COM
 * object. No event source is declared.
 */
namespace AXDBLib {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    
    [Guid("D3D356F4-CD96-4D9F-A255-90554E720DA7")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComImport()]
    public class AcadSubEntSolidNodeClass : IAcadSubEntSolidNode, AcadSubEntSolidNode {
        
        /// <summary>
        /// This has no managed body. The call goes to the COM object by dispatch identifier.
        /// </summary>
        [DispId(1024)]
        [TypeLibFunc(1024)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void OnModified();
    }
}
