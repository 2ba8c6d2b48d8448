/*
 * Declares two enums: three traversal kinds and two IFC schema versions, Ifc2x3 and Ifc4.
 */
using amazon.lib;
using vim;

namespace ImportIFC;

internal enum TraverseType
{
    Aggregation,
    Nesting,
    Spatial
}

public enum IfcVersion
{
    Ifc2x3,
    Ifc4
}
