// Written from its callers: the saved layout of the 3D windows tree (LayoutStorage keeps it as JSON, WindowsTree reads and fills it).
using System.Collections.Generic;

namespace ui6.windows.tree.serialization
{
    public struct NodeData
    {
        public NodeLayout layout;
        public List<NodeData> children;
        public bool isBorder;
        public WindowId windowId;
        public bool visible;
        public int sizeX;
        public int sizeY;
    }
}

namespace ui6.windows.tree
{
    // the saved form LayoutStorage versions its layouts in
    public class LayoutData
    {
        public int version;
        public serialization.NodeData rootNodeData;
    }
}
