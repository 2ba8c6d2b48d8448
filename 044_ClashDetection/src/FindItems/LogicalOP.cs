// Written from its callers: the LogicalOP values they name.
public enum LogicalOP
{
    AND,
    EMPTY,
    NOT,
    OR,
}
