// Written for the build: the compare mode as a marker's compare sheet stores it
// (MarkersHelperShared.ConvertCompareDataViewerToVim writes 0 for colours, 1 for a single sheet).
namespace SheetCompare;

public enum SetCompareMode
{
    COLORS = 0,
    SINGLE = 1,
}
