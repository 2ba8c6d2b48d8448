/*
 * Gives Web a default that can do nothing remote. Each async method returns an already completed
 * task carrying Result.NoConnections, and both enable checks return false. All members are
 * virtual, so a derived class can replace them.
 */
using System.Threading.Tasks;
using amazon.lib;
using ralveto;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class Web
        {
            public const string START_SYNC_TIME = "2000-01-01 00:00:00";

            public virtual Task<ResultInfo> DownloadFileAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, ralveto.Project project, string url, string outputFileName)
            {
                return Task.FromResult<ResultInfo>(new ResultInfo(Result.NoConnections));
            }

            public virtual Task<ResultInfo> DownloadProjectFileAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, ralveto.Project project, string cloudFilePath, string outputFileName)
            {
                return Task.FromResult<ResultInfo>(new ResultInfo(Result.NoConnections));
            }

            public virtual bool MarkerOperationEnabled() { return false; }
            /// <summary>
            /// Does nothing here, so MarkerOperationEnabled stays false in this base class.
            /// </summary>
            public virtual void MarkerOperationEnable(bool enable) { }

            public virtual bool MarkerWebOperationEnabled() { return false; }

            /// <summary>
            /// The tuple pairs the NoConnections result with a null SCustom, so callers must check
            /// the result before using the settings.
            /// </summary>
            public virtual Task<(ResultInfo, SCustom)> MarkerWorkflowSettingsAsync(AppOp.Context ctx, string projectUuid)
            {
                return Task.FromResult<(ResultInfo, SCustom)>((new ResultInfo(Result.NoConnections), null));
            }
        }
    }
}
