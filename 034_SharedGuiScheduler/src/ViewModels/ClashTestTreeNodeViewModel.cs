/*
 * A leaf tree node with a fixed display name and id. It reports no parent and no children. It
 * orders itself against other nodes by display name, then by id, both compared ordinally.
 */
using System.Collections.ObjectModel;
using SharedGui.Data;
using SharedGui.ViewModels;

namespace SharedGui.Scheduler.ViewModels;

public class ClashTestTreeNodeViewModel : BaseViewModel, ITreeNode, IComparable<ITreeNode>
{
    public ClashTestTreeNodeViewModel(string displayName, string internalId)
    {
        DisplayName = displayName;
        NodeId = internalId;
    }

    public TreeNodeType NodeType => TreeNodeType.JsonObject;

    public string DisplayName { get; }
    public string NodeId { get; }

    public ITreeNode? Parent => null;
    public ObservableCollection<ITreeNode>? Children => null;

    #region IComparable<ITreeNode>

    public int CompareTo(ITreeNode? other)
    {
        if (ReferenceEquals(this, other))
            return 0;
        if (other is null)
            return 1;

        // Ordinal comparison is case-sensitive, so "Beta" sorts before "alpha". When names tie,
        // NodeId decides, so two distinct nodes with equal names still get a stable order.
        var displayNameComparison = string.Compare(DisplayName, other.DisplayName, StringComparison.Ordinal);
        return displayNameComparison != 0
            ? displayNameComparison
            : string.Compare(NodeId, other.NodeId, StringComparison.Ordinal);
    }

    #endregion
}
