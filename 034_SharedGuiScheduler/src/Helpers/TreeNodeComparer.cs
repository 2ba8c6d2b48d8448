/*
 * Compares tree nodes by exact runtime type, node type, display name and id, recursing into
 * children with a fresh comparer.
 */
using System.Collections.Generic;
using System.Linq;
using SharedGui.Scheduler.Data;
using SharedGui.Data;

namespace SharedGui.Scheduler.Helpers;

internal class TreeNodeComparer : IEqualityComparer<ITreeNode>
{
	public bool Equals(ITreeNode x, ITreeNode y)
	{
		if (ReferenceEquals(x, y)) return true;
		if (ReferenceEquals(x, null)) return false;
		if (ReferenceEquals(y, null)) return false;
		if (x.GetType() != y.GetType()) return false;

		var comparer = new TreeNodeComparer();

		// Children are compared in order only when both sides have a list; if either list is null,
		// the children are ignored.
		return x.NodeType == y.NodeType && x.DisplayName == y.DisplayName && x.NodeId == y.NodeId &&
		       (x.Children == null || y.Children == null || x.Children.SequenceEqual(y.Children, comparer));
	}

	public int GetHashCode(ITreeNode obj)
	{
		// The hash uses only the properties that Equals always compares.
		return System.HashCode.Combine((int)obj.NodeType, obj.DisplayName, obj.NodeId);
	}
}
