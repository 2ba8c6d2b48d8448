// Written from its callers: the eHasValue values they name.
public enum eHasValue
{
    HasValue,
    Multiple,
    NoValue,
}
