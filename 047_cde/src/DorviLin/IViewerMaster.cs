// Written from its callers (ViewerMasterShared.Instance in ProjectOpener, LoadedProject, ProjectHelperShared, StatisticsManager)
// and the viewer master AppViewerMaster: the viewer's link to the host app that owns the project database.
using System.Threading.Tasks;
using amazon.lib;
using ralveto;

namespace DorviLin
{
    public interface IViewerMaster
    {
        AppCommon CurrentUploaderApp { get; }
        /// <summary>True while the host app holds the project database, so the viewer must not write it.</summary>
        bool IsLockHostDB { get; }
        bool IsLockHostDBProject(ProjectReference reference);
        bool IsMarkerApiCloseLocked { get; }
        bool IsEnableGC(ProjectReference reference = null);
        bool IsOtherViewerActive(ProjectReference reference);
        Task<bool> LoadedProjectLockAsync(vim.AppOp.Context ctx, ProjectReference reference);
        void LoadedProjectUnLock();
        void ActivateImport(string[] paths);
        Task<(ResultInfo res, Project prj, bool already_commited)> SyncAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, Project project, ProjectReference projectReference, int revision, bool commit, bool alreadyLocked = false);
    }
}
