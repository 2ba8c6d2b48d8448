/*
 * A list control for scheduler tasks whose Tasks, Title, Message and MessageLevel are dependency
 * properties that a host can bind. Filtering is left to the host. The constructor looks up a
 * CollectionViewSource in the control's own resources and passes each of its Filter callbacks on
 * through the control's public Filter event, so a subscriber decides which items stay visible
 * without touching the view source.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BribeRo.Controls
{
    public partial class SchedulerTasksListControl : UserControl
    {
        /// <summary>
        /// Raised with this control as the sender and with the view source's FilterEventArgs, so a
        /// handler decides an item's fate by setting args.Accepted. With no subscriber, every item
        /// keeps its default Accepted value of true.
        /// </summary>
        public event FilterEventHandler Filter;

        public CollectionViewSource TasksCollectionViewSource { get; }

        public IEnumerable Tasks
        {
            set => SetValue(TasksProperty, value);
            get => (IEnumerable)GetValue(TasksProperty);
        }

        public object Title
        {
            set => SetValue(TitleProperty, value);
            get => GetValue(TitleProperty);
        }

        public object Message
        {
            set => SetValue(MessageProperty, value);
            get => GetValue(MessageProperty);
        }

        public ralveto.MessageLevel MessageLevel
        {
            set => SetValue(MessageLevelProperty, value);
            get => (ralveto.MessageLevel)GetValue(MessageLevelProperty);
        }

        public static readonly DependencyProperty TasksProperty = DependencyProperty.Register(
            nameof(Tasks),
            typeof(IEnumerable),
            typeof(SchedulerTasksListControl));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title),
            typeof(object),
            typeof(SchedulerTasksListControl));

        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
            nameof(Message),
            typeof(object),
            typeof(SchedulerTasksListControl));

        public static readonly DependencyProperty MessageLevelProperty = DependencyProperty.Register(
            nameof(MessageLevel),
            typeof(ralveto.MessageLevel),
            typeof(SchedulerTasksListControl),
            new PropertyMetadata(ralveto.MessageLevel.None));

        public SchedulerTasksListControl()
        {
            InitializeComponent();
            // This must run after InitializeComponent, which loads the resources. The as cast
            // gives null if the key is missing or the resource is of another type.
            TasksCollectionViewSource = Resources["SchedulerTaskCollectionViewSource"] as CollectionViewSource;

            // Without the resource the control still builds, but Filter is never raised.
            if (TasksCollectionViewSource == null)
            {
                return;
            }

            TasksCollectionViewSource.Filter +=
                (s, args) =>
                {
                    Filter?.Invoke(this, args);
                };
        }
    }
}
