using Bentley.Building.Mechanical.ComponentApiNet;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.GeometryNET.Structs;

namespace Evvirel
{
    /// <summary>
    /// Size helpers used for OpenBuildings Designer elements.
    /// </summary>
    static class  OBDUtils
    {
        /// <summary>
        /// Special function to avoid crash of MicroStation
        /// As space range is calculated quite differently
        /// </summary>
        public static double GetElementSize(Element element)
        {
            // A range that cannot be read gives size 0, so the element is never classed as big.
            var range = default(DRange3d);
            if (element.GetRange(ref range))
            {
                return (range.High - range.Low).Magnitude;
            }
            return 0.0;
        }
    }
}
