// Written for 042's uploader (UploaderService.UploadAsync, asked by the viewer's AppViewerMaster.UploadProjectAsync):
// a local project becomes a cloud project under the given licence, the way CreateProjectAsync makes a new cloud
// project (fresh user capabilities, then the first commit of a ClouderProject opened on the same folder).
using System;
using System.Threading.Tasks;
using ralveto;
using vim.AppOp;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Returns the result and the project the caller disposes: the cloud project when the local one was
        /// reopened as such (even if its commit failed), otherwise the local project as given.
        /// </summary>
        public static async Task<(ResultInfo, Project)> UploadProjectAsync(Context ctx, IProgressReporter pr, CreateProjectParams prms, Project project)
        {
            if (project == null)
                return (new ResultInfo(Result.WRONG_DATA, "Project is null"), null);
            if (prms?.license == null)
                return (new ResultInfo(Result.WRONG_DATA, "No licence for the cloud project"), project);

            var res = await WaitUpdateUserCapsInfoAsync(ctx).ConfigureAwait(false);
            if (!res.IsOk)
                return (res, project);

            var path = project.GetProjectReference().FilePath;
            project.Dispose();
            ClouderProject clouder;
            try
            {
                clouder = ClouderProject.Open(path);
                clouder.Prj4_selectViewerRevision();
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                return (ResultInfo.FromException(e), null);
            }

            res = await CommitAsync(ctx, pr, true, clouder, prms.license.id.ToString(), true).ConfigureAwait(false);
            return (res, clouder);
        }
    }
}
