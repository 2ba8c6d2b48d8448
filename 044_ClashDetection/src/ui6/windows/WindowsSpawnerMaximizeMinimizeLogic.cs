/*
 * Minimizes every window so the 3D view fills the root, and later restores the last set of
 * windows. The restore list lastOpenedWindowNodes is emptied whenever a window is shown or added.
 * When the last visible window is hidden, the list holds just that window.
 * HideNodesForAllOpenedWindows fills it with all visible windows and records the root and 3D view
 * sizes. ShowAllLastOpenedWindowNodes reapplies those sizes, reshows the windows without freeing
 * space, then returns the root to its current size.
 */
using System.Collections.Generic;
using ui6.windows.tree;
using UnityEngine;
using UnityEngine.Pool;

namespace ui6.windows
{
    public class WindowsSpawnerMaximizeMinimizeLogic
    {
        private readonly WindowsTree tree;

        private ILayoutLogger treeLogger;

        public WindowsSpawnerMaximizeMinimizeLogic(WindowsTree tree)
        {
            this.tree = tree;
        }

        private readonly List<WindowsNode> lastOpenedWindowNodes = new List<WindowsNode>();
        /// <summary>
        /// Used only within HideNodesForAllOpenedWindows and cleared at its end.
        /// </summary>
        private readonly Dictionary<WindowsNode, Vector2> cachedSizesOnHidingNodes = new Dictionary<WindowsNode, Vector2>();
        /// <summary>
        /// Written when minimizing all and read when restoring; both stay zero if a restore comes
        /// first.
        /// </summary>
        private Vector2 rootSizeWhenMinimizedAll = Vector2.zero;
        private Vector2 view3dSizeWhenMinimizedAll = Vector2.zero;

        public void SetLogger(ILayoutLogger treeLogger)
        {
            this.treeLogger = treeLogger;
        }

        public void HandleWindowNodeShownOrAdded(WindowsNode node)
        {
            lastOpenedWindowNodes.Clear();
        }

        /// <summary>
        /// The hidden window drops out of the restore list. If no visible window remains, the list
        /// becomes just this node, so a restore brings it back.
        /// </summary>
        public void HandleWindowNodeHiddenOrRemoved(WindowsNode node)
        {
            lastOpenedWindowNodes.Remove(node);
            if (!AnyVisibleWindowsNodes())
            {
                lastOpenedWindowNodes.Clear();
                lastOpenedWindowNodes.Add(node);
            }
        }

        public void HideNodesForAllOpenedWindows()
        {
            using PooledObject<List<WindowsNode>> _ =
                    FindAllVisibleWindowNodes(out List<WindowsNode> visibleWindowNodes);
            lastOpenedWindowNodes.Clear();
            lastOpenedWindowNodes.AddRange(visibleWindowNodes);
            Vector2 rootEstimateSize = tree.RootNode.GetEstimateSize(true);
            rootSizeWhenMinimizedAll = rootEstimateSize;
            treeLogger?.LogBeginHideNodesForAllOpenedWindowsAPI(rootEstimateSize);
            // Cache all window sizes to set it to hidden nodes for minimized windows too
            foreach (WindowsNode node in visibleWindowNodes)
            {
                // Sizes are captured before any hiding, because hiding changes the layout.
                cachedSizesOnHidingNodes[node] = node.GetEstimateSize(true);
            }

            // Hide every window force directly without restoring size of windows
            foreach (WindowsNode node in visibleWindowNodes)
            {
                tree.HideNode(node, Vector2.zero);
            }

            // Adjust parent node for 3d by hight to root
            WindowsNode view3dNode = tree.view3dNode;
            view3dSizeWhenMinimizedAll = view3dNode.GetEstimateSize(true);
            // The 3D view's former size is saved for the restore, then the view takes the root's
            // full size.
            tree.SetSizeForNode(view3dNode, rootEstimateSize);
            // Now set window sizes back
            foreach (WindowsNode node in visibleWindowNodes)
            {
                Vector2 before = node.GetEstimateSize(true);
                Vector2 cachedSize = cachedSizesOnHidingNodes[node];
                // Writes the captured sizes back onto the hidden window nodes, so the later show
                // reads them via GetEstimateSize(false).
                node.SetWidthIfNoLayout(cachedSize.x);
                node.SetHeightIfNoLayout(cachedSize.y);
                treeLogger?.LogHideNodesForAllOpenedWindowsSaveWindowSizeAPI(node, before, cachedSize);
            }

            treeLogger?.LogEndHideNodesForAllOpenedWindowsAPI();
            cachedSizesOnHidingNodes.Clear();
        }

