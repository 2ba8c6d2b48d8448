using aux;
using System.Linq;
using ui6.windows.tree;
using UnityEngine;

namespace ui6.windows
{
    public class BordersDragHandler : MonoBehaviour, IGestureHandler
    {
        [SerializeField] private BorderDragPhantom dragPhantom;

        // Commom
        private ILayoutLogger treeLogger;
        private WindowsTree tree;

        // State Fields
        private WindowsNode draggingBorderNode;
        /// <summary>
        /// Total drag offset since DragStart, clamped to [minADelta, maxADelta] and applied to node
        /// sizes only in FinishDrag.
        /// </summary>
        private float accumulatedDelta;
        private float minADelta;
        private float maxADelta;

        // MonoBehaviour 

        private void Start()
        {
            //Desktop-specific, Tablet application will suspend during dragging, so no side effects
            Application.focusChanged += HandleFocusChange;
        }

        // Public Methods 

        public void SetLogger(ILayoutLogger logger) => this.treeLogger = logger;
        public void InitTree(WindowsTree tree) => this.tree = tree;



        public bool IsDragging() => this.draggingBorderNode != null;

        // Private Methods 

        //This is synthetic mechanism designed to work with DragHandling-system:
        // - System must unify drag handling or there are no guarantees that all touch-control-systems will manage to end drag some way.
        // - System must send 'Finish Drag' to tell controlled system that it is 'free' to allow for other drags
        private void HandleFocusChange(bool isFocused)
        {
            if (!isFocused && this.draggingBorderNode != null)
            {
                FinishDrag();
            }
        }

        // IGestureHandler 

        public bool Hover(Vector2 mouse)
        {
            WindowsNode borderNode = null;
            if (TryGetBorderToDrag(this.tree.RootNode, mouse.AdoptUIToScreen(), out borderNode))
            {
                WindowsNode hoverParentNode = borderNode.Parent;
                
                //Check if parent node is eligible for drag:
                if (hoverParentNode.Layout == NodeLayout.Horizontal)
                {
                    CursorManager.SetCursor(CursorManager.CURSOR.WIN_V);
                }
                else if (hoverParentNode.Layout == NodeLayout.Vertical) 
                {
                    CursorManager.SetCursor(CursorManager.CURSOR.WIN_H);
                }
                else
                {
                    // A border whose parent has neither layout cannot be dragged, so the hover is
                    // not consumed.
                    return false;
                }

                return true;
            }

            return false;
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            // Writes straight into draggingBorderNode; when no border is hit the field ends up
            // null and IsDragging stays false.
            bool isDragStarted = this.TryGetBorderToDrag(this.tree.RootNode, mouseFrom.AdoptUIToScreen(), out this.draggingBorderNode);
            if (isDragStarted)
            {
                this.draggingBorderNode.BorderView.IsDragging = true;

                // A border in a vertical layout moves up and down, so the phantom is told it is
                // vertical.
                this.dragPhantom.HandleStartDrag(this.draggingBorderNode, this.draggingBorderNode.Parent.Layout == NodeLayout.Vertical);

                accumulatedDelta = 0;

                // Limits must be computed before the first Drag call, because Drag clamps against
                // them.
                RefreshConstraints();

                Drag(mouseFrom, delta);
            }

            return isDragStarted;
        }
        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            if (this.draggingBorderNode != null)
            {
                if (this.draggingBorderNode.Parent.Layout == NodeLayout.Vertical)
                {
                    // Screen y is inverted relative to layout order, so the vertical delta is
                    // subtracted.
                    this.accumulatedDelta -= delta.y;
                }
                else
                {
                    this.accumulatedDelta += delta.x;
                }
            }
            // Clamping keeps the border inside the space that the neighbours can give up. With no
            // drag, the limits are float.MinValue/MaxValue and nothing is cut.
            if (this.accumulatedDelta > this.maxADelta)
            {
                this.accumulatedDelta = this.maxADelta;
            }
            else if (this.accumulatedDelta < this.minADelta)
            {
                this.accumulatedDelta = this.minADelta;
            }

