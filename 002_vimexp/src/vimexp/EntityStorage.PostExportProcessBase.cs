using System.Threading;

namespace vimexp
{
    public partial class EntityStorage
    {
        /// <summary>
        /// Post-processing step invoked after the storing chain has finished processing
        /// </summary>
        public abstract class PostExportProcessBase
        {
            /// <summary>
            /// Access to DB
            /// </summary>
            protected readonly EntityStorage _storage;

            /// <summary>
            /// Runs on the worker thread using the storage connection, after the queue has been
            /// drained.
            /// </summary>
            protected abstract void Execute(CancellationToken cancellationToken);

            protected PostExportProcessBase(EntityStorage storage)
            {
                _storage = storage;
            }
        }

    }
}
