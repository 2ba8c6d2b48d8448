// Written from its callers: the NodeLayout values they name.
global using NodeLayout = ui6.windows.tree.NodeLayout;

namespace ui6.windows.tree
{
    public enum NodeLayout
    {
        Horizontal,
        NONE,
        None,
        Vertical,
    }
}