            this.dragPhantom.HandleDrag(this.accumulatedDelta);

            ShowAffectedByDragNodes();
        }
        public void FinishDrag()
        {
            this.dragPhantom.HandleStopDrag();

            //Handle node size changing:
            if (this.draggingBorderNode != null)
            {
                //Find 3D-node that is a neighbour by the same layout as 'draggingBorder' belongs.
                WindowsNode affected3dNode = tree.TryFind3dNeighbourBySpecificLayout(this.draggingBorderNode, draggingBorderNode.Parent.Layout, out bool is3dInTopLeft);

                //Find changeSizeNode and dragging border type:
                Border draggingBorder;
                // The node on the side away from the 3D neighbour is the one whose size is set
                // directly; the 3D side absorbs the difference.
                WindowsNode changedSizeNode = GetMainNodeToChangeSizeByDrag(is3dInTopLeft, out draggingBorder);

                //Apply new size
                if (changedSizeNode != null)
                {
                    float changedNodeSize = GetNodeSizeByBorderCorrespondingLayout(changedSizeNode, draggingBorder);
                    float nodeSize = GetNodeSizeWithAppliedDelta(changedSizeNode, draggingBorder, changedNodeSize, this.accumulatedDelta);
                    //Modify changedSizeNode size:
                    ApplyNewSizeToDraggingNode(changedSizeNode, nodeSize, draggingBorder);

                    // changedNodeSize - nodeSize is the shrink amount: positive frees space,
                    // negative means other nodes must shrink.
                    this.RefreshOtherNodesAffectedByDrag(changedSizeNode, affected3dNode, draggingBorder, changedNodeSize - nodeSize);

                    this.treeLogger?.LogBorderDragDone(this.draggingBorderNode, changedSizeNode, draggingBorder, changedNodeSize, nodeSize);
                }

                draggingBorderNode.BorderView.IsDragging = false;
            }

            this.draggingBorderNode = null;
            this.accumulatedDelta = 0;
            // Resetting the limits after draggingBorderNode is cleared sets them back to
            // unbounded.
            RefreshConstraints();

            // Drop every too-small warning shown during the preview.
            ClearAffectedByDragRecursive(this.tree.RootNode);
        }

