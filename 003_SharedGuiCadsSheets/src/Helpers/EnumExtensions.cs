/*
 * Gives a PrinterType value's display text: the first DescriptionAttribute on its enum field, or
 * the value's own name when there is none.
 */
using System.ComponentModel;
using System.Linq;

namespace SharedGui.Cads.Sheets.Helpers
{
	public static class EnumExtensions
	{
		public static string GetDescription(this PrinterType value)
		{
			if (value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false) is DescriptionAttribute[] attrs && attrs.Any())
			{
				return attrs.First().Description;
			}

			return value.ToString();
		}
	}
}
