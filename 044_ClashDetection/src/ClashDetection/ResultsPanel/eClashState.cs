// Written from its callers: the eClashState values they name.
public enum eClashState
{
    Approved,
    Clashing,
    New,
    Resolved,
}
