// Written for the build: vim.ContextAndProgress, the operation context and progress reporter that
// MarkerAPI.collectCustomWundB takes by ref (it checks operation.ctx's cancellation and reports to operation.pr).
namespace vim
{
    public struct ContextAndProgress
    {
        public AppOp.Context ctx;
        public AppOp.IProgressReporter pr;

        public ContextAndProgress(AppOp.Context ctx, AppOp.IProgressReporter pr) { this.ctx = ctx; this.pr = pr; }
    }
}
