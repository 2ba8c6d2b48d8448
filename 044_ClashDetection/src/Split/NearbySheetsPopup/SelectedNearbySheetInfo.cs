// Written from its callers (SelectNearbySheetPopup, SplitWindowPresenter): what the nearby-sheets
// popup submits: the chosen sheet and, when the sheet is in the projection map, the viewport and
// port position to focus on.
namespace Split.NearbySheetsPopup
{
    public sealed class SelectedNearbySheetInfo
    {
        public ralveto.Project.Sheet Sheet;
        public SheetsHelper.PortSort PortSort;
        public bool HasPortSort;
    }
}