        //This method must implement all the logic of 'changing parent size' path that will be used in Drag and Finish Drag.
        private void ShowAffectedByDragNodes()
        {
            if (this.draggingBorderNode == null)
            {
                //Released, either because drag done or cancelled
                ClearAffectedByDragRecursive(this.tree.RootNode);
                return;
            }

            // Every window's warning is first reset to its current real size, then the
            // hypothetical sizes below override it.
            InitAffectedByDragRecursive(this.tree.RootNode);

            WindowsNode affected3dNode = this.tree.TryFind3dNeighbourBySpecificLayout(this.draggingBorderNode, this.draggingBorderNode.Parent.Layout, out bool is3dInTopLeft);

            Border draggingBorder;
            WindowsNode changedSizeNode = GetMainNodeToChangeSizeByDrag(is3dInTopLeft, out draggingBorder);

            if (changedSizeNode != null)
            {
                float changedNodeSize = GetNodeSizeByBorderCorrespondingLayout(changedSizeNode, draggingBorder);
                float nodeSize = GetNodeSizeWithAppliedDelta(changedSizeNode, draggingBorder, changedNodeSize, this.accumulatedDelta);
                // Same maths as FinishDrag, so the preview matches what will be applied on
                // release.
                float diff = changedNodeSize - nodeSize;

                this.TryShowNodeAffectedByBorderDrag(changedSizeNode, draggingBorder, diff);

                this.TryShowOtherNodesAffectedByDrag(changedSizeNode, affected3dNode, draggingBorder, diff);
            }
        }
        /// <summary>
        /// Method involves logic of finding other nodes for expanding or shrinking when size of node specified by 'changedSizeNode'
        /// can't or does not change as requested by Drag, e.g. When this changed node can't shrink.
        /// </summary>
        /// <param name="changedSizeNode">Node that size will hypothetically change as the result of drag</param>
        /// <param name="affected3dNode">2. to ensure we don't use 3d when other space is not sufficient</param>
        /// <param name="draggingBorder">Important 3. in determining what we should do in 'hypothetical-scenario' (changedSizeNode is never actually modified here)</param>
        /// <param name="diff">Important 4. if we should shrink (less then 0) node or otherwise (if there is no space)</param>
        /// <returns>The space that should've been freed from other nodes but wasn't</returns>
        private float TryShowOtherNodesAffectedByDrag(
            WindowsNode changedSizeNode, 
            WindowsNode affected3dNode, 
            Border draggingBorder, 
            float diff)
        {
            float rest = 0;

            Border opposite = draggingBorder.GetOpposite();

            if (diff >= 0)
            {
                // Absolute drag distance, i.e. how far the border itself moved.
                float borderConstraint = this.accumulatedDelta > 0 ? this.accumulatedDelta : -this.accumulatedDelta;
                //Make sure we expand a different node in this case. If we do not - the distribution of space will be incorrect:
                var toExpand = this.GetNodeToExpandInSpaceOfChangedSizeNode(changedSizeNode, affected3dNode, draggingBorder);
                //But always do additional distribution step, which is required for changedSizeNode to expand, while toExpand should react to border constraints:
                this.TryShowNodeAffectedByBorderDrag(toExpand, opposite, -borderConstraint);
                
                //Expand other nodes and node if we have any space left
                if (borderConstraint > diff)
                {
                    //If there is extra space, go deeper into free space distribution:
                    //Here opposite is needed for correct free-space distribution
                    rest = borderConstraint - diff;

                    // Space the expanded node did not take is passed outward to the neighbours,
                    // skipping toExpand, which is already counted.
                    rest = this.TryShowRegularNeighboursAffectedByBorderDrag(changedSizeNode, opposite, rest, toExpand);
                }
            }
            else
            {
                // The node grows, so -diff is the space to take away from others: the 3D node
                // first, then the regular neighbours.
                rest = -diff;
                if (affected3dNode != null)
                {
                    //Shrink extra.
                    rest = this.TryShowNodeAffectedByBorderDrag(affected3dNode, opposite, rest);
                }

                rest = this.TryShowRegularNeighboursAffectedByBorderDrag(changedSizeNode, draggingBorder, rest, affected3dNode);
            }

            return rest;
        }

