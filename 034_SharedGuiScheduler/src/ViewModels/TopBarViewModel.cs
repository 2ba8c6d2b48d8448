/*
 * Backs a top bar that shows the signed-in user's name, the localized server region, the local
 * device record and an online flag, and runs the switch between the old and new scheduler. The
 * constructor loads user data and hooks connectivity, login and time zone events. It also starts a
 * one-minute timer that re-syncs IsOnline, but only after LoadDevice has registered the device. A
 * scheduler switch first raises SchedulerStateChanging on the UI thread so listeners can veto it,
 * then runs a chain of modal dialogs: check, back up and migrate for an upgrade, or back up,
 * delete and restore for a rollback. All steps share one CancellationTokenSource that a logged-out
 * notice also cancels, and the state controller switches only if it stays uncancelled. Loader
 * dialogs close when the token they were built with is cancelled, so background work reports
 * completion by calling Cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using amazon.lib;
using DorviLin;
using static DorviLin.RPC;
using Result = DorviLin.RPC.Result;
using Scheduler.Library.Cache;
using Scheduler.Library.Controller;
using Scheduler.Library.MigrateOldTask;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Scheduler.Controls;
using SharedGui.Scheduler.Helpers;
using SharedGui.ViewModels;
using vim;
using vim.AppOp;
using ralveto;
using static ralveto.Utils;
using static amazon.lib.RevisionControl;
using Application = System.Windows.Application;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = SharedGui.CustomControls.MessageBox;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using Timer = System.Threading.Timer;
using Void = amazon.lib.Void;
using Web = amazon.lib.Web;

namespace SharedGui.Scheduler.ViewModels
{
    public class TopBarViewModel : BaseViewModel
    {
        /// <summary>
        /// Fires at once and then every minute; holding it in a field keeps a reference to the
        /// timer for as long as the view model lives.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Set only after the device has been found on or added to the server; it gates both the
        /// timer callback and the early return in LoadDevice.
        /// </summary>
        private bool _deviceInitialized;

        /// <summary>
        /// Null when no controller was passed in; OpenGlobalSettings checks it before subscribing.
        /// </summary>
        private readonly ISchedulerStateController _stateController;
        /// <summary>
        /// May be null: MigrateTasksAsync then logs and returns false, and
        /// StartBackingUpNewTasksAsync skips its empty-list check and always asks the user.
        /// </summary>
        private readonly CacheClientWorker _cacheClientWorker;

        private string _userName;
        private string _region;
        private bool _isOnline;
        private Device _device;
        private bool _useNewScheduler;

        /// <summary>
        /// Raised on the UI thread before any dialog opens; a handler that sets Cancel stops the
        /// switch with nothing shown and no state change.
        /// </summary>
        public event EventHandler<SchedulerStateChangingArgs> SchedulerStateChanging;

        /// <summary>
        /// Both scheduler commands stay null without a state controller; OpenGlobalSettings passes
        /// them to the settings view model and wires CanExecuteChanged only when they are non-null.
        /// </summary>
        public AsyncCommand<Void> MigrateTasksCommand { get; }
        public AsyncCommand<Void> SwitchSchedulerStateCommand { get; }
        public Command OpenGlobalSettingsCommand { get; }

        public string UserName
        {
            get => _userName;
            set => SetField(ref _userName, value);
        }

        public string Region
        {
            get => _region;
            set => SetField(ref _region, value);
        }

        public bool IsOnline
        {
            get => _isOnline;
            set => SetField(ref _isOnline, value);
        }

        public Device Device
        {
            get => _device;
            set => SetField(ref _device, value);
        }

        /// <summary>
        /// Mirrors the controller's flag through StateChanged; SwitchSchedulerState reads it to
        /// pick the opposite state as the target.
        /// </summary>
        public bool UseNewScheduler
        {
            get => _useNewScheduler;
            set => SetField(ref _useNewScheduler, value);
        }

        public TopBarViewModel(CacheClientWorker cacheClientWorker = null,
            ISchedulerStateController stateController = null)
        {
            // Called first so the name and region are filled at construction when a user is logged
            // in; otherwise the fields stay null.
            LoadUserData();

            // Every connectivity change runs LoadDevice, and every online/login notice reloads
            // user data and the device after a delay.
            Web.OnIsConnectedChanged += OnIsConnectedChanged;
            ServiceClient.Singleton.appMaster.appShare.eventOnOnline += OnLoginChanged;

            _cacheClientWorker = cacheClientWorker;

            // Edits the timezone field of the held Device object directly instead of assigning
            // Device, so a device from the server or the local fallback both follow the current
            // zone.
            TimeZoneHelper.Instance.TimeZoneChanged += () =>
            {
                if (_device is not null)
                {
                    _device.timezone = TimeZoneHelper.Instance.GetCurrentIanaId();
                }
            };

            // Without a state controller both commands stay null. OpenGlobalSettings subscribes
            // to _stateController only when one has been passed in.
            if (stateController is not null)
            {
                _stateController = stateController;

                // Initial copy, then StateChanged keeps it current; the handler ignores the event
                // argument and rereads the controller's flag.
                UseNewScheduler = stateController.UseNewScheduler;
                stateController.StateChanged += _ => UseNewScheduler = stateController.UseNewScheduler;

                SwitchSchedulerStateCommand =
                    new AsyncCommand<Void>((_, __) => SwitchSchedulerState(stateController));

                MigrateTasksCommand = new AsyncCommand<Void>(async (_, __) =>
                {
                    // A separate token for this command: an online notice with a null or empty
                    // email counts as a logout and cancels it, which suppresses the completion
                    // dialog.
                    var cts = new CancellationTokenSource();
                    Action<MsgOnline> onOnline = obj =>
                    {
                        bool isNotLogin = string.IsNullOrEmpty(obj?.email);
                        if (!cts.IsCancellationRequested && isNotLogin)
                        {
                            cts.Cancel();
                        }
                    };
                    ServiceClient.Singleton.appMaster.appShare.eventOnOnline += onOnline;

                    // MigrateTasksAsync is checked first, so the cancellation check only matters
                    // once it reports that the loader closed normally.
                    if (await MigrateTasksAsync(_cacheClientWorker) && !cts.IsCancellationRequested)
                    {
                        await MigrationCompleted();
                    }

                    // Unsubscribed after the migration so the local handler stops reacting once
                    // this run is over.
                    ServiceClient.Singleton.appMaster.appShare.eventOnOnline -= onOnline;

                    return default;
                });
            }

            // Runs on a thread pool thread; on the first tick at time zero _deviceInitialized is
            // still false, so nothing changes until LoadDevice succeeds.
            _timer = new Timer(_ =>
            {
                if (_deviceInitialized && IsOnline != Web.LastConnected)
                {
                    IsOnline = Web.LastConnected;
                }
            }, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));

            OpenGlobalSettingsCommand = new Command(_ =>
            {
                OpenGlobalSettings();
            });
        }

        /// <summary>
        /// Targets the opposite of the current state: with UseNewScheduler true the target is Old
        /// and the rollback path runs, with false it is New and the upgrade path runs.
        /// </summary>
        private async Task<Void> SwitchSchedulerState(ISchedulerStateController stateController)
        {
            var newState = UseNewScheduler ? SchedulerState.Old : SchedulerState.New;

            // We have to raise this event synchronously (in main window thread)
            await AsyncUtil.SynchronizationContextUI;

            var switchingArgs = new SchedulerStateChangingArgs()
            {
                NewState = newState
            };

            // Handlers run synchronously, so Cancel is read only after every subscriber has seen
            // the args.
            SchedulerStateChanging?.Invoke(this, switchingArgs);

            if (switchingArgs.Cancel)
            {
                return default;
            }

            // One source shared by every step of the chosen path; it is cancelled by a logout
            // notice or by a step when the user closes a dialog without choosing a button.
            var cts = new CancellationTokenSource();
            Action<MsgOnline> onOnline = obj =>
            {
                bool isNotLogin = string.IsNullOrEmpty(obj?.email);
                if (!cts.IsCancellationRequested && isNotLogin)
                {
                    cts.Cancel();
                }
            };
            ServiceClient.Singleton.appMaster.appShare.eventOnOnline += onOnline;

            // user wants to upgrade
            if (newState == SchedulerState.New)
            {
                await UpgradingToNewScheduler(cts);
            }
            // user wants to rollback
            else
            {
                await RollingBackToOldScheduler(cts);
            }

            // Removed before the cancellation check so the handler never outlives this switch
            // attempt.
            ServiceClient.Singleton.appMaster.appShare.eventOnOnline -= onOnline;

            // Any cancellation, whether from a logout or from a step the user aborted, leaves the
            // scheduler state unchanged.
            if (cts.IsCancellationRequested)
            {
                return default;
            }

            // Reached only when the path ran without cancellation, including when a step returned
            // false without cancelling, for example when no old tasks exist.
            await stateController.SwitchToStateAsync(newState);

            return default;
        }

        /// <summary>
        /// Opens a modal settings dialog for the current Device and shares this view model's
        /// command instances, so a switch or migration started there runs the same flows as from
        /// the top bar.
        /// </summary>
        private void OpenGlobalSettings()
        {
            // The settings copy of UseNewScheduler is taken once here and then kept current by
            // onStateChanged while the dialog is open.
            var settingsViewModel = new GlobalSettingsViewModel(Device)
            {
                UseNewScheduler = UseNewScheduler,
                SwitchSchedulerStateCommand = SwitchSchedulerStateCommand,
                MigrateTasksCommand = MigrateTasksCommand,
            };

            settingsViewModel.ClearErrors();

            // Held in a variable so the same delegate can be removed after the dialog closes.
            Action<SchedulerState> onStateChanged = obj => settingsViewModel.UseNewScheduler = _stateController.UseNewScheduler;
            if (_stateController is not null)
            {
                _stateController.StateChanged += onStateChanged;
            }

            // Save runs UpdateGlobalSettings on the thread pool without awaiting it; the button is
            // enabled only while the settings view model reports no errors.
            var proceedCommand = new Command(_ =>
                    Task.Run(() => settingsViewModel.UpdateGlobalSettings(this)),
                _ => !settingsViewModel.HasErrors);

            // Each change in the error set makes the dialog requery the proceed command's
            // CanExecute.
            settingsViewModel.ErrorsChanged +=
                (_, __) => proceedCommand.RaiseCanExecuteChanged();

            var settingsControl = new GlobalSettingsControl()
            {
                DataContext = settingsViewModel
            };


            var settingsDialog = new ModalDialog(proceedCommand)
            {
                Title = PellaTia.Resources.Scheduler_TopBar_EditDeviceNameTitle,
                InnerContent = settingsControl,
                ProceedButtonContent = PellaTia.Resources.Save,
                MaxHeight = 655,
            };


            // Whenever either shared command reports a CanExecute change, the settings dialog is
            // closed.
            if (settingsViewModel.MigrateTasksCommand is not null)
            {
                settingsViewModel.MigrateTasksCommand.CanExecuteChanged +=
                    (_, __) => settingsDialog.Close();
            }

            if (settingsViewModel.SwitchSchedulerStateCommand is not null)
            {
                settingsViewModel.SwitchSchedulerStateCommand.CanExecuteChanged +=
                    (_, __) => settingsDialog.Close();
            }

            // The unsubscription below runs only once ShowDialogWithOverlay has returned.
            settingsDialog.ShowDialogWithOverlay();
            if (_stateController is not null)
            {
                _stateController.StateChanged -= onStateChanged;
            }
        }

        /// <summary>
        /// Shows a cancellable loader while the migration RPC runs on the thread pool. The
        /// background overload cancels loaderCts when the RPC returns, which closes the loader.
        /// Worked case: the RPC finishes first, the token is cancelled, the loader closes, and
        /// ShowDialogWithOverlay returns non-true with the token already cancelled, so the method
        /// returns true. If the user closes the loader first, the token is still uncancelled, so it
        /// is cancelled here and false is returned.
        /// </summary>
        private async Task<bool> MigrateTasksAsync(CacheClientWorker cacheClientWorker)
        {
            if (cacheClientWorker is null)
            {
                Log.Write("Migrate old tasks not possible, worker is null");
                return false;
            }

            var loaderCts = new CancellationTokenSource();
            var cancellationToken = loaderCts.Token;
            var loader = GetModalDialogWithLoader(PellaTia.Resources.Scheduler_ModalDialog_Message_PleaseWait,
                PellaTia.Resources.Scheduler_ModalDialog_Loader_Title_Migrate, true, cancellationToken);

            // The argument is a CancellationTokenSource, so this calls the static RPC overload,
            // not this method again; the task is not awaited.
            _ = Task.Run(() => MigrateTasksAsync(loaderCts));

            // We have to show this window synchronously (in main window thread)
            await AsyncUtil.SynchronizationContextUI;

            if (loader.ShowDialogWithOverlay() != true && !loaderCts.IsCancellationRequested)
            {
                loaderCts.Cancel();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the old-to-new migration RPC with the loader's token and discards its result. It
        /// then cancels the source, which is the signal that closes the loader dialog.
        /// </summary>
        private static async Task<Void> MigrateTasksAsync(CancellationTokenSource cts)
        {
            await CacheMasterRpcClient.FindService()
                .RequestMigrateOldToNewTasks(new Context(nameof(MigrateTasksAsync), cts.Token));

            if (!cts.IsCancellationRequested)
            {
                cts.Cancel();
            }

            return default;
        }

        /// <summary>
        /// Builds a loader dialog that the user cannot close directly (CanClose is false); YesNo
        /// buttons appear only when canCancel is true. Cancelling the given token is how code
        /// closes it.
        /// </summary>
        private static ModalDialog GetModalDialogWithLoader(string boxMessage, string title, bool canCancel, CancellationToken token)
        {
            var modal = new ModalDialog()
            {
                Title = title,
                InnerContent = new Loader()
                {
                    Size = Loader.LoaderSize.Regular,
                    Text = boxMessage,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextMargin = new Thickness(0, 16, 0, 0),
                    TextPosition = Dock.Bottom
                },
                ButtonsType = canCancel ? ModalDialogButtons.YesNo : ModalDialogButtons.None,
                CanClose = false
            };

            // The registration callback runs on the thread that calls Cancel; it queues the close
            // to the thread pool, which then moves to the UI context before touching the dialog.
            token.Register(() => Task.Run(async () =>
            {
                // We have to close modal dialog synchronously (in main window thread)
                await AsyncUtil.SynchronizationContextUI;

                modal.Close();
            }));

            return modal;
        }

        /// <summary>
        /// Order is check, then back up, then migrate. With no old tasks, CheckOldTasksExistAsync
        /// has already shown the upgrade-complete dialog and returned false, so backup and
        /// migration are skipped. With old tasks and a backup result of false, migration is also
        /// skipped.
        /// </summary>
        private async Task UpgradingToNewScheduler(CancellationTokenSource cts)
        {
            var oldTasksExist = await CheckOldTasksExistAsync(cts);
            var isSucceed = oldTasksExist;
            if (oldTasksExist)
            {
                isSucceed = await StartBackingUpOldTasksAsync(cts);
            }

            if (isSucceed)
            {
                await StartMigratingOldTaskAsync(cts.Token);
            }
        }

        /// <summary>
        /// Restoring old tasks is offered only after new tasks have been backed up or skipped and
        /// the deletion step returned true.
        /// </summary>
        private async Task RollingBackToOldScheduler(CancellationTokenSource cts)
        {
            if (await StartBackingUpNewTasksAsync(cts))
            {
                await StartRestoringOldTasksFromBackupAsync(cts);
            }
        }

        /// <summary>
        /// True only when the delete RPC reports Result.OK; any other result code gives false.
        /// </summary>
        private async Task<bool> DeleteAllNewTasksAsync(CancellationTokenSource cts)
        {
            var result = await CacheMasterRpcClient.FindService()
                .RequestDeleteAllNewTasks(new Context(nameof(StartBackingUpNewTasksAsync), cts.Token));

            return result.Item1 == Result.OK;
        }

        /// <summary>
        /// Enumerates old tasks on the thread pool behind a cancellable loader; the worker cancels
        /// loaderCts when done, which closes the loader. The captured result is read only after the
        /// loader has closed.
        /// </summary>
        private async Task<bool> CheckOldTasksExistAsync(CancellationTokenSource cts)
        {
            var result = false;
            var loaderCts = new CancellationTokenSource();

            var loader = GetModalDialogWithLoader(PellaTia.Resources.Scheduler_ModalDialog_Message_PleaseWait,
                PellaTia.Resources.Scheduler_ModalDialog_Title_Upgrading, true, loaderCts.Token);

            _ = Task.Run(() =>
            {
                result = BackUpOldTasks.EnumerateOldTasks().Any();
                if (!loaderCts.IsCancellationRequested)
                {
                    loaderCts.Cancel();
                }
            });

            // We have to show this window synchronously (in main window thread)
            await AsyncUtil.SynchronizationContextUI;

            // The loader closed while its token was still live, so the user aborted: the whole
            // switch is cancelled as well.
            if (loader.ShowDialogWithOverlay() != true && !loaderCts.IsCancellationRequested)
            {
                loaderCts.Cancel();
                cts.Cancel();
                return false;
            }

            // Covers a logout notice that arrived during the check.
            if (cts.IsCancellationRequested)
            {
                return false;
            }

            // Old tasks exist, so the caller goes on to back them up.
            if (result)
            {
                return true;
            }

            // No old tasks: the upgrade is complete at this point, and false tells the caller to
            // skip backup and migration while the state switch still happens.
            await UpgradeCompleted();
            return false;
        }

        /// <summary>
        /// Shows the upgrade success dialog on the UI thread; used when no old tasks exist or when
        /// migration is skipped or does not finish.
        /// </summary>
        private async Task UpgradeCompleted()
        {
            // We have to show this message box synchronously (in main window thread)
            await AsyncUtil.SynchronizationContextUI;

            var succeedModalDialog = new ModalDialog()
            {
                Title = PellaTia.Resources.Scheduler_ModalDialog_Title_UpgradeSucceed,
                InnerContent = PellaTia.Resources.Scheduler_ModalDialog_Message_UpgradeSucceed,
                MessageLevel = MessageLevel.Success,
                ButtonsType = ModalDialogButtons.OkClose,
                ProceedButtonContent = PellaTia.Resources.Ok
            };

            succeedModalDialog.ShowDialogWithOverlay();
        }

        /// <summary>
        /// Shows the migration success dialog; callers invoke it only when the migration loader
        /// closed normally and their token is not cancelled.
        /// </summary>
        private async Task MigrationCompleted()
        {
            // We have to show this message box synchronously (in main window thread)
            await AsyncUtil.SynchronizationContextUI;

            var succeedModalDialog = new ModalDialog()
            {
                Title = PellaTia.Resources.Scheduler_ModalDialog_Title_MigrateSucceed,
                InnerContent = PellaTia.Resources.Scheduler_ModalDialog_Message_MigrateSucceed,
                MessageLevel = MessageLevel.Success,
                ButtonsType = ModalDialogButtons.OkClose,
                ProceedButtonContent = PellaTia.Resources.Ok
            };

            succeedModalDialog.ShowDialogWithOverlay();
        }

        /// <summary>
        /// Shows the rollback success dialog with an informational box under the wrapped message
        /// text.
        /// </summary>
        private async Task RollBackCompleted()
        {
            // We have to show this message box synchronously (in main window thread)
            await AsyncUtil.SynchronizationContextUI;

            var warningMessage = new TextBlock
            {
                Text = PellaTia.Resources.Scheduler_ModalDialog_Message_RevertSucceed,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16),
            };

            var messageBox = new MessageBox()
            {
                Content = PellaTia.Resources.Scheduler_ModalDialog_MessageBox_RevertSucceed,
                Level = MessageLevel.Information,
            };

            var controls = new StackPanel();
            controls.Children.Add(warningMessage);
            controls.Children.Add(messageBox);

            var succeedModalDialog = new ModalDialog()
            {
                Title = PellaTia.Resources.Scheduler_ModalDialog_Title_RevertSucceed,
                InnerContent = controls,
                MessageLevel = MessageLevel.Success,
                ButtonsType = ModalDialogButtons.OkClose,
                ProceedButtonContent = PellaTia.Resources.Ok
            };

            succeedModalDialog.ShowDialogWithOverlay();
        }

        /// <summary>
        /// Offers a backup of old tasks with three outcomes. True opens a folder picker and backs
        /// up there, and cancelling the picker shows this dialog again through recursion. False
        /// (skip) still writes a backup, into a fixed folder under the working folder. Null cancels
        /// the whole switch.
        /// </summary>
        private async Task<bool> StartBackingUpOldTasksAsync(CancellationTokenSource cts)
        {
            if (cts.IsCancellationRequested)
            {
                return false;
            }

            var backupTasksIsComplete = false;

            var backupDialog = new ModalDialog()
            {
                Title = PellaTia.Resources.Scheduler_ModalDialog_Title_BackUp,
                InnerContent = PellaTia.Resources.Scheduler_ModalDialog_Message_BackUp,
                ButtonsType = ModalDialogButtons.SelectSkip,
                ProceedButtonContent = PellaTia.Resources.Scheduler_ModalDialog_Button_SelectFolder,
                CancelButtonContent = PellaTia.Resources.Scheduler_ModalDialog_Button_SkipBackup
            };

            // We have to show this window synchronously (in main window thread)
            await AsyncUtil.SynchronizationContextUI;

            var dialogResult = backupDialog.ShowDialogWithOverlay();

            // user selects save backup
            if (dialogResult == true)
            {
                var folderBrowserDialog = new FolderBrowserDialog();

                // A folder chosen in the picker receives the backup RPC output while the main
                // window shows a loader.
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    // We have to show this window synchronously (in main window thread)
                    await AsyncUtil.SynchronizationContextUI;

                    Application.Current.MainWindow.ShowLoader(PellaTia.Resources.Scheduler_ModalDialog_Message_PleaseWait);

                    await CacheMasterRpcClient.FindService()
                        .RequestBackupOldTasks(new Context(nameof(StartBackingUpOldTasksAsync), cts.Token),
                        folderBrowserDialog.SelectedPath);

                    backupTasksIsComplete = true;

                    // We have to hide loader synchronously (in main window thread)
                    await AsyncUtil.SynchronizationContextUI;

                    Application.Current.MainWindow.HideLoader();
                }

                // user changes mind
                else
                {
                    // Each cancelled picker adds one recursion level; the first non-picker outcome
                    // decides the result for every level.
                    backupTasksIsComplete = await StartBackingUpOldTasksAsync(cts);
                }

                return backupTasksIsComplete;
            }

            // user selects skip backup
            if (dialogResult == false)
            {
                // We have to show this window synchronously (in main window thread)
                await AsyncUtil.SynchronizationContextUI;

                Application.Current.MainWindow.ShowLoader(PellaTia.Resources.Scheduler_ModalDialog_Message_PleaseWait);

                var rpcClient = CacheMasterRpcClient.FindService();
                // The fallback folder is created when missing, so the backup RPC always gets an
                // existing directory.
                var backupFolder = Path.Combine(GlobalConfig.WorkingFolder, ".old-scheduler-backups");
                if (!Directory.Exists(backupFolder))
                {
                    Directory.CreateDirectory(backupFolder);
                }

                await rpcClient.RequestBackupOldTasks(new Context(nameof(StartBackingUpOldTasksAsync), cts.Token),
                    backupFolder);

                // We have to hide loader synchronously (in main window thread)
                await AsyncUtil.SynchronizationContextUI;

                Application.Current.MainWindow.HideLoader();

                return true;
            }

            // Dialog result null: the dialog closed without either button, so the switch is
            // cancelled.
            cts.Cancel();
            return false;
        }

        /// <summary>
        /// Prepares the rollback by clearing new tasks, with an optional backup first. With a
        /// worker and zero task definitions it returns true at once, so no dialog appears.
        /// Otherwise: select folder backs up then deletes, skip deletes without a backup, and
        /// closing the dialog cancels the switch.
        /// </summary>
        private async Task<bool> StartBackingUpNewTasksAsync(CancellationTokenSource cts)
        {
            if (cts.IsCancellationRequested)
            {
                return false;
            }

            // Check if there are backupable tasks to backup
            if (_cacheClientWorker is not null && (await _cacheClientWorker.GetTaskDefinitionsAsync(
                    new Context(nameof(StartBackingUpNewTasksAsync), cts.Token))).Item2.Count == 0)
            {
                return true;
            }

            var warningMessage = new TextBlock
            {
                Text = PellaTia.Resources.Scheduler_ModalDialog_Message_BackUpFromNewScheduler,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16),
            };

            var messageBox = new MessageBox()
            {
                Content = PellaTia.Resources.Scheduler_ModalDialog_WarningMessage_BackUpFromNewScheduler,
                Level = MessageLevel.Warning,
            };

            var controls = new StackPanel();
            controls.Children.Add(warningMessage);
            controls.Children.Add(messageBox);

            var warningModalDialog = new ModalDialog
            {
                Title = PellaTia.Resources.Scheduler_ModalDialog_Title_BackUp,
                InnerContent = controls,
                ButtonsType = ModalDialogButtons.SelectSkip,
                ProceedButtonContent = PellaTia.Resources.Scheduler_ModalDialog_Button_SelectFolder,
                CancelButtonContent = PellaTia.Resources.Scheduler_ModalDialog_Button_Skip
            };

            // We have to show this message box synchronously (in main window thread)
            await AsyncUtil.SynchronizationContextUI;

            var dialogResult = warningModalDialog.ShowDialogWithOverlay();

            // user selects save backup
            if (dialogResult == true)
            {
                var folderBrowserDialog = new FolderBrowserDialog();

                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    // We have to show this window synchronously (in main window thread)
                    await AsyncUtil.SynchronizationContextUI;

                    Application.Current.MainWindow.ShowLoader(PellaTia.Resources.Scheduler_ModalDialog_Message_PleaseWait);

                    await CacheMasterRpcClient.FindService()
                        .RequestBackupNewTasks(new Context(nameof(StartBackingUpNewTasksAsync), cts.Token),
                        folderBrowserDialog.SelectedPath);

                    // Runs only after the backup RPC returns; the method's result is the deletion
                    // result, not the backup result.
                    var deleteResult = await DeleteAllNewTasksAsync(cts);

                    // We have to hide loader synchronously (in main window thread)
                    await AsyncUtil.SynchronizationContextUI;

                    Application.Current.MainWindow.HideLoader();

                    return deleteResult;
                }

                // user changes mind
                return await StartBackingUpNewTasksAsync(cts);
            }

            // user selects skip backup
            if (dialogResult == false)
            {
                // We have to show this window synchronously (in main window thread)
                await AsyncUtil.SynchronizationContextUI;

                Application.Current.MainWindow.ShowLoader(PellaTia.Resources.Scheduler_ModalDialog_Message_PleaseWait);

                // Skip still deletes every new task, just without saving them first.
                var result = await DeleteAllNewTasksAsync(cts);

                // We have to hide loader synchronously (in main window thread)
                await AsyncUtil.SynchronizationContextUI;

                Application.Current.MainWindow.HideLoader();

                return result;
            }

            // Dialog result null: the whole switch is cancelled.
            cts.Cancel();
            return false;
        }

        /// <summary>
        /// Asks whether to restore old tasks from a .bak file; skip shows the rollback success
        /// dialog unless cancelled and returns true. On restore, a loader runs on the UI thread
        /// while the RPC runs, and the RPC's completion cancels loaderCts, which closes the loader.
        /// Non-complete results are turned into messages. Two or more results and two or more
        /// messages show a list dialog; otherwise the first message is shown as an error or warning
        /// by its level. When no message is produced, the rollback success dialog is shown.
        /// </summary>
        private async Task<bool> StartRestoringOldTasksFromBackupAsync(CancellationTokenSource cts)
        {
            var tasksAreRestored = false;

            if (cts.IsCancellationRequested)
            {
                return false;
            }

            var warningMessage = new TextBlock
            {
                Text = PellaTia.Resources.Scheduler_ModalDialog_Message_Restore,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16),
            };

            var messageBox = new MessageBox
            {
                Content = PellaTia.Resources.Scheduler_ModalDialog_MessageBox_Restore,
                Level = MessageLevel.Warning,
            };

            var controls = new StackPanel();
            controls.Children.Add(warningMessage);
            controls.Children.Add(messageBox);

            // CanClose is false, so only the select or skip button can close this dialog.
            var restoreTasksFromBackupDialog = new ModalDialog
            {
                Title = PellaTia.Resources.Scheduler_ModalDialog_Title_Restore,
                InnerContent = controls,
                ButtonsType = ModalDialogButtons.SelectSkip,
                ProceedButtonContent = PellaTia.Resources.Scheduler_ModalDialog_Button_SelectFile,
                CancelButtonContent = PellaTia.Resources.Scheduler_ModalDialog_Button_SkipRestore,
                CanClose = false
            };

            // We have to show this modal dialog synchronously (in main window thread)
            await AsyncUtil.SynchronizationContextUI;

            // user wants to select backup tasks
            if (restoreTasksFromBackupDialog.ShowDialogWithOverlay() == true)
            {
                var fileDialog = new OpenFileDialog
                {
                    Filter = $"{PellaTia.Resources.Scheduler_OpenFileDialog_Filter_BAKFile}|*.bak"
                };

                // user selects .bak backup
                if (fileDialog.ShowDialog() == DialogResult.OK)
                {
                    var loaderCts = new CancellationTokenSource();
                    var loader = GetModalDialogWithLoader(PellaTia.Resources.Scheduler_ModalDialog_Loader_Message_Restore,
                        PellaTia.Resources.Scheduler_ModalDialog_Loader_Title_Restore, true, loaderCts.Token);

                    // Not awaited: the loader is shown on the UI thread while this method goes on
                    // to await the restore.
                    _ = Task.Run(async () =>
                    {
                        // We have to show loader synchronously (in main window thread)
                        await AsyncUtil.SynchronizationContextUI;

                        if (loader.ShowDialogWithOverlay() != true && !loaderCts.IsCancellationRequested)
                        {
                            loaderCts.Cancel();
                            // The loader closed before its token was cancelled, which can only
                            // mean the user closed it while the restore was still running.
                            tasksAreRestored = true;
                        }
                    });

                    // Await for restore result
                    var restoreResult = await RunRestoreAsync(fileDialog.FileName, loaderCts);

                    // A logout during the restore ends the rollback with no result dialog and
                    // cancels the state switch.
                    if (cts.IsCancellationRequested)
                    {
                        return false;
                    }

                    // The user closed the loader before the restore finished
                    if (tasksAreRestored)
                    {
                        await RollBackCompleted();

                        return tasksAreRestored;
                    }

                    // Only results whose status differs from RestoreComplete count as errors.
                    var errorsList = restoreResult.Item2.Result
                        .Where(r => r.Status != RestoreStatus.RestoreComplete).ToList();

                    if (errorsList.Any())
                    {
                        var messages = GetErrorMessages(errorsList);

                        // Worked case: two failed results where one status has no matching case in
                        // GetErrorMessages give one message, so this branch is skipped and that
                        // single message is shown on its own.
                        if (errorsList.Count > 1 && messages.Count > 1)
                        {
                            {
                                tasksAreRestored = true;

                                // We have to show this modal dialog synchronously (in main window thread)
                                await AsyncUtil.SynchronizationContextUI;

                                ModalDialog.Show(
                                    PellaTia.Resources.Scheduler_RestoreErrorDialog_Title,
                                    new MessageListControl
                                    {
                                        Messages = messages
                                    });

                                return tasksAreRestored;
                            }
                        }

                        // Null only when every error status lacked a message; the code then falls
                        // through to the success path.
                        var restoreErrorDialog = messages.FirstOrDefault();

                        if (restoreErrorDialog != null)
                        {
                            tasksAreRestored = true;

                            // We have to show this modal dialog synchronously (in main window thread)
                            await AsyncUtil.SynchronizationContextUI;

                            // Any other level shows no dialog but still returns true.
                            if (restoreErrorDialog.Level == MessageLevel.Failure)
                            {
                                ModalDialog.ShowError(restoreErrorDialog.Title, restoreErrorDialog.Description);
                            }
                            else if (restoreErrorDialog.Level == MessageLevel.Warning)
                            {
                                ModalDialog.ShowWarning(restoreErrorDialog.Title, restoreErrorDialog.Description);
                            }

                            return tasksAreRestored;
                        }
                    }

                    tasksAreRestored = true;

                    await RollBackCompleted();

                    return tasksAreRestored;
                }

                // Click event for .bak backup returned false => user changes mind
                tasksAreRestored = await StartRestoringOldTasksFromBackupAsync(cts);

                return tasksAreRestored;
            }

            // user selects skip restore
            if (!cts.IsCancellationRequested)
            {
                await RollBackCompleted();
            }

            return true;
        }

        /// <summary>
        /// Runs the restore RPC with the loader's token, then cancels the source so the loader
        /// closes; the RPC's result tuple is returned unchanged.
        /// </summary>
        private async Task<(Result, RestoreTasksResponse)> RunRestoreAsync(string fileName, CancellationTokenSource cts)
        {
            var result = await CacheMasterRpcClient.FindService().RequestRestoreOldTasksFromBackup(
                new Context(nameof(StartBackingUpNewTasksAsync), cts.Token), fileName);

            if (!cts.IsCancellationRequested)
            {
                cts.Cancel();
            }

            return result;
        }

        /// <summary>
        /// Offers migration after the backup step. A completed migration that was not cancelled
        /// shows the migration success dialog and returns true. Skipping, or a migration the user
        /// aborted, shows the upgrade success dialog instead, unless the shared token is cancelled.
        /// </summary>
        private async Task<bool> StartMigratingOldTaskAsync(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            var warningMessage = new ModalDialog()
            {
                Title = PellaTia.Resources.Scheduler_ModalDialog_Title_Migrate,
                InnerContent = PellaTia.Resources.Scheduler_ModalDialog_Message_Migrate,
                ButtonsType = ModalDialogButtons.SelectSkip,
                ProceedButtonContent = PellaTia.Resources.Scheduler_ModalDialog_Button_Migrate,
                CancelButtonContent = PellaTia.Resources.Scheduler_ModalDialog_Button_SkipMigrate,
            };

            // We have to show this window synchronously (in main window thread)
            await AsyncUtil.SynchronizationContextUI;

            if (warningMessage.ShowDialogWithOverlay() == true)
            {
                var result = await MigrateTasksAsync(_cacheClientWorker);

                if (result && !cancellationToken.IsCancellationRequested)
                {
                    await MigrationCompleted();
                    return true;
                }
            }

            if (!cancellationToken.IsCancellationRequested)
            {
                await UpgradeCompleted();
            }

            return false;
        }

        /// <summary>
        /// Maps each result to at most one message; statuses without a case add nothing, so the
        /// list can be shorter than the input. TaskAlreadyExists is the only Warning, every other
        /// mapped status is Failure.
        /// </summary>
        private List<TaskMessage> GetErrorMessages(List<RestoreResult> results)
        {
            var messages = new List<TaskMessage>();

            foreach (var result in results)
            {
                switch (result.Status)
                {
                    case RestoreStatus.RestoreNotABackup:
                        messages.Add(new TaskMessage(
                            PellaTia.Resources.Scheduler_RestoreErrorDialog_Title_NotABackup,
                            PellaTia.Resources.Scheduler_RestoreErrorDialog_Message_NotABackup,
                            MessageLevel.Failure));
                        break;
                    case RestoreStatus.RestoreProjectsNotFound:
                        messages.Add(new TaskMessage(
                            PellaTia.Resources.Scheduler_RestoreErrorDialog_Title_ProjectNotFound,
                            string.Format(PellaTia.Resources.Scheduler_RestoreErrorDialog_Message_ProjectNotFound,
                                result.ProjectTitle),
                            MessageLevel.Failure));
                        break;
                    case RestoreStatus.RestoreProjectsSceneNotFound:
                        // Worked case: OriginalRevisionNumber 3 uses the format with the revision;
                        // 0 or less uses the format without it.
                        var messageText = result.OriginalRevisionNumber > 0
                            ? string.Format(PellaTia.Resources.Scheduler_RestoreErrorDialog_Message_SceneNotFound,
                                result.SceneOriginalName, result.ProjectTitle, result.OriginalRevisionNumber)
                            : string.Format(PellaTia.Resources
                                    .Scheduler_RestoreErrorDialog_Message_SceneNotFoundWithoutRevisionNumber,
                                result.SceneOriginalName, result.ProjectTitle);
                        messages.Add(new TaskMessage(
                            PellaTia.Resources.Scheduler_RestoreErrorDialog_Title_SceneNotFound,
                            messageText,
                            MessageLevel.Failure));
                        break;
                    case RestoreStatus.RestoreTaskAlreadyExists:
                        messages.Add(new TaskMessage(
                            PellaTia.Resources.Scheduler_RestoreErrorDialog_Title_TaskAlreadyExists,
                            string.Format(PellaTia.Resources.Scheduler_RestoreErrorDialog_Message_TaskAlreadyExists,
                                result.SceneOriginalName),
                            MessageLevel.Warning));
                        break;
                    case RestoreStatus.RestoreProjectsCannotOpen:
                        messages.Add(new TaskMessage(
                            PellaTia.Resources.Scheduler_RestoreErrorDialog_Title_CannotOpenProject,
                            string.Format(
                                PellaTia.Resources.Scheduler_RestoreErrorDialog_Message_CannotOpenProject,
                                result.ProjectTitle),
                            MessageLevel.Failure));
                        break;
                    case RestoreStatus.RestoreOperationFailed:
                        messages.Add(new TaskMessage(
                            PellaTia.Resources.Scheduler_RestoreErrorDialog_Title_RestoreFailed,
                            string.Format(PellaTia.Resources.Scheduler_RestoreErrorDialog_Message_RestoreFailed,
                                result.SceneOriginalName, result.ProjectTitle),
                            MessageLevel.Failure));
                        break;
                    case RestoreStatus.RestoreCannotRestoreTasks:
                        messages.Add(new TaskMessage(
                            PellaTia.Resources.Scheduler_RestoreErrorDialog_Title_CannotRestoreTasks,
                            PellaTia.Resources.Scheduler_RestoreErrorDialog_Message_CannotRestoreTasks,
                            MessageLevel.Failure));
                        break;
                }
            }

            return messages;
        }

        /// <summary>
        /// The previous and current values are ignored; LoadDevice is started without being
        /// awaited.
        /// </summary>
        private void OnIsConnectedChanged(bool? prev, bool? curr)
        {
            _ = LoadDevice().ConfigureAwait(false);
        }

        /// <summary>
        /// The notice itself is ignored; user data and the device are reloaded on the UI context
        /// after a one second delay.
        /// </summary>
        private void OnLoginChanged(MsgOnline obj)
        {
            _ = Task.Run(async () =>
            {
                // Somewhere inside the core service sets new user credentials
                await Task.Delay(TimeSpan.FromSeconds(1));

                // We have to change user data synchronously (in main window thread)
                await AsyncUtil.SynchronizationContextUI;

                LoadUserData();
                await LoadDevice();
            });
        }

        /// <summary>
        /// Keeps the old values when no user is logged in. The region id with dashes turned into
        /// underscores is used as a resource key, for example a-b becomes a_b. When no resource
        /// exists, the raw region name is shown.
        /// </summary>
        public void LoadUserData()
        {
            if (!UserInfo.IsLogin)
            {
                return;
            }

            UserName = UserInfo.CurrentUser.FullName;

            var region = UserInfo.CurrentUser.ServerRegion.id.Replace('-', '_');
            Region = PellaTia.Resources.ResourceManager.GetString(region) ??
                     UserInfo.CurrentUser.ServerRegion.name;
        }

        public async Task LoadDevice()
        {
            // The server lookup runs only until one call has registered the device successfully.
            // Until then the local device and the offline flag are reset on every call.
            if (_deviceInitialized)
            {
                IsOnline = Web.LastConnected;
                return;
            }

            // Until the server confirms the device, the view shows a locally built device and
            // offline.
            var deviceId = GlobalConfig.DeviceId;
            Device = GetDeviceByLocale(deviceId);
            IsOnline = false;

            var (resultInfo, locations) =
                await RevisionControl.RequestDevicesListAsync(ResourceGuard.App.NewContext(nameof(LoadDevice)));

            // On a failed list request the local device stays and _deviceInitialized stays false,
            // so the next connectivity or login event tries again.
            if (!resultInfo.IsOk)
            {
                return;
            }

            // Matches on deviceId only; if the list holds duplicates the first one wins.
            var device = locations.FirstOrDefault(x => x.deviceId == deviceId);

            // Device was found on Team Server
            if (device is not null)
            {
                Device = device;
                IsOnline = Web.LastConnected;
                _deviceInitialized = true;
                return;
            }

            // Device wasn't found, so try to add it
            var (addResultInfo, addedDevice) =
                await RevisionControl.RequestDeviceAddAsync(ResourceGuard.App.NewContext(nameof(LoadDevice)),
                    Device);

            // A failed add also leaves _deviceInitialized false so a later call retries the whole
            // lookup.
            if (!addResultInfo.IsOk)
            {
                return;
            }

            Device = addedDevice;
            IsOnline = Web.LastConnected;
            _deviceInitialized = true;
        }

        /// <summary>
        /// Builds a device from the given id, the machine name and the current IANA time zone; if
        /// reading the machine name throws, the Unknown resource string is used instead.
        /// </summary>
        private static Device GetDeviceByLocale(string deviceId)
        {
            string deviceName;

            try
            {
                deviceName = Environment.MachineName;
            }
            catch
            {
                deviceName = PellaTia.Resources.Unknown;
            }

            return new Device()
            {
                deviceId = deviceId,
                name = deviceName,
                timezone = TimeZoneHelper.Instance.GetCurrentIanaId()
            };
        }
    }
}
