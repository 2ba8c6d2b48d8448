// Written from its callers: the eHeaderDropSide values they name.
public enum eHeaderDropSide
{
    Left,
    None,
    Right,
}