        private float TryShowRegularNeighboursAffectedByBorderDrag(WindowsNode node, Border border, float spaceToFree, WindowsNode skipNode)
        {
            WindowsNode neighbour = this.tree.TryGetVisibleNonBorderNeighbourInBorderDirection(node, border);
            while (neighbour != null && spaceToFree > 0)
            {
                if (neighbour != skipNode)
                {
                    spaceToFree = this.TryShowNodeAffectedByBorderDrag(neighbour, border, spaceToFree);
                }
                
                neighbour = this.tree.TryGetVisibleNonBorderNeighbourInBorderDirection(neighbour, border);
            }

            return spaceToFree;
        }
        private float TryShowNodeAffectedByBorderDrag(WindowsNode node, Border border, float spaceToFree)
        {
            float originalSpaceToFree = spaceToFree;

            var children = node.Children;

            NodeLayout nodeLayout = node.Layout;
            IPanel3D_UI window = node.Window;
            // Left/Top borders walk children first-to-last; Right/Bottom walk them last-to-first.
            bool isForward = border == Border.Left || border == Border.Top;
            // Only when the border runs along this node's layout do the children share the space
            // one after another; otherwise each child sees the full amount.
            bool isLayoutMatchBorder = border.CheckMatchesLayout(nodeLayout);

            if (children.Count > 0)
            {
                //This is parent
                WindowsNode current3d = children.FirstOrDefault(x => this.tree.HasOrContainsView3DNode(x));
                float rest = 0;
                float lastRest = 0;
                if (current3d != null)
                {
                    rest = this.TryShowNodeAffectedByBorderDrag(current3d, border, spaceToFree);
                    //If the border is for 3d, then we can expand more in the same direction then border preferrs.
                    //Otherwise, we should just mark 3D as one of the nodes to be distributed along with other nodes.
                    if (isLayoutMatchBorder)
                    {
                        spaceToFree = rest;
                    }
                }

                if (isForward)
                {
                    for (int i = 0; i < children.Count; i++)
                    {
                        // Exact zero check: a child that has fully absorbed the request stops the
                        // walk.
                        if (spaceToFree == 0)
                            break;

                        var child = children[i];
                        if (child == current3d)
                            continue;

                        if (!child.Visible)
                            continue;

                        rest = this.TryShowNodeAffectedByBorderDrag(child, border, spaceToFree);
                        if (isLayoutMatchBorder)
                        {
                            spaceToFree = rest;
                        }
                    }
                }
                else
                {
                    //Do the same in opposite direction
                    for (int i = children.Count - 1; i >= 0; i--)
                    {
                        if (spaceToFree == 0)
                            break;

                        var child = children[i];
                        if (child == current3d)
                            continue;

                        if (!child.Visible)
                            continue;

                        rest = this.TryShowNodeAffectedByBorderDrag(child, border, spaceToFree);
                        if (isLayoutMatchBorder)
                        {
                            spaceToFree = rest;
                        }
                    }
                }

                //If others can't free space enough spaceToFree will be > 0
                if (!isLayoutMatchBorder)
                {
                    //Forcefully shrinking resource can't guarantee the freeing of space.
                    NodeLayout opposite = nodeLayout.GetOpposite();
                    // Across the layout the children shrink in parallel, so the freed space is
                    // capped by the node's own resource along the opposite layout.
                    spaceToFree -= Mathf.Min(originalSpaceToFree, node.GetResourceAlongLayout(opposite));
                }
            }
            else
            {
                //node is child node
                Vector2 minSize = window == null ? Vector2.zero : window.MinimumSize;
                var branchLayout = border.GetCorrespondingLayout();

                //Estimate actual new size based on already calculated contsaints:
                float branchOriginalSpace = node.GetSpaceAlongLayout(branchLayout);
                float available = node.GetResourceAlongLayout(branchLayout);
                // A leaf without a window uses the collapsed size as its minimum.
                float minimal = window == null ? WindowsSpawner.CollapsedSize : minSize.GetValueAlongLayout(branchLayout);
                float rest = branchOriginalSpace.GetRemainingSpace(available, spaceToFree);

                //Check if the estimated size fits the window's minimum size:
                if (window != null)
                {
                    var estimateSize = node.GetEstimateSize(true).SetValueAlongLayout(branchLayout, rest);
                    // Only the warning flag changes; the real node size is left untouched during
                    // the preview.
                    window.ShowAffectedByDrag(estimateSize.x < minSize.x || estimateSize.y < minSize.y);
                }

                // Space this leaf actually gives up; it is subtracted from what still needs
                // freeing.
                float actualRest = branchOriginalSpace - rest;

                spaceToFree -= actualRest;
            }

            return spaceToFree;
        }
        /// <summary>
        /// Leaves that hold windows get their warning set from the current estimated size; deeper
        /// nodes are not visited once a window is found.
        /// </summary>
        private void InitAffectedByDragRecursive(WindowsNode node)
        {
            if (node.Window != null)
            {
                Vector2 estimateSize = node.GetEstimateSize(true);
                Vector2 minSize = node.Window.MinimumSize;
                node.Window.ShowAffectedByDrag(estimateSize.x < minSize.x || estimateSize.y < minSize.y);
                return;
            }

            if (node.Children.Count > 0)
            {
                foreach (var child in node.Children)
                {
                    InitAffectedByDragRecursive(child);
                }
            }
        }
        //Clean
        private void ClearAffectedByDragRecursive(WindowsNode node)
        {
            if (node.Window != null) {
                node.Window.ShowAffectedByDrag(false);
                return;
            }

            if (node.Children.Count > 0)
            {
                foreach (var child in node.Children)
                {
                    ClearAffectedByDragRecursive(child);
                }
            }
        }
        private float GetNodeSizeByBorderCorrespondingLayout(WindowsNode node, Border border)
        {
            NodeLayout layout = border.GetCorrespondingLayout();
            return node.GetEstimateSize(true).GetValueAlongLayout(layout);
        }
        private void RefreshOtherNodesAffectedByDrag(WindowsNode changedSizeNode, WindowsNode affected3dNode, Border draggingBorder, float diff)
        {
            // Left/Top borders grow the 3D node from the far side, so the opposite edge is fixed.
            bool is3DincreasesInOppositeDirection = draggingBorder != Border.Top && draggingBorder != Border.Left;
            float expandingSpace = 0;
            
            if (diff >= 0)
            {
                float borderConstraint = this.accumulatedDelta > 0 ? this.accumulatedDelta : -this.accumulatedDelta;
                //Make sure we expand a different node in this case. If we do not - the distribution of space will be incorrect:
                var toExpand = this.GetNodeToExpandInSpaceOfChangedSizeNode(changedSizeNode, affected3dNode, draggingBorder);
                //This expandage does not change changedSizeNode, so free space we have left is below 
                float estimateToExpandSizeBefore = GetNodeSizeByBorderCorrespondingLayout(toExpand, draggingBorder);
                // toExpand takes the full border travel. The part beyond diff is then taken back
                // from the neighbours below.
                SetNodeSizeByDraggingBorder(toExpand, estimateToExpandSizeBefore + borderConstraint, is3DincreasesInOppositeDirection, draggingBorder);
                
                //Expand other nodes and node if we have any space left
                if (borderConstraint > diff)
                {
                    //If there is extra space, go deeper into free space distribution:

                    //What is really left free after expanding toExpand by borderConstrain:
                    expandingSpace = borderConstraint - diff;
                    var opposite = draggingBorder.GetOpposite();
                    expandingSpace = this.tree.TryFreeSpaceUsingNeighbours(changedSizeNode, expandingSpace, opposite);
                }
            }
            else
            {
                expandingSpace = -diff;
                if (affected3dNode != null)
                {
                    //Shrink extra.
                    NodeLayout correspondingLayout = draggingBorder.GetCorrespondingLayout();
                    float original = affected3dNode.GetSpaceAlongLayout(correspondingLayout);
                    float available = affected3dNode.GetResourceAlongLayout(correspondingLayout);
                    float estimateSize = original.GetRemainingSpace(available, expandingSpace);
                    SetNodeSizeByDraggingBorder(affected3dNode, estimateSize, is3DincreasesInOppositeDirection, draggingBorder);
                    // Whatever the 3D node could not give up is passed on to the regular
                    // neighbours.
                    expandingSpace -= original - estimateSize;
                }
                expandingSpace = this.tree.TryFreeSpaceUsingNeighbours(changedSizeNode, expandingSpace, draggingBorder);
            }

            // Positive means the space could not be fully placed, so the tree sizes no longer sum
            // up; it is logged rather than corrected.
            if (expandingSpace > 0)
            {
                //No one can take the space of changedSizeNode:
                Debug.LogErrorFormat("Failed to free some space after dragging border: {0}", expandingSpace);
            }

            //Finally, revert all nodes that are deep in panel tree to their normal size,
            //because only changedSizeNode should affect their size, and not on the path to their root.
            //Border is top or left for 3d, otherwise the bottom or right node is revised. This is to prevent
            //Mistakes where the parent node will be resized instead of the child node.
            var pathExcludedNode = changedSizeNode.Parent?.Parent;
            while (pathExcludedNode != null)
            {
                //Not in the same layout
                if (pathExcludedNode.Layout != draggingBorder.GetCorrespondingLayout())
                {
                    // Ancestors across the drag axis have their children stretched back to the
                    // parent's size, so a child smaller than its parent is refilled.
                    this.TryRefreshParentSize(pathExcludedNode, draggingBorder);
                }

                pathExcludedNode = pathExcludedNode.Parent;
            }
        }

