// Written for the build: the two upload steps RevisionControl.CommitAsync hands to
// WebStorage.Client.CommitProcessAsync ("PutNewProject4" for a project just created in the cloud,
// "PutProject" for one that exists there); no file of the tree declares them. Both upload the project's
// viewer branch through ClouderProject.CommitAsync, whose commit also writes the revision's scene
// statistics (fillRevisionSceneStats) into the revision description sent to the server.
using System.Linq;
using System.Threading.Tasks;
using vim;
using ralveto.db;

namespace amazon.lib
{
	internal partial class ClouderProject
	{
		internal Task<ResultInfo> PutNewProject4UpdateUploaderStats(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, bool checkPermissions)
			=> putViewerBranchAsync(ctx, pr, checkPermissions);

		internal Task<ResultInfo> PutProjectUpdateUploaderStats(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, bool checkPermissions)
			=> putViewerBranchAsync(ctx, pr, checkPermissions);

		/// <summary>Commits the viewer branch; a project without one has nothing to upload (EmptyReference).</summary>
		async Task<ResultInfo> putViewerBranchAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, bool checkPermissions)
		{
			ProjectRev viewer = null;
			var res = try_transaction_rollback(dbc =>
			{
				viewer = dbc.Table<ProjectRev>().FirstOrDefault(row => row.branch_type == ProjectBranchType.viewer);
				return ResultInfo.Ok;
			});
			if (!res.IsOk)
				return res;
			if (viewer == null)
				return new ResultInfo(Result.EmptyReference, "no viewer branch to upload");
			return await CommitAsync(ctx, pr, viewer, checkPermissions).ConfigureAwait(false);
		}
	}
}
