/*
 * Moves the application's working folder to a new location and then quits. DoAsync opens a
 * progress state, runs DoWorkAsync in the foreground through Exec.AppForeground, and reverts the
 * screen if the work fails. DoWorkAsync first checks the destination: it must be given, the
 * service must be connected, it must be a valid path that is not a drive root, not the current
 * folder or nested with it, empty if it already exists, and no longer than 120 characters. It then
 * suspends the scheduler worker and service, stops the uploader, disables share connections and
 * copies the old folder into the new one. On failure it undoes those steps; on success it saves
 * the new folder, asks the share app to exit the service and start the viewer, and quits silently.
 */
using amazon.lib;
using JetBrains.Annotations;
using DorviLin;
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using ralveto;
using ralveto.AppState;
using vim.AppOp;

namespace async
{
    internal sealed class ChangeWorkingFolderProcess
    {
        /// <summary>
        /// Starts as the caller's destination; DoWorkAsync replaces it with the full path and, when
        /// resolvable, with a UNC path.
        /// </summary>
        public string toFolder { get; private set; }

        /// <summary>
        /// Returns false when the service is not connected, so this check passes. Otherwise it
        /// counts apps that are not Share, Updater or ShareGUI, not the viewer master and not its
        /// current uploader; any such app blocks the change.
        /// </summary>
        static bool HasUnstoppableBusyEvvirelApps()
        {
            if (ServiceClient.Singleton.IsConnected == false)
                return false;

            int count = ServiceClient.Singleton.Count(app => {
                AppType type = app.config.type;

                if (type == AppType.Share || type == AppType.Updater || type == AppType.ShareGUI)
                {
                    return false;
                }

                if (app == ViewerMaster.Instance)
                {
                    return false;
                }

                if (app == ViewerMaster.Instance.CurrentUploaderApp)
                    return false;

                return true;
            });

            return count > 0;
        }

        /// <summary>
        /// This wider check runs after the schedulers are stopped; it reports busy whenever
        /// ViewerMaster says other apps exist, including the kinds ignored above.
        /// </summary>
        bool HasAnyBusyEvvirelApps()
        {
            return ViewerMaster.Instance.IsNotExistOtherApps() == false;
        }

        public ChangeWorkingFolderProcess(string destinationFolder)
        {
            toFolder = destinationFolder;
        }

        public async Task<bool> DoAsync()
        {
            // If the progress state cannot be opened, nothing runs and the result is false.
            if (false == await aux.SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(aux.UserText.ChangeWorkingFolder, "", 0f, true))
                return false;

            // The exception handler returns false so errors are not logged a second time; only the
            // success flag of the result is used.
            var (_, isSucceed) = await vim.AppOp.Exec.AppForeground(aux.Singleton<ProjectOpener>.Instance.CreateMiddleProgress, "ChangeWorkingFolder", DoWorkAsync, ex => {
                return false;//report is done, do not log
            }, true, 0);
            // A cancelled application token returns false without reverting the screen.
            if (ResourceGuard.App.Token.IsCancellationRequested)
                return false;

            if (false == isSucceed)
            {
                aux.SingletonShared<IPlatformSpecific>.Instance.RevertScreen();

            }

            return isSucceed;
        }

        async Task<bool> DoWorkAsync(Context ctx, IInteractableProgressReporter pr)
        {
            pr.Report(new ProgressReporterCmd().OperationName(aux.UserText.ChangeWorkingFolder).CustomOperation(ProgressCustomOperation.move));
            Debug.LogFormat("ChangeWorkingFolder, start {0}", toFolder);

            if (string.IsNullOrEmpty(toFolder))
            {
                Debug.LogFormat("ChangeWorkingFolder, error: {0}", aux.UserText.PathNotValid);
                await ProjectOpener.Error(pr, aux.UserText.PathNotValid, aux.UserText.OK);
                return false;
            }

            if (ServiceClient.Singleton == null || false == ServiceClient.Singleton.IsConnected)
            {
                Debug.LogFormat("ChangeWorkingFolder, error: {0}", aux.UserText.DorviLinNotActive);
                await ProjectOpener.Error(pr, aux.UserText.DorviLinNotActive, aux.UserText.OK);
                return false;
            }

            string previousFolder;
            try
            {
                // Both paths become absolute so the comparisons below work on the same form; a
                // relative destination resolves against the current directory.
                previousFolder = Path.GetFullPath(ralveto.Utils.GlobalConfig.WorkingFolder);
                toFolder = Path.GetFullPath(toFolder);
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.ToString());
                Debug.LogFormat("ChangeWorkingFolder, error: {0}", aux.UserText.PathNotValid);
                await ProjectOpener.Error(pr, aux.UserText.PathNotValid, aux.UserText.OK);
                return false;
            }

