/*
 * Decides whether a failed content operation is skipped while a project opens, for each content
 * source's skip-reporter interface and for sheet load and convert failures. Every method first
 * reads SkipAllErrors on the owning ProgressMiddle and, if it is true, returns Skip at once
 * without prompting. Otherwise it awaits AppOp.AsyncUtil.SynchronizationContextUI, builds a
 * message with the CommonSkipContext.SkipRequestMessage overload that matches its arguments, and
 * returns what requestUserDecision yields for that message. The interfaces are implemented
 * explicitly, so these methods are reachable only through a reference typed as the interface,
 * never through ReporterImpl itself.
 */
using System.Threading.Tasks;
using UnityEngine;
using vim;
using vim.AppOp;
using AppOp = vim.AppOp;
using com.evvirel.shared.Runtime;

using ISkipSheetSheetCDELoadProgressReporter    = global::SheetsHelper.ISkipSheetSheetCDELoadProgressReporter;
using ISkipSheetSheetCDEConvertProgressReporter = global::SheetsHelper.ISkipSheetSheetCDEConvertProgressReporter;

public sealed partial class ProjectOpener : MonoBehaviour
{
    public partial class ProgressMiddle : TaskProgressMiddle
    {
        protected partial class ReporterImpl :
            TaskProgressMiddle.InteractableReporterImpl,
            amazon.lib.RevisionControl.ISkipContentProgressReporter,
            amazon.lib.Procore.ISkipContentProgressReporter,
            amazon.lib.Box.ISkipContentProgressReporter,
            amazon.lib.Forge.ISkipContentProgressReporter,
            MarkerAPI.ISkipContentProgressReporter,
            amazon.lib.CDE.SharePoint.ISkipContentProgressReporter,
            amazon.lib.CDE.Asite.ISkipContentProgressReporter,
            ISkipSheetSheetCDELoadProgressReporter,
            ISkipSheetSheetCDEConvertProgressReporter
        {
            #region RevisionControl.ISkipContentProgressReporter

            /// <summary>
            /// Callers reach this only through the interface type. The nullable folder_id and
            /// file_id are passed to the message builder unchanged; this method never inspects them
            /// or the file objects.
            /// </summary>
            async Task<AppOp.SkipEnum> amazon.lib.RevisionControl.ISkipContentProgressReporter.SkipRevisionControlRequest(
                ralveto.Project prj,
                long? folder_id,
                long? file_id,
                amazon.lib.Procore.File file,
                amazon.lib.Procore.FileVersion file_version,
                amazon.lib.ResultInfo resInfo)
            {
                // SkipAllErrors acts as a standing answer: once it is true, every method in this
                // class resolves a failure as Skip with no prompt and no context switch, so a run
                // of later failures returns immediately.
                if ((ProgressMiddle as ProgressMiddle).SkipAllErrors)
                    return AppOp.SkipEnum.Skip;

                // The await comes after the flag check, so the short-circuit path returns on the
                // caller's context; only the path that prompts resumes through
                // SynchronizationContextUI before requestUserDecision is called.
                await AppOp.AsyncUtil.SynchronizationContextUI;

                // The returned SkipEnum is whatever requestUserDecision produces for this message.
                // The second argument is false and the silent-mode parameters carry a YES
                // decision; each method in this class passes this same pair.
                return await requestUserDecision(
                    CommonSkipContext.SkipRequestMessage(prj, folder_id, file_id, file, file_version, resInfo),
                    false,
                    new AppOp.SilentModeParameters() { Decision = AppOp.UserDecisionEnum.YES }
                );
            }

            #endregion // RevisionControl.ISkipContentProgressReporter

            #region Procore.ISkipContentProgressReporter

            /// <summary>
            /// Same three steps and argument shape as the method above; only the interface that
            /// routes failures here differs.
            /// </summary>
            async Task<AppOp.SkipEnum> amazon.lib.Procore.ISkipContentProgressReporter.SkipFileVersionRequest(
                ralveto.Project prj,
                long? folder_id,
                long? file_id,
                amazon.lib.Procore.File file,
                amazon.lib.Procore.FileVersion file_version,
                amazon.lib.ResultInfo resInfo)
            {
                if ((ProgressMiddle as ProgressMiddle).SkipAllErrors)
                    return AppOp.SkipEnum.Skip;

                await AppOp.AsyncUtil.SynchronizationContextUI;

                return await requestUserDecision(
                    CommonSkipContext.SkipRequestMessage(prj, folder_id, file_id, file, file_version, resInfo),
                    false,
                    new AppOp.SilentModeParameters() { Decision = AppOp.UserDecisionEnum.YES }
                );
            }

            #endregion // Procore.ISkipContentProgressReporter

            #region Box.ISkipContentProgressReporter

            /// <summary>
            /// An item plus a version short form selects the four-argument SkipRequestMessage
            /// overload instead of the id-based one.
            /// </summary>
            async Task<AppOp.SkipEnum> amazon.lib.Box.ISkipContentProgressReporter.SkipFileVersionRequest(
                ralveto.Project prj,
                amazon.lib.Box.ItemShort item_short,
                amazon.lib.Box.FileVersionShort file_version,
                amazon.lib.ResultInfo resInfo)
            {
                if ((ProgressMiddle as ProgressMiddle).SkipAllErrors)
                    return AppOp.SkipEnum.Skip;

                await AppOp.AsyncUtil.SynchronizationContextUI;

                return await requestUserDecision(
                    CommonSkipContext.SkipRequestMessage(prj, item_short, file_version, resInfo),
                    false,
                    new AppOp.SilentModeParameters() { Decision = AppOp.UserDecisionEnum.YES }
                );
            }

            #endregion // Box.ISkipContentProgressReporter

            #region Forge.ISkipContentProgressReporter

            /// <summary>
            /// Folder and file ids arrive as strings here instead of nullable longs, so the call
            /// below binds to a different SkipRequestMessage overload even though it has the same
            /// argument count.
            /// </summary>
            async Task<AppOp.SkipEnum> amazon.lib.Forge.ISkipContentProgressReporter.SkipForgeFileVersionRequest(
                ralveto.Project prj,
                string folder_id,
                string file_id,
                amazon.lib.Forge.ItemInfo file,
                amazon.lib.Forge.VersionInfo file_version,
                amazon.lib.ResultInfo resInfo)
            {
                if ((ProgressMiddle as ProgressMiddle).SkipAllErrors)
                    return AppOp.SkipEnum.Skip;

                await AppOp.AsyncUtil.SynchronizationContextUI;

                return await requestUserDecision(
                    CommonSkipContext.SkipRequestMessage(prj, folder_id, file_id, file, file_version, resInfo),
                    false,
                    new AppOp.SilentModeParameters() { Decision = AppOp.UserDecisionEnum.YES }
                );
            }

            #endregion // Forge.ISkipContentProgressReporter

            #region vim.MarkerAPI.ISkipContentProgressReporter

            /// <summary>
            /// Handles failures not tied to a particular operation, so the message is built from
            /// the api object and the result alone.
            /// </summary>
            async Task<AppOp.SkipEnum> vim.MarkerAPI.ISkipContentProgressReporter.SkipMarkerAPIMessage(vim.MarkerAPI api, amazon.lib.ResultInfo resInfo)
            {
                if ((ProgressMiddle as ProgressMiddle).SkipAllErrors)
                    return AppOp.SkipEnum.Skip;

                await AppOp.AsyncUtil.SynchronizationContextUI;

                return await requestUserDecision(
                    CommonSkipContext.SkipRequestMessage(api, resInfo),
                    false,
                    new AppOp.SilentModeParameters() { Decision = AppOp.UserDecisionEnum.YES }
                );
            }

            /// <summary>
            /// This overload receives the failing operation, which lets it resolve some failures as
            /// Skip without asking the user.
            /// </summary>
            async Task<AppOp.SkipEnum> vim.MarkerAPI.ISkipContentProgressReporter.SkipMarkerAPIMessage(vim.MarkerAPI api, MarkerAPI.TaskExportFile.Operation operation, amazon.lib.ResultInfo resInfo)
            {
                if ((ProgressMiddle as ProgressMiddle).SkipAllErrors)
                    return AppOp.SkipEnum.Skip;

                // Only CHECK_AVAILABILITY and UPLOAD get the extra filtering; any other operation
                // code leaves the switch and goes on to the prompt.
                switch (operation.code)
                {
                    case MarkerAPI.TaskExportFile.Operation.Code.CHECK_AVAILABILITY:
                    case MarkerAPI.TaskExportFile.Operation.Code.UPLOAD:
                    {
                        // Example: an UPLOAD that fails with ERR_PAYMENT_REQUIRED returns Skip
                        // here, while the same UPLOAD failing with any other result falls through
                        // to the prompt.
                        switch (resInfo.res)
                        {
                            case amazon.lib.EResult.ERR_INVALID_LICENSE:
                            case amazon.lib.EResult.ERR_PAYMENT_REQUIRED:
                            {
                                return AppOp.SkipEnum.Skip;
                            }
                        }

                        // Reached when the result is neither of the two listed values; control
                        // continues at the context switch below.
                        break;
                    }
                }

                // Only failures that were not auto-skipped above reach this point and can raise a
                // prompt.
                await AppOp.AsyncUtil.SynchronizationContextUI;

                return await requestUserDecision(
                    CommonSkipContext.SkipRequestMessage(api, operation, resInfo),
                    false,
                    new AppOp.SilentModeParameters() { Decision = AppOp.UserDecisionEnum.YES }
                );
            }

            #endregion // vim.MarkerAPI.ISkipContentProgressReporter

            #region SharePoint.ISkipContentProgressReporter

            /// <summary>
            /// Same shape as the four-argument method above, but with this source's own item and
            /// version types, which select a matching SkipRequestMessage overload.
            /// </summary>
            async Task<AppOp.SkipEnum> amazon.lib.CDE.SharePoint.ISkipContentProgressReporter.SkipFileVersionRequest(
                ralveto.Project prj,
                amazon.lib.CDE.SharePoint.Item item,
                amazon.lib.CDE.SharePoint.FileVersionShort file_version,
                amazon.lib.ResultInfo resInfo)
            {
                if ((ProgressMiddle as ProgressMiddle).SkipAllErrors)
                    return AppOp.SkipEnum.Skip;

                await AppOp.AsyncUtil.SynchronizationContextUI;

                return await requestUserDecision(
                    CommonSkipContext.SkipRequestMessage(prj, item, file_version, resInfo),
                    false,
                    new AppOp.SilentModeParameters() { Decision = AppOp.UserDecisionEnum.YES }
                );
            }

            #endregion // SharePoint.ISkipContentProgressReporter

            #region Asite.ISkipContentProgressReporter

            /// <summary>
            /// The version parameter is camel-cased here, unlike its neighbours; it is passed in
            /// the same position, so behaviour matches the method above.
            /// </summary>
            async Task<AppOp.SkipEnum> amazon.lib.CDE.Asite.ISkipContentProgressReporter.SkipFileVersionRequest(
                ralveto.Project prj,
                amazon.lib.CDE.Asite.Item item,
                amazon.lib.CDE.Asite.FileVersionShort fileVersion,
                amazon.lib.ResultInfo resInfo)
            {
                if ((ProgressMiddle as ProgressMiddle).SkipAllErrors)
                    return AppOp.SkipEnum.Skip;

                await AppOp.AsyncUtil.SynchronizationContextUI;

                return await requestUserDecision(
                    CommonSkipContext.SkipRequestMessage(prj, item, fileVersion, resInfo),
                    false,
                    new AppOp.SilentModeParameters() { Decision = AppOp.UserDecisionEnum.YES }
                );
            }

            #endregion // Asite.ISkipContentProgressReporter

            #region SheetsHelper.ISkipSheetSheetCDELoadProgressReporter

            /// <summary>
            /// Load and convert failures for a sheet build identical messages from the project,
            /// sheet and result, so the prompt text alone does not tell the two cases apart.
            /// </summary>
            async Task<AppOp.SkipEnum> ISkipSheetSheetCDELoadProgressReporter.SkipSheetSheetFileLoadRequest(ralveto.Project prj, ralveto.Project.Sheet sheet, amazon.lib.ResultInfo resInfo)
            {
                if ((ProgressMiddle as ProgressMiddle).SkipAllErrors)
                    return AppOp.SkipEnum.Skip;

                await AppOp.AsyncUtil.SynchronizationContextUI;

                return await requestUserDecision(
                    CommonSkipContext.SkipRequestMessage(prj, sheet, resInfo),
                    false,
                    new AppOp.SilentModeParameters() { Decision = AppOp.UserDecisionEnum.YES }
                );
            }

            /// <summary>
            /// Called for conversion failures; apart from the interface it belongs to, its steps
            /// are the same as those of the load method above.
            /// </summary>
            async Task<AppOp.SkipEnum> ISkipSheetSheetCDEConvertProgressReporter.SkipSheetSheetFileConvertRequest(ralveto.Project prj, ralveto.Project.Sheet sheet, amazon.lib.ResultInfo resInfo)
            {
                // The fully qualified name refers to the same nested ProgressMiddle type that the
                // other methods cast to.
                if ((ProgressMiddle as ProjectOpener.ProgressMiddle).SkipAllErrors)
                    return AppOp.SkipEnum.Skip;

                await AppOp.AsyncUtil.SynchronizationContextUI;

                return await requestUserDecision(
                    CommonSkipContext.SkipRequestMessage(prj, sheet, resInfo),
                    false,
                    new AppOp.SilentModeParameters() { Decision = AppOp.UserDecisionEnum.YES }
                );
            }

            #endregion // SheetsHelper.ISkipSheetSheetCDELoadProgressReporter

        }
    }
}
