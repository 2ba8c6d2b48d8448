using amazon.lib;
using ImportIFC.RDF.Scopes;
using vim;
using IPropertyDefinition = ImportIFC.RDF.Entities.IPropertyDefinition;

namespace ImportIFC;

internal enum TraverseType
{
    Aggregation,
    Nesting,
    Spatial
}

/// <summary>
/// The IFC schema versions this importer names.
/// </summary>
public enum IfcVersion
{
    Ifc2x3,
    Ifc4
}
