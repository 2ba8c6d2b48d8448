using amazon.lib;
using Microsoft.Extensions.Hosting;
using ralveto;

namespace Scheduler.Library.Controller
{
    public interface ISchedulerStateController : IHostedService
    {
        /// <summary>
        /// Raised only when the state really changes, from the CurrentState setter.
        /// </summary>
        event Action<SchedulerState> StateChanged;
        SchedulerState CurrentState { get; }

        ISchedulerStateController RefreshState();

        Task InitializeAsync();

        Task SwitchToStateAsync(SchedulerState newState);

        /// <summary>
        /// Both Old and Undefined give false.
        /// </summary>
        bool UseNewScheduler { get; } // net48 has no default interface members: the body is in SchedulerStateController
    }

    public class RegistrySchedulerSettings : ISchedulerSettingsProvider
    {
        public SchedulerState GetSchedulerState() => Utils.GetSchedulerState();

        public void SetSchedulerState(SchedulerState newState)
        {
            Utils.SetSchedulerState(newState);
        }
    }


    public class SchedulerStateController : ISchedulerStateController
    {
        private readonly ISchedulerSettingsProvider _settings;
        private SchedulerState _currentState;

        public event Action<SchedulerState> StateChanged;

        public SchedulerState CurrentState
        {
            get => _currentState;
            private set
            {
                // Assigning the same state again raises no event.
                if (_currentState != value)
                {
                    _currentState = value;
                    StateChanged?.Invoke(value);
                }
            }
        }

        public bool UseNewScheduler => CurrentState == SchedulerState.New;

        public SchedulerStateController(ISchedulerSettingsProvider settings = null)
        {
            // Without a provider, state is read from and written to the registry through Utils.
            _settings = settings ?? new RegistrySchedulerSettings();
        }

        /// <summary>
        /// Initialize scheduler state at app startup
        /// </summary>
        public Task InitializeAsync()
        {
            // Reads the stored state first. Any valid value wins over detection.
            RefreshState();

            // Если состояние уже определено, ничего не меняем
            if (CurrentState != SchedulerState.Undefined) 
                return Task.CompletedTask;

            Log.Write($"SchedulerStateController: Undefined state; check if any old task exist");

            // Если состояние не определено то смотрим наличие задач. Если нет задач то сразу определяемся с новым планировщиком
            CurrentState = CheckIfAnyOldTaskIsPresent() ? SchedulerState.Old : SchedulerState.New;

            // Сохранить значение реестра если оно не было установлено ранее (определено программно)
            _settings.SetSchedulerState(CurrentState);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Get scheduler state from provider and update internal state
        /// </summary>
        public ISchedulerStateController RefreshState()
        {
            CurrentState = GetActualSchedulerState();
            return this;
        }

        /// <summary>
        /// Get scheduler state from provider
        /// </summary>
        public SchedulerState GetActualSchedulerState()
        {
            // Normalize invalid values to Undefined
            var state = _settings.GetSchedulerState();
            // Only Old and New are accepted. Any other stored value becomes Undefined.
            if (IsValidState(state))
            {
                return state;
            }
            return SchedulerState.Undefined;
        }


        /// <summary>
        /// Check if pre existing scheduler tasks exist
        /// If we found any we should not switch to new scheduler
        /// </summary>
        private bool CheckIfAnyOldTaskIsPresent()
            => MigrateOldTask.BackUpOldTasks.EnumerateOldTasks().Any();

        private static bool IsValidState(SchedulerState state) => state switch
        {
            SchedulerState.Old => true,
            SchedulerState.New => true,
            _ => false,
        };

        /// <summary>
        /// Change scheduler state in registry, internally switch from one scheduler to another if needed.
        /// </summary>
        public async Task SwitchToStateAsync(SchedulerState newState)
        {
            Log.Write($"{nameof(SchedulerStateController)}: Switch state from {CurrentState} to {newState}");

            // A short pause before switching, kept ahead of the settings write.
            await Task.Delay(TimeSpan.FromSeconds(0.45));

            // The new state is persisted first. InitializeAsync then reads it back and raises
            // StateChanged if it differs.
            _settings.SetSchedulerState(newState);

            // And update internal field
            await InitializeAsync();

            Log.Write($"Scheduler state switched");
        }

        /// <summary>
        /// Starting as a hosted service runs the same initialisation as a direct call.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken) => InitializeAsync();

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
