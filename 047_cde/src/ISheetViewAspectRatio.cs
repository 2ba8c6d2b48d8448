// ISheetView.AspectRatio, moved out of the interface (net48 has no default interface members):
// width divided by height; 1 when the sheet has no extents. Example: extents (800, 400) give 2.
public static class ISheetViewAspectRatio
{
	extension(ISheetView view)
	{
		public float AspectRatio => !view.HasExtents ? 1 : view.SheetExtents.x / view.SheetExtents.y;
	}
}
