// Written from its callers: the cancel token of a tree model request (selection, search, clash test). It wraps a
// CancellationToken; busy_count remembers the tree model's busy counter the request started with.
using System;
using System.Threading;

public sealed partial class SceneBuilder
{
    public class TreeModelCancelToken
    {
        public readonly CancellationToken cancellationToken;
        public int busy_count;

        public TreeModelCancelToken() : this(CancellationToken.None)
        {
        }

        public TreeModelCancelToken(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

        public bool IsCancellationRequested => cancellationToken.IsCancellationRequested;

        public void throwIfCancel()
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>A token that follows an outer operation's CancellationToken (for example an AppOp context's).</summary>
    public class TreeModelCancelTokenLinked : TreeModelCancelToken
    {
        public TreeModelCancelTokenLinked(CancellationToken outer) : base(outer)
        {
        }
    }
}
