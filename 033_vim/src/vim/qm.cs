// Written for the build: vim.qm, the operation context and progress reporter that
// MarkerAPI.collectCustomWundB takes by ref (it checks a.ctx's cancellation and reports to a.pr).
namespace vim
{
    public struct qm
    {
        public AppOp.Context ctx;
        public AppOp.IProgressReporter pr;

        public qm(AppOp.Context ctx, AppOp.IProgressReporter pr) { this.ctx = ctx; this.pr = pr; }
    }
}
