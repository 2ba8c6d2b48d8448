/*
 * Passes the create button's click to the weekly schedule view model's CreateScheduleData. If the
 * DataContext is not that view model type, the click does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Controls;

public partial class ScheduleWeeklyControl : UserControl
{
    public ScheduleWeeklyControl()
    {
        InitializeComponent();
    }

    private ScheduleWeeklyViewModel ViewModel => DataContext as ScheduleWeeklyViewModel;

    private void CreateScheduleDataButton_OnClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.CreateScheduleData();
    }
}