            // Drive-root test: for "C:\" IndexOf gives 1, and 1+2 equals the length 3, so it is
            // rejected; "C:\Work" (length 7) passes.
            if (toFolder.IndexOf(":\\") + 2 == toFolder.Length)
            {
                Debug.LogFormat("ChangeWorkingFolder, error: {0}", aux.UserText.PathIsRoot);
                await ProjectOpener.Error(pr, aux.UserText.PathIsRoot, aux.UserText.OK);
                return false;
            }

            // Paths are compared without regard to case.
            var prevLower = previousFolder.ToLowerInvariant();
            var settingsLower = toFolder.ToLowerInvariant();
            if (string.Equals(prevLower, settingsLower))
            {
                await ProjectOpener.Error(pr, aux.UserText.PathIncludePreviousPath, aux.UserText.OK);
                return false;
            }
            // A bare prefix match would also catch siblings, so the leftover tail is checked for a
            // backslash. With "c:\work" as the old folder, "c:\work\sub" leaves "\sub" and is
            // rejected, while "c:\work2" leaves "2" and is allowed.
            if ((prevLower.StartsWith(settingsLower) || settingsLower.StartsWith(prevLower)))
            {
                int a = prevLower.Length;
                int b = settingsLower.Length;
                bool includeBck = false;
                if (a > b)
                {
                    includeBck = prevLower.Substring(b).Contains("\\");
                }
                else
                {
                    includeBck = settingsLower.Substring(a).Contains("\\");
                }

                if (includeBck)
                {
                    Debug.LogFormat("ChangeWorkingFolder, error: {0}", aux.UserText.PathIncludePreviousPath);
                    await ProjectOpener.Error(pr, aux.UserText.PathIncludePreviousPath, aux.UserText.OK);
                    return false;
                }
            }

