/*
 * Code-behind for a control that only loads its markup.
 */
using System.Windows.Controls;

namespace SharedGui.Scheduler.Controls;

public partial class TaskHeaderControl : UserControl
{
    public TaskHeaderControl()
    {
        InitializeComponent();
    }
}
