/*
 * A user control that exposes save and discard commands as dependency properties for a host to
 * bind, and answers a click on its save button by asking the embedded TaskDetailsControl element
 * to bring its errors into view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BribeRo.Controls
{
    public partial class SchedulerTaskDetailsControl : UserControl
    {
        public SchedulerTaskDetailsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stays null until a host binds or sets it, because the registration gives no default
        /// metadata.
        /// </summary>
        public ICommand SaveChangesCommand
        {
            get => (ICommand)GetValue(SaveChangesCommandProperty);
            set => SetValue(SaveChangesCommandProperty, value);
        }

        public ICommand DiscardChangesCommand
        {
            get => (ICommand)GetValue(DiscardChangesCommandProperty);
            set => SetValue(DiscardChangesCommandProperty, value);
        }

        public static readonly DependencyProperty SaveChangesCommandProperty = DependencyProperty.Register(
            nameof(SaveChangesCommand),
            typeof(ICommand),
            typeof(SchedulerTaskDetailsControl));

        public static readonly DependencyProperty DiscardChangesCommandProperty = DependencyProperty.Register(
            nameof(DiscardChangesCommand),
            typeof(ICommand),
            typeof(SchedulerTaskDetailsControl));

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            // This handler only shows the errors. It does not call SaveChangesCommand.
            TaskDetailsControl.BringErrorsIntoView();
        }
    }
}
