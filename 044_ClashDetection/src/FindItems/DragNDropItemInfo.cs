/*
 * One entry of the drag-and-drop list: the item, its list, the logical operator in front of it and
 * its screen rectangle. Only condition-like items return a drag area; any item can be a drop
 * target.
 */
using UnityEngine;
using ViewerData.GUI_5.Common.DragNDrop;

namespace FindItems
{
    public class DragNDropItemInfo : IDragNDropItem
    {
        public IItemPresenter item;
        public IBaseListDragNDropAPI list;
        public LogicalOP logical;
        public bool isLogicalNot;
        public Rect screenRect;
        
        public RectTransform GetActiveDragableRT()
        {
            if (item is IConditionLikeItemPresenter itemLikeCondition)
            {
                return itemLikeCondition.GetActiveDragableArea();
            }
            return null;
        }

        public RectTransform GetActiveDropTargetRT()
        {
            return item.GetActiveViewArea();
        }
    }
}