        private void TryRefreshParentSize(WindowsNode node, Border draggingBorder)
        {
            float parentSize = this.GetNodeSizeByBorderCorrespondingLayout(node, draggingBorder);
            bool changeWidthTopLeft = draggingBorder == Border.Left || draggingBorder == Border.Top;
            foreach (var child in node.Children)
            {
                float childSize = this.GetNodeSizeByBorderCorrespondingLayout(child, draggingBorder);

                if (childSize < parentSize)
                {
                    this.SetNodeSizeByDraggingBorder(child, parentSize, changeWidthTopLeft, draggingBorder);
                }
            }
        }

        private void ApplyNewSizeToDraggingNode(WindowsNode changedSizeNode, float size, Border draggingBorder)
        {
            bool changeFromTopLeft = draggingBorder == Border.Left || draggingBorder == Border.Top;
            SetNodeSizeByDraggingBorder(changedSizeNode, size, changeFromTopLeft, draggingBorder);
        }

        private void SetNodeSizeByDraggingBorder(WindowsNode node, float size, bool changeFromTopLeft, Border draggingBorder)
        { 
            if (draggingBorder == Border.Left || draggingBorder == Border.Right)
            {
                //Modify node's width:
                this.tree.SetWidthForNode(node, size, changeFromTopLeft);
            }
            else if (draggingBorder == Border.Top || draggingBorder == Border.Bottom) 
            {
                //Modify node's height:
                this.tree.SetHeightForNode(node, size, changeFromTopLeft);
            }
        }

