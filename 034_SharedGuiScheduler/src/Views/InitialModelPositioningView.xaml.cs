/*
 * Hosts the initial model positioning step and reports the user's choice outward. The OK and
 * Cancel handlers raise Proceed or Canceled with this control as sender, and nothing is raised
 * when no handler is subscribed.
 */
using SharedGui.Scheduler.ViewModels;

using System;
using System.Windows;
using System.Windows.Controls;

namespace SharedGui.Scheduler.Views
{
    /// <summary>
    /// Interaction logic for InitialModelPositioningView.xaml
    /// </summary>
    public partial class InitialModelPositioningView : UserControl
    {
        public InitialModelPositioningView()
        {
            this.InitializeComponent();
        }

        public event EventHandler Proceed;
        public event EventHandler Canceled;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.Proceed?.Invoke(this, EventArgs.Empty);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Canceled?.Invoke(this, EventArgs.Empty);
        }
    }
}
