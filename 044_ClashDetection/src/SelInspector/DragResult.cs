/*
 * Carries back to the caller what a drag step hit, plus the width of the dragged column or the x
 * position of a drop marker.
 */
using ui.screens.SceneAndScheduler;
namespace SelInspector
{
	public struct DragResult
	{
		public float Width;
		public float ColumnXPos;
		public HoverTarget TargetElement;

		public DragResult(HoverTarget target, float width) {
			Width = width;
			ColumnXPos = 0;
			TargetElement = target;
		}
	}
}
