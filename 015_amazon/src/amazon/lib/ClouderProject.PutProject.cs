// Written from its caller (RevisionControl.CommitAsync, run inside WebStorage.ClientFactory.CommitProcessAsync
// with commitClient set): no file of the tree holds PutNewProject4UpdateUploaderStats or
// PutProjectUpdateUploaderStats. Both put the project's current branch to the cloud with CommitAsync (which
// takes only the viewer branch and checks the user's rights when asked); for a new project there is no last
// revision yet and the commit sends none. The tree keeps no uploader statistics beyond what the commit
// reports on pr.
using System.Threading.Tasks;
using vim.AppOp;

namespace amazon.lib
{
    internal partial class ClouderProject
    {
        internal Task<ResultInfo> PutNewProject4UpdateUploaderStats(Context ctx, IProgressReporter pr, bool checkPermissions)
            => CommitAsync(ctx, pr, currentProjectRev, checkPermissions);

        internal Task<ResultInfo> PutProjectUpdateUploaderStats(Context ctx, IProgressReporter pr, bool checkPermissions)
            => CommitAsync(ctx, pr, currentProjectRev, checkPermissions);
    }
}
