/*
 * Reads typed values from XML nodes in two layouts: Property methods check only direct children
 * for an element with the given name and use its text, while Attribute methods search the whole
 * subtree depth-first for a "name" element holding the key whose next sibling is a "value"
 * element. Numbers parse in the invariant culture after commas become dots, so "1,5" reads as 1.5.
 * On no match each returns false with the out value left null or zero.
 */
using System.Globalization;
using System.Xml;

namespace Import12d
{
	internal class Utils
	{
		public static bool FindStringProperty(XmlNode node, string name, out string? sVal)
		{
			sVal = null;
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.Name == name)
				{
					// The first matching child wins, even when its text is empty.
					sVal = child.InnerText;
					return true;
				}
			}
			return false;
		}

		public static bool FindIntProperty(XmlNode node, string name, out int val)
		{
			val = 0;
			foreach (XmlNode child in node.ChildNodes)
			{
				// A matching child whose text is not an integer is skipped, and the search goes on
				// to later siblings.
				if ((child.Name == name) && int.TryParse(child.InnerText, out val))
					return true;
			}
			return false;
		}

		public static bool FindDoubleProperty(XmlNode node, string name, out double dVal)
		{
			dVal = 0.0;
			foreach (XmlNode child in node.ChildNodes)
			{
				if ((child.Name == name) && double.TryParse(child.InnerText.Replace(",","."), NumberStyles.Number, CultureInfo.InvariantCulture, out dVal))
					return true;
			}
			return false;
		}

		public static bool FindIntAttribute(XmlNode node, string name, out int val)
		{
			val = 0;
			foreach (XmlNode child in node.ChildNodes)
			{
				// A key whose value is missing or unparsable does not end the search, since the
				// loop still descends into this child and on to later siblings.
				if (child.Name == "name" && child.InnerText == name)
				{
					if (child.NextSibling != null && child.NextSibling.Name == "value" && int.TryParse(child.NextSibling.InnerText, out val))
						return true;
				}
				// Recursion makes the first match in document order win, at any depth.
				if(FindIntAttribute(child, name, out val)) return true;
			}
			return false;
		}

		public static bool FindStringAttribute(XmlNode node, string name, out string? sVal)
		{
			sVal = null;
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.Name == "name" && child.InnerText == name)
				{
					if (child.NextSibling != null && child.NextSibling.Name == "value")
					{
						sVal = child.NextSibling.InnerText;
						return true;
					}
				}

				if (FindStringAttribute(child, name, out sVal)) return true;
			}
			return false;
		}

		public static bool FindDoubleAttribute(XmlNode node, string name, out double dVal)
		{
			dVal = 0.0;
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.Name == "name" && child.InnerText == name)
				{
					if (child.NextSibling != null && child.NextSibling.Name == "value" && double.TryParse(child.NextSibling.InnerText.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out dVal))
						return true;
				}
				
				if (FindDoubleAttribute(child, name, out dVal)) return true;
			}
			return false;
		}
	}
}