        private float GetNodeSizeWithAppliedDelta(WindowsNode node, Border border, float size, float delta)
        {
            NodeLayout layout = border.GetCorrespondingLayout();
            float resourceSize = node.GetResourceAlongLayout(layout);
            
            // Lower bound: the node can shrink by no more than its resource, e.g. size 300 and
            // resource 120 gives a minimum of 180.
            float min = (size - resourceSize);
            // A Left/Top border moves against the node, so a positive delta shrinks it.
            if (border == Border.Left || border == Border.Top)
            {
                //Adding extra size to node by shrinking resource node:
                size -= delta;
            }
            else if(border == Border.Right || border == Border.Bottom)
            {
                size += delta;
            }
            
            if (size < min) 
            {
                size = min;
            }

            return size;
        }

        // Common Methods

        //Returns true if a node exists which needs resizing by Drag
        private bool TryGetBorderToDrag(WindowsNode node, Vector2 mousePos, out WindowsNode borderToDrag)
        {
            borderToDrag = null;
            if (node.Visible)
            {

                // Hit testing uses the border's drag area, which is widened on tablets.
                if (node.IsBorder && UnityHelpersShared.RectangleContainsScreenPoint(node.BorderView.DragArea, mousePos))
                {
                    borderToDrag = node;
                }

                // Depth-first: the first border found in child order wins, and invisible subtrees
                // are skipped.
                if (borderToDrag == null)
                {
                    foreach (var child in node.Children)
                    {
                        if (TryGetBorderToDrag(child, mousePos, out borderToDrag))
                        {
                            break;
                        }
                    }
                }
            }           
            return borderToDrag != null;
        }

