/*
 * Marks a tree view action as Auto, value 0, or User, value 1.
 */
namespace ui6.treeView
{
    public enum TreeViewActionSource
    {
        Auto,
        User
    }
}
