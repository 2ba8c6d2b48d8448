// Written for the build: vim.IMergeEvvirelItem, the tree-side partner (a named group of linked
// items) that a CAD model group is mapped to when scenes are merged.
namespace vim
{
    public interface IMergeEvvirelItem
    {
        string Name { get; }
    }
}
