// Rest of SpecManager: the three-argument SelectParts that the copy's two-argument overload calls.
namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using System.Collections.Specialized;
    using System.Text;

    public partial class SpecManager
    {
        /// <summary>
        /// Starts a reader over the parts of the spec with the given part type whose properties
        /// match every name/value pair of the filter (a null filter matches all).
        /// </summary>
        public unsafe SpecPartReader SelectParts(string strSpec, string strType, NameValueCollection filter)
        {
            StringBuilder sb = new StringBuilder();
            if (filter != null)
            {
                foreach (string key in filter.AllKeys)
                {
                    sb.Append(key).Append('=').Append(filter[key]).Append('\n');
                }
            }
            AcPp3dSpecPartReader* pReader = AcPp3dSpecManagerNative.selectParts(this.GetImpObj(), strSpec, strType, sb.ToString());
            GC.KeepAlive(this);
            return pReader == null ? null : new SpecPartReader(new IntPtr(pReader), true);
        }
    }
}
