/*
 * Chooses an IFC type for an object from a mapping file: a mapping applies when every one of its
 * property conditions holds, and the first applicable mapping in file order wins.
 */
using ExportToIFC.Common.Mapping;
using ralveto.ProjectExtensions.Hierarchy;

namespace ExportToIFC.Evvirel.Extensions;

public static class TypeMappingExtensions
{
    public static bool Satisfied(this TypeMapping typeMapping, IObject o)
    {
        foreach (var condition in typeMapping.Conditions)
        {
            var satisfied = condition.Satisfied(o);

            if (!satisfied)
                return false;
        }

        return true;
    }

    public static bool TryGetTypeFor(this IfcTypeMappingFile mappingFile, IObject obj, out string mappedType)
    {
        foreach (var typeMapping in mappingFile.TypeMappings)
        {
            if (!typeMapping.Satisfied(obj))
                continue;

            mappedType = typeMapping.IfcType;
            return true;
        }

        // With no match the out value is an empty string.
        mappedType = string.Empty;
        return false;
    }
}
