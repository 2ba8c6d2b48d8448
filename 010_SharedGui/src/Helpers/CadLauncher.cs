/*
 * Makes sure a CAD application is loaded and connected before an export. FindOrLaunchCad asks the
 * user for consent when the CAD is not loaded. It then awaits the provider's LaunchCad while a
 * separate task shows a cancellable wait dialog, and polls until the CAD reports loaded. Both
 * sides share one CancellationTokenSource: closing the wait dialog cancels the launch and the
 * polling, and cancelling from the launcher closes the dialog through a token callback.
 */
using System;
using System.Threading.Tasks;
using PellaTia;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using ralveto;
using vim;
using static vim.AppOp.AsyncUtil;

namespace SharedGui.Helpers
{
    public static class CadLauncher
    {
        /// <summary>
        /// Find or Launch Cad if needed.
        /// </summary>
        public static async Task<bool> FindOrLaunchCad(IRpcProvider rpcProvider, HostApp.Id hostAppId, ExportParams exportParams, bool forceGuiForSettings)
        {
            if (rpcProvider == null || exportParams == null)
            {
                return false;
            }

            await SynchronizationContextUI;

            var checkAppCadIsLoaded = rpcProvider.CheckAppCadIsLoaded();

            var cadAppName = rpcProvider.GetCadPublicId();
            var cadFamilyName = rpcProvider.GetCadFamilyName();
            var modelName = rpcProvider.GetModelName();
            // Consent is asked only when the CAD is not loaded, and a refusal returns that false
            // flag. A CAD that is already loaded still goes through LaunchCad below.
            if (!checkAppCadIsLoaded && !await ShowOpenDialogCad(cadAppName, cadFamilyName))
            {
                return checkAppCadIsLoaded;
            }

            var cancellationTokenSource = new System.Threading.CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            // Fire-and-forget, so this method can await LaunchCad while the wait dialog is open.
            // Passing the token means a source cancelled before the task is scheduled keeps it
            // from running.
            _ = System.Threading.Tasks.Task.Run(() => StartShowWaitLaunchCad(cadAppName, modelName, cancellationTokenSource, token), token);

            try
            {
                var result = await rpcProvider.LaunchCad(token, exportParams, forceGuiForSettings);

                // Wait CAD start finish or cancel all tasks.
                while (!token.IsCancellationRequested && rpcProvider.CadIsConnected() && !rpcProvider.CheckAppCadIsLoaded())
                {
                    try
                    {
                        // Cancellation ends the delay at once; the exception is swallowed and the
                        // loop condition then exits. Otherwise the loop stops when the connection
                        // drops or the CAD reports loaded, checked about once a second.
                        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1), token);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException)
                    {
                        // Nothing.
                    }
                }

                // Cancelling on this normal exit fires the token callback that closes the wait
                // dialog if it is still open.
                cancellationTokenSource.Cancel();

                // Example: LaunchCad returned true but the connection dropped while waiting, so
                // CadIsConnected is false and false is returned.
                return result && rpcProvider.CadIsConnected();
            }
            catch (TaskRunException e)
            {
                // Only TaskRunException is handled here; other exceptions reach the caller.
                cancellationTokenSource.Cancel();
                ModalDialog.ShowError(e.Message, e.Description);
                return false;
            }
        }
        
        private static async Task<bool> ShowOpenDialogCad(string cadAppName, string cadFamilyName)
        {
            await SynchronizationContextUI;

            var result = GetOpenCadDialog(cadAppName, cadFamilyName).ShowDialogWithOverlay();

            // A null dialog result counts as a refusal.
            return result ?? false;
        }

        /// <summary>
        /// Start to show dialog when CAD wait while Cad opened.
        /// </summary>
        private static async Task StartShowWaitLaunchCad(string cadAppName, string modelName, System.Threading.CancellationTokenSource cancellationTokenSource, System.Threading.CancellationToken token)
        {
            await SynchronizationContextUI;

            // No dialog is shown if the launch already ended before this point.
            if (token.IsCancellationRequested)
            {
                return;
            }

            var waitCadOpeningDialog = GetWaitCadOpeningDialog(cadAppName, modelName);
            
            // Token callbacks run on the thread that calls Cancel, so closing is handed to a task
            // that first awaits SynchronizationContextUI.
            void CloseWaitDialogWindow()
            {
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await SynchronizationContextUI;

                    waitCadOpeningDialog.Close();
                });
            }

            token.Register(CloseWaitDialogWindow);
            
            // Cancel launch if close dialog.
            if (!waitCadOpeningDialog.ShowDialogWithOverlay().GetValueOrDefault())
            {
                // Any result other than true cancels the launch. A second cancel after the
                // launcher closed the dialog has no further effect.
                cancellationTokenSource.Cancel();
            }
        }
        
        private static ModalDialog GetOpenCadDialog(string cadAppName, string cadFamilyName)
        {
            string title = Resources.Scheduler_PublishSettings_ActionRequired;
            string body = string.Format(Resources.Scheduler_PublishSettings_ChangingSourceModel, cadAppName);

            return new ModalDialog
            {
                Title = title,
                InnerContent = body,
                MessageLevel = MessageLevel.Warning,
                ProceedButtonContent = string.Format(Resources.Scheduler_PublishSettings_OpenCadModel, cadFamilyName)
            };
        }

        private static ModalDialog GetWaitCadOpeningDialog(string cadAppName, string modelName)
        {
            string title = string.Format(Resources.Scheduler_PublishSettings_Launching, cadAppName);
            var innerContent = new Loader
            {
                Size = Loader.LoaderSize.Medium,
                Text = string.Format(Resources.Scheduler_PublishSettings_WaitSourceModel, modelName),
                TextMargin = new System.Windows.Thickness(0, 16, 0, 0),
                TextPosition = System.Windows.Controls.Dock.Bottom
            };

            return new ModalDialog
            {
                Title = title,
                InnerContent = innerContent,
                ButtonsType = ModalDialogButtons.SingleCancel
            };
        }
    }
}
