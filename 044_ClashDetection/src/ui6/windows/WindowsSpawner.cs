/*
 * Places, shows, hides, expands and removes window nodes in a WindowsTree made of layout nodes and
 * window nodes. To make room it shrinks the 3D view node, then sibling children, then neighbours,
 * before sizing the target node. Show and add first free space along the parent's layout, then
 * across it, and fit the requested size into whatever was freed. When neighbours outside the
 * parent had to give space, they walk upward, stretching children to their layout node's cross
 * size. Show, hide, add and remove also notify the minimize/maximize helper, and every operation
 * logs through an optional logger.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using ui6.windows.tree;
using UnityEngine;
namespace ui6.windows
{
    public class WindowsSpawner : IWindowsTreeAPI
    {
        /// <summary>
        /// Added to each request along the parent layout and subtracted again from the freed
        /// result, so a border's width is reserved beside the new node.
        /// </summary>
        public static readonly float BorderSize = 8f;

        /// <summary>
        /// Minimum along-layout length. Getting less free space than this only logs an error; the
        /// node is still placed.
        /// </summary>
        public static readonly float CollapsedSize = 64f;

        private readonly WindowsTree tree;

        private readonly WindowsSpawnerMaximizeMinimizeLogic minMaxLogic;

        /// <summary>
        /// Optional; every log call is null-conditional.
        /// </summary>
        private ILayoutLogger treeLogger;

        public WindowsSpawner(WindowsTree tree)
        {
            this.tree = tree;
            minMaxLogic = new WindowsSpawnerMaximizeMinimizeLogic(tree);
        }


        [UsedImplicitly]
        public void SetLogger(ILayoutLogger logger)
        {
            treeLogger = logger;
            minMaxLogic.SetLogger(logger);
        }

        /// <summary>
        /// Pushes the window node and its hidden ancestors onto a stack, stopping at the first
        /// visible one. The node popped first is the topmost hidden one, which needs space inside
        /// its visible parent. Space is freed there and that node is shown with its border. The
        /// deeper nodes only get their visible flag restored.
        /// </summary>
        void IWindowsTreeAPI.ShowNodeFor(IPanel3D_UI window)
        {
            WindowsNode windowNode = window.Node;
            Vector2 requestedSize = windowNode.GetEstimateSize(false);
            Stack<WindowsNode> nodesToShow = new Stack<WindowsNode>();
            WindowsNode invisibleNode = windowNode;
            while (invisibleNode != null && !invisibleNode.Visible)
            {
                nodesToShow.Push(invisibleNode);
                invisibleNode = invisibleNode.Parent;
            }

            invisibleNode = nodesToShow.Pop();
            WindowsNode juniorNode = invisibleNode;
            WindowsNode parentNode = invisibleNode.Parent;
            int indexOfJunior = parentNode.Children.IndexOf(juniorNode);
            requestedSize = TryOrganizeEnoughSpaceForNodeAlongParentLayout(
                parentNode, indexOfJunior, requestedSize, out bool isChangedByShowAlongLayout);
            requestedSize = TryOrganizeEnoughSpaceForNodeAlongOppositeToParentLayout(
                parentNode, requestedSize, out bool isChangedByShowAlongOtherLayout);
            // Parents are re-stretched only when a pass had to take space from neighbours outside
            // the parent's own children.
            bool isNeedRefreshParents = isChangedByShowAlongLayout || isChangedByShowAlongOtherLayout;
            tree.TryShowNodeWithItsBorder(juniorNode, requestedSize);
            // remain nodes are hidden above and had only visibility disabled - they didn't lose size
            while (nodesToShow.Count > 0)
            {
                invisibleNode = nodesToShow.Pop();
                invisibleNode.SetVisible(true);
            }

            // The fitted size goes to the window node itself, not only to the topmost node that
            // was shown.
            tree.SetSizeForNode(windowNode, requestedSize);
            if (isNeedRefreshParents)
            {
                TryRefreshParentSizeRecursive(juniorNode.Parent);
            }

            // reopening window node may also end minimize/maximize mode
            minMaxLogic.HandleWindowNodeShownOrAdded(windowNode);
            treeLogger?.LogShowNodeAPI(windowNode, requestedSize);
        }

        /// <summary>
        /// The node's current size is passed to the tree on hiding. The helper then updates its
        /// restore list, which may become just this node.
        /// </summary>
        void IWindowsTreeAPI.HideNodeFor(IPanel3D_UI window)
        {
            WindowsNode windowNode = window.Node;
            Vector2 cachedSize = windowNode.GetEstimateSize(true);
            tree.HideNode(windowNode, cachedSize);
            minMaxLogic.HandleWindowNodeHiddenOrRemoved(windowNode);
            treeLogger?.LogHideNodeAPI(windowNode, cachedSize);
        }

        /// <summary>
        /// New windows start from their PreferredSize and are placed beside the 3D view; see
        /// GetParentForNewNode.
        /// </summary>
        void IWindowsTreeAPI.AddNodeFor(IPanel3D_UI window)
        {
            WindowsNode parentNode = GetParentForNewNode(out int insertIndex);
            Vector2 requestSize = window.PreferredSize;
            // we should fit smaller size for window not smaller that requested
            requestSize = TryOrganizeEnoughSpaceForNodeAlongParentLayout(
                parentNode, insertIndex, requestSize, out bool isNeedRefreshParents);
            requestSize = TryOrganizeEnoughSpaceForNodeAlongOppositeToParentLayout(
                parentNode, requestSize, out isNeedRefreshParents);
            tree.AddWindowWithBorderNodesAt(parentNode, insertIndex, window, requestSize);
            if (isNeedRefreshParents)
            {
                TryRefreshParentSizeRecursive(parentNode);
            }

            // adding node may require minimize/maximize mode
            minMaxLogic.HandleWindowNodeShownOrAdded(window.Node);
            treeLogger?.LogAddNodeAPI(window.Node, requestSize);
        }

        /// <summary>
        /// Any attached window is detached before the node is removed from the tree.
        /// </summary>
        void IWindowsTreeAPI.RemoveNode(WindowsNode node)
        {
            treeLogger?.LogBeginRemoveNodeAPI(node);
            if (node.Window != null)
            {
                tree.TrySetWindowToNode(node, null);
            }

            tree.RemoveNode(node);
            minMaxLogic.HandleWindowNodeHiddenOrRemoved(node);
            treeLogger?.LogEndRemoveNodeAPI();
        }

        void IWindowsTreeAPI.HideNodesForAllOpenedWindows()
        {
            minMaxLogic.HideNodesForAllOpenedWindows();
        }

        void IWindowsTreeAPI.ShowAllLastOpenedNodes()
        {
            minMaxLogic.ShowAllLastOpenedWindowNodes();
        }

        /// <summary>
        /// Never shrinks: each axis is raised to at least the current size. For example, current
        /// 300×200 with preferred 250×400 requests 300×400, so 0 width and 200 height must be
        /// freed, starting with the 3D view.
        /// </summary>
        void IWindowsTreeAPI.ExpandNode(WindowsNode node, Vector2 preferredSize)
        {
            WindowsNode parentNode = node.Parent;
            Vector2 nodeSize = node.GetEstimateSize(true);
            Vector2 requestedSize = preferredSize;
            if (requestedSize.x < nodeSize.x)
            {
                requestedSize.x = nodeSize.x;
            }

            if (requestedSize.y < nodeSize.y)
            {
                requestedSize.y = nodeSize.y;
            }

            Vector2 diff = requestedSize - nodeSize;
            float widthToFree = diff.x;
            float heightToFree = diff.y;
            widthToFree = TryFreeSpaceByNeighboursStartingWith3d(node, NodeLayout.Horizontal, widthToFree);
            heightToFree = TryFreeSpaceByNeighboursStartingWith3d(node, NodeLayout.Vertical, heightToFree);
            // Free space may be less because of borders
            if (widthToFree > 0 || heightToFree > 0)
            {
                // Leftovers are what neighbours could not give. For example, if 50 of the 200
                // height stays unfreed, the node gets 300×350.
                requestedSize -= new Vector2(widthToFree, heightToFree);
            }

            tree.SetSizeForNode(node, requestedSize);
            // Parents are always re-stretched here, since neighbours may have changed size.
            TryRefreshParentSizeRecursive(parentNode);
            treeLogger?.LogExpandNodeAPI(node, nodeSize, requestedSize);
        }

        /// <summary>
        /// Frees the requested along-layout length plus BorderSize in this order: the 3D view
        /// child, then siblings around the index, then neighbours outside the parent, which flags a
        /// parent refresh. Free length is the request minus the remainder minus the border. For
        /// example, requesting 400 needs 408; if 100 stays unfreed, 300 is free, and the size is
        /// fitted to that without inflating.
        /// </summary>
        private Vector2 TryOrganizeEnoughSpaceForNodeAlongParentLayout(
            WindowsNode parentNode, int index, Vector2 requestedSize, out bool isNeedRefreshParents)
        {
            isNeedRefreshParents = false;
            Vector2 originalRequestedSize = requestedSize;
            float allowedRequestedSize = requestedSize.GetValueAlongLayout(parentNode.Layout) + BorderSize;
            float neededSpaceToFree = allowedRequestedSize;
            neededSpaceToFree = tree.TryFreeSpaceAlongLayoutByShrinkingView3DChild(parentNode, neededSpaceToFree);
            if (neededSpaceToFree > 0)
            {
                // An index past the end is clamped to Count, so it stays a valid insertion point.
                int indexLeft = index > parentNode.Children.Count ? parentNode.Children.Count : index;
                neededSpaceToFree = tree.TryFreeSpaceAlongLayoutByShrinkingChildren(parentNode, neededSpaceToFree,
                    indexLeft);
            }

            if (neededSpaceToFree > 0)
            {
                isNeedRefreshParents = true;
                neededSpaceToFree = TryFreeSpaceByNeighboursAndLayout(parentNode, neededSpaceToFree,
                    parentNode.Layout);
            }

            float estimatedFreeSpaceAlongLayout = allowedRequestedSize - neededSpaceToFree - BorderSize;
            if (estimatedFreeSpaceAlongLayout < CollapsedSize)
            {
                Debug.LogError("Unable to free minimum collapsed space for node");
            }

            return TryFitSizeIntoFreeSpaceAlongLayout(originalRequestedSize, parentNode.Layout,
                estimatedFreeSpaceAlongLayout, false);
        }

        /// <summary>
        /// Handles the cross axis. At the root, the request is fitted, inflation allowed, to the
        /// parent's current cross size. Otherwise only the excess over that size is freed from the
        /// parent's neighbours. For example, a parent 500 across with a request of 600 needs 100;
        /// if 30 stays unfreed, the fit uses 570.
        /// </summary>
        private Vector2 TryOrganizeEnoughSpaceForNodeAlongOppositeToParentLayout(
            WindowsNode parentNode, Vector2 requestedSize, out bool isNeedRefreshParents)
        {
            isNeedRefreshParents = false;
            Vector2 originalRequestedSize = requestedSize;
            NodeLayout oppositeOfParentLayout = parentNode.Layout.GetOpposite();
            float estimatedParentSizeAlongOppositeToParentLayout =
                parentNode.GetEstimateSize(true).GetValueAlongLayout(oppositeOfParentLayout);
            WindowsNode grandParent = parentNode.Parent;
            if (grandParent == null)
            {
                requestedSize = TryFitSizeIntoFreeSpaceAlongLayout(requestedSize, oppositeOfParentLayout,
                    estimatedParentSizeAlongOppositeToParentLayout, true);
            }
            else
            {
                float allowedParentRequestedSize =
                    requestedSize.GetValueAlongLayout(oppositeOfParentLayout);
                float neededSpaceToFree = allowedParentRequestedSize - estimatedParentSizeAlongOppositeToParentLayout;
                if (neededSpaceToFree > 0)
                {
                    isNeedRefreshParents = true;
                    neededSpaceToFree = TryFreeSpaceByNeighboursStartingWith3d(parentNode, grandParent.Layout,
                        neededSpaceToFree);
                }

                float estimatedFreeSpaceAlongOppositeToParentLayout = allowedParentRequestedSize - neededSpaceToFree;
                requestedSize = TryFitSizeIntoFreeSpaceAlongLayout(requestedSize, grandParent.Layout,
                    estimatedFreeSpaceAlongOppositeToParentLayout, true);
            }

            return requestedSize;
        }

        /// <summary>
        /// Shrinks the 3D view neighbour along the layout first, never below its resource. Then it
        /// tries the rest on the node's own neighbours, and returns what is still unfreed.
        /// </summary>
        private float TryFreeSpaceByNeighboursStartingWith3d(
            WindowsNode node, NodeLayout layout, float spaceToFree)
        {
            WindowsNode neighbourOfBorderNode =
                tree.TryFind3dNeighbourBySpecificLayout(node, layout, out bool isLeftOrTop);
            if (neighbourOfBorderNode != null)
            {
                float requestedSize = neighbourOfBorderNode.GetSpaceAlongLayout(layout, true);
                float resourceOfSiblingNode = neighbourOfBorderNode.GetResourceAlongLayout(layout, true);
                // after resize requestedSize mustn't be below resource of neighbour
                float remainingSpace =
                    NodeExtensions.GetRemainingSpace(requestedSize, resourceOfSiblingNode, spaceToFree);
                if (layout == NodeLayout.Horizontal)
                {
                    tree.SetWidthForNode(neighbourOfBorderNode, remainingSpace, isLeftOrTop);
                }
                else if (layout == NodeLayout.Vertical)
                {
                    tree.SetHeightForNode(neighbourOfBorderNode, remainingSpace, isLeftOrTop);
                }

                // Reduces the need only by what the neighbour actually gave up.
                spaceToFree -= requestedSize - remainingSpace;
            }

            return TryFreeSpaceByNeighboursAndLayout(node, spaceToFree, layout);
        }

        private float TryFreeSpaceByNeighboursAndLayout(
            WindowsNode node, float spaceToFree, NodeLayout layout)
        {
            // Right goes before left and top before bottom. Each call receives what the previous
            // one left unfreed; NodeLayout.None frees nothing.
            if (layout == NodeLayout.Horizontal)
            {
                spaceToFree = tree.TryFreeSpaceUsingNeighbours(node, spaceToFree, Border.Right);
                spaceToFree = tree.TryFreeSpaceUsingNeighbours(node, spaceToFree, Border.Left);
            }
            else if (layout == NodeLayout.Vertical)
            {
                spaceToFree = tree.TryFreeSpaceUsingNeighbours(node, spaceToFree, Border.Top);
                spaceToFree = tree.TryFreeSpaceUsingNeighbours(node, spaceToFree, Border.Bottom);
            }

            return spaceToFree;
        }

        /// <summary>
        /// Only the component along the layout is refitted; NodeLayout.None returns the size
        /// unchanged.
        /// </summary>
        private static Vector2 TryFitSizeIntoFreeSpaceAlongLayout(
            Vector2 size, NodeLayout layout, float freeSpace, bool allowInflate)
        {
            if (layout == NodeLayout.Horizontal)
            {
                size = new Vector2(NodeExtensions.GetNodeSizeForWindow(size.x, freeSpace, allowInflate), size.y);
            }
            else if (layout == NodeLayout.Vertical)
            {
                size = new Vector2(size.x, NodeExtensions.GetNodeSizeForWindow(size.y, freeSpace, allowInflate));
            }

            return size;
        }

        /// <summary>
        /// New nodes share the 3D view's parent at its index. A vertical parent instead gets a new
        /// horizontal layout node in the 3D view's place, and the 3D view moves into it. The insert
        /// index becomes 0, so the window goes ahead of the 3D view in that row.
        /// </summary>
        private WindowsNode GetParentForNewNode(out int insertIndex)
        {
            WindowsNode view3dParent = tree.view3dNode.Parent;
            // we should full remove 3d window from vertical layout (place it inside horizontal layout)
            insertIndex = view3dParent.Children.IndexOf(tree.view3dNode);
            if (view3dParent.Layout == NodeLayout.Vertical)
            {
                WindowsNode newlyCreated =
                    tree.AddLayoutNodeAt(view3dParent, insertIndex, NodeLayout.Horizontal);
                tree.TrySetParentForNode(tree.view3dNode, newlyCreated, -1);
                view3dParent = newlyCreated;
                insertIndex = 0;
            }

            return view3dParent;
        }

        /// <summary>
        /// In a vertical node each narrower child is widened to the node's width, and in a
        /// horizontal node each shorter child is made as tall. This repeats upward, stopping below
        /// the root.
        /// </summary>
        private void TryRefreshParentSizeRecursive(WindowsNode node)
        {
            Vector2 estimateSize = node.GetEstimateSize(true);
            if (node.Layout == NodeLayout.Vertical)
            {
                float maxWidth = estimateSize.x;
                foreach (WindowsNode child in node.Children)
                {
                    if (child.GetEstimateSize(true).x < maxWidth)
                    {
                        tree.SetWidthForNode(child, maxWidth, false);
                    }
                }
            }
            else if (node.Layout == NodeLayout.Horizontal)
            {
                float maxHeight = estimateSize.y;
                foreach (WindowsNode child in node.Children)
                {
                    if (child.GetEstimateSize(true).y < maxHeight)
                    {
                        tree.SetHeightForNode(child, maxHeight, false);
                    }
                }
            }


            if (node.Parent != null && node.Parent != tree.RootNode)
            {
                TryRefreshParentSizeRecursive(node.Parent);
            }
        }
    }
}
