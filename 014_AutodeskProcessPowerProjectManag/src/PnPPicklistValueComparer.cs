/*
 * Orders picklist values so that numeric ones sort by magnitude instead of by text. Each string
 * containing a digit is parsed: first as an architectural distance if it has a foot or inch mark,
 * otherwise as a plain double. Architectural distances sort first, then plain numbers, then every
 * other string in ordinary string order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.ProjectManager
{
	#region Classes

	class PnPPicklistValueComparer : IComparer<string>
	{
		#region IComparer<string> Members

		#region Public_Methods
		//--------------------------------------------------------------------------------------//
		public int Compare(string first, string second)
		{
            // Null or empty input skips parsing and falls back to string comparison.
            if(string.IsNullOrEmpty(first) == true || string.IsNullOrEmpty(second) == true)
                return string.Compare(first, second);

            // Strings without any digit are never parsed and fall through to text comparison.
            Regex numberRegex = new Regex("[\\d]");
            bool bFirstCanConvert2DoubleWithUnit = false;
            bool bFirstCanConvert2Double = false;
            double first_value = 0;

            if(numberRegex.IsMatch(first) == true)
            {
                // A failed distance parse throws an AutoCAD exception. It is caught so that the
                // plain double parse can still be tried.
                if(first.Contains('"') == true || first.Contains('\'') == true)
                {
                    try
                    {
                        first_value = Converter.StringToDistance(first, DistanceUnitFormat.Architectural);
                        bFirstCanConvert2DoubleWithUnit = true;
                    }
                    catch(Autodesk.AutoCAD.Runtime.Exception ) { }
                }
                if(bFirstCanConvert2DoubleWithUnit == false)
                    bFirstCanConvert2Double = double.TryParse(first, out first_value);
            }

            bool bSecondCanConvert2DoubleWithUnit = false;
            bool bSecondCanConvert2Double = false;
            double second_value = 0;

            if(numberRegex.IsMatch(second) == true)
            {
                if(second.Contains('"') == true || second.Contains('\'') == true)
                {
                    try
                    {
                        second_value = Converter.StringToDistance(second, DistanceUnitFormat.Architectural);
                        bSecondCanConvert2DoubleWithUnit = true;
                    }
                    catch(Autodesk.AutoCAD.Runtime.Exception ) { }
                }
                if(bSecondCanConvert2DoubleWithUnit == false)
                    bSecondCanConvert2Double = double.TryParse(second, out second_value);
            }

            // If both strings parsed with units, they are compared numerically. If only one did,
            // it sorts first: "2\"" against "10" gives -1, so the distance comes before the plain
            // number.
            if(bFirstCanConvert2DoubleWithUnit == true)
            {
                if(bSecondCanConvert2DoubleWithUnit == true)
                {
                    return first_value.CompareTo(second_value);
                }
                return -1;
            }
            else if(bSecondCanConvert2DoubleWithUnit == true)
            {
                return 1;
            }
            else if(bFirstCanConvert2Double == true)
            {
                // Plain numbers compare by value, so "9" sorts before "10" even though text order
                // would put "10" first. A number also sorts before text such as "abc".
                if(bSecondCanConvert2Double == true)
                {
                    return first_value.CompareTo(second_value);
                }
                return -1;
            }
            else if(bSecondCanConvert2Double == true)
            {
                return 1;
            }

            return string.Compare(first, second);
		}
		#endregion

		#endregion
	} // PnPPicklistValueComparer
    #endregion
}
