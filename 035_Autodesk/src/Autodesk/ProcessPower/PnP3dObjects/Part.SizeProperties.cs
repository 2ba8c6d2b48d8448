// Rest of Part: the size-property accessor that the copy lacks and the AutoCAD plug-in (011/041) reads.
namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;

    public abstract partial class Part
    {
        /// <summary>
        /// Size properties (the part's row of size data). The native part owns them, so the wrapper
        /// does not delete them.
        /// </summary>
        public unsafe PartSizeProperties PartSizeProperties
        {
            get
            {
                AcPp3dPartSizeProperties* pProps = AcPpDb3dPartNative.partSizeProperties(this.GetImpObj());
                GC.KeepAlive(this);
                return pProps == null ? null : new PartSizeProperties(new IntPtr(pProps), false);
            }
        }
    }
}
