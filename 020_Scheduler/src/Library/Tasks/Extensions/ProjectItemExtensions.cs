using System.Threading.Tasks;

using amazon.lib;
using static amazon.lib.RevisionControl;

using PellaTia;

using DorviLin;

using Scheduler.Library.Tasks.RunContext;

namespace Scheduler.Library.Tasks.Extensions
{
    /// <summary>
    ///     Extension of ProjectItem class
    /// </summary>
    public static class ProjectItemExtensions
    {
        /// <summary>
        ///     Locks by network host
        /// </summary>
        /// <param name="projectItem">Target</param>
        /// <returns></returns>
        public static bool IsProjectLocked(this ProjectItem projectItem)
        {
            // Resolves the shared client on every call, so the check reflects the current host
            // connection rather than one captured earlier.
            var appMaster = ServiceClient.Singleton.appMaster;

            // The lock is checked against the project folder derived from the reference, not the
            // item's file path, so items without a local path can still be checked.
            return appMaster.appShare.IsLockHost("LockHostDB", EvvirelConnector.GetProjectFolder(projectItem.Reference));
        }

        /// <summary>
        ///     Check and updates given project to the latest version.
        /// </summary>
        /// <param name="projectItem">Target</param>
        /// <returns>
        ///     <para><see cref="ProjectGuard"/> with useful informations about the project.</para>
        ///     <para><see cref="ResultInfo"/> with useful informations about the project.</para>
        /// </returns>
        public static async Task<(ProjectGuard guard, ResultInfo result)> UpdateProject(this ProjectItem projectItem)
        {
            var appMaster = ServiceClient.Singleton.appMaster;
            var connector = new EvvirelConnector(appMaster.rpc, appMaster.appShare);

            // The third argument is passed as false; the returned guard and result come straight
            // from ProjectUpdate.TryUpdate.
            return await ProjectUpdate.TryUpdate(connector, projectItem.Reference, false);
        }

        /// <summary>
        ///     Generates tooltip from project data.
        /// </summary>
        /// <param name="projectItem">Target</param>
        /// <returns></returns>
        public static string? ToolTip(this ProjectItem projectItem)
        {
            // With no file path, only cloud items get a tooltip (bucket name); a local item
            // without a path yields null.
            if (string.IsNullOrEmpty(projectItem.FilePath))
            {
                if (projectItem.IsCloud)
                {
                    return string.Format(Resources.Scheduler_ProjectItem_ToolTip_BucketName, projectItem.BucketName);
                }

                return null;
            }

            // A local item shows only its path; a cloud item with a path shows both path and
            // bucket.
            if (!projectItem.IsCloud)
            {
                return string.Format(Resources.Scheduler_ProjectItem_ToolTip_LocalPath, projectItem.FilePath);
            }

            return string.Format(Resources.Scheduler_ProjectItem_ToolTip_LocalPathWithBucketName, projectItem.FilePath, projectItem.BucketName);
        }
    }
}
