/*
 * Manages the ordered list of grouping rules in the popup. Each rule gets a presenter in
 * Presenters, which the list builder draws through an elements holder, and every add, remove,
 * reorder or clear raises OnGroupsChanged. In edit mode the add button sits above the list and
 * rows can be dragged. DragStartHandler picks the dragged index, DragHandler tracks the drop index
 * and the drop lines, and DragFinishHandler moves the item. These three calls share the drag
 * indices, so they must run in that order.
 */
using System;
using System.Collections.Generic;
using aux;
using SelInspector;
using UnityEngine;
using UnityEngine.EventSystems;
using ui6;

namespace ClashDetection.GroupingPopupComponents
{
    public class GroupsComponent : MonoBehaviour
    {
        /// <summary>
        /// Used as the list's top padding in edit mode so the rows start below the add-group
        /// button.
        /// </summary>
        private const int addGroupButtonHeight = 32;
        
        [SerializeField]
        private GroupsComponentView view;

        public event Action OnGroupsChanged;
        public event Action<GroupsGroupingRulePresenter> OnGroupRemoved;
        public List<GroupsGroupingRulePresenter> Presenters = new List<GroupsGroupingRulePresenter>();


        private bool isActive;
        private bool isEditMode;
        /// <summary>
        /// Index of the row being dragged. DragStartHandler sets it, and it is -1 when no drag is
        /// running.
        /// </summary>
        private int draggedElementIndex;
        /// <summary>
        /// The insertion index, counted before the dragged row is removed. -1 means there is no
        /// valid drop target.
        /// </summary>
        private int onDragHandlerIndex;
        private ScrollOnBorder scrollOnBorderComponent;

        
        private void Awake()
        {
            // Auto-scrolls the list near the viewport border. DragHandler feeds it the mouse
            // position.
            scrollOnBorderComponent = new ScrollOnBorder(view.ScrollRect, view.ScrollRect.viewport, 0.1f, false, true, 30, false, false);

            // The holder is built over Presenters. Every change to that list in this class is
            // followed by SetDirty so the builder redraws.
            var elementsHolder = new ElementsHolderCustom<GroupsGroupingRulePresenter>(Presenters);
            view.ListBuilder.LinkList(elementsHolder);
        }
        
        /// <summary>
        /// Yields the rules in current list order, so a drag reorder changes the order returned.
        /// </summary>
        public IEnumerable<IGroupingRule> GetAllRules()
        {
            foreach (var group in Presenters)
                yield return group.Rule;
        }
        
        public void SetIsEditMode(bool value)
        {
            isEditMode = value;
            
            if (value)
            {
                view.ListBuilder.PaddingTop = addGroupButtonHeight;
                view.AddNewGroupButton.gameObject.SetActive(true);
            }
            else
            {
                view.ListBuilder.PaddingTop = 0;
                view.AddNewGroupButton.gameObject.SetActive(false);
            }
        }
        
        /// <summary>
        /// Turning off releases every presenter's view, empties the list and raises
        /// OnGroupsChanged.
        /// </summary>
        public void SetIsActive(bool value)
        {
            view.ListBuilder.IsActive = value;
            isActive = value;   
            
            if (!value)
                Clear();
        }
        
        /// <summary>
        /// The presenter takes the current edit mode and starts as not broken. Its edit button is
        /// enabled only when a handler is passed. A null handler adds nothing to the event.
        /// </summary>
        public GroupsGroupingRulePresenter SpawnGroupPresenter(IGroupingRule group, Action openEditButtonClickHandler = null)
        {
            var presenter = new GroupsGroupingRulePresenter(group, view.GroupPresenterPrefab, isEditMode, false, openEditButtonClickHandler != null);
            presenter.OnButtonEditClicked += openEditButtonClickHandler;
            // The lambda captures this presenter, so its own remove button removes exactly this
            // one.
            presenter.OnButtonRemoveClicked += () => OnRemovePresenterButtonClickHandler(presenter);
            Presenters.Add(presenter);
            view.ListBuilder.SetDirty();
            
            OnGroupsChanged?.Invoke();
            return presenter;
        }
        
