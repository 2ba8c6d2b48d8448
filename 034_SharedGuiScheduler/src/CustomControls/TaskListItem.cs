/*
 * Templated control with no logic of its own that shows one scheduled task in a list. It exposes
 * the task's title, subtitle, schedule text and details, and its enabled and error states with a
 * message. It also exposes the last run status, a version support flag, an action button label,
 * and edit, duplicate, delete and action commands. Every member is a plain dependency property,
 * and the visuals come from the style WPF finds under this type's default style key.
 */
using System.Windows;
using System.Windows.Input;
using Scheduler.Proto;

namespace SharedGui.Scheduler.CustomControls
{
    public class TaskListItem : System.Windows.Controls.Control
    {
        /// <summary>
        /// Makes WPF resolve the template from a style keyed by TaskListItem instead of the base
        /// Control style. Control itself supplies no template, so without this line nothing would
        /// render.
        /// </summary>
        static TaskListItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TaskListItem),
                new FrameworkPropertyMetadata(typeof(TaskListItem)));
        }

        /// <summary>
        /// Typed as object, as is Subtitle, so any value can be bound; how it appears depends on
        /// the template.
        /// </summary>
        public object Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public object Subtitle
        {
            get => GetValue(SubtitleProperty);
            set => SetValue(SubtitleProperty, value);
        }

        /// <summary>
        /// Plain text with a null default, like ScheduleDetails and ErrorMessage; nothing here
        /// formats it.
        /// </summary>
        public string Schedule
        {
            get => (string)GetValue(ScheduleProperty);
            set => SetValue(ScheduleProperty, value);
        }

        public string ScheduleDetails
        {
            get => (string)GetValue(ScheduleDetailsProperty);
            set => SetValue(ScheduleDetailsProperty, value);
        }

        /// <summary>
        /// Defaults to false, as do HasError and IsSupportedVersion. An item with nothing bound
        /// therefore reads as disabled, error-free and unsupported.
        /// </summary>
        public bool IsScheduleEnabled
        {
            get => (bool)GetValue(IsScheduleEnabledProperty);
            set => SetValue(IsScheduleEnabledProperty, value);
        }

        public bool HasError
        {
            get => (bool)GetValue(HasErrorProperty);
            set => SetValue(HasErrorProperty, value);
        }

        /// <summary>
        /// Nullable with a null default, so an absent status is distinct from every enum value.
        /// </summary>
        public TaskRunStateEnum? LastRunStatus
        {
            get => (TaskRunStateEnum?)GetValue(LastRunStatusProperty);
            set => SetValue(LastRunStatusProperty, value);
        }

        /// <summary>
        /// The only property whose default is not null or false; it holds the run-now resource
        /// text.
        /// </summary>
        public string ActionButtonName
        {
            get => (string)GetValue(ActionButtonNameProperty);
            set => SetValue(ActionButtonNameProperty, value);
        }

        public string ErrorMessage
        {
            get => (string)GetValue(ErrorMessageProperty);
            set => SetValue(ErrorMessageProperty, value);
        }

        public bool IsSupportedVersion
        {
            get => (bool)GetValue(IsSupportedVersionProperty);
            set => SetValue(IsSupportedVersionProperty, value);
        }

        /// <summary>
        /// The four commands default to null and are never invoked in this class. What calls them,
        /// and with which parameter, is up to the template.
        /// </summary>
        public ICommand EditCommand
        {
            get => (ICommand)GetValue(EditCommandProperty);
            set => SetValue(EditCommandProperty, value);
        }

        public ICommand DuplicateCommand
        {
            get => (ICommand)GetValue(DuplicateCommandProperty);
            set => SetValue(DuplicateCommandProperty, value);
        }

        public ICommand DeleteCommand
        {
            get => (ICommand)GetValue(DeleteCommandProperty);
            set => SetValue(DeleteCommandProperty, value);
        }

        public ICommand ActionCommand
        {
            get => (ICommand)GetValue(ActionCommandProperty);
            set => SetValue(ActionCommandProperty, value);
        }

        /// <summary>
        /// None of these registrations has a change callback or coercion. Setting a property only
        /// stores the value and notifies whatever binds to it.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(object), typeof(TaskListItem),
                new PropertyMetadata(null));

        public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
            nameof(Subtitle), typeof(object), typeof(TaskListItem), new PropertyMetadata(null));

        public static readonly DependencyProperty ScheduleProperty = DependencyProperty.Register(
            nameof(Schedule), typeof(string), typeof(TaskListItem), new PropertyMetadata(null));

        public static readonly DependencyProperty ScheduleDetailsProperty = DependencyProperty.Register(
            nameof(ScheduleDetails), typeof(string), typeof(TaskListItem), new PropertyMetadata(null));

        public static readonly DependencyProperty IsScheduleEnabledProperty = DependencyProperty.Register(
            nameof(IsScheduleEnabled), typeof(bool), typeof(TaskListItem), new PropertyMetadata(false));

        public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register(
            nameof(HasError), typeof(bool), typeof(TaskListItem), new PropertyMetadata(false));

        public static readonly DependencyProperty LastRunStatusProperty = DependencyProperty.Register(
            nameof(LastRunStatus), typeof(TaskRunStateEnum?), typeof(TaskListItem), new PropertyMetadata(null));

        /// <summary>
        /// The resource is read once, when the static field is initialised. Every item without a
        /// bound value then shares that text.
        /// </summary>
        public static readonly DependencyProperty ActionButtonNameProperty = DependencyProperty.Register(
            nameof(ActionButtonName), typeof(string), typeof(TaskListItem),
            new PropertyMetadata(PellaTia.Resources.Scheduler_TaskRun_RunNowButton));

        public static readonly DependencyProperty EditCommandProperty = DependencyProperty.Register(
            nameof(EditCommand), typeof(ICommand), typeof(TaskListItem), new PropertyMetadata(null));

        public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register(
            nameof(ErrorMessage), typeof(string), typeof(TaskListItem), new PropertyMetadata(null));

        public static readonly DependencyProperty IsSupportedVersionProperty = DependencyProperty.Register(
            nameof(IsSupportedVersion), typeof(bool), typeof(TaskListItem), new PropertyMetadata(false));

        public static readonly DependencyProperty DuplicateCommandProperty = DependencyProperty.Register(
            nameof(DuplicateCommand), typeof(ICommand), typeof(TaskListItem), new PropertyMetadata(null));

        public static readonly DependencyProperty DeleteCommandProperty = DependencyProperty.Register(
            nameof(DeleteCommand), typeof(ICommand), typeof(TaskListItem), new PropertyMetadata(null));

        public static readonly DependencyProperty ActionCommandProperty = DependencyProperty.Register(
            nameof(ActionCommand), typeof(ICommand), typeof(TaskListItem), new PropertyMetadata(null));
    }
}
