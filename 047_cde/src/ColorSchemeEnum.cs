/// <summary>
/// Background the colour scheme is meant to sit on.
/// </summary>
public enum ColorSchemeEnum: int
{
    None,
    OnWhite,
    OnGray,
    OnBlack,
    red, // SchemeChanger's scheme whose light font it turns regular
}
