// Written from its callers: the NodeLayout values they name. A new node is a leaf (None, the default); NONE is the same
// value under the name the saved layout's reader uses (WindowsTree.ApplyDataToNodeRecursive, LayoutStorage).
global using NodeLayout = ui6.windows.tree.NodeLayout;

namespace ui6.windows.tree
{
    public enum NodeLayout
    {
        None,
        NONE = None,
        Horizontal,
        Vertical,
    }
}
