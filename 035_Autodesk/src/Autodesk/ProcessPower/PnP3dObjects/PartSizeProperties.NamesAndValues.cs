// Rest of PartSizeProperties: the property names and values that the copy lacks and the AutoCAD plug-in
// (011/041) reads.
namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using System.Collections.Specialized;

    public partial class PartSizeProperties
    {
        /// <summary>
        /// Names of all size properties, in the native order.
        /// </summary>
        public unsafe StringCollection PropNames
        {
            get
            {
                StringCollection names = new StringCollection();
                int count = AcPp3dPartSizePropertiesNative.propCount(this.GetImpObj());
                for (int i = 0; i < count; i++)
                {
                    names.Add(new string((char*)AcPp3dPartSizePropertiesNative.propNameAt(this.GetImpObj(), i)));
                }
                GC.KeepAlive(this);
                return names;
            }
        }

        /// <summary>
        /// Value of the named property as its text, or null when the part has no such property.
        /// </summary>
        public unsafe object PropValue(string propName)
        {
            char* pValue = (char*)AcPp3dPartSizePropertiesNative.propValue(this.GetImpObj(), propName);
            GC.KeepAlive(this);
            return pValue == null ? null : new string(pValue);
        }
    }
}
