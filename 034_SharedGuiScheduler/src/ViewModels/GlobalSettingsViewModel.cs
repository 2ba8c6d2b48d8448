/*
 * Edits scheduler-wide settings: the device name and two optional time limits, one for run time
 * and one for time spent enqueued. The registry holds the limits in seconds, and the view shows
 * them in minutes. Validation errors go through an ErrorsViewModel and are exposed via
 * INotifyDataErrorInfo, keyed under the matching *Enabled property. UpdateGlobalSettings saves in
 * a fixed order: it first records for statistics which values differ from the registry, then
 * renames the device, then writes the registry. The statistics must come first because they
 * compare against the values still stored. LoadChangedSettings fills a list of config file
 * changes, and the presence of any entry turns on ShowGlobalSettingsBlock.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using PellaTia;
using Scheduler.Library.Extensions;
using SharedGui.Commands.Async;
using SharedGui.CustomControls;
using SharedGui.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ralveto;
using Void = amazon.lib.Void;

namespace SharedGui.Scheduler.ViewModels
{
    public class GlobalSettingsViewModel : BaseViewModel, INotifyDataErrorInfo
    {
        private readonly ErrorsViewModel _errorsVm;
        /// <summary>
        /// The device given at construction; used only as the baseline for spotting a renamed
        /// device in CollectStatistics.
        /// </summary>
        private readonly Device _device;
        private string _deviceName;
        private bool _runTimeLimitEnabled;
        private int? _runTimeLimit;
        private bool _enqueuedTimeLimitEnabled;
        private int? _enqueuedTimeLimit;
        private bool _useNewScheduler;
        private string _configFilePath;
        private bool _showGlobalSettingsBlock;
        /// <summary>
        /// Starts true, so OldTasksMigrationEnabled follows UseNewScheduler until this is cleared.
        /// </summary>
        private bool _needMigrationOldTask = true;

        public ObservableCollection<ConfigFileChange> GlobalSettingsChanges { get; } = new ObservableCollection<ConfigFileChange>();

        public GlobalSettingsViewModel(Device device)
        {
            // Subscribed first, so every change added later updates ShowGlobalSettingsBlock.
            GlobalSettingsChanges.CollectionChanged += GlobalSettingsChanges_OnCollectionChanged;
            _errorsVm = new ErrorsViewModel(this);
            _errorsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;

            _device = device;
            DeviceName = device?.name;
            // The flag is set before its value, so with the flag on, the still-null RunTimeLimit
            // first adds the missing-value error; setting RunTimeLimit next clears it and checks
            // again, leaving an error only if the stored value is 0.
            RunTimeLimitEnabled = Utils.GetRegistryFlag(string.Empty, "SchedulerLimitRunTimeEnabled", false);
            // Seconds become whole minutes by integer division: 5400 gives 90 and 90 gives 1,
            // while a null result stays null through the division and becomes 0.
            RunTimeLimit = Utils.RegGetDword(string.Empty, "SchedulerLimitRunTime") / 60 ?? 0;
            EnqueuedTimeLimitEnabled = Utils.GetRegistryFlag(string.Empty, "SchedulerLimitEnqueuedTimeEnabled", false);
            EnqueuedTimeLimit = Utils.RegGetDword(string.Empty, "SchedulerLimitEnqueuedTime") / 60 ?? 0;
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public AsyncCommand<Void> SwitchSchedulerStateCommand { get; init; }

        public AsyncCommand<Void> MigrateTasksCommand { get; init; }

        public bool HasErrors => _errorsVm.HasErrors;

        public string DeviceName
        {
            get => _deviceName;
            set => SetField(ref _deviceName, value);
        }

        public bool RunTimeLimitEnabled
        {
            get => _runTimeLimitEnabled;
            set
            {
                // Validation runs only when the value actually changed, as SetField reports.
                if (SetField(ref _runTimeLimitEnabled, value))
                {
                    _errorsVm.ClearErrors(nameof(RunTimeLimitEnabled));
                    // Checked before the null case; a null RunTimeLimit does not equal 0, so it
                    // falls to the next branch.
                    if (RunTimeLimit == 0 && value)
                    {
                        _errorsVm.AddError(Resources.Scheduler_GlobalSettings_EnterNonzeroTimeoutError, nameof(RunTimeLimitEnabled));
                    }
                    else if (RunTimeLimit is null && value)
                    {
                        _errorsVm.AddError(Resources.Scheduler_GlobalSettings_EnterTimeoutError, nameof(RunTimeLimitEnabled));
                    }
                }
            }
        }

        public int? RunTimeLimit
        {
            get => _runTimeLimit;
            set
            {
                if (SetField(ref _runTimeLimit, value))
                {
                    // Clears the error stored under RunTimeLimitEnabled, because both setters
                    // share that key.
                    _errorsVm.ClearErrors(nameof(RunTimeLimitEnabled));
                    if (value == 0 && RunTimeLimitEnabled)
                    {
                        _errorsVm.AddError(Resources.Scheduler_GlobalSettings_EnterNonzeroTimeoutError, nameof(RunTimeLimitEnabled));
                    }
                    else if (value is null && RunTimeLimitEnabled)
                    {
                        _errorsVm.AddError(Resources.Scheduler_GlobalSettings_EnterTimeoutError, nameof(RunTimeLimitEnabled));
                    }
                }
            }
        }

        public bool EnqueuedTimeLimitEnabled
        {
            get => _enqueuedTimeLimitEnabled;
            set
            {
                if (SetField(ref _enqueuedTimeLimitEnabled, value))
                {
                    _errorsVm.ClearErrors(nameof(EnqueuedTimeLimitEnabled));
                    if (EnqueuedTimeLimit == 0 && value)
                    {
                        _errorsVm.AddError(Resources.Scheduler_GlobalSettings_EnterNonzeroTimeoutError, nameof(EnqueuedTimeLimitEnabled));
                    }
                    else if (EnqueuedTimeLimit is null && value)
                    {
                        _errorsVm.AddError(Resources.Scheduler_GlobalSettings_EnterTimeoutError, nameof(EnqueuedTimeLimitEnabled));
                    }
                }
            }
        }

        public int? EnqueuedTimeLimit
        {
            get => _enqueuedTimeLimit;
            set
            {
                if (SetField(ref _enqueuedTimeLimit, value))
                {
                    // Shares the EnqueuedTimeLimitEnabled key with that property's setter, which
                    // also clears it and checks again.
                    _errorsVm.ClearErrors(nameof(EnqueuedTimeLimitEnabled));
                    if (value == 0 && EnqueuedTimeLimitEnabled)
                    {
                        _errorsVm.AddError(Resources.Scheduler_GlobalSettings_EnterNonzeroTimeoutError, nameof(EnqueuedTimeLimitEnabled));
                    }
                    else if (value is null && EnqueuedTimeLimitEnabled)
                    {
                        _errorsVm.AddError(Resources.Scheduler_GlobalSettings_EnterTimeoutError, nameof(EnqueuedTimeLimitEnabled));
                    }
                }
            }
        }

        public bool UseNewScheduler
        {
            get => _useNewScheduler;
            set
            {
                SetField(ref _useNewScheduler, value);
                // OldTasksMigrationEnabled is derived from this value, so its change is raised by
                // hand.
                OnPropertyChanged(nameof(OldTasksMigrationEnabled));
            }
        }

        public string ConfigFilePath
        {
            get => _configFilePath;
            set => SetField(ref _configFilePath, value);
        }

        public bool ShowGlobalSettingsBlock
        {
            get => _showGlobalSettingsBlock;
            set => SetField(ref _showGlobalSettingsBlock, value);
        }

        public bool NeedMigrationOldTask
        {
            get => _needMigrationOldTask;
            set
            {
                SetField(ref _needMigrationOldTask, value);
                OnPropertyChanged(nameof(OldTasksMigrationEnabled));
            }
        }

        /// <summary>
        /// True only when migration is still needed and the new scheduler is chosen.
        /// </summary>
        public bool OldTasksMigrationEnabled => NeedMigrationOldTask && UseNewScheduler;

        public IEnumerable GetErrors(string propertyName)
        {
            return _errorsVm.GetErrors(propertyName);
        }

        public void ClearErrors()
        {
            _errorsVm.Clear();
        }

        public void LoadChangedSettings()
        {
            ConfigFilePath = GlobalSettingsHelper.GetConfigFilePath();
            foreach (var change in GlobalSettingsHelper.GetChanges())
            {
                // Each Add raises CollectionChanged, which sets ShowGlobalSettingsBlock to true.
                GlobalSettingsChanges.Add(change);
            }
        }

        private void GlobalSettingsChanges_OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ShowGlobalSettingsBlock = GlobalSettingsChanges.Any();
        }

        public async Task UpdateGlobalSettings(TopBarViewModel topBarVm)
        {
            // Must run before the registry writes below, since it compares the edited values with
            // those still stored.
            CollectStatistics();
            await UpdateDeviceName(DeviceName, topBarVm);

            // The flag is always written, but the value only when the limit is on and above zero,
            // so turning a limit off leaves the stored seconds in place; for example, 90 minutes
            // is stored as 5400.
            Utils.SetRegistryFlag(string.Empty, "SchedulerLimitRunTimeEnabled", RunTimeLimitEnabled);
            if (RunTimeLimitEnabled)
            {
                if (RunTimeLimit is > 0)
                {
                    Utils.RegSetDword(string.Empty, "SchedulerLimitRunTime", RunTimeLimit.Value * 60);
                }
            }

            Utils.SetRegistryFlag(string.Empty, "SchedulerLimitEnqueuedTimeEnabled", EnqueuedTimeLimitEnabled);
            // Same rule as for the run-time limit.
            if (EnqueuedTimeLimitEnabled)
            {
                if (EnqueuedTimeLimit is > 0)
                {
                    Utils.RegSetDword(string.Empty, "SchedulerLimitEnqueuedTime", EnqueuedTimeLimit.Value * 60);
                }
            }
        }

        private async Task UpdateDeviceName(string name, TopBarViewModel topBarVm)
        {
            // Without a device on the top bar, nothing is renamed.
            if (topBarVm.Device is null)
            {
                return;
            }
            var deviceName = topBarVm.Device.name;
            // The top bar's device object is renamed before the request so the request carries the
            // new name; on failure the old name is put back.
            topBarVm.Device.name = name;
            var (response, device) = await RevisionControl.RequestDeviceUpdateAsync(vim.AppOp.ResourceGuard.App.NewContext(nameof(UpdateDeviceName)), topBarVm.Device);
            if (response.IsOk)
            {
                // On success, the top bar takes the device returned by the request.
                topBarVm.Device = device;
            }
            else
            {
                topBarVm.Device.name = deviceName;
            }
        }

        private void CollectStatistics()
        {
            Statistic.Add(vim.StatActionType.SchedulerGlobalSettings, builder =>
            {
                HashSet<string> changedValues = new HashSet<string>();
                // Compares against the device given at construction, not the top bar's current
                // device.
                if (DeviceName != _device?.name)
                {
                    changedValues.Add(nameof(DeviceName));
                }

                bool curRunTimeLimitEnabled = Utils.GetRegistryFlag(string.Empty, "SchedulerLimitRunTimeEnabled", false);
                if (RunTimeLimitEnabled != curRunTimeLimitEnabled)
                {
                    changedValues.Add("RunTimeout");
                    // When the flag changed, 0 is recorded first; if the limit is also on with a
                    // new value, the next block calls WithProperty again with that value.
                    builder.WithProperty("runTimeout", 0L);
                }

                // Read back in minutes, the same way the constructor reads it, so both sides
                // compare in the same unit.
                int curRunTimeLimit = Utils.RegGetDword(string.Empty, "SchedulerLimitRunTime") / 60 ?? 0;
                // A changed value counts only while the limit is on; the HashSet keeps a single
                // "RunTimeout" entry if both checks fire.
                if (RunTimeLimitEnabled && RunTimeLimit != curRunTimeLimit)
                {
                    changedValues.Add("RunTimeout");
                    builder.WithProperty("runTimeout", (long)(RunTimeLimit ?? 0));
                }

                bool curEnqueuedTimeLimitEnabled = Utils.GetRegistryFlag(string.Empty, "SchedulerLimitEnqueuedTimeEnabled", false);
                if (EnqueuedTimeLimitEnabled != curEnqueuedTimeLimitEnabled)
                {
                    changedValues.Add("QueueTimeout");
                    builder.WithProperty("queueTimeout", 0L);
                }

                int curEnqueuedTimeLimit = Utils.RegGetDword(string.Empty, "SchedulerLimitEnqueuedTime") / 60 ?? 0;
                // Same checks as for the run-time limit, under the "QueueTimeout" name and the
                // "queueTimeout" property.
                if (EnqueuedTimeLimitEnabled && EnqueuedTimeLimit != curEnqueuedTimeLimit)
                {
                    changedValues.Add("QueueTimeout");
                    builder.WithProperty("queueTimeout", (long)(EnqueuedTimeLimit ?? 0));
                }

                // The list of changed names is attached only when at least one was found.
                if (changedValues.Any())
                {
                    builder.WithProperty("changedValues", (ICollection<string>)changedValues);
                }
            });
        }

        private void ErrorsVm_OnErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            // Re-raised with this object as sender so bindings to this view model see the change;
            // HasErrors is refreshed because it is read from the error store.
            ErrorsChanged?.Invoke(this, e);
            OnPropertyChanged(nameof(HasErrors));
        }
    }
}
