// Written for the build: the rest of RevisionControl.RevisionCloudProjectClient (RevisionControl.ProjectItems.cs holds
// only GetProjectInfo(reference, out header)): the ICloudProjectClient members, each passed to the
// ClouderProject header reads and RequestListProjectsAsync that do the work.
using System.Collections.Generic;
using System.Threading.Tasks;
using ralveto;
using vim;
using static vim.AppOp.ResourceGuard;
using ProjectInfo = amazon.lib.WebStorage.ProjectInfo;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        private partial class RevisionCloudProjectClient
        {
            public (ResultInfo, ClouderProjectInfo) GetProjectInfo(ProjectReference reference, bool resetCache = false)
                => ClouderProject.GetHeaderAsync(App.NewContext(nameof(GetProjectInfo)), reference, resetCache).GetAwaiter().GetResult();

            public Task<(ResultInfo, ClouderProjectInfo)> GetProjectInfoAsync(vim.AppOp.Context ctx, ProjectReference reference, bool resetCache = false)
                => ClouderProject.GetHeaderAsync(ctx, reference, resetCache);

            public async Task<(ResultInfo, ClouderProjectInfo)> GetProjectInfoAsync(vim.AppOp.Context ctx, ProjectReferenceV2 reference)
            {
                var response = await ClouderProject.GetHeaderAsync(ctx, reference).ConfigureAwait(false);
                return (response.ResultInfo, response.ProjectInfo);
            }

            public void ClearProjectInfoCache() => ClouderProject.ClearProjectInfoCache();

            public Task<(ResultInfo, ICollection<ProjectInfo>, int)> GetProjectListAsync(vim.AppOp.Context ctx, int page, int limit)
                => RequestListProjectsAsync(ctx, page, limit, false);
        }
    }

    /// <summary>The answer of ClouderProject.GetHeaderAsync by project uuid: the result and, when it is Ok, the project.</summary>
    public class GetHeaderResponse
    {
        public ResultInfo ResultInfo { get; }
        public ClouderProjectInfo ProjectInfo { get; }

        public GetHeaderResponse(ResultInfo resultInfo, ClouderProjectInfo projectInfo)
        {
            ResultInfo = resultInfo;
            ProjectInfo = projectInfo;
        }

        public void Deconstruct(out ResultInfo resultInfo, out ClouderProjectInfo projectInfo)
        {
            resultInfo = ResultInfo;
            projectInfo = ProjectInfo;
        }
    }
}
