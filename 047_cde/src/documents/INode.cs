// Written from its callers: a node of the documents tree (DocumentNode and the tree controllers).
public interface INode
{
    int ChildrenCount { get; }
    INode GetChild(int index);
    int IndexOf(INode child);
    INode Parent { get; }
}
