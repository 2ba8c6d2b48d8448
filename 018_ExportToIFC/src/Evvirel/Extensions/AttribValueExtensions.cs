/*
 * Finds the attribute value holding an object's IFC GUID by trying three kinds of GUID attribute
 * in a fixed priority, each recognised by one private predicate that compares attribute and
 * category names.
 */
using System.Collections.Generic;
using System.Linq;
using static ralveto.Project.Props5;
using ralveto.db;

namespace ExportToIFC.Evvirel.Extensions;

public static class AttribValueExtensions
{
    /// <summary>
    /// Picks the first GUID property by priority: the Evvirel attribute, then the item GUID, then
    /// the IFC GLOBALID. Returns null if none exist.
    /// </summary>
    public static AttribValue? GetIfcGuidProperty(this IReadOnlyCollection<AttribValue> attribValues)
    {
        // Each FirstOrDefault scans the whole collection, so an Evvirel GUID anywhere in it wins
        // over an item GUID listed earlier.
        return attribValues.FirstOrDefault(a => a.IsEvvirelIfcGuid())
               ?? attribValues.FirstOrDefault(a => a.IsItemIfcGuid())
               ?? attribValues.FirstOrDefault(a => a.IsGlobalIfcGuid());
    }

    private static bool IsEvvirelIfcGuid(this AttribValue attribValue)
    {
        return attribValue.Attrib.name == EntityAttributes.EvvirelIfcGuidAttrib.name
               && attribValue.Attrib.category_name == EntityAttributes.EvvirelIfcGuidAttrib.category_name;
    }

    private static bool IsItemIfcGuid(this AttribValue attribValue)
    {
        return attribValue.Attrib.display_name == "GUID"
               && attribValue.Attrib.category_name == EntityAttributes.NwNameAttrib.category_name;
    }

    private static bool IsGlobalIfcGuid(this AttribValue attribValue)
    {
        // Only display names are compared here, not internal names.
        return attribValue.Attrib.display_name == "GLOBALID" && attribValue.Attrib.category_display_name == "IFC";
    }
}
