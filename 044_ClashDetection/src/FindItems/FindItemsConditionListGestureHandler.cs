/*
 * Drag-and-drop handler for the condition list. It picks the drop target under the mouse and
 * expands a collapsed group once the pointer rests on it. Drop targets come from a delegate
 * supplied by the caller, which receives the dragged item so it can leave it out. The first
 * rectangle that contains the mouse wins. At most one delayed expansion is pending at a time,
 * tracked together with the group it will expand.
 */
using System.Collections.Generic;
using aux;
using ViewerData.GUI_5.Common.DragNDrop;
using UnityEngine;

namespace FindItems
{
    public class FindItemsConditionListGestureHandler : DragNDropGestureHandler<DragNDropItemInfo>
    {
        private const float GroupExpandDelaySeconds = 0.6f;
        private readonly DropTargetGetter dropTargetsGetter;
        private DelayedCall groupExpandDelayedCall;
        private GroupPresenter groupAwaitingExpand;
        
        public FindItemsConditionListGestureHandler
            (IEnumerable<DragNDropItemInfo> itemsGetter, DropTargetGetter dropTargetsGetter, DragNDropGestureHandler.Context context)
        : base(itemsGetter, context)
        {
            this.dropTargetsGetter = dropTargetsGetter;
        }

        protected override void ProcessMouseInDropArea(
            IDropPhantom dropPhantom, DragNDropItemInfo targetItem, bool isPreferBelow)
        {            
            dropPhantom.TryShow(targetItem.screenRect, isPreferBelow);
            
            // # 34359
            if (targetItem.item is GroupPresenter groupOnMouse && !groupOnMouse.IsExpanded)
            {
                // Restarts the wait only when moving onto a different group or when no wait is
                // running, so staying on the same group keeps the 0.6 s countdown going. Moving
                // from group A to group B restarts it for B.
                if (groupOnMouse != groupAwaitingExpand || groupExpandDelayedCall == null)
                {
                    StartWaitToExpandGroup(groupOnMouse);
                }
            }
            else
            {
                // Any target other than a collapsed group cancels a pending expansion.
                groupExpandDelayedCall?.Cancel();
                groupExpandDelayedCall = null;
            }
        }

        private void StartWaitToExpandGroup(GroupPresenter group)
        {
            groupExpandDelayedCall?.Cancel();
            groupAwaitingExpand = group;
            groupExpandDelayedCall = new DelayedCall(null).WaitSeconds(GroupExpandDelaySeconds)
            .Start(SetAwaitedGroupExpanded);
        }
        
        /// <summary>
        /// Clears both fields so the next hover over the same group starts a fresh wait.
        /// </summary>
        private void SetAwaitedGroupExpanded()
        {
            groupAwaitingExpand?.SetExpanded(true);
            groupExpandDelayedCall = null;
            groupAwaitingExpand = null;
        }

        protected override bool CheckIsMouseInValidDropArea(
            DragNDropItemInfo draggingItem, Vector2 mouseScreenPos, out DragNDropItemInfo resultItem, out bool isPreferBelow)
        {
            resultItem = null;
            isPreferBelow = false;
            
            foreach (var targetItem in dropTargetsGetter.Invoke(draggingItem.item))
            {
                if (targetItem.screenRect.Contains(mouseScreenPos))
                {
                    var rectCenter = targetItem.screenRect.center;
                    // An add-token target always shows the phantom above. Any other target prefers
                    // below when the mouse y is smaller than the rectangle centre's y.
                    isPreferBelow = !(targetItem.item is AddTokenPresenter) && mouseScreenPos.y < rectCenter.y;
                    
                    resultItem = targetItem;
                    return true;
                }
            }

            return false;
        }

        public delegate IEnumerable<DragNDropItemInfo> DropTargetGetter(IItemPresenter skipItem);
    }
}
