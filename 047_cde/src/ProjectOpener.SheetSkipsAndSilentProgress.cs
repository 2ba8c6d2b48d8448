/*
 * Handles three jobs for opening projects. It builds the skip/retry prompts for sheets whose CDE
 * download or conversion failed. It provides a silent progress middle that forwards progress to a
 * SilentReporter and answers every prompt with its preset decision instead of showing UI. It also
 * runs the duplicate flow: download cloud content and markers, copy the database on a worker
 * thread, release the linked-resource guard, reset the loaded project, then either open the copy
 * or export it to EXE.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using amazon.lib;
using amazon.lib.CDE;
using ralveto;
using loader;
using vim.AppOp;
using System.Threading.Tasks;
using System.Diagnostics;
using vim;
using static vim.MarkerAPI;
using aux;
using ResultInfo = amazon.lib.ResultInfo;
using static ralveto.Utils;
using async;
using com.evvirel.shared.Runtime;
using InterruptionViewParams = async.InterruptionViewParams;
using IconTypeEnum = async.IconTypeEnum;

#nullable enable

public sealed partial class ProjectOpener : MonoBehaviour
{
    public partial class ProgressMiddle : TaskProgressMiddle
    {
        protected partial class ReporterImpl : InteractableReporterImpl,
            amazon.lib.RevisionControl.ISkipContentProgressReporter,
            Procore.ISkipContentProgressReporter,
            Box.ISkipContentProgressReporter,
            Forge.ISkipContentProgressReporter,
            MarkerAPI.ISkipContentProgressReporter,
            SharePoint.ISkipContentProgressReporter,
            Asite.ISkipContentProgressReporter,
            SheetsHelper.ISkipSheetSheetCDELoadProgressReporter,
            SheetsHelper.ISkipSheetSheetCDEConvertProgressReporter
        {
            public async Task<SkipEnum> Skip_SheetCdeLoad(ResultInfo resInfo, Project.Sheet sheet, Project prj)
            {
                // If the owning middle's SkipAllErrors flag is set, this returns SkipAll at once,
                // with no UI switch or prompt. The cast is not null-checked, so a middle of
                // another type throws here.
                if ((ProgressMiddle as ProjectOpener.ProgressMiddle)!.SkipAllErrors)
                    return SkipEnum.SkipAll;
                // Message building and prompting happen on the UI synchronization context.
                await AsyncUtil.SynchronizationContextUI;
                var cdeRes = loader.Helper.Convert2CdeResult(resInfo.res, true);
                string msg = string.Empty;
                switch (cdeRes)
                {
                    // Any result not matched below gets the generic message, which carries the
                    // extra reason taken from the raw result.
                    default:
                        {
                            msg = loader.Helper.DownloadFileError_Unexpected(sheet.GetFullName(), loader.Helper.GetExtraReason(resInfo.res));
                        }
                        break;
                    case CdeResult.OFFLINE:
                        {
                            msg = loader.Helper.DownloadFileError_Offline(sheet.GetFullName());
                        }
                        break;
                    case CdeResult.NO_ACCESS:
                        {
                            msg = loader.Helper.DownloadFileError_NoAccess(sheet.GetFullName());
                        }
                        break;
                    case CdeResult.SERVER_ERROR:
                        {
                            msg = loader.Helper.DownloadFileError_Server(sheet.GetFullName());
                        }
                        break;
                    case CdeResult.SHEET_BODY_NULL:
                        {
                            msg = loader.Helper.SheetError_BodyNull(sheet.GetFullName());
                        }
                        break;
                    // The sheet's CDE type is turned into a key with CreateNN. If no key results,
                    // the sheet falls back to a generic "Not logged in" error and the plain prompt
                    // below.
                    case CdeResult.NO_LOGIN: // Document not downloaded because not logged in
                        {
                            var cdeType = SheetsHelper.GetCdeType(sheet);
                            var cdeMaybe = GeneralHelper.CreateNN(cdeType);
                            if (cdeMaybe != null)
                            {
                                // The outcome of an earlier login for the same CDE key is
                                // remembered. If that login succeeded, the download is retried
                                // without asking again.
                                if (reloginSucceed.TryGetValue(cdeMaybe.Value.nn, out var succeed) && succeed)
                                    return SkipEnum.Retry;

                                msg = loader.Helper.DownloadFileError_NoLogin(cdeMaybe.Value, sheet.GetFullName());
                                // The prompt offers Skip All, Skip and Log In, with Enter bound to
                                // Log In.
                                var viewParams = new InterruptionViewParams
                                {
                                    iconType = IconTypeEnum.Error,
                                    DecisionTitle1 = UserText.SkipAll,
                                    DecisionTitle2 = UserText.Skip,
                                    DecisionTitle3 = UserText.LogInTitle,
                                    DecisionHotkey3 = KeyCode.Return,
                                };
                                // The loop shows the prompt again after each failed login, until
                                // the user picks something other than Retry or a login succeeds.
                                // This branch always returns from inside the loop, so it never
                                // reaches the shared prompt after the switch.
                                for (; ; )
                                {
                                    // In silent mode the preset answer is AlternateDecision. A
                                    // Retry result is handled as the login choice.
                                    var result2 = await requestUserDecision(msg, viewParams, new SilentModeParameters
                                    {
                                        Decision = UserDecisionEnum.AlternateDecision,
                                    });
                                    if (result2 == SkipEnum.Retry)
                                    {
                                        var loggedIn = await cdeLogin(prj, cdeMaybe.Value.nn, false);
                                        // The login outcome is recorded per CDE key, success or
                                        // failure. A later sheet from the same CDE therefore
                                        // retries directly only after a success.
                                        reloginSucceed[cdeMaybe.Value.nn] = loggedIn;
                                        if (loggedIn)
                                            return SkipEnum.Retry;
                                        else
                                            continue;
                                    }

                                    // Skip and SkipAll go back to the caller unchanged.
                                    return result2;
                                }
                            }
                            else
                            {
                                msg = loader.Helper.DownloadFileError_Unexpected(sheet.GetFullName(), "Not logged in");
                            }
                        }
                        break;
                }
                // This is the shared prompt for every other case, with default view settings.
                // Silent mode answers Skip.
                var result = await requestUserDecision(msg, false, new SilentModeParameters
                {
                    Decision = UserDecisionEnum.Skip,
                });

                return result;
            }

            public async Task<SkipEnum> Skip_SheetCdeConvert(Project.Sheet sheet, ResultInfo resInfo)
            {
                if ((ProgressMiddle as ProjectOpener.ProgressMiddle)!.SkipAllErrors)
                    return SkipEnum.SkipAll;
                await AsyncUtil.SynchronizationContextUI;
                // The message puts the sheet's full name next to the raw conversion result text.
                var msg = $"{sheet.GetFullName()}. Convert error: {resInfo.res.ToString()}";
                var result = await requestUserDecision(msg, false, new SilentModeParameters
                {
                    Decision = UserDecisionEnum.Skip,
                });

                return result;
            }
        }
    }

    /// <summary>
    /// Progress middle used for RPC-driven runs. Progress is mirrored to the SilentReporter, and
    /// its reporters never block on user input.
    /// </summary>
    public sealed class RpcSilentProgressMiddle : ProgressMiddle
    {
        private readonly SilentReporter reporter;

        public RpcSilentProgressMiddle(IInteractablePresenter presenter, SilentReporter reporter, bool useSwitchContext = true)
            : base(presenter, useSwitchContext) => this.reporter = reporter;

        protected override void PassSimplifiedReportToUI(IProgressPresenter progressGui, ProgressMiddleBase.State simplifiedReport)
        {
            // Progress goes first to the SilentReporter's progress sink, if it has one, and then
            // to the normal presenter.
            reporter.ProgressReporter?.Report(simplifiedReport.ToCmd());
            base.PassSimplifiedReportToUI(progressGui, simplifiedReport);
        }

        /// <summary>
        /// Overriding the factory means every reporter this middle creates, including child
        /// reporters, uses the silent decision path.
        /// </summary>
        protected override IProgressReporter createReporter(float scale)
            => new RpcSilentReporterImpl(this, scale);

        private sealed class RpcSilentReporterImpl : ProgressMiddle.ReporterImpl
        {
            private readonly ILogger? logger;

            /// <summary>
            /// The logger is read once at construction. It stays null if the reporter or its logger
            /// is missing, and then decisions are simply not logged.
            /// </summary>
            public RpcSilentReporterImpl(RpcSilentProgressMiddle THIS, float scale) : base(THIS, scale)
                => logger = THIS.reporter?.Logger;

            /// <summary>
            /// No dialog is shown. The message and the button title matching the preset decision
            /// are logged at a level taken from the icon type. The preset decision is returned as
            /// an already-completed task.
            /// </summary>
            public override Task<UserDecisionEnum> RequestUserDecision(string message, InterruptionViewParams viewParams, SilentModeParameters silentParameters)
            {
                var (reportMessage, buttonTitle) = ProgressHelperShared.GetSilentReportMessage(viewParams, message, silentParameters.Decision);
                logger?.Report(ProgressHelperShared.ConvertToLevelInfo(viewParams.iconType), reportMessage, buttonTitle);
                return Task.FromResult(silentParameters.Decision);
            }
        }
    }

    /// <summary>
    /// Pairs a project id with the date it was last used.
    /// </summary>
    private class RecentProjectInfo
    {
        public string? projectId;
        public DateTime recentDate;
    }

    private async Task<ResultInfo> menuDublicateProject(Context ctx, IInteractableProgressReporter pr)
    {
        // The stopwatch is disposed when the method returns, so it times the whole duplicate on
        // every exit path.
        using var logStopwatch = LogStopwatch.New("project.Dublicate", null);
        ((ProgressMiddle)pr.ProgressMiddle).ProjectTitle = this.newTitle;
        pr.Report(new ProgressReporterCmd().OperationName(this.operationName).Information(string.Empty));
        var reference = LoadedProject.Instance.GetProjectReference();
        // The current revision is captured up front and passed to the duplicate call;
        // currentProjectRev must be non-null here.
        var revision = LoadedProject.Instance.currentProjectRev!.number;

        var resInfo = ResultInfo.Ok;
        // Local projects already have their content, so the cloud download and marker steps are
        // skipped.
        if (!LoadedProject.Instance.IsLocal)
        {
            //full check all content
            resInfo = await RevisionControl.RequestAllContentAsync(ctx, pr.CreateChild(this.progressCloudContent), LoadedProject.Instance);

            if (!resInfo.IsOk)
            {
                UnityEngine.Debug.Log($"Download project files. Error: {resInfo}");
                // A user cancel returns quietly; any other download failure first shows an error
                // dialog.
                if (!resInfo.IsUserCancel)
                {
                    await Error(pr, UserText.cantDownloadProjectContent, UserText.OK, default);
                }
                return resInfo;
            }

            // Markers are downloaded only when issues are exported. A failure is reported through
            // showOperationResult against the original reference.
            if (this.exportIssues)
            {
                resInfo = await this.DownloadMarkers(ctx, pr.CreateChild(this.progressCloudIssues), LoadedProject.Instance);

                if (!resInfo.IsOk)
                {
                    UnityEngine.Debug.Log($"DownloadMarkers. Error: {resInfo}");
                    await this.showOperationResult(pr, resInfo, this.newTitle, reference);

                    return resInfo;
                }
            }
        }

        ProjectReference? newReference = null;
        (resInfo, newReference) = await Task.Run(() => RevisionControl.DublicateProjectAsync(ctx, pr.CreateChild(LoadedProject.Instance.IsLocal ? this.progressLocalDublicate : this.progressCloudDublicate), reference, revision, this.exportIssues, this.newTitle, new SheetsHelper.TaskUnlinkFromCDE(LoadedProject.Instance)));

        if (!resInfo.IsOk)
        {
            UnityEngine.Debug.Log($"Dublicate DB. Error: {resInfo}");
            await this.showOperationResult(pr, resInfo, this.newTitle, reference);

            return resInfo;
        }

        // The guard is released only after the copy succeeded, then cleared so it is not disposed
        // twice. It must be non-null when this line is reached.
        this.linkedResourceGuard!.Dispose();
        this.linkedResourceGuard = null;

        // The source project is reset only now, after the copy and the content download that read
        // from it are done.
        LoadedProject.disableGC = true;
        await LoadedProject.ResetIfLoaded();

        // With no zip path, the copy is opened locally and recorded as the last reference only if
        // opening succeeded.
        if (string.IsNullOrEmpty(this.zipPath))
        {
            resInfo = await this.OpenLocalProcess(ctx, pr.CreateInteractableChild(this.progressOpenLocal), this.newTitle, newReference);
            if (resInfo.IsOk) updateLastReference(newReference!, -1, this.newTitle, false);
        }
        else
        {
            // Otherwise the copy is exported to an EXE for the chosen OS. Its caches are deleted
            // whether or not the export succeeded.
            resInfo = await RevisionControl.ExportToEXEAsync(ctx, pr.CreateChild(this.progressExportToExe), newReference!, this.zipPath, this.forOSX);
            RevisionControl.DeleteCaches(newReference!);

            if (!resInfo.IsOk)
            {
                UnityEngine.Debug.Log($"ExportToEXE. Error: {resInfo}");
                await this.showOperationResult(pr, resInfo, this.newTitle, reference);

                return resInfo;
            }
        }


        // The result comes from the open or export step, whichever ran.
        return resInfo;
    }
}
