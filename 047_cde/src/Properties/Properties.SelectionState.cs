// Written from its callers: how much of a properties category (or of all categories) is selected.
namespace Properties
{
    public enum SelectionState
    {
        NONE,
        ALL,
        PARTIALLY,
    }
}
