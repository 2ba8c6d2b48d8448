// Rest of Db3dXData: the Open overload with an open mode, which the copy's Open(ObjectId) calls but lacks.
namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using System.Runtime.InteropServices;
    using Autodesk.AutoCAD.DatabaseServices;

    public partial class Db3dXData
    {
        /// <summary>
        /// Reads the Plant 3D xdata of the object into this wrapper; false when the object has none.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Open(ObjectId id, OpenMode mode)
        {
            bool result = AcPpDb3dXDataNative.open(this.GetImpObj(), id.OldIdPtr, (int)mode);
            GC.KeepAlive(this);
            return result;
        }
    }
}
