/*
 * Maintains a tree of WindowsNode objects that lays out UI windows, thin border nodes and one 3D
 * view node inside the rect of rootHolder. Saving walks the tree depth-first into NodeData.
 * Loading rebuilds nodes from NodeData and hands back requests so the caller can attach the actual
 * windows. Sizing pushes a requested width or height down the tree: across a node's layout every
 * visible child gets the same value, while along it the difference goes to one child (preferring
 * the branch holding the 3D node) or is taken back by shrinking children. Hiding or removing a
 * node gives its space to a nearby sibling, drops an adjacent border, and collapses parents left
 * with one or no children; view3dNode is shared state that loading may replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ralveto.db;
using NodeData = ui6.windows.tree.serialization.NodeData;

namespace ui6.windows.tree
{
    public class WindowsTree : MonoBehaviour
    {
        /// <summary>
        /// Its rect size is what RefreshRootSize applies to the root node.
        /// </summary>
        [SerializeField] private RectTransform rootHolder;
        [SerializeField] private WindowsNode rootNode;
        /// <summary>
        /// Compared by reference throughout, and reassigned during loading when a saved leaf has no
        /// window id and is not a border.
        /// </summary>
        [SerializeField] public WindowsNode view3dNode;
        /// <summary>
        /// Every new node, whether layout, window or border, is an instance of this prefab created
        /// in AddNodeAt.
        /// </summary>
        [SerializeField] private WindowsNode emptyNodePrefab;
        [SerializeField] private NodeBorderView borderViewPrefab;

        /// <summary>
        /// Optional; the null-conditional calls mean node add and remove tracking is simply skipped
        /// until SetLogger is called.
        /// </summary>
        private ILayoutLogger treeLogger;

        /// <summary>
        /// Raised when the 3D node is resized through SetWidthForNode or SetHeightForNode, or when
        /// ApplyDataFromSave replaces it with another node.
        /// </summary>
        public event Action OnView3dSizeChanged;

        public WindowsNode RootNode => rootNode;

        /// <summary>
        /// Appends the 3D node under the root and makes the root horizontal, giving the starting
        /// layout before any save data is applied.
        /// </summary>
        private void Start()
        {
            view3dNode.SetParent(rootNode, -1);
            rootNode.SetLayout(NodeLayout.Horizontal);
        }

        public void SetLogger(ILayoutLogger logger)
        {
            this.treeLogger = logger;
        }
        
        /// <summary>
        /// Loading only records these; the caller is expected to put the window with this id into
        /// node and use the saved visibility.
        /// </summary>
        public struct ApplyWindowToNodeRequest
        {
            public WindowId id;
            public bool visible;
            public WindowsNode node;
        }
        
        public List<ApplyWindowToNodeRequest> ApplyDataFromSave(NodeData rootNodeData)
        {
            // Kept so the method can tell afterwards whether a saved leaf swapped in a new 3D
            // node.
            var oldView3DNode = view3dNode;
            var applyWindowRequests = new List<ApplyWindowToNodeRequest>();
            
            ApplyDataToNodeRecursive(rootNode, rootNodeData, ref applyWindowRequests);
            
            // just in case
            if (!view3dNode.Visible)
            {
                Debug.LogError("WindowsTree: Weird save data - 3D node not visible");
                // Safety net: the 3D node is shown again at its current estimated size, and a
                // border is added beside it when a visible non-border sibling needs one.
                TryShowNodeWithItsBorder(view3dNode, view3dNode.GetEstimateSize(false));
            }
            
            // Listeners hear about the swap only when a different node became the 3D node, not
            // when the original one was kept.
            if (view3dNode != oldView3DNode)
            {
                OnView3dSizeChanged?.Invoke();
            }

            return applyWindowRequests;
        }

        /// <summary>
        /// Handles three cases: a node with a layout gets one new child per saved child and
        /// recurses into each; a node with a layout but null children is destroyed; a leaf becomes
        /// a border, the new 3D node, or a pending window request. Size and visibility are applied
        /// last so that SetSizeForNode can spread the saved size over the children just created.
        /// </summary>
        private void ApplyDataToNodeRecursive(WindowsNode node, NodeData nodeData,
            ref List<ApplyWindowToNodeRequest> applyWindowRequests)
        {
            if (nodeData.layout != NodeLayout.NONE)
            {
                if (nodeData.children != null)
                {
                    // The boolean result is ignored; if the node cannot hold children, its layout
                    // stays unchanged and the children are still added.
                    TrySetNodeLayout(node, nodeData.layout);

                    for (var childIndex = 0; childIndex < nodeData.children.Count; childIndex++)
                    {
                        NodeData childData = nodeData.children[childIndex];
                        
                        // Each child is created at its saved index, so sibling order matches the
                        // saved list.
                        WindowsNode childNode = AddNodeAt(node, childIndex);
                        
                        ApplyDataToNodeRecursive(childNode, childData, ref applyWindowRequests);
                    }
                }
                else
                {
                    Debug.LogError("Cannot apply node data - has layout but no children");
                    // Returning here skips the size and visibility steps for a node that has just
                    // been detached and destroyed.
                    RemoveNodeInternal(node);
                    return;
                }
            }
            else
            {
                if (nodeData.isBorder)
                {
                    NodeBorderView borderView = Instantiate(borderViewPrefab);
                    node.SetAsBorder(borderView);
                }
                else
                {
                    if (nodeData.windowId == WindowId.NONE)
                    {
                        // Each such leaf replaces the current 3D node, destroying it, so when
                        // several saved leaves qualify the last one visited ends up as view3dNode.
                        RemoveNodeInternal(view3dNode);
                        view3dNode = node;
                    }
                    else
                    {
                        applyWindowRequests.Add(new ApplyWindowToNodeRequest() { id = nodeData.windowId, node = node, visible = nodeData.visible});
                    }
                }
            }

            // size - set if possible
            SetSizeForNode(node, new Vector2(nodeData.sizeX, nodeData.sizeY));

            // visibility - set if possible
            node.SetVisible(nodeData.visible);
        }

        public NodeData GetDataForSave()
        {           
            return GetNodeDataForSave(rootNode);
        }

        /// <summary>
        /// Recursive depth-first snapshot. children stays null for a node with no children, which
        /// loading treats as a leaf. Sizes are truncated to int, for example 120.7 by 45.2 is saved
        /// as 120 by 45. The 3D node is always saved as visible so it comes back shown.
        /// </summary>
        public NodeData GetNodeDataForSave(WindowsNode node)
        {
            Vector2 estimateSize = node.GetEstimateSize(false);

            List<NodeData> children = null;
            
            if (node.Children.Count > 0)
            {
                children = new List<NodeData>();
                foreach (var child in node.Children)
                {
                    NodeData childData = GetNodeDataForSave(child);
                    children.Add(childData);
                }
            }

            NodeData nodeData = new NodeData
            {
                children = children,
                sizeX = (int)estimateSize.x,
                sizeY = (int)estimateSize.y,
                layout = node.Layout,
                visible = node == view3dNode || node.Visible,
                windowId = node.Window != null ? node.Window.Id : WindowId.NONE,
                isBorder = node.IsBorder
            };

            return nodeData;
        }

        public void RefreshRootSize()
        {
            // The root then passes the size down through SetSizeForNode, so every visible
            // descendant is resized to fit.
            Vector2 rootHolderSize = rootHolder.rect.size;
            
            SetSizeForNode(rootNode, rootHolderSize);
        }

        //
        // node creation
        //

        public void AddWindowWithBorderNodesAt(WindowsNode parentNode, int windowNodeIndex, IPanel3D_UI window, Vector2 windowNodeSize)
        {
            // Creates the window node at the index, then adds at most one border next to it, sized
            // from the same windowNodeSize.
            WindowsNode windowNode = AddWindowNodeAt(parentNode, windowNodeIndex, window, windowNodeSize);

            TryAddBorderNodeFor(windowNode, windowNodeSize);
        }

        public void TryShowNodeWithItsBorder(WindowsNode node, Vector2 size)
        {
            // Visibility is set first because the border check only looks at visible siblings.
            node.SetVisible(true);
            
            TryAddBorderNodeFor(node, size);
        }

        /// <summary>
        /// Adds a border only between the node and a visible neighbour that is not already a
        /// border. The before side is checked first; the after side only when no border was chosen
        /// before it. Example: children [A, X, B], all visible windows, X at index 1: the previous
        /// sibling A is not a border, so a border goes in at index 1, giving [A, border, X, B]. No
        /// second border is added after X in this call.
        /// </summary>
        private WindowsNode TryAddBorderNodeFor(WindowsNode node, Vector2 nodeSize)
        {
            WindowsNode parentNode = node.Parent;
            int nodeIndex = parentNode.Children.IndexOf(node);
            
            CheckNodeShouldHaveBorders(parentNode, nodeIndex,
                out bool shouldHaveBorderBeforeWindow,
                out bool shouldHaveBorderAfterWindow);

            int borderNodeIndex = -1;
            if (shouldHaveBorderBeforeWindow)
            {
                WindowsNode prevVisibleSibling = TryGetPrevVisibleSibling(node);
                if (prevVisibleSibling != null && !prevVisibleSibling.IsBorder)
                {
                    // Inserting at the node's own index pushes the node one place right, so the
                    // border lands before it.
                    borderNodeIndex = nodeIndex;
                }
            }

            if (shouldHaveBorderAfterWindow && borderNodeIndex < 0)
            {
                WindowsNode nextVisibleSibling = TryGetNextVisibleSibling(node);
                if (nextVisibleSibling != null && !nextVisibleSibling.IsBorder)
                {
                    // Index after the node, so the border sits between it and the next sibling.
                    borderNodeIndex = nodeIndex + 1;
                }
            }

            if (borderNodeIndex >= 0)
            {
                // Returns the new border node, or null below when neither side qualified.
                return AddBorderNodeAt(parentNode, borderNodeIndex, nodeSize);
            }

            return null;
        }

        public WindowsNode AddLayoutNodeAt(WindowsNode parentNode, int index, NodeLayout layout)
        {
            WindowsNode newNode = AddNodeAt(parentNode, index);

            newNode.SetLayout(layout);

            return newNode;
        }

        /// <summary>
        /// The border's size is derived from the related window size and WindowsSpawner.BorderSize
        /// through SetValueAlongLayout, using the parent's layout. The size is applied before the
        /// border view is attached.
        /// </summary>
        private WindowsNode AddBorderNodeAt(WindowsNode parentNode, int index, Vector2 relatedWindowSize)
        {
            WindowsNode newNode = AddNodeAt(parentNode, index);

            Vector2 borderSize = relatedWindowSize.SetValueAlongLayout(parentNode.Layout, WindowsSpawner.BorderSize);
            SetSizeForNode(newNode, borderSize);

            NodeBorderView borderView = Instantiate(borderViewPrefab);
            newNode.SetAsBorder(borderView);

            return newNode;
        }
        
        /// <summary>
        /// Links both ways: the node holds the window and the window's Node points back at the
        /// node.
        /// </summary>
        private WindowsNode AddWindowNodeAt(WindowsNode parentNode, int index, IPanel3D_UI window, Vector2 size)
        {
            WindowsNode newNode = AddNodeAt(parentNode, index);

            SetSizeForNode(newNode, size);
            
            newNode.SetWindow(window);
            window.Node = newNode;
            
            return newNode;
        }

        private WindowsNode AddNodeAt(WindowsNode parentNode, int index)
        {
            // Every creation path in this class goes through here, so the logger sees each new
            // node.
            WindowsNode newNode = Instantiate(emptyNodePrefab);
            newNode.SetParent(parentNode, index);

            treeLogger?.TrackNodeAdded(newNode);
            
            return newNode;
        }
        
        // 
        // node removing
        //
        private void RemoveNodeInternal(WindowsNode node)
        {
            // The node is detached before Destroy so that the parent's Children no longer lists it
            // for the steps that follow. No space is handed to siblings here; callers that need
            // that use RemoveNodeWithSize.
            treeLogger?.TrackNodeRemoved(node);
            
            node.SetParent(null);
            
            Destroy(node.gameObject);
        }
        
        public void RemoveNode(WindowsNode node)
        {
            // The node's current size is the space later given back to a sibling.
            Vector2 size = node.GetEstimateSize();
            RemoveNodeWithSizeAndBorder(node, size);
        }
        
        /// <summary>
        /// Hides rather than destroys, so the node stays in the tree and can be shown again.
        /// </summary>
        public void HideNode(WindowsNode node, Vector2 freeSpace)
        {
            if (node == view3dNode)
            {
                Debug.LogError("WindowsTree: weird hide 3D node - should never happen");
            }
            
            // remove border too
            WindowsNode borderToRemove = TryGetBorderToRemoveWith(node);
            
            // prepare to remove node
            WindowsNode parentNode = node.Parent;
            int removedNodeIndex = parentNode.Children.IndexOf(node);
            
            int lastChildIndex = parentNode.Children.Count - 1;
            // Fallback is the next sibling, or the previous one when the node is last. For
            // example, with three children, hiding index 2 gives 1 and hiding index 0 gives 1.
            int fallbackNodeToExpandIndex = removedNodeIndex;
            if (removedNodeIndex == lastChildIndex)
            {
                fallbackNodeToExpandIndex--;
            }
            else
            {
                fallbackNodeToExpandIndex++;
            }
            
            // hide node
            node.SetVisible(false);

            // refresh parent node
            if (parentNode.GetVisibleChildrenCount() == 0)
            {
                // all children hidden, hide parent node too
                HideNode(parentNode, freeSpace);
            }
            else
            {
                // try to expand the expected child node with free space 
                WindowsNode nodeToExpand = GetChildToExpandInSpaceOfRemoved(parentNode, fallbackNodeToExpandIndex);
                // Only the chosen child grows, and only along the parent's layout; the other
                // dimension is left as it is.
                ExpandSideAlongParentLayout(nodeToExpand, freeSpace);
            }
            
            // remove border last
            if (borderToRemove != null)
            {
                // The border's own size then goes to a sibling through the normal removal path.
                RemoveNodeWithSize(borderToRemove, borderToRemove.GetEstimateSize());
            }
        }

        private void RemoveNodeWithSizeAndBorder(WindowsNode node, Vector2 size)
        {
            // Must be found before removal, because the sibling search walks node.Parent.Children,
            // which the node leaves once it is detached.
            WindowsNode borderToRemove = TryGetBorderToRemoveWith(node);

            RemoveNodeWithSize(node, size);
            
            if (borderToRemove != null)
            {
                size = borderToRemove.GetEstimateSize();
                RemoveNodeWithSize(borderToRemove, size);
            }
        }
        
        private void RemoveNodeWithSize(WindowsNode node, Vector2 size)
        {
            WindowsNode parentNode = node.Parent;
            // Index captured before detaching so that the parent refresh knows where the gap was.
            int removedNodeIndex = parentNode.Children.IndexOf(node);
            
            RemoveNodeInternal(node);
            
            RefreshNodeAfterChildRemoved(parentNode, removedNodeIndex, size);

        }

        /// <summary>
        /// Cases are checked in order. A parent left empty removes itself, and does so through the
        /// same path, so the removal can cascade upward with the same freeSpace. A parent left with
        /// one child is restructured. A parent with only hidden children is hidden. Otherwise a
        /// child near the gap grows into it. The freeSpace passed up is the removed child's size,
        /// not the parent's own size.
        /// </summary>
        private void RefreshNodeAfterChildRemoved(WindowsNode node, int removedChildIndex, Vector2 freeSpace)
        {
            if (node.Children.Count == 0)
            {
                node.SetVisible(true);
                RemoveNodeWithSizeAndBorder(node, freeSpace);
                return;
            }

            if (node.Children.Count == 1)
            {
                RestructureSingleChildNode(node, freeSpace);
                return;
            }

            if (node.GetVisibleChildrenCount() == 0)
            {
                HideNode(node, freeSpace);
                return;
            }
            
            // try to expand the expected child node with free space 
            WindowsNode fallbackNodeToExpand = GetChildToExpandInSpaceOfRemoved(node, removedChildIndex);
            ExpandSideAlongParentLayout(fallbackNodeToExpand, freeSpace);
        }

        /// <summary>
        /// The root is never removed, so it gets its own path; any other single-child node is
        /// collapsed into its parent.
        /// </summary>
        private void RestructureSingleChildNode(WindowsNode node, Vector2 freeSpace)
        {
            var isRoot = node == RootNode;
            if (isRoot)
            {
                // special case for root node
                RestructureSingleChildRootNode(freeSpace);
                return;
            }
            
            // set visible to match child visibility
            node.SetVisible(node.Children[0].Visible);
            
            RemoveExcessiveIntermediateNodesForSingleChildNode(node, freeSpace);
        }

        /// <summary>
        /// If the only child is a layout node, its children are lifted into the root and the root
        /// takes on its layout. The emptied node is destroyed, then the root is grown along its old
        /// layout. Example: root Horizontal [V[A, B]] becomes root Vertical [A, B]. A leaf only
        /// child just grows along the root's current layout.
        /// </summary>
        private void RestructureSingleChildRootNode(Vector2 freeSpace)
        {
            WindowsNode rootNode = RootNode;
            WindowsNode onlyChild = rootNode.Children[0];
            NodeLayout oldLayout = rootNode.Layout;

            if (onlyChild.Children.Count > 0)
            {
                // move child out and set parent to root
                List<WindowsNode> children = new List<WindowsNode>(onlyChild.Children);
                foreach (var child in children)
                {
                    child.SetParent(rootNode, -1);
                }
                
                // set new layout
                rootNode.SetLayout(onlyChild.Layout);

                // remove parent node
                RemoveNodeInternal(onlyChild);

                ExpandSideAlongLayout(rootNode, oldLayout, freeSpace);
            }
            else
            {
                // only one child - it has to expand root in old layout
                ExpandSideAlongParentLayout(onlyChild, freeSpace);
            }
        }

        /// <summary>
        /// Replaces a single-child node in its parent, either with that child or, when the child
        /// has children and the same layout as the grandparent, directly with the grandchildren.
        /// Example: P Horizontal [X, N Vertical [C Horizontal [C1, C2]]] becomes P [X, C1, C2].
        /// Each moved grandchild is expanded by the full freeSpace along N's layout, not by a share
        /// of it.
        /// </summary>
        private void RemoveExcessiveIntermediateNodesForSingleChildNode(WindowsNode node, Vector2 freeSpace)
        {
            WindowsNode onlyChild = node.Children[0];
            NodeLayout nodeLayout = node.Layout;
            WindowsNode parentNode = node.Parent;
            int nodeIndexInParent = parentNode.Children.IndexOf(node);
            
            // redundant nested cases
            // - A1(HORIZONTAL)[B1(HORIZONTAL)[C1, C2, ...], ...]
            // - A1(VERTICAL)[B1(VERTICAL)[C1, C2, ...], ...]

            if (onlyChild.Layout == parentNode.Layout &&
                onlyChild.Children.Count > 0)
            {
                // Walking backwards and inserting each child at nodeIndexInParent keeps the
                // original order. For example, C2 goes to index k, then C1 to k, leaving C1, C2
                // ahead of N.
                for (int i = onlyChild.Children.Count - 1; i >= 0; i--)  
                {
                    WindowsNode child = onlyChild.Children[i];
                    child.SetParent(parentNode, nodeIndexInParent);
                    ExpandSideAlongLayout(child, nodeLayout, freeSpace);
                }

                if (onlyChild.Visible)
                {
                    // Both emptied wrappers are destroyed directly, without any space being
                    // redistributed.
                    RemoveNodeInternal(onlyChild);
                    RemoveNodeInternal(node);
                }
                else
                {
                    // Removing onlyChild leaves the node with no children, so the refresh removes
                    // the node too and passes freeSpace up to its parent.
                    RemoveNodeWithSize(onlyChild, freeSpace);
                }
            }
            else
            {
                // The child takes the node's place in the grandparent, just before the node, which
                // still sits in the tree until it is removed below.
                onlyChild.SetParent(parentNode, nodeIndexInParent);
                
                if (onlyChild.Visible)
                {
                    RemoveNodeInternal(node);
                }
                else
                {
                    // A hidden child means its space is handed back through the border-aware
                    // removal path instead of being kept by the child.
                    RemoveNodeWithSizeAndBorder(node, freeSpace);
                }
                
                // Uses the removed node's layout explicitly, not the layout of the child's new
                // parent.
                ExpandSideAlongLayout(onlyChild, nodeLayout, freeSpace);
            }
        }

        /// <summary>
        /// Borders never take another border with them. The previous visible sibling is preferred
        /// when it is a border, otherwise the next one, so at most one border is returned.
        /// </summary>
        private WindowsNode TryGetBorderToRemoveWith(WindowsNode removingNode)
        {
            if (removingNode.IsBorder)
                return null;

            WindowsNode result = null;
            WindowsNode prevVisibleSibling = TryGetPrevVisibleSibling(removingNode);
            if (prevVisibleSibling != null && prevVisibleSibling.IsBorder)
            {
                result = prevVisibleSibling;
            }

            if (result == null)
            {
                WindowsNode nextVisibleSibling = TryGetNextVisibleSibling(removingNode);
                if (nextVisibleSibling != null && nextVisibleSibling.IsBorder)
                {
                    result = nextVisibleSibling;
                }
            }

            return result;
        }
        
        //
        // node traveling
        //
        
        public WindowsNode TryGetPrevVisibleSibling(WindowsNode node, bool skipBorders = false)
        {
            // Scans from the first child up to the node, keeping the last match, so the result is
            // the nearest qualifying sibling before the node. Returns null when the node is first
            // or nothing before it qualifies; skipBorders passes over borders.
            WindowsNode other = null;

            foreach (var child in node.Parent.Children)
            {
                if (child == node)
                {
                    break;
                }
                
                if (child.Visible)
                {
                    if (!skipBorders || !child.IsBorder)
                    {
                        other = child;
                    }
                }
            }

            return other;
        }

        public WindowsNode TryGetNextVisibleSibling(WindowsNode node,  bool skipBorders = false)
        {
            // Returns the first qualifying child after the node, or null when none follows.
            WindowsNode other = null;
            
            bool foundNode = false;
            
            foreach (var child in node.Parent.Children)
            {
                if (foundNode)
                {
                    if (child.Visible && (!skipBorders || !child.IsBorder))
                    {
                        other = child;
                        break;
                    }
                    continue;
                }

                if (child == node)
                {
                    foundNode = true;
                }
            }
            
            return other;
        }

        //
        // node sizing / layout
        //
        
        public void SetSizeForNode(WindowsNode node, Vector2 size)
        {
            // Width is applied before height; each call recurses through the subtree on its own.
            SetWidthForNode(node, size.x);
            SetHeightForNode(node, size.y);
        }

        /// <summary>
        /// Across a vertical layout every visible child gets the same width. Along any other layout
        /// only the difference from the current estimated width is applied: growth goes to one
        /// child, and shrinking is taken first from the 3D branch, then from the children in order.
        /// Leaves set the width directly and notify their window. Example: node at 800 asked for
        /// 1000 gives changedWidth 200, so a 3D-branch child at 500 is set to 700.
        /// </summary>
        public void SetWidthForNode(WindowsNode node, float width, bool changeFromLeft = false)
        {
            List<WindowsNode> children = node.Children;
            var hasChildren = children.Count > 0;
            
            if (hasChildren)
            {
                if (node.Layout == NodeLayout.Vertical)
                {
                    // ask same width for all children (vertically fixed direction)
                    foreach (var child in children)
                    {
                        if (child.Visible)
                        {
                            SetWidthForNode(child, width, changeFromLeft);
                        }
                    }
                }
                else
                {
                    // Also reached by a node with no layout that has children.
                    Vector2 estimateSize = node.GetEstimateSize();

                    // horizontal (or no layout - then only one element then)
                    float changedWidth = width - estimateSize.x;

                    if (changedWidth > 0)
                    {
                        // need add more width - add it to any valid child
                        WindowsNode childToExpand = GetChildToExpandBySetSize(node, changeFromLeft);
                        
                        if (childToExpand != null)
                        {
                            Vector2 childWidth = childToExpand.GetEstimateSize();
                            SetWidthForNode(childToExpand, childWidth.x + changedWidth, changeFromLeft);
                        }
                    }
                    else if (changedWidth < 0)
                    {
                        // need free some width - prioritize view3d node, then try to free every node
  
                        var spaceToFree = -changedWidth;
                        spaceToFree = TryFreeSpaceAlongLayoutByShrinkingView3DChild(node, spaceToFree);
                        // changeFromLeft starts at index 0 and walks forward; otherwise Count is
                        // passed, which walks from the last child backwards. The 3D branch is
                        // offered again in this second pass if space is still owed.
                        spaceToFree = TryFreeSpaceAlongLayoutByShrinkingChildren(node, spaceToFree, changeFromLeft ? 0 : children.Count);

                        if (spaceToFree > 0)
                        {
                            // Children could not give up enough, so the node ends up wider than
                            // requested.
                            Debug.LogErrorFormat("Failed to free enough width in {0}", node);
                        }
                    }
                }
            }
            else
            {
                node.SetWidthIfNoLayout(width);
                node.Window?.HandleNodeSizeChanged(node.GetEstimateSize());
            }

            if (node == view3dNode)
            {
                // Fires on every call for the 3D node, even when its size did not change.
                OnView3dSizeChanged?.Invoke();
            }
        }

        /// <summary>
        /// Mirror of SetWidthForNode with the roles of Horizontal and Vertical swapped;
        /// changeFromTop picks which end grows or shrinks first.
        /// </summary>
        public void SetHeightForNode(WindowsNode node, float height, bool changeFromTop = false)
        {
            List<WindowsNode> children = node.Children;
            var hasChildren = children.Count > 0;
            if (hasChildren)
            {
                if (node.Layout == NodeLayout.Horizontal)
                {
                    // ask same height for all children (horizontally fixed direction)
                    foreach (var child in children)
                    {
                        if (child.Visible)
                        {
                            SetHeightForNode(child, height, changeFromTop);
                        }
                    }
                }
                else
                {
                    Vector2 estimateSize = node.GetEstimateSize();
                    
                    // vertical layout
                    float changedHeight = height - estimateSize.y;

                    if (changedHeight > 0)
                    {
                        // need add more height - add it to any valid child                        
                        WindowsNode childToExpand = GetChildToExpandBySetSize(node, changeFromTop);
                        
                        if (childToExpand != null)
                        {
                            Vector2 childWidth = childToExpand.GetEstimateSize();
                            SetHeightForNode(childToExpand, childWidth.y + changedHeight, changeFromTop);
                        }
                    }
                    else if (changedHeight < 0)
                    {
                        // need free some height - prioritize view3d node, then try to free every node

                        var spaceToFree = -changedHeight;
                        spaceToFree = TryFreeSpaceAlongLayoutByShrinkingView3DChild(node, spaceToFree);
                        // Same ordering as for width: 3D branch first, then from the top (index 0)
                        // or from the bottom (Count).
                        spaceToFree = TryFreeSpaceAlongLayoutByShrinkingChildren(node, spaceToFree, changeFromTop ? 0 : children.Count);

                        if (spaceToFree > 0)
                        {
                            Debug.LogErrorFormat("Failed to free enough height in {0}", node);
                        }
                    }
                }
            }
            else
            {
                node.SetHeightIfNoLayout(height);
                node.Window?.HandleNodeSizeChanged(node.GetEstimateSize());
            }

            if (node == view3dNode)
            {
                OnView3dSizeChanged?.Invoke();
            }
        }
        
        /// <summary>
        /// The branch containing the 3D node wins even if hidden. Otherwise the first or last
        /// visible child is used, by direction. When every child is hidden the result is null and
        /// the extra space is not applied.
        /// </summary>
        private WindowsNode GetChildToExpandBySetSize(WindowsNode node, bool changeFromTopLeft)
        {
            var childToExpand = node.Children.FirstOrDefault(x => HasOrContainsView3DNode(x));
            if (childToExpand == null)
            {
                // search for any valid child to expand
                childToExpand = changeFromTopLeft ? 
                    node.Children.FirstOrDefault(x => x.Visible) : 
                    node.Children.LastOrDefault(x => x.Visible);
            }
            return childToExpand;
        }

        public void TrySetParentForNode(WindowsNode node, WindowsNode parentNode, int index = -1)
        {
            // The 3D node, borders and nodes holding a window are refused as parents, and the
            // failure is only logged.
            if (CheckNodeSupportsChildren(parentNode))
            {
                node.SetParent(parentNode, index);
            }
            else
            {
                Debug.LogErrorFormat("Failed to set parent {0} for node {1}", parentNode, node);
            }
        }

        public bool TrySetNodeLayout(WindowsNode node, NodeLayout layout)
        {
            if (CheckNodeSupportsChildren(node))
            {
                // Layout can change only on a node with no layout yet or with exactly one child;
                // otherwise false is returned and nothing changes.
                if (node.Layout == NodeLayout.NONE || 
                    node.Children.Count == 1)
                {
                    // replace node's any previous type of layout
                    node.SetLayout(layout);
                    return true;
                }
            }

            return false;
        }

        public void TrySetWindowToNode(WindowsNode node, IPanel3D_UI window)
        {
            // Only an empty leaf without layout accepts a window. Unlike AddWindowNodeAt, the
            // window's Node is not set here.
            if (node.Layout == NodeLayout.NONE && node.Children.Count == 0)
            {
                node.SetWindow(window);
            }
            else
            {
                Debug.LogErrorFormat("Failed to set window {0} for node {1}", window, node);
            }
        }
        
        public float TryFreeSpaceAlongLayoutByShrinkingView3DChild(WindowsNode node, float spaceToFree)
        {
            // Returns the remaining space unchanged when no child contains the 3D node.
            WindowsNode windowNode = node.Children.FirstOrDefault(x => HasOrContainsView3DNode(x));
            if (windowNode == null)
            {
                // node has nothing to free view3d space from
                return spaceToFree;
            }
            
            return TryFreeSpaceByParentLayout(windowNode, spaceToFree);
        }

        /// <summary>
        /// childIndex sets where shrinking starts. For an index inside the range, children from
        /// childIndex to the end are shrunk forward, then those from childIndex-1 down to 0. For
        /// childIndex at or past Count, children go from the last back to 0. Example: four children
        /// and index 2 gives the order 2, 3, 1, 0. A negative index reaches TryShrinkChildren,
        /// which logs and frees nothing.
        /// </summary>
        public float TryFreeSpaceAlongLayoutByShrinkingChildren(WindowsNode node, float spaceToFree, int childIndex)
        {
            if (node.Children.Count == 0)
            {
                // nothing to shrink
                return spaceToFree;
            }
            
            if (node.Children.Count == 1)
            {
                // try shrink only child
                spaceToFree = TryShrinkChildren(node, spaceToFree, 0, 0);
            }
            else if (childIndex < node.Children.Count)
            {
                // try shrink children in [childIndex, count-1] range
                spaceToFree = TryShrinkChildrenFromIndexToEnd(node, spaceToFree, childIndex);

                if (spaceToFree > 0 && childIndex > 0)
                {
                    // try shrink children in [childIndex-1, 0] range                    
                    spaceToFree = TryShrinkChildrenFromIndexToStart(node, spaceToFree, childIndex);
                }
            }
            else
            {
                // try shrink children in [childIndex-1, 0] range (reverse order) 
                spaceToFree = TryShrinkChildrenFromIndexToStart(node, spaceToFree, childIndex);
            }

            return spaceToFree;
        }

        private float TryShrinkChildrenFromIndexToStart(WindowsNode node, float spaceToFree, int childIndex)
        {
            int startIndex = childIndex - 1;
            int endIndex = 0;
            return TryShrinkChildren(node, spaceToFree, startIndex, endIndex);
        }
        
        private float TryShrinkChildrenFromIndexToEnd(WindowsNode node, float spaceToFree, int childIndex)
        {
            int startIndex = childIndex;
            int endIndex = node.Children.Count - 1;
            return TryShrinkChildren(node, spaceToFree, startIndex, endIndex);
        }
        
        /// <summary>
        /// Both indexes must be valid. The direction comes from comparing start with end, and each
        /// child in the range is visited even after spaceToFree reaches zero.
        /// </summary>
        private float TryShrinkChildren(WindowsNode node, float spaceToFree, int startIndex, int endIndex)
        {
            if (startIndex < 0 || startIndex >= node.Children.Count ||
                endIndex < 0 || endIndex >= node.Children.Count)
            {
                Debug.LogError("Cannot shrink children - invalid index");
                return spaceToFree;
            }

            if (startIndex <= endIndex)
            {
                // normal order 
                for (int i = startIndex; i <= endIndex; i++)
                {
                    WindowsNode childNode = node.Children[i];
                    spaceToFree = TryFreeSpaceByParentLayout(childNode, spaceToFree);
                }
            }
            else
            {
                // reverse order
                for (int i = startIndex; i >= endIndex; i--)
                {
                    WindowsNode childNode = node.Children[i];
                    spaceToFree = TryFreeSpaceByParentLayout(childNode, spaceToFree);
                }
            }

            return spaceToFree;
        }

        /// <summary>
        /// Hidden nodes, parentless nodes and children of a parent with no layout free nothing.
        /// Otherwise the node's size along the parent's layout is reduced to the value
        /// GetRemainingSpace returns, and the reduction is subtracted from spaceToFree. Example:
        /// size 300 and spaceToFree 100; if 200 comes back, the node shrinks by 100 and 0 is
        /// returned.
        /// </summary>
        private float TryFreeSpaceByParentLayout(WindowsNode node, float spaceToFree)
        {
            WindowsNode parentNode = node.Parent;
            
            if (parentNode == null || 
                parentNode.Layout == NodeLayout.NONE ||
                !node.Visible)
            {
                return spaceToFree;
            }
            
            // get node width info
            float estimateSpace = node.GetSpaceAlongLayout(parentNode.Layout);
            float minimalSpace = node.GetResourceAlongLayout(parentNode.Layout);

            // try to find new node width after shrink
            float changedSpace = estimateSpace.GetRemainingSpace(minimalSpace, spaceToFree);
            
            // set new width for node - will shrink children too (recursively)
            if (parentNode.Layout == NodeLayout.Horizontal)
            {
                SetWidthForNode(node, changedSpace);
            }
            else if (parentNode.Layout == NodeLayout.Vertical)
            {
                SetHeightForNode(node, changedSpace);
            }
            
            // free space by node 
            float freedSpace = estimateSpace - changedSpace;
            spaceToFree -= freedSpace;
            return spaceToFree;
        }

        /// <summary>
        /// The branch with the 3D node comes first. Otherwise fallbackIndex is clamped into range
        /// (for example, -1 becomes 0), and a hidden or border child there is replaced by the first
        /// visible non-border child found searching forward, then backward.
        /// </summary>
        private WindowsNode GetChildToExpandInSpaceOfRemoved(WindowsNode parentNode, int fallbackIndex)
        {
            // search for view3d node first
            WindowsNode childNode =
                parentNode.Children.FirstOrDefault(x => HasOrContainsView3DNode(x));

            if (childNode == null)
            {
                // prefer to expand next node based on removed node index (only one child - expand it)
                int lastIndex = parentNode.Children.Count - 1;
                if (fallbackIndex < 0)
                {
                    fallbackIndex = 0;
                }
                else if (fallbackIndex > lastIndex)
                {
                    fallbackIndex = lastIndex;
                }
                
                childNode = parentNode.Children[fallbackIndex];
                
                if (!childNode.Visible || childNode.IsBorder)
                {
                    // find visible non border node by priority forward
                    for (int i = fallbackIndex + 1; i <= lastIndex; i++)
                    {
                        WindowsNode child = parentNode.Children[i];
                        if (child.Visible && !child.IsBorder)
                        {
                            childNode = child;
                            break;
                        }
                    }
                }
                
                if (!childNode.Visible || childNode.IsBorder)
                {
                    // find visible sibling node by priority backward
                    for (int i = fallbackIndex - 1; i >= 0; i--)
                    {
                        WindowsNode child = parentNode.Children[i];
                        if (child.Visible && !child.IsBorder)
                        {
                            childNode = child;
                            break;
                        }
                    }
                }
            }

            if (childNode != null)
            {
                // Null when nothing suitable exists, including when the 3D branch found above is
                // hidden, in which case no other child is tried; callers then expand nothing.
                if (!childNode.Visible || childNode.IsBorder)
                {
                    childNode = null;
                }
            }

            return childNode;
        }
        
        /// <summary>
        /// Adds only the freeSpace component that matches the layout; a NONE layout or a null node
        /// changes nothing.
        /// </summary>
        private void ExpandSideAlongLayout(WindowsNode node, NodeLayout layout, Vector2 freeSpace)
        {
            if (node == null)
            {
                return;
            }

            var size = node.GetEstimateSize();
            
            if (layout == NodeLayout.Horizontal)
            {
                SetWidthForNode(node, size.x + freeSpace.x);
            }
            else if (layout == NodeLayout.Vertical)
            {
                SetHeightForNode(node, size.y + freeSpace.y);
            }
        }

        private void ExpandSideAlongParentLayout(WindowsNode node, Vector2 freeSpace)
        {
            // A node with no parent yields a null layout and is left unchanged.
            NodeLayout? parentLayout = node?.Parent?.Layout;
            
            if (parentLayout != null)
            {
                ExpandSideAlongLayout(node, parentLayout.Value, freeSpace);
            }
        }
        
        /// <summary>
        /// Looks for a sibling on the border's side only when the node is visible and the parent's
        /// layout matches the border direction. Left or Top gives the previous sibling, Right or
        /// Bottom the next, and borders are skipped. Failing that, it retries from the parent, so
        /// the result may be a sibling of an ancestor; it is null once the root is reached.
        /// </summary>
        public WindowsNode TryGetVisibleNonBorderNeighbourInBorderDirection(WindowsNode node, Border border)
        {
            WindowsNode parentNode = node.Parent;

            if (parentNode == null)
            {
                return null;
            }
            
            WindowsNode neighbourNode = null;
            if (node.Visible)
            {
                var isMatchLayout = border.CheckMatchesLayout(parentNode.Layout);
                if (isMatchLayout)
                {
                    if (border == Border.Left || border == Border.Top)
                    {
                        neighbourNode = TryGetPrevVisibleSibling(node, true);
                    }
                    else if (border == Border.Right || border == Border.Bottom)
                    {
                        neighbourNode = TryGetNextVisibleSibling(node, true);
                    }
                }
            }

            if (neighbourNode == null)
            {
                neighbourNode = TryGetVisibleNonBorderNeighbourInBorderDirection(parentNode, border);
            }
            
            return neighbourNode;
        }

        /// <summary>
        /// Horizontal checks left, then right, and isInTopLeft is true only when the left side
        /// matched. Vertical checks bottom, then top, and sets isInTopLeft before the top search,
        /// so the flag is also true when neither side matched.
        /// </summary>
        public WindowsNode TryFind3dNeighbourBySpecificLayout(WindowsNode node, NodeLayout layout, out bool isInTopLeft)
        {
            WindowsNode neighbourNode = null;
            isInTopLeft = false;
            
            if (layout == NodeLayout.Horizontal)
            {
                neighbourNode = TryFind3dNeighbourInBorderDirection(node, Border.Left);
                
                if (neighbourNode == null)
                {
                    neighbourNode = TryFind3dNeighbourInBorderDirection(node, Border.Right);
                }
                else
                {
                    isInTopLeft = true;
                }
            }
            else if (layout == NodeLayout.Vertical)
            {
                neighbourNode = TryFind3dNeighbourInBorderDirection(node, Border.Bottom);
                
                if (neighbourNode == null)
                {
                    isInTopLeft = true;
                    neighbourNode = TryFind3dNeighbourInBorderDirection(node, Border.Top);
                }
            }

            return neighbourNode;
        }

        public WindowsNode TryFind3dNeighbourInBorderDirection(WindowsNode node, Border border)
        {
            // Repeatedly steps to the next neighbour in the same direction until one contains the
            // 3D node, or null when the tree runs out.
            while (node != null)
            {
                node = TryGetVisibleNonBorderNeighbourInBorderDirection(node, border);
                
                if (node != null && HasOrContainsView3DNode(node))
                {
                    break;
                }
            }
            
            return node;
        }
        
        /// <summary>
        /// Shrinks neighbours in the border's direction, one after another, each along its own
        /// parent's layout, until the space is covered or no neighbour remains. Returns whatever
        /// could not be freed.
        /// </summary>
        public float TryFreeSpaceUsingNeighbours(WindowsNode node, float spaceToFree, Border border)
        {
            WindowsNode neighbour = TryGetVisibleNonBorderNeighbourInBorderDirection(node, border);
            while (neighbour != null && spaceToFree > 0)
            {
                spaceToFree = TryFreeSpaceByParentLayout(neighbour, spaceToFree);
                
                if (spaceToFree > 0)
                {
                    neighbour = TryGetVisibleNonBorderNeighbourInBorderDirection(neighbour, border);
                }
            }
            
            return spaceToFree;
        }

        public bool CheckNodeSupportsChildren(WindowsNode node)
        {
            // Only plain container nodes qualify: not the 3D node, not a border, and not holding a
            // window.
            return node != view3dNode && !node.IsBorder && node.Window == null;
        }
        
        public bool HasOrContainsView3DNode(WindowsNode node)
        {
            // Searches the whole subtree recursively without checking visibility.
            return node == view3dNode || node.Children.Any(x => HasOrContainsView3DNode(x));
        }
        
        /// <summary>
        /// Sets each flag when any visible non-border sibling exists before or after the checked
        /// index; a negative index leaves both false. Example: [A hidden, X, B visible] with X at
        /// index 1 gives before false and after true.
        /// </summary>
        private void CheckNodeShouldHaveBorders(WindowsNode parentNode, int checkedNodeIndex,
            out bool shouldHaveBorderBeforeNode, out bool shouldHaveBorderAfterNode)
        {
            shouldHaveBorderBeforeNode = false;
            shouldHaveBorderAfterNode = false;
            
            WindowsNode node = parentNode;

            var index = checkedNodeIndex;
            if (index >= 0)
            {
                for (int i = 0; i < node.Children.Count; i++)
                {
                    if (i != index)
                    {
                        WindowsNode child = node.Children[i];
                        if (child.Visible && !child.IsBorder)
                        {
                            if (i < index)
                            {
                                shouldHaveBorderBeforeNode = true;
                                continue;
                            }
                        
                            shouldHaveBorderAfterNode = true;
                        }
                    }
                }
            }
        }
        
        
    }
}
