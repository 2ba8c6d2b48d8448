/*
 * Plain data holder pairing an IFC type name with a list of property conditions.
 */
namespace ExportToIFC.Common.Mapping;

public class TypeMapping
{
    public string IfcType { get; set; }
    public List<PropertyCondition> Conditions { get; set; }
}