            try
            {
                // A destination that does not exist yet is accepted. An existing one must hold no
                // files or subfolders, and errors while listing it count as an invalid path.
                if (Directory.Exists(toFolder))
                {
                    var files = Directory.GetFiles(toFolder);
                    var dirs = Directory.GetDirectories(toFolder);
                    if ((files != null && files.Length > 0) || (dirs != null && dirs.Length > 0))
                    {
                        Debug.LogFormat("ChangeWorkingFolder, error: {0}", aux.UserText.PathNotEmpty);
                        await ProjectOpener.Error(pr, aux.UserText.PathNotEmpty, aux.UserText.OK);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.ToString());
                Debug.LogFormat("ChangeWorkingFolder, error: {0}", aux.UserText.PathNotValid);
                await ProjectOpener.Error(pr, aux.UserText.PathNotValid, aux.UserText.OK);
                return false;
            }

            // Only a result starting with two backslashes replaces the destination; otherwise the
            // local path is kept.
            var uncPath = await ViewerMaster.Instance.ValidateUNCAsync(toFolder);
            if (!string.IsNullOrEmpty(uncPath) && uncPath.StartsWith(@"\\"))
            {
                // true => UNC can be resolved into a network path
                toFolder = uncPath;
            }

            // The length limit is applied after UNC resolution, so the network form is what gets
            // measured.
            if (toFolder.Length > 120)
            {
                Debug.LogFormat("ChangeWorkingFolder, error: {0}", aux.UserText.PathVeryLong);
                await ProjectOpener.Error(pr, aux.UserText.PathVeryLong, aux.UserText.OK);
                return false;
            }

            await LoadedProject.ResetIfLoaded();

            if (HasUnstoppableBusyEvvirelApps())
            {
                Debug.LogFormat("ChangeWorkingFolder, error: {0}", aux.UserText.EvvirelComponetsActive);
                await ProjectOpener.Error(pr, aux.UserText.EvvirelComponetsActive, aux.UserText.OK);
                return false;
            }

            aux.TypeHelperShared.LogTask("REV-22822");

            // The flag is saved here and put back in the finally block however the try exits.
            bool doNotRunSchedulerWorkerOriginal = ralveto.Utils.DoNotRunSchedulerWorker;
            ralveto.Utils.DoNotRunSchedulerWorker = true; // SchedulerWorker.Run(); will not be executed.

            // Both switchers are obtained before the try, so every branch after the stops can
            // restore them.
            AppStateSwitcher appStateSwitcherW = await AppStateSwitcher.GetAppStateSwitcher(new SchedulerWorkerAppStateProvider());
            AppStateSwitcher appStateSwitcher = await AppStateSwitcher.GetAppStateSwitcher(new SchedulerServiceAppStateProvider());
            try
            {
                // The worker is stopped before the service. If other apps are still busy
                // afterwards, both are restored and the change is abandoned.
                await appStateSwitcherW.Stop();
                await appStateSwitcher.Stop();

                if (HasAnyBusyEvvirelApps())
                {
                    Debug.LogFormat("ChangeWorkingFolder, error: {0}", aux.UserText.EvvirelComponetsActive);
                    await ProjectOpener.Error(pr, aux.UserText.EvvirelComponetsActive, aux.UserText.OK);
                    await appStateSwitcherW.Restore();
                    await appStateSwitcher.Restore();
                    return false;
                }

                // The uploader is stopped and share connections are disabled before the copy
                // starts.
                await ViewerMaster.Instance.UploaderStopAsync(true);

                ((AppCommon)ViewerMaster.Instance.appShare).rpc.action("rpcOnEnableConnect", MsgArg.SerializeToBytes(new MsgArg() { asBool = new MsgArgBool() { val = false } }), (AppCommon)ViewerMaster.Instance.appShare, false);
                // The copy uses the progress reporter, so a user cancel arrives here as a failed
                // result.
                var resultInfo = await ralveto.Utils.DirectoryCopyAsync(ctx, pr, previousFolder, toFolder, true, null);
                if (false == resultInfo.IsOk)
                {
                    // A user cancel shows no dialog but still goes through the undo steps below.
                    if (false == resultInfo.IsUserCancel)
                    {
                        // Braces are doubled so literal braces in the info text are not read as
                        // format placeholders further on.
                        var replaced = resultInfo.info.Replace("{", "{{").Replace("}", "}}");
                        var message = aux.NetworkHelper.ToMessage(resultInfo.res, replaced);
                        Debug.LogErrorFormat("ChangeWorkingFolder. Error: {0}", resultInfo);
                        await ProjectOpener.Error(pr, message, aux.UserText.OK);
                    }

                    ((AppCommon)ViewerMaster.Instance.appShare).rpc.action("rpcOnEnableConnect", MsgArg.SerializeToBytes(new MsgArg() { asBool = new MsgArgBool() { val = true } }), (AppCommon)ViewerMaster.Instance.appShare, false);

                    // The undo steps run in reverse: re-enable connections, allow and start the
                    // uploader, then restore the schedulers.
                    ViewerMaster.Instance.EnableUploaderStart();
                    await ViewerMaster.Instance.UploaderStartAsync();

                    // Restart the ISchedulerWorker and SchedulerService branches if we fail.
                    await appStateSwitcherW.Restore();
                    await appStateSwitcher.Restore();

                    return false;
                }

                // The new folder is saved only after a successful copy, and the old path is kept
                // under "PrevWorkingFolder".
                ralveto.Utils.GlobalConfig.SetWindowsWorkingFolder(toFolder);
                PlayerPrefs.SetString("PrevWorkingFolder", previousFolder);
                PlayerPrefs.Save();
            }
            finally
            {
                // On the success path this runs before the Restore calls below.
                ralveto.Utils.DoNotRunSchedulerWorker = doNotRunSchedulerWorkerOriginal;
            }

            // Restart the ISchedulerWorker and SchedulerService branches.
            await appStateSwitcherW.Restore();
            await appStateSwitcher.Restore();

            ((AppCommon)ViewerMaster.Instance.appShare).rpc.action("rpcOnExitServiceAndStartViewer", null, (AppCommon)ViewerMaster.Instance.appShare, false);
            // silentQuit is set before Application.Quit, and the method returns true while the
            // application is shutting down.
            aux.Singleton<ApplicationQuitter>.Instance.silentQuit = true;
            Application.Quit();

            return true;
        }
    }
}
