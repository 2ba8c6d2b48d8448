/*
 * Acts as the gesture handler for dragging windows by their dragable area and dropping them on
 * snap targets, which rearranges the windows tree. DragStart finds the window under the pointer
 * and shows the phantom and border targets. Drag moves the phantom, places local targets over the
 * deepest node under the pointer and previews the snap rect. FinishDrag, also run on focus loss,
 * checks the targets at the last pointer position and inserts the window there. Init must run
 * before any gesture, and the gestures this class does not handle return false.
 */
using System.Collections.Generic;
using UnityEngine;
using ui6.windows.snap;
using ui6.windows.tree;
namespace ui6.windows
{
    public class WindowsDragHandler : MonoBehaviour, IGestureHandler
    {
        [SerializeField] RectTransform transferingWindowsHolder;
        [SerializeField] WindowDragPhantom dragPhantom;
        [SerializeField] SnapTargetGroup borderTargets;
        [SerializeField] SnapTargetGroup localTargets;
        ILayoutLogger treeLogger;
        IEnumerable<IPanel3D_UI> activeWindowsGetter;
        WindowsTree tree;
        IPanel3D_UI draggingWindow;
        WindowsNode lastTouchedNode;
        /// <summary>
        /// Kept while the pointer is over the root or a border node, so local targets stay on the
        /// last window hovered.
        /// </summary>
        WindowsNode lastTouchedSnapableNode;
        /// <summary>
        /// FinishDrag takes no position, so it uses this last converted pointer position.
        /// </summary>
        Vector2 lastMouseFrom;
        RectTransform rt => (RectTransform) transform;
        void Start()
        {
            // Losing application focus during a drag completes it as a drop at the last pointer
            // position.
            Application.focusChanged += HandleFocusChange;
            borderTargets.SetVisible(false, false);
            localTargets.SetVisible(false, false);
        }
        public void SetLogger(ILayoutLogger logger)
        {
            treeLogger = logger;
        }
        public void Init(WindowsTree tree, IEnumerable<IPanel3D_UI> activeWindows)
        {
            this.tree = tree;
            this.activeWindowsGetter = activeWindows;
        }
        void HandleFocusChange(bool isFocused)
        {
            if (!isFocused && draggingWindow != null)
            {
                FinishDrag();
            }
        }
        public bool IsDragging()
        {
            return draggingWindow != null;
        }
        public bool Hover(Vector2 mouse)
        {
            mouse = aux.UnityHelpersShared.AdoptUIToScreen(mouse);
            // During a drag the cursor stays set even off any dragable area.
            if (draggingWindow != null || CheckIsMouseOverDragable(mouse, out _))
            {
                CursorManager.SetCursor(CursorManager.CURSOR.NEED_2);
                return true;
            }
            return false;
        }
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            // The out argument writes draggingWindow directly, so a failed check leaves it null.
            if (!CheckIsMouseOverDragable(aux.UnityHelpersShared.AdoptUIToScreen(mouseFrom), out draggingWindow))
            {
                return false;
            }
            if (draggingWindow != null)
            {
                dragPhantom.HandleStartDrag(draggingWindow);
                borderTargets.SetVisible(true, true);
                // Runs one Drag step at once so the phantom and targets reflect the first delta.
                Drag(mouseFrom, delta);
            }
            return draggingWindow != null;
        }
        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            mouseFrom = aux.UnityHelpersShared.AdoptUIToScreen(mouseFrom);
            lastMouseFrom = mouseFrom;
            dragPhantom.HandleDrag(delta);
            lastTouchedNode = tree.RootNode.TryGetDeepestNodeUnderMouse(mouseFrom);
            // Over the dragged window's own node, local targets are hidden; over the root or a
            // border node, the previous snapable node stays.
            if (lastTouchedNode == draggingWindow?.Node)
            {
                lastTouchedSnapableNode = null;
            }
            else if (lastTouchedNode != tree.RootNode && !lastTouchedNode.IsBorder)
            {
                lastTouchedSnapableNode = lastTouchedNode;
            }
            if (lastTouchedSnapableNode == null)
            {
                localTargets.SetVisible(false, false);
            }
            else
            {
                // Each local target axis is offered only when the node has more than CollapsedSize
                // to give on that axis.
                bool nodeHasResourcesWidth = lastTouchedSnapableNode.GetWidthResource(true) > WindowsSpawner.CollapsedSize;
                bool nodeHasResourcesHeight = lastTouchedSnapableNode.GetHeightResource(true) > WindowsSpawner.CollapsedSize;
                localTargets.SetVisible(nodeHasResourcesWidth, nodeHasResourcesHeight);
                // Maps the node's center from world space into this rect, relative to its center,
                // to get the anchored position for the local targets.
                Vector3 localTargetsWorldPosition = lastTouchedSnapableNode.RectTransform.TransformPoint(lastTouchedSnapableNode.RectTransform.rect.center);
                Vector3 localTargetsLocalPosition = rt.InverseTransformPoint(localTargetsWorldPosition);
                Vector2 rtCenter = rt.rect.center;
                Vector3 localTargetsPosition = (Vector2) localTargetsLocalPosition - rtCenter;
                localTargets.RectTransform.anchoredPosition = localTargetsPosition;
            }
            Rect? snapPreviewRect = null;
            SnapPosition? borderHitSnap = borderTargets.CheckIfDraggedOverTarget(mouseFrom);
            SnapPosition? localHitSnap = localTargets.CheckIfDraggedOverTarget(mouseFrom);
            // Border targets take priority over local targets; with neither hit, the phantom keeps
            // the position HandleDrag gave it.
            if (borderHitSnap != null)
            {
                snapPreviewRect = SnapRectUtil.GetPreview(tree.RootNode, borderHitSnap.Value, draggingWindow.PreferredSize);
            }
            else if (localHitSnap != null)
            {
                snapPreviewRect = SnapRectUtil.GetPreview(lastTouchedSnapableNode, localHitSnap.Value, draggingWindow.PreferredSize);
            }
            if (snapPreviewRect != null)
            {
                dragPhantom.HandleSnap(snapPreviewRect.Value.position, snapPreviewRect.Value.size);
            }
        }
        public void FinishDrag()
        {
            // Both target groups are checked before they are hidden, then draggingWindow is
            // cleared, which ends IsDragging and the drag cursor.
            dragPhantom.HandleStopDrag();
            SnapPosition? borderHitSnap = borderTargets.CheckIfDraggedOverTarget(lastMouseFrom);
            SnapPosition? localHitSnap = localTargets.CheckIfDraggedOverTarget(lastMouseFrom);
            if (borderHitSnap != null)
            {
                TrySnapInsertDraggingWindow(tree.RootNode, borderHitSnap.Value);
            }
            else if (localHitSnap != null)
            {
                TrySnapInsertDraggingWindow(lastTouchedSnapableNode, localHitSnap.Value);
            }
            borderTargets.SetVisible(false, false);
            localTargets.SetVisible(false, false);
            draggingWindow = null;
        }
        /// <summary>
        /// Returns the first active window whose dragable area contains the point; windows without
        /// one are skipped.
        /// </summary>
        bool CheckIsMouseOverDragable(Vector2 mouseFrom, out IPanel3D_UI window)
        {
            foreach (IPanel3D_UI targetWindow in activeWindowsGetter)
            {
                RectTransform targetDragable = targetWindow.DragableArea;
                if (targetDragable == null)
                {
                    continue;
                }
                bool hitsTarget = aux.UnityHelpersShared.RectangleContainsScreenPoint(targetDragable, mouseFrom);
                if (hitsTarget)
                {
                    window = targetWindow;
                    return true;
                }
            }
            window = null;
            return false;
        }
        void TrySnapInsertDraggingWindow(WindowsNode targetNode, SnapPosition snap)
        {
            if (draggingWindow == null)
            {
                Debug.LogError("Cannot insert - no dragging window");
                return;
            }
            // Detaches the window first: its node loses the window, its RectTransform is parked
            // under transferingWindowsHolder and the node is removed, and only then is the snap
            // size computed and the target reworked.
            WindowsNode windowNode = draggingWindow.Node;
            treeLogger?.LogBeginSnapInsertDraggingWindow(windowNode);
            tree.TrySetWindowToNode(windowNode, null);
            draggingWindow.RectTransform.SetParent(transferingWindowsHolder, false);
            tree.RemoveNode(windowNode);
            bool needsToInsert = false;
            Vector2 snapSize = SnapRectUtil.GetSize(targetNode, snap, draggingWindow.PreferredSize);
            NodeLayout neededLayout = snap.GetCorrespondingNodeLayout();
            SnapSiblingHandling siblingHandling = snap.GetCorrespondingSnapSiblingHandling();
            // A target that cannot hold children becomes a sibling slot at its index in the
            // parent, one further for SnapLast; e.g. index 2 becomes 3. If the parent cannot take
            // the needed layout, the target is wrapped in a new layout node at that index and
            // insertion continues into it.
            if (!tree.CheckNodeSupportsChildren(targetNode))
            {
                int lastIndex = targetNode.Parent.Children.IndexOf(targetNode);
                if (siblingHandling == SnapSiblingHandling.SnapLast)
                {
                    lastIndex += 1;
                }
                bool isNeededLayoutSet = targetNode.Parent.Layout == neededLayout || tree.TrySetNodeLayout(targetNode.Parent, neededLayout);
                if (isNeededLayoutSet)
                {
                    AddSnapWindowNode(targetNode.Parent, lastIndex, snapSize);
                    needsToInsert = true;
                }
                else
                {
                    WindowsNode nodeWithParentLayout = tree.AddLayoutNodeAt(targetNode.Parent, lastIndex, neededLayout);
                    tree.TrySetParentForNode(targetNode, nodeWithParentLayout, -1);
                    targetNode = nodeWithParentLayout;
                }
            }
            if (!needsToInsert)
            {
                // Tries the layout as it is, then a direct change, then nesting the current
                // children so the node can switch.
                bool isNeededLayoutSet = targetNode.Layout == neededLayout || tree.TrySetNodeLayout(targetNode, neededLayout) || TryMutateLayoutWithChildrenKeepingCurrent(targetNode, neededLayout);
                if (isNeededLayoutSet)
                {
                    AddSnapWindowNode(targetNode, siblingHandling, snapSize);
                }
                else
                {
                    Debug.LogError("Failed to add snap window node");
                }
            }
            treeLogger?.LogEndSnapInsertDraggingWindow(draggingWindow.Node, snapSize);
        }
        /// <summary>
        /// Moves all children into a new child at index 0 that keeps the old layout, then switches
        /// this node. E.g. Horizontal{A, B} needing Vertical becomes Vertical{Horizontal{A, B}},
        /// and the new window is then added before or after it.
        /// </summary>
        bool TryMutateLayoutWithChildrenKeepingCurrent(WindowsNode targetNode, NodeLayout neededLayout)
        {
            if (tree.CheckNodeSupportsChildren(targetNode))
            {
                // Iterates over a copy because reparenting changes Children.
                List<WindowsNode> children = new List<WindowsNode>(targetNode.Children);
                WindowsNode sameLayoutChild = tree.AddLayoutNodeAt(targetNode, 0, targetNode.Layout);
                foreach (WindowsNode child in children)
                {
                    tree.TrySetParentForNode(child, sameLayoutChild, -1);
                }
                return tree.TrySetNodeLayout(targetNode, neededLayout);
            }
            else
            {
                Debug.LogError("Cannot add confronting layout node - parent does not support children");
                return false;
            }
        }
        void AddSnapWindowNode(WindowsNode parentNode, SnapSiblingHandling siblingHandling, Vector2 snapSize)
        {
            int index = GetInsertIndexForChild(parentNode, siblingHandling);
            AddSnapWindowNode(parentNode, index, snapSize);
        }
        void AddSnapWindowNode(WindowsNode parentNode, int index, Vector2 snapSize)
        {
            // Space needed is the size along the layout plus one border. A View3D child is shrunk
            // first and then the other children. If some remains unfreed, the window gets only
            // what was freed; e.g. 400 wanted with 100 unfreed gives 300, or CollapsedSize if that
            // is larger.
            float newSizeOnLayout = snapSize.GetValueAlongLayout(parentNode.Layout) + WindowsSpawner.BorderSize;
            float remainingSpaceToFree = newSizeOnLayout;
            remainingSpaceToFree = tree.TryFreeSpaceAlongLayoutByShrinkingView3DChild(parentNode, remainingSpaceToFree);
            remainingSpaceToFree = tree.TryFreeSpaceAlongLayoutByShrinkingChildren(parentNode, remainingSpaceToFree, index);
            if (remainingSpaceToFree > 0)
            {
                float freeSpace = newSizeOnLayout - remainingSpaceToFree - WindowsSpawner.BorderSize;
                if (parentNode.Layout == NodeLayout.Horizontal)
                {
                    snapSize = new Vector2(NodeExtensions.GetNodeSizeForWindow(snapSize.x, freeSpace, false), snapSize.y);
                }
                else if (parentNode.Layout == NodeLayout.Vertical)
                {
                    snapSize = new Vector2(snapSize.x, NodeExtensions.GetNodeSizeForWindow(snapSize.y, freeSpace, false));
                }
            }
            tree.AddWindowWithBorderNodesAt(parentNode, index, draggingWindow, snapSize);
        }
        /// <summary>
        /// SnapLast appends at the end; any other handling inserts at the front.
        /// </summary>
        int GetInsertIndexForChild(WindowsNode node, SnapSiblingHandling siblingHandling)
        {
            if (siblingHandling == SnapSiblingHandling.SnapLast)
            {
                return node.Children.Count;
            }
            return 0;
        }
        /// <summary>
        /// Gestures other than hover and drag are not consumed.
        /// </summary>
        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }
        public bool Click(Vector2 mouse)
        {
            return false;
        }
        public bool DoubleClick(Vector2 mouse)
        {
            return false;
        }
        public bool Press(Vector2 mouse)
        {
            return false;
        }
        public bool Wheel(Vector2 center, float value)
        {
            return false;
        }
        public bool ZoomGesture(Vector2 center, float value)
        {
            return false;
        }
    }
}
