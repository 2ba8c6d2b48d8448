/*
 * Hosts the scene selection step. The OK, scene relink and Cancel buttons raise Proceed, Back and
 * Canceled, and the ViewModel property exposes the DataContext as a SelectSceneViewModel.
 */
using SharedGui.Scheduler.ViewModels;

using System;
using System.Windows;
using System.Windows.Controls;

namespace SharedGui.Scheduler.Views
{
    /// <summary>
    /// Interaction logic for SelectSceneView.xaml
    /// </summary>
    public partial class SelectSceneView : UserControl
    {
        public SelectSceneView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The DataContext is cast directly, so this throws InvalidCastException when the
        /// DataContext is another type and returns null when it is unset.
        /// </summary>
        public SelectSceneViewModel ViewModel
        {
            get { return (SelectSceneViewModel)this.DataContext; }
        }

        public event EventHandler Proceed;
        public event EventHandler Back;
        public event EventHandler Canceled;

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
