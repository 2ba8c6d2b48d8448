// Written from its callers: the uncheck-all button's state, cast from SelectionInspector's count
// (0: no row post-selected, 1: all rows, 2: some rows).
global using EUnselectAllState = SelInspector.EUnselectAllState;

namespace SelInspector
{
    public enum EUnselectAllState
    {
        SelectAllRows = 0,
        UnselectAllRows = 1,
        SomeRowsSelected = 2,
    }
}
