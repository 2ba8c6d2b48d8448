/*
 * Routes primary-button drags to a list of drag-and-drop handlers and, when a drag ends on a
 * folder, raises OnMoveNodesRequested with the dragged nodes and that folder. A press starts the
 * DragAndDropHelper only if an active handler accepts the screen position. The helper receives
 * DragStartHandler and DragEndHandler as callbacks. The start handler lets the first handler whose
 * StartDrag succeeds fill the shared Context, and each Drag frame asks the handlers to update the
 * drop target and stroke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;

namespace documents.v2.dragNDrop
{
    public class DragNDropController : IGestureHandler2
    {
        public delegate void MoveNodesToFolderRequest(List<DocumentNode> nodes, DocumentFolderNode folder);
        public event MoveNodesToFolderRequest OnMoveNodesRequested;

        private readonly List<IDragNDropHandler> handlers = new List<IDragNDropHandler>();
        private readonly Context context = new Context();

        private readonly DragNDropView view;
        private readonly DragAndDropHelper dragAndDropHelper;
        private readonly IGetEventedProperty<bool> canMoveNodes;
        /// <summary>
        /// Checked before a press or drag start is accepted; a drag already under way isn't stopped
        /// by it, because Drag checks only the helper state.
        /// </summary>
        private bool canStartDrag => canMoveNodes.Value;

        /// <summary>
        /// The handler that last accepted a Drag call. It gets the first try on the next frame and
        /// is reset when the drag ends.
        /// </summary>
        private IDragNDropHandler lastDragHandler;

        public DragNDropController(DragNDropView view, RectTransform dropStroke, IGetEventedProperty<bool> canMoveNodes)
        {
            this.view = view;
            this.canMoveNodes = canMoveNodes;

            context.DropStroke = dropStroke;
            dragAndDropHelper = new DragAndDropHelper(DragStartHandler, DragEndHandler);
        }

        public void Tick()
        {
            dragAndDropHelper.Tick();
        }

        public void AddHandler(IDragNDropHandler handler)
        {
            handlers.Add(handler);
        }

        public bool PressPrimary(Vector2 mouse)
        {
            if (CanStartDrag(mouse.AdoptUIToScreen()))
            {
                dragAndDropHelper.OnPress(mouse);
                return true;
            }
            else
                return false;
        }

        public void PressUpPrimary() =>
            dragAndDropHelper.OnPressUp();

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            if (!canStartDrag)
                return false;

            var result = dragAndDropHelper.OnDragStart(mouseFrom);

            // This class never assigns context.DragHandler, so OnStartDragGesture runs only if
            // something that receives the context has set it.
            if (dragAndDropHelper.State == DragAndDropHelper.States.Dragging && context.DragHandler != null)
                context.DragHandler.OnStartDragGesture();

            return result;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            if (dragAndDropHelper.State != DragAndDropHelper.States.Dragging)
                return;

            var mousePosition = mouseFrom.AdoptUIToScreen();

            // The last accepting handler is asked first, then the rest in insertion order,
            // skipping the one already tried. The first that returns true becomes lastDragHandler.
            var isDragCompleted = lastDragHandler != null && lastDragHandler.IsActive && lastDragHandler.Drag(mousePosition, context);
            if (!isDragCompleted)
                foreach (var handler in handlers)
                {
                    if (lastDragHandler == handler || !handler.IsActive || !handler.Drag(mousePosition, context))
                        continue;

                    lastDragHandler = handler;
                    isDragCompleted = true;
                    break;
                }

            if (!isDragCompleted)
            {
                // No handler took this position, so the earlier drop target is cleared and the
                // stroke hidden. Releasing here moves nothing.
                context.DropTarget = null;
                context.HideDropStroke();
            }

            view.UpdateByMousePosition();
        }

        public void FinishDrag(bool canceled) =>
            dragAndDropHelper.OnFinishDrag(canceled);

        private bool CanStartDrag(Vector2 mouseScrenPos)
        {
            if (!canStartDrag)
                return false;

            foreach (var handler in handlers)
            {
                if (!handler.IsActive || !handler.CanStartDrag(mouseScrenPos))
                    continue;

                return true;
            }

            return false;
        }

        private bool DragStartHandler(Vector2 mousePosition)
        {
            context.Clear();

            // Handlers are tried in insertion order and the first whose StartDrag returns true
            // wins; the drag starts only when one does.
            var handler = GetHandler(mousePosition.AdoptUIToScreen());
            RefreshView();

            view.UpdateByMousePosition();
            // Marks the collected nodes passive, which makes IsValidDropTarget reject them during
            // their own drag.
            context.RefreshPassiveState(true);

            return handler != null;
        }

        private void DragEndHandler(bool canceled)
        {
            if (canceled == false && context.DraggedNodes.Count > 0 && context.DropTarget != null)
                OnMoveNodesRequested?.Invoke(context.DraggedNodes, context.DropTarget);

            // Subscribers received context.DraggedNodes itself, and Clear empties that same list
            // right after the event. A subscriber that keeps the nodes must copy the list.
            context.Clear();

            lastDragHandler = null;
            RefreshView();
        }

        private IDragNDropHandler GetHandler(Vector2 mousePosition)
        {
            foreach (var handler in handlers)
                if (handler.IsActive && handler.StartDrag(mousePosition, context))
                    return handler;

            return null;
        }

        private void RefreshView()
        {
            // With several nodes the first node's name and icon are shown with the total; for
            // example, three nodes show the first name and a count of 3. With no nodes the view is
            // hidden.
            if (context.DraggedNodes.Count > 1)
                view.ShowAsMulti(context.DraggedNodes[0].Name, context.DraggedNodes[0].GetSprite(), context.DraggedNodes.Count);
            else if (context.DraggedNodes.Count == 1)
                view.ShowAsSingle(context.DraggedNodes[0].Name, context.DraggedNodes[0].GetSprite());
            else
                view.Hide();
        }

        public class Context
        {
            public IDragNDropHandler DragHandler;
            public List<DocumentNode> DraggedNodes = new List<DocumentNode>();
            public RectTransform DropStroke;
            public DocumentFolderNode DropTarget;

            public void RefreshPassiveState(bool value) =>
                DraggedNodes.ForEach(n => n.SetIsPassive(value));

            public void RefreshDropStroke(Vector2 position, Vector2 size)
            {
                DropStroke.position = position;
                DropStroke.sizeDelta = size;
                DropStroke.gameObject.SetActive(true);
            }

            public void HideDropStroke() =>
                DropStroke.gameObject.SetActive(false);

            /// <summary>
            /// A node qualifies only as a non-passive folder with no selected ancestor. The check
            /// walks up Parent links until it reaches null.
            /// </summary>
            public bool IsValidDropTarget(DocumentNode node)
            {
                return node != null
                        && node.IsFolder
                        && node.IsPassive == false
                        && !isParentSelected();

                bool isParentSelected()
                {
                    var curNode = node.Parent;

                    while (curNode != null)
                    {
                        if (curNode.IsSelected)
                            return true;

                        curNode = curNode.Parent;
                    }

                    return false;
                }
            }

            public void Clear()
            {
                // Passive flags are reset before the list is cleared; in the opposite order the
                // nodes would stay passive.
                RefreshPassiveState(false);
                HideDropStroke();

                DropTarget = null;
                DraggedNodes.Clear();
                DragHandler = null;
            }
        }

        #region Empty implementations

        public bool BlockMouseDown(Vector2 mouse) => false;
        public bool Click(Vector2 mouse) => false;
        public bool RightClick(Vector2 mouse) => false;
        public bool DoubleClick(Vector2 mouse) => false;
        public bool Hover(Vector2 mouse) => false;

        public bool PanStart(Vector2 mouseFrom, Vector2 delta) => false;
        public void Pan(Vector2 mouseFrom, Vector2 delta)
        {
        }

        public void FinishPan()
        {
        }

        public bool DragStartSecondary(Vector2 mouseFrom, Vector2 delta) => false;
        public void DragSecondary(Vector2 mouseFrom, Vector2 delta)
        {
        }

        public void FinishDragSecondary(bool canceled)
        {
        }

        public bool Wheel(Vector2 center, float value) => false;
        /// <summary>
        /// Any zoom gesture cancels a pending or running drag, and the method still returns false.
        /// </summary>
        public bool ZoomGesture(Vector2 center, float value)
        {
            if (dragAndDropHelper.State != DragAndDropHelper.States.Default)
                dragAndDropHelper.Cancel();

            return false;
        }
        #endregion
    }
}
