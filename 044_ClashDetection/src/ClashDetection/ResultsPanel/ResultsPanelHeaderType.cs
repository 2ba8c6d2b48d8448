// Written from its callers (ClashResultsColumnsHelper, ColumnSwitcherDropdown, ColumnSortComparer):
// the columns of the clash results table; values run from 0 to _Counter with no gaps.
namespace ClashDetection.ResultsPanel
{
    public enum eHeaderType
    {
        Status,
        Number,
        Clashes,
        Clashing,
        New,
        Group,
        Viewpoint,
        Priority,
        Stamp,
        Assignee,
        Deadline,
        Level,
        Grid,
        Zone,
        Room,
        Area,
        Space,
        FoundAt,
        ApprovedAt,
        ApprovedBy,
        _Counter,
        Count = _Counter
    }
}
