// Written for the build (declared nowhere in the tree): the updated project handed out by
// ProjectUpdate.TryUpdate together with the host database lock request it owns; disposing the
// guard cancels that request, which releases the lock.
using ralveto;
using vim;

namespace Scheduler.Library.Tasks
{
    public sealed class ProjectGuard : IDisposable
    {
        private ProgressAsyncInterface? _lockProgress;

        public ProjectGuard(Project project, ProgressAsyncInterface? lockProgress)
        {
            Project = project;
            _lockProgress = lockProgress;
        }

        public Project Project { get; }

        public void Dispose()
        {
            _lockProgress?.CancelRequest();
            _lockProgress = null;
        }
    }
}
