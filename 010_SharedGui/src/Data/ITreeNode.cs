/*
 * Contract for tree nodes: kind, display name, id, optional parent and observable children,
 * comparable for sorting. Root and Leaf alias Parent and Child.
 */
using System;
using System.Collections.ObjectModel;

namespace SharedGui.Data;

public enum TreeNodeType
{
    Parent,
    Child,
    JsonObject, Root = Parent, Leaf = Child, // the names 034's tree nodes use
}

public interface ITreeNode : IComparable<ITreeNode>
{
    TreeNodeType NodeType { get; }
    string DisplayName { get; }
    string NodeId { get; }
    ITreeNode? Parent { get; }
    ObservableCollection<ITreeNode> Children { get; }
}
