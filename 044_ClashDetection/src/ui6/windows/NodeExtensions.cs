/*
 * Extension helpers relate window borders to the layout axis they lie on, flip borders and
 * layouts, and read or write a Vector2 component along a layout. They also work out how much space
 * freeing leaves and what size a window node gets, and find the deepest visible window node under
 * the pointer. A layout of None, or a border that is not one of the four sides, gets a neutral
 * result: None, the same value, 0 or the unchanged vector.
 */
using UnityEngine;
namespace ui6.windows
{
    public static class NodeExtensions
    {
        /// <summary>
        /// True only when the border lies on the layout's axis: Left or Right with Horizontal, Top
        /// or Bottom with Vertical; None never matches.
        /// </summary>
        public static bool CheckMatchesLayout(this tree.Border border, tree.NodeLayout layout)
        {
            return layout == tree.NodeLayout.Horizontal && (border == tree.Border.Left || border == tree.Border.Right)
                   || layout == tree.NodeLayout.Vertical && (border == tree.Border.Top || border == tree.Border.Bottom);
        }
        public static tree.NodeLayout GetCorrespondingLayout(this tree.Border border)
        {
            if (border == tree.Border.Left || border == tree.Border.Right)
            {
                return tree.NodeLayout.Horizontal;
            }
            if (border == tree.Border.Top || border == tree.Border.Bottom)
            {
                return tree.NodeLayout.Vertical;
            }
            return tree.NodeLayout.None;
        }
        public static tree.Border GetOpposite(this tree.Border border)
        {
            switch (border)
            {
                case tree.Border.Left:
                    return tree.Border.Right;
                case tree.Border.Right:
                    return tree.Border.Left;
                case tree.Border.Top:
                    return tree.Border.Bottom;
                case tree.Border.Bottom:
                    return tree.Border.Top;
                default:
                    return border;
            }
        }
        public static tree.NodeLayout GetOpposite(this tree.NodeLayout layout)
        {
            switch (layout)
            {
                case tree.NodeLayout.Horizontal:
                    return tree.NodeLayout.Vertical;
                case tree.NodeLayout.Vertical:
                    return tree.NodeLayout.Horizontal;
                case tree.NodeLayout.None:
                default:
                    return layout;
            }
        }
        public static float GetValueAlongLayout(this Vector2 size, tree.NodeLayout layout)
        {
            if (layout == tree.NodeLayout.Horizontal)
            {
                return size.x;
            }
            if (layout == tree.NodeLayout.Vertical)
            {
                return size.y;
            }
            return 0;
        }
        public static Vector2 SetValueAlongLayout(this Vector2 size, tree.NodeLayout layout, float value)
        {
            if (layout == tree.NodeLayout.Horizontal)
            {
                return new Vector2(value, size.y);
            }
            if (layout == tree.NodeLayout.Vertical)
            {
                return new Vector2(size.x, value);
            }
            return size;
        }
        /// <summary>
        /// Subtracts the smaller of resource and spaceToFree, so no more than the resource is
        /// taken; e.g. space 500, resource 100, spaceToFree 150 gives max(350, 400) = 400.
        /// </summary>
        public static float GetRemainingSpace(this float space, float resource, float spaceToFree)
        {
            float withoutFreeingDown = space - resource;
            float withCompleteFreeingDown = space - spaceToFree;
            if (withCompleteFreeingDown < withoutFreeingDown)
            {
                withCompleteFreeingDown = withoutFreeingDown;
            }
            return withCompleteFreeingDown;
        }
        /// <summary>
        /// A preferred size that fits is kept, or replaced by all free space when shouldInflate.
        /// Otherwise the node takes the free space but never less than CollapsedSize; e.g.
        /// preferred 400 with free 300 gives 300.
        /// </summary>
        public static float GetNodeSizeForWindow(float preferredSize, float freeSpace, bool shouldInflate)
        {
            if (preferredSize <= freeSpace)
            {
                if (shouldInflate)
                {
                    return freeSpace;
                }
                return preferredSize;
            }
            if (freeSpace <= WindowsSpawner.CollapsedSize)
            {
                return WindowsSpawner.CollapsedSize;
            }
            return freeSpace;
        }
        public static tree.WindowsNode TryGetDeepestNodeUnderMouse(this tree.WindowsNode rootNode, Vector2 mousePos)
        {
            return TryGetDeepestChildUnderMouse(rootNode, mousePos);
        }
        /// <summary>
        /// Descends depth first and returns the node where no visible child contains the point, so
        /// the starting node itself comes back when nothing is hit.
        /// </summary>
        static tree.WindowsNode TryGetDeepestChildUnderMouse(tree.WindowsNode node, Vector2 mousePos)
        {
            tree.WindowsNode deepestChild = node;
            foreach (tree.WindowsNode child in node.Children)
            {
                if (!child.Visible)
                {
                    continue;
                }
                if (aux.UnityHelpersShared.RectangleContainsScreenPoint(child.RectTransform, mousePos))
                {
                    deepestChild = TryGetDeepestChildUnderMouse(child, mousePos);
                    // Only the first matching child in Children order is followed; later
                    // overlapping siblings are never examined.
                    break;
                }
            }
            return deepestChild;
        }
    }
}
