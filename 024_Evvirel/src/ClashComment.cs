/*
 * Holds a comment's author, body, timestamp and numeric status, filled in one of three ways:
 * copied from a COM interop comment, copied from a .NET API comment, or composed from clash
 * details. The clash-details constructor builds a multi-line body from the rounded distance with a
 * suffix for the active document's units, an optional grid location and level, and the name, kind
 * and layer of up to two model items. GetMIType, GetMILayer and GetUnit exist to feed that body.
 */
using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Evvirel
{
    public class ClashComment
    {
        public string m_user;
        public string m_body;
        public DateTime m_dateTime;
        public int m_status;
        //converts to comment from comment
        public ClashComment(InwOpComment3 comment)
        {
            m_user = comment.User;
            m_body = comment.Body;
            m_dateTime = (DateTime)comment.Date;
            m_status = (int)comment.status;
        }

        public ClashComment(Comment comment)
        {
		    m_user = comment.Author;
		    m_body = comment.Body;
		    m_dateTime = comment.CreationDate;
		    m_status = (int)comment.Status;
        }

	    private string GetMIType(ModelItem mi)
	    {
		    // The first test that matches wins, so an item with geometry is labelled "Solid" even
		    // if it is also composite or an insert, and anything matching no test is labelled
		    // "Group".
		    if (mi.HasGeometry)
			    return "Solid";
		    if (mi.IsComposite)
			    return "Composite object";
		    if (mi.IsInsert)
			    return "Intsance object";
            if(mi.IsLayer)
                return "Layer";
		    return "Group";
	    }

	    private string GetMILayer(ModelItem mi)
	    {
		    // Looks up the property shown as "Layer" in the "Item" category by display name; an
		    // item without it gets an empty layer.
		    DataProperty value = mi.PropertyCategories.FindPropertyByDisplayName("Item", "Layer");
		    if (value != null)
			    return value.Value.ToDisplayString();
		    return string.Empty;
	    }

        /// <summary>
        /// Reads the active document, so a document must be open; units not listed get no suffix.
        /// </summary>
        public string GetUnit()
	    {
		    switch (Autodesk.Navisworks.Api.Application.ActiveDocument.Units)
		    {
		    case Units.Feet:
			    return " '";
		    case Autodesk.Navisworks.Api.Units.Inches:
			    return " \"";
            case Autodesk.Navisworks.Api.Units.Meters:
                return " m";
            case Autodesk.Navisworks.Api.Units.Centimeters:
                return " cm";
            case Autodesk.Navisworks.Api.Units.Millimeters:
                return " mm";
            default:
                return "";
            }
	    }

        public ClashComment(string level, string gridLine1, string gridLine2, double distance, ModelItem mi1, ModelItem mi2)
        {
            m_user = string.Empty;
		    // For example, distance 12.34567 in a metre document gives "Distance: 12.346 m" and a
		    // line break.
		    m_body = string.Format("Distance: {0}{1}\n", Math.Round(distance, 3), GetUnit());
		    // The names are concatenated, so the grid line is written when either one is
		    // non-empty, and the missing one shows as blank, e.g. "Grid Location: A - ".
		    if (!string.IsNullOrEmpty(gridLine1 + gridLine2))
		    {
			    m_body += string.Format("Grid Location: {0} - {1}\n", gridLine1, gridLine2);
		    }
		    if (!string.IsNullOrEmpty(level))
		    {
			    m_body += string.Format("Level: {0}\n", level);
		    }
		    if (mi1 != null)
		    {
			    string str = string.Format("Item 1:\n    Name: {0}\n    Type: {1}\n    Layer: {2}\n", mi1.DisplayName, GetMIType(mi1), GetMILayer(mi1));
			    m_body += str;
		    }
		    if (mi2 != null)
		    {
			    string str2 = string.Format("Item 2:\n    Name: {0}\n    Type: {1}\n    Layer: {2}\n", mi2.DisplayName, GetMIType(mi2), GetMILayer(mi2));
			    m_body += str2;
		    }
		    // Composed comments have no author, carry the local time of creation and start with
		    // status 0.
		    m_dateTime = DateTime.Now;
		    m_status = 0;
        }
    }
}
