/*
 * Turns an enum value into display text taken from its Description attribute.
 */
using System;
using System.ComponentModel;

namespace SharedGui.Extensions
{
    public static class EnumExtensions
    {
        public static string GetDescription(this Enum enumValue)
        {
            var field = enumValue.GetType().GetField(enumValue.ToString());
            // No field exists when the value has no single named member, such as combined flags or
            // an undefined number, so its ToString text is returned.
            if (field == null)
                return enumValue.ToString();

            var attribute = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;

            return attribute != null
                       ? attribute.Description
                       : enumValue.ToString();
        }
    }
}
