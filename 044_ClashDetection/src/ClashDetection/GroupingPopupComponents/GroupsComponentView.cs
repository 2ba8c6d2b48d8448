/*
 * Holds the inspector-assigned references GroupsComponent uses: the scroll rect, add-group
 * controls, the list builder with editable padding, the row prefab and the drag ghost.
 */
using UnityEngine;
using UnityEngine.UI;
using AppProfiler;

namespace ClashDetection.GroupingPopupComponents
{
    public class GroupsComponentView : MonoBehaviour
    {
        public ScrollRect ScrollRect;
        public DropdownButton AddNewGroupButton;
        public AppProfiler.Dropdown AddNewGroupDropdown;
        public CustomHeightListBuilder5WithEditableOffsets ListBuilder;
        public GroupsGroupingRuleElement GroupPresenterPrefab;
        public DragGhost DragGhost;
    }
}