        /// <summary>
        /// Root and 3D view return to their minimize-time sizes so the windows fit as they did
        /// then. Afterwards the root is reset to the size it has now, covering a root resized while
        /// minimized.
        /// </summary>
        public void ShowAllLastOpenedWindowNodes()
        {
            WindowsNode rootNode = tree.RootNode;
            Vector2 size = rootNode.GetEstimateSize(true);
            treeLogger?.LogBeginShowAllLastOpenedNodesAPI(size, rootSizeWhenMinimizedAll);
            tree.SetSizeForNode(rootNode, rootSizeWhenMinimizedAll);
            WindowsNode view3dNode = tree.view3dNode;
            tree.SetSizeForNode(view3dNode, view3dSizeWhenMinimizedAll);
            foreach (WindowsNode lastOpenedWindowNode in lastOpenedWindowNodes)
            {
                ShowNodeForWithoutFreeingSpace(lastOpenedWindowNode);
            }

            tree.SetSizeForNode(rootNode, size);
            treeLogger?.LogEndShowAllLastOpenedNodesAPI();
        }

        /// <summary>
        /// Same hidden-ancestor walk as the spawner's show, but no space is taken from neighbours.
        /// </summary>
        private void ShowNodeForWithoutFreeingSpace(WindowsNode node)
        {
            Vector2 requestedSize = node.GetEstimateSize(false);

            Stack<WindowsNode> nodesToShow = new Stack<WindowsNode>();
            WindowsNode invisibleNode = node;
            while (invisibleNode != null && !invisibleNode.Visible)
            {
                nodesToShow.Push(invisibleNode);
                invisibleNode = invisibleNode.Parent;
            }

            invisibleNode = nodesToShow.Pop();


            tree.TryShowNodeWithItsBorder(invisibleNode, requestedSize);
            while (nodesToShow.Count > 0)
            {
                invisibleNode = nodesToShow.Pop();
                invisibleNode.SetVisible(true);
            }

            tree.SetSizeForNode(node, requestedSize);
            treeLogger?.LogShowNodeForWithoutFreeingSpaceAPI(node, requestedSize);
        }

        private bool AnyVisibleWindowsNodes()
        {
            return AnyVisibleWindowsChildren(tree.RootNode);
        }
        
        /// <summary>
        /// Descends through visible children; a visible child that holds a window answers true.
        /// </summary>
        private bool AnyVisibleWindowsChildren(WindowsNode node)
        {
            if (node.Children.Count > 0)
            {
                foreach (WindowsNode child in node.Children)
                {
                    if (child.Visible)
                    {
                        if (child.Window != null)
                        {
                            return true;
                        }
                        return AnyVisibleWindowsChildren(child);
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// The list comes from Unity's CollectionPool. The caller disposes the returned handle, as
        /// the using above does, which returns the list to the pool, so the list must not be kept
        /// afterwards.
        /// </summary>
        private PooledObject<List<WindowsNode>> FindAllVisibleWindowNodes(out List<WindowsNode> visibleWindowNodes)
        {
            PooledObject<List<WindowsNode>> pooledObject =
                    CollectionPool<List<WindowsNode>, WindowsNode>.Get(out visibleWindowNodes);
            FindVisibleWindowChildren(tree.RootNode, ref visibleWindowNodes);
            return pooledObject;
        }

        /// <summary>
        /// Depth-first over visible nodes only. Window nodes are collected and not descended into,
        /// visible layout nodes are searched, and hidden subtrees are skipped.
        /// </summary>
        private static void FindVisibleWindowChildren(WindowsNode node, ref List<WindowsNode> visibleWindowNodes)
        {
            if (node.Children.Count > 0)
            {
                foreach (WindowsNode child in node.Children)
                {
                    if (child.Visible)
                    {
                        if (child.Window != null)
                        {
                            visibleWindowNodes.Add(child);
                        }
                        else
                        {
                            FindVisibleWindowChildren(child, ref visibleWindowNodes);
                        }
                    }
                }
            }
        }
    }
}
