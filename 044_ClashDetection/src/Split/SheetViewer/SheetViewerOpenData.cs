/*
 * Option bag for opening a sheet in the viewer: the sheet UUID, optional split or compare data, a
 * focus command, and animation and history flags that default to true.
 */
namespace Split.SheetViewer {
	public class SheetViewerOpenData {
		public string sheetUUID;
		public bool forceReload;
		public SplitMode.OpenData? splitOpenData;
		public SheetCompare.AllData? compareData;

		public bool animatePositionWithCurrentZoom = true;
		public bool pushToNavigationHistory = true;
		public AnySheetPresenter.FocusCommand focusCommand;

		public SheetViewerOpenData(string sheetUUID) => this.sheetUUID = sheetUUID;
	}
}
