/*
 * Hosts the link merging step and turns its three buttons into events for whoever drives the
 * steps. OK raises Proceed, the scene relink button raises Back, and Cancel raises Canceled.
 */
using SharedGui.Scheduler.ViewModels;

using System;
using System.Windows;
using System.Windows.Controls;

namespace SharedGui.Scheduler.Views
{
    /// <summary>
    /// Interaction logic for MergeLinksView.xaml
    /// </summary>
    public partial class MergeLinksView : UserControl
    {
        public MergeLinksView()
        {
            this.InitializeComponent();
        }

        public event EventHandler Proceed;
        public event EventHandler Back;
        public event EventHandler Canceled;

        /// <summary>
        /// Each handler passes this control as sender and EventArgs.Empty, and does nothing when no
        /// one has subscribed.
        /// </summary>
        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            this.Proceed?.Invoke(this, EventArgs.Empty);
        }

        private void SceneRelinkButton_OnClick(object sender, RoutedEventArgs e)
        {
            this.Back?.Invoke(this, EventArgs.Empty);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            this.Canceled?.Invoke(this, EventArgs.Empty);
        }
    }
}
