using ExportToIFC.Common.Mapping;
using System.Linq;
using ralveto.ProjectExtensions.Hierarchy;

namespace ExportToIFC.Evvirel.Extensions
{
    public static class PropertyConditionExtensions
    {
        /// <summary>
        /// True when any property matched by display name, or by "Category &gt; Name", has a value
        /// whose string equals condition.Value. When Negate is set the result is the inverted match.
        /// </summary>
        public static bool Satisfied(this PropertyCondition condition, IObject o)
        {
            return o.Properties
                .Where(prop => prop.Attrib.display_name == condition.Property || prop.Attrib.category_display_name + " > " + prop.Attrib.display_name == condition.Property)
                .Any(prop => prop.Value?.AsObject?.ToString() == condition.Value) != condition.Negate;
        }
    }
}
