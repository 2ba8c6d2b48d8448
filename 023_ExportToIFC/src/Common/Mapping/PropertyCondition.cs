/*
 * Plain data holder for a property name, a value and a Negate flag.
 */
namespace ExportToIFC.Common.Mapping;

public class PropertyCondition
{
    public string Property { get; set; }
    public string Value { get; set; }
    public bool Negate { get; set; }
}
