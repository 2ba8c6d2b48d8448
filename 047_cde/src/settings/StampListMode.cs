// Written from its callers: the StampListMode values they name.
global using StampListMode = settings.StampListMode;

namespace settings
{
    public enum StampListMode
    {
        BUBBLE,
        COLLAPSED,
        COLLAPSED_LIST,
        FULL,
        FULL_LIST,
        Full,
        GRID,
        GRID_LIST,
        LIST,
        Large,
        Markups,
        Primary,
        Recent,
        grid,
        standard,
    }
}