       private void OnRemovePresenterButtonClickHandler(GroupsGroupingRulePresenter presenter)
        {
            // The view goes back to the pool before the presenter leaves the list. OnGroupRemoved
            // fires before OnGroupsChanged.
            presenter.Release();
            Presenters.Remove(presenter);
            view.ListBuilder.SetDirty();

            OnGroupRemoved?.Invoke(presenter);
            OnGroupsChanged?.Invoke();
        }

        /// <summary>
        /// Outside edit mode this always returns false. Otherwise it is true when the mouse is over
        /// any row's drag handle.
        /// </summary>
        public bool HoverHandler(Vector2 mouse)
        {
            if (!isEditMode)
                return false;
            
            for (int i = 0; i < Presenters.Count; i++)
            {
                if (Presenters[i].IsHoverHandled(mouse))
                    return true;
            }
            return false;
        }

        public bool DragStartHandler(Vector2 mouse)
        {
            if (!isEditMode)
                return false;
            
            draggedElementIndex = -1;
            onDragHandlerIndex = -1;
            for (int i = 0; i < Presenters.Count; i++)
            {
                if (Presenters[i].IsDragStartHandled(mouse))
                {
                    draggedElementIndex = i;
                    view.DragGhost.SetIsActive(true);
                    view.DragGhost.RefreshByRectTransform(Presenters[i].RectTransform);
                    break;
                }
            }
            
            if (draggedElementIndex != -1)
                view.ScrollRect.OnEndDrag(new PointerEventData(EventSystem.current));    // prevent scrolling
            
            return draggedElementIndex != -1;
        }
        
        /// <summary>
        /// Only the first row under the mouse becomes the target, and every other row has its drop
        /// line cleared. Example: over row 2 but not above its reference line gives Bot and drop
        /// index 3; above it gives Top and index 2.
        /// </summary>
        public void DragHandler(Vector2 mouse, Vector2 delta)
        {
            view.DragGhost.Move(delta);

            bool isDragHandled = false;
            onDragHandlerIndex = -1;
            for (int i = 0; i < Presenters.Count; i++)
            {
                if (Presenters[i].IsDragHandler(mouse) && !isDragHandled)
                {
                    isDragHandled = true;
                    onDragHandlerIndex = i;
                    
                    if (!IsMouseYHigherThanGroupY(mouse, Presenters[i]))
                    {
                        Presenters[i].SetDropPosition(GroupsGroupingRuleElement.eDropPosition.Bot);
                        onDragHandlerIndex = i + 1;
                    }
                    else
                    {
                        Presenters[i].SetDropPosition(GroupsGroupingRuleElement.eDropPosition.Top);
                    }
                }
                else
                {
                    Presenters[i].SetDropPosition(GroupsGroupingRuleElement.eDropPosition.None);
                }
            }
            
            scrollOnBorderComponent.OnMouseHover(mouse);
        }
        
        /// <summary>
        /// Example: with five rows, dragging index 1 to drop index 4 removes it first, which shifts
        /// the later rows up. The index drops to 3, so the row lands after the row that was at
        /// index 3.
        /// </summary>
        public void DragFinishHandler()
        {
            // With no target, the order stays the same, but the drop lines and the ghost are still
            // cleared below.
            if (onDragHandlerIndex > -1)
            {
                var draggedGroup = Presenters[draggedElementIndex];
                Presenters.RemoveAt(draggedElementIndex);
                
                if (onDragHandlerIndex > draggedElementIndex)
                    onDragHandlerIndex--;
                
                Presenters.Insert(onDragHandlerIndex, draggedGroup);
                view.ListBuilder.SetDirty();
                
                OnGroupsChanged?.Invoke();
            }
            
            foreach (var presenter in Presenters)
                presenter.SetDropPosition(GroupsGroupingRuleElement.eDropPosition.None);
            
            // Reset so the next drag starts with no target or dragged row.
            onDragHandlerIndex = -1;
            draggedElementIndex = -1;
            view.DragGhost.SetIsActive(false);
        }
        
        private bool IsMouseYHigherThanGroupY(Vector2 mouse, GroupsGroupingRulePresenter group)
        {
            return group.IsMouseYHigher(mouse);
        }
        
        /// <summary>
        /// Raises OnGroupsChanged once and no OnGroupRemoved for the released presenters.
        /// </summary>
        private void Clear()
        {
            Presenters.ForEach(p => p.Release());
            Presenters.Clear();
            OnGroupsChanged?.Invoke();
        }
    }
}
