using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ralveto;
using Scheduler.Proto;
using SharedGui.Scheduler.Data.Type;
using SharedGui.ViewModels;

namespace Scheduler.Gui.ViewModels
{
    /// <summary>
    /// The filter bar of one tab (FilterControl): offers the project names and task types found in
    /// the tab's rows, keeps what the user picked, and raises <see cref="Changed"/> with a new
    /// <see cref="FilterData"/> after every change.
    /// </summary>
    public class FilterViewModel : BaseViewModel
    {
        private List<TaskRunStateEnum> _selectedStates = new List<TaskRunStateEnum>();
        private List<string> _selectedProjectNames = new List<string>();
        private List<string> _selectedTaskTypes = new List<string>();
        private List<MessageLevel> _selectedAlertLevels = new List<MessageLevel>();
        private string _text = string.Empty;

        public FilterViewModel(TabType ownerTab, FilterSettings settings)
        {
            OwnerTab = ownerTab;
            Settings = settings;
        }

        public event EventHandler<FilterChangedEventArgs> Changed;

        public TabType OwnerTab { get; }

        /// <summary> Which selectors the tab shows. </summary>
        public FilterSettings Settings { get; }

        public bool ShowProjects => Settings.HasFlag(FilterSettings.Project);
        public bool ShowTaskTypes => Settings.HasFlag(FilterSettings.TaskType);
        public bool ShowStates => Settings.HasFlag(FilterSettings.Status);
        public bool ShowAlerts => Settings.HasFlag(FilterSettings.Alerts);

        /// <summary> The project names offered, sorted and without repeats. </summary>
        public ObservableCollection<string> ProjectNames { get; } = new ObservableCollection<string>();

        /// <summary> The task types offered, sorted and without repeats. </summary>
        public ObservableCollection<string> TaskTypes { get; } = new ObservableCollection<string>();

        public IReadOnlyList<TaskRunStateEnum> States { get; } = Enum.GetValues(typeof(TaskRunStateEnum)).Cast<TaskRunStateEnum>().ToList();

        public IReadOnlyList<MessageLevel> AlertLevels { get; } = new[] { MessageLevel.Error, MessageLevel.Warning, MessageLevel.Info };

        public List<TaskRunStateEnum> SelectedStates
        {
            get => _selectedStates;
            set => SetAndRaise(ref _selectedStates, value ?? new List<TaskRunStateEnum>());
        }

        public List<string> SelectedProjectNames
        {
            get => _selectedProjectNames;
            set => SetAndRaise(ref _selectedProjectNames, value ?? new List<string>());
        }

        public List<string> SelectedTaskTypes
        {
            get => _selectedTaskTypes;
            set => SetAndRaise(ref _selectedTaskTypes, value ?? new List<string>());
        }

        public List<MessageLevel> SelectedAlertLevels
        {
            get => _selectedAlertLevels;
            set => SetAndRaise(ref _selectedAlertLevels, value ?? new List<MessageLevel>());
        }

        /// <summary> The search box text. </summary>
        public string Text
        {
            get => _text;
            set => SetAndRaise(ref _text, value ?? string.Empty);
        }

        /// <summary>
        /// Replaces the offered project names; a picked name that is no longer offered is dropped
        /// from the selection.
        /// </summary>
        public void SetProjectNames(IEnumerable<string> projectNames)
        {
            Reset(ProjectNames, projectNames);
            if (_selectedProjectNames.Any(n => !ProjectNames.Contains(n)))
                SelectedProjectNames = _selectedProjectNames.Where(ProjectNames.Contains).ToList();
        }

        /// <summary> Replaces the offered task types, as <see cref="SetProjectNames"/> does. </summary>
        public void SetTaskTypes(IEnumerable<string> taskTypes)
        {
            Reset(TaskTypes, taskTypes);
            if (_selectedTaskTypes.Any(t => !TaskTypes.Contains(t)))
                SelectedTaskTypes = _selectedTaskTypes.Where(TaskTypes.Contains).ToList();
        }

        /// <summary> The current filter as a snapshot. </summary>
        public FilterData ToFilterData() => new FilterData
        {
            Text = Text,
            ProjectNames = SelectedProjectNames.ToList(),
            TaskTypes = SelectedTaskTypes.ToList(),
            States = SelectedStates.ToList(),
            AlertLevels = SelectedAlertLevels.ToList()
        };

        private static void Reset(ObservableCollection<string> target, IEnumerable<string> values)
        {
            var distinct = (values ?? Enumerable.Empty<string>()).Where(v => v != null).Distinct().OrderBy(v => v).ToList();
            target.Clear();
            foreach (var value in distinct)
                target.Add(value);
        }

        private void SetAndRaise<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (!SetField(ref field, value, propertyName))
                return;
            Changed?.Invoke(this, new FilterChangedEventArgs(ToFilterData()));
        }
    }
}
