/*
 * Holds public references to the grouping popup's group, group-name and clash-name components and
 * its add-new-group dropdown.
 */
using ClashDetection.GroupingPopupComponents;

namespace ClashDetection
{
	public class GroupingPopupView : PopupBaseView
	{
		public GroupsComponent GroupsComponent;
		public GroupNameComponent GroupNameComponent;
		public ClashNameComponent ClashNameComponent;
		public AppProfiler.Dropdown AddNewGroupDropdown;
	}
}
