/// <summary>
/// Font scheme choices, with None as the zero default value.
/// </summary>
public enum FontSchemeEnum
{
    None,
    FontLight14,
    FontRegular14,
    FontBold14,
    FontMedium14,
    FontMedium13
}
