/*
 * Equality comparers for the two scheme enums: values match when they are equal, and each value
 * hashes to its underlying integer.
 */
using System.Collections.Generic;

public sealed class ColorSchemeEnumComparer : IEqualityComparer<ColorSchemeEnum>
{
	#region IEqualityComparer<ColorSchemeEnum> implementation
	public bool Equals(ColorSchemeEnum x, ColorSchemeEnum y)
	{
		return x == y;
	}

	public int GetHashCode(ColorSchemeEnum value)
	{
		// Equal enum values cast to the same int, so equal keys always share a hash.
		return (int)value;
	}
	#endregion
}

public sealed class FontSchemeEnumComparer : IEqualityComparer<FontSchemeEnum>
{
	#region IEqualityComparer<FontSchemeEnum> implementation
	public bool Equals(FontSchemeEnum x, FontSchemeEnum y)
	{
		return x == y;
	}

	public int GetHashCode(FontSchemeEnum value)
	{
		return (int)value;
	}
	#endregion
}
