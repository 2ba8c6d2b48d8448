/*
 * Turns one attribute value into category, name and value strings for display. The value string
 * comes from UnitsConverter, and RefreshDispalyUnits rebuilds it after a unit setting changes.
 */
using static ralveto.Project.Props5;

namespace Properties
{
    public class PropertyData
    {
        public string Category;
        public string Name;
        public string Value;

        /// <summary>
        /// Kept so that Value can be reformatted later from the raw value.
        /// </summary>
        public AttribValue attribValue;

        public PropertyData(AttribValue attValue)
        {
            attribValue = attValue;

            Category = attValue.Attrib.category_display_name;
            Name = attValue.Attrib.display_name;
            Value = UnitsConverter.FormatValueToString(attValue.Value);
        }

        /// <summary>
        /// Builds a row from ready strings and leaves attribValue unset, so the value is not tied
        /// to any attribute.
        /// </summary>
        public PropertyData(string cat, string name, string value)
        {
            this.Category = cat;
            this.Name = name;
            this.Value = value;
        }

        public void RefreshDispalyUnits()
        {
            Value = UnitsConverter.FormatValueToString(attribValue.Value);
        }
    }
}
