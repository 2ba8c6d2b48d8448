/*
 * Shows the shared App.log collection as the item source of the window's Log list.
 */
using amazon;
using System.Windows;
using System.Windows.Threading;

namespace DrabeVex
{
    public partial class LogWindow : Window
    {
        public LogWindow()
        {
            InitializeComponent();
            this.Log.ItemsSource = App.log;
        }
    }
}
