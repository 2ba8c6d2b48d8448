/*
 * Chooses the document's length units: Metric when any units element has a child named metric, and
 * otherwise Feet, including when no units element exists.
 */
using System.Xml;
using System.Windows.Forms;

using vim;
using vimexp;

namespace Import12d
{
	internal sealed class Imp12dUnitInfo : vimexp.UnitInfo
	{
		public Imp12dUnitInfo(XmlDocument xDoc)
			: base(GetUnits(xDoc))
		{
		}

		public static Units GetUnits(XmlDocument xDoc)
		{
			foreach (XmlNode unitsNode in xDoc.DocumentElement.GetElementsByTagName("units")) {
				foreach (XmlNode chNode in unitsNode) {
					if (chNode.Name == "metric") {
						return Units.Metric;
					}
				}
			}

			return Units.Feet;
		}
	}
}
