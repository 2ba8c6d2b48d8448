/*
 * Fills a selection radio group with four fixed options, each built from one of two user-text
 * strings followed by A or B.
 */
using ClashDetection.GroupingPopupComponents.SelectionAB;

namespace ClashDetection
{
	public static class GroupingPopupHelper
	{
		
		public static void FillRadioGroupAsABSelectionGroup(SelectionABRadioGroupController group)
		{
			var elements = aux.UserText.ClashDetection_GroupingPopups_Element;
			var geometry = aux.UserText.ClashDetection_GroupingPopups_Geometry;
			// Option indices 0 to 3 follow this order: elements A, elements B, geometry A,
			// geometry B.
			group.SetOptions(
				                new[]
				                {
					                elements + " A",
					                elements + " B",
					                geometry + " A",
					                geometry + " B"
				                });
		}
	}
}
