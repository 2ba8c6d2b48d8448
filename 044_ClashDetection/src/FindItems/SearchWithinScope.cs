// Written from its callers: the SearchWithinScope values they name.
public enum SearchWithinScope
{
    CustomSelection,
    Everywhere,
    SearchSet,
}