        //Calculating constraints relatively to prevent jittering
        private void RefreshConstraints()
        {
            // No drag active: the clamp limits become unbounded.
            if (this.draggingBorderNode == null)
            {
                // Set magic numbers for dragDelta cutting
                minADelta = float.MinValue;
                maxADelta = float.MaxValue;
                return;
            }

            minADelta = 0;
            maxADelta = 0;

            WindowsNode currentChildNode = draggingBorderNode;
            WindowsNode currentParentNode = currentChildNode.Parent;
            // Each ancestor with the same layout adds the resources of siblings before the path
            // (to min) and after it (to max).
            while (currentParentNode != null)
            {
                AdjustConstraintsByNodeChildren(currentParentNode, currentChildNode);
                currentChildNode = currentParentNode;
                currentParentNode = currentChildNode.Parent;
            }
        }

        private void AdjustConstraintsByNodeChildren(WindowsNode parentNode, WindowsNode pivotNode)
        {
            NodeLayout layout = draggingBorderNode.Parent.Layout;
            if (parentNode.Layout != layout)
            {
                return;
            }

            bool passedPivotNode = false;
            foreach (var child in parentNode.Children)
            {
                bool visible = child.Visible;
                if (child == pivotNode)
                {
                    passedPivotNode = true;
                    continue;
                }

                if (passedPivotNode)
                {
                    // Siblings after the border can give up their resource as it moves forward.
                    maxADelta += child.GetResourceAlongLayout(layout, visible);
                }
                else
                {
                    minADelta -= child.GetResourceAlongLayout(layout, visible);
                }
            }
        }

        private bool CheckNodeIsChildOrDeeper(WindowsNode nodeToCheck, WindowsNode parentNode)
        {
            for (var current = nodeToCheck?.Parent; current != null; current = current.Parent)
            {
                if (current == parentNode)
                {
                    return true;
                }
            }

            return false;
        }

        private WindowsNode GetNodeToExpandInSpaceOfChangedSizeNode(WindowsNode changedSizeNode, WindowsNode affected3dNode, Border draggingBorder)
        {
            //Best choice for expanding - 3d node, or then any other node given change
            //Prevent 3D-fakery here when changedSizeNode is in Horizontal for instance, which can be bad when other 3d are opened and are in stack.
            //Right now, 3d cannot be resized by {Left|Top} Borders
            return CheckNodeIsChildOrDeeper(affected3dNode, changedSizeNode.Parent) ? affected3dNode : 
                this.tree.TryGetVisibleNonBorderNeighbourInBorderDirection(changedSizeNode, draggingBorder);
        }

        //Tries to find node to change size of
        private WindowsNode GetMainNodeToChangeSizeByDrag(bool is3dInTopLeft, out Border draggingBorder)
        {
            NodeLayout draggingLayout = this.draggingBorderNode.Parent.Layout;
            WindowsNode result;

            // The 3D node on the top/left side means the next sibling is resized through its
            // Top/Left edge; otherwise the previous sibling is resized through its Bottom/Right
            // edge.
            if (is3dInTopLeft)
            {
                draggingBorder = draggingLayout == NodeLayout.Vertical ? Border.Top : Border.Left;
                result = tree.TryGetNextVisibleSibling(this.draggingBorderNode);
            }
            else
            {
                draggingBorder = draggingLayout == NodeLayout.Vertical ? Border.Bottom : Border.Right;
                result = tree.TryGetPrevVisibleSibling(this.draggingBorderNode);
            }
            return result;
        }

        // IGestureHandler (not used)

        public bool BlockMouseDown(Vector2 mouse) => false;

        public bool Click(Vector2 mouse) => false;

        public bool DoubleClick(Vector2 mouse) => false;

        public bool Press(Vector2 mouse) => false;

        public bool Wheel(Vector2 center, float value) => false;

        public bool ZoomGesture(Vector2 center, float value) => false;
    }
}
