// Written from their callers (SheetBaseSharedData, SheetViewerComponent, SheetFullViewScreen,
// SplitContextMenuModel): a sheet viewer whose sheet can be compared with a revision (it gives the
// presenter of the sheet and of the compared revision), and the usage statistics of the split
// view's context menu options.
namespace Split
{
    public interface ICompareCompatibleSheetViewerComponent
    {
        AnySheetPresenter Presenter { get; }
        AnySheetPresenter ComparePresenter { get; }
    }

    public interface ISplitContextMenuStatistics
    {
        void HandleClickedHalftone(bool isOptionNowEnabled);
        void HandleClickedIssueIds(bool isOptionNowEnabled);
        void HandleClickedShowOverlays(bool isOptionNowEnabled);
    }
}
