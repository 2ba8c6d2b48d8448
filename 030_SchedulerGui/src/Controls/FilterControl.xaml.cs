/*
 * Code-behind for a filter panel with four multi-select combo boxes and a search box. Each
 * SelectionChanged handler copies the box's selected values, filtered to the expected element
 * type, into a list on the FilterViewModel held in DataContext. Each DropDownClosed handler then
 * reads that list back from the view model and records one Filter statistic, so the statistic
 * reflects the final selection rather than each click. Leaving the search box records a Search
 * statistic. Every handler does nothing while DataContext is not a FilterViewModel.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using amazon.lib;
using Scheduler.Gui.ViewModels;
using Scheduler.Proto;
using SharedGui.CustomControls;
using vim;

namespace Scheduler.Gui.Controls;

/// <summary>
/// Interaction logic for FilterControl.xaml
/// </summary>
public partial class FilterControl
{
    /// <summary>
    /// Null whenever DataContext is missing or of another type; every handler below checks this
    /// before touching the view model.
    /// </summary>
    private FilterViewModel ViewModel => DataContext as FilterViewModel;

    public FilterControl()
    {
        InitializeComponent();
    }

    private void StatusSelector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not MultiSelectComboBox { } selector)
        {
            return;
        }

        if (ViewModel == null)
        {
            return;
        }

        // OfType drops nulls and items of other types, so only state enum values reach the view
        // model; a fresh list is assigned each time, replacing the previous selection.
        ViewModel.SelectedStates = selector.SelectedValues.OfType<TaskRunStateEnum>().ToList();
    }

    private void ProjectsSelector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not MultiSelectComboBox { } selector)
        {
            return;
        }

        if (ViewModel == null)
        {
            return;
        }

        ViewModel.SelectedProjectNames = selector.SelectedValues.OfType<string>().ToList();
    }

    private void TaskTypesSelector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not MultiSelectComboBox { } selector)
        {
            return;
        }

        if (ViewModel == null)
        {
            return;
        }

        ViewModel.SelectedTaskTypes = selector.SelectedValues.OfType<string>().ToList();
    }

    private void AlertsSelector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not MultiSelectComboBox { } selector)
        {
            return;
        }

        if (ViewModel == null)
        {
            return;
        }

        ViewModel.SelectedAlertLevels = selector.SelectedValues.OfType<ralveto.MessageLevel>().ToList();
    }

    private void StatusFilter_OnDropDownClosed(object sender, EventArgs e)
    {
        if (sender is not MultiSelectComboBox { } selector)
        {
            return;
        }

        // Skips logging if the box is open again by the time the handler runs, so only a real
        // close is recorded.
        if (selector.IsDropDownOpen)
        {
            return;
        }

        if (ViewModel == null)
        {
            return;
        }

        // Reads the view model rather than the box, so it relies on the selection handler above
        // having already stored the selection.
        var filterValues = ViewModel.SelectedStates.Select(l => l.ToString()).ToArray();
        AddStatistic(StatActionType.Filter, FilterSettings.Status, filterValues);
    }

    private void ProjectFilter_OnDropDownClosed(object sender, EventArgs e)
    {
        if (sender is not MultiSelectComboBox { } selector)
        {
            return;
        }

        if (selector.IsDropDownOpen)
        {
            return;
        }

        if (ViewModel == null)
        {
            return;
        }

        // The values are counted here, but AddStatistic reports the project total instead of
        // listing the names.
        var filterValues = ViewModel.SelectedProjectNames.Select(l => l.ToString()).ToArray();
        AddStatistic(StatActionType.Filter, FilterSettings.Project, filterValues);
    }

    private void TaskTypeFilter_OnDropDownClosed(object sender, EventArgs e)
    {
        if (sender is not MultiSelectComboBox { } selector)
        {
            return;
        }

        if (selector.IsDropDownOpen)
        {
            return;
        }

        if (ViewModel == null)
        {
            return;
        }

        var filterValues = ViewModel.SelectedTaskTypes.Select(l => l.ToString()).ToArray();
        AddStatistic(StatActionType.Filter, FilterSettings.TaskType, filterValues);
    }

    private void AlertFilter_OnDropDownClosed(object sender, EventArgs e)
    {
        if (sender is not MultiSelectComboBox { } selector)
        {
            return;
        }

        if (selector.IsDropDownOpen)
        {
            return;
        }

        if (ViewModel == null)
        {
            return;
        }

        var filterValues = ViewModel.SelectedAlertLevels.Select(l => l.ToString()).ToArray();
        AddStatistic(StatActionType.Filter, FilterSettings.Alerts, filterValues);
    }

    private void SearchBox_OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null)
        {
            return;
        }

        // With FilterSettings.None the statistic carries only the source tab; no search text is
        // recorded.
        AddStatistic(StatActionType.Search, FilterSettings.None);
    }
    
    /// <summary>
    /// Builds the statistic through a callback: sourceTab is always added, and filterType and
    /// numberOfValues only for real filters. For two selected projects out of ten, the event gets
    /// numberOfValues 2 and numberOfProjects 10; other filters list their values, e.g. two selected
    /// states give both state names under values.
    /// </summary>
    private void AddStatistic(StatActionType actionType, FilterSettings filterType, params string[] values)
    {
        if (ViewModel == null)
        {
            return;
        }

        Statistic.Add(
            actionType,
            builder =>
            {
                builder.WithProperty("sourceTab", ViewModel.OwnerTab);
                if (filterType is FilterSettings.None)
                {
                    return;
                }

                builder.WithProperty("filterType", filterType)
                    .WithProperty("numberOfValues", values.Length);
                if (filterType is FilterSettings.Project)
                {
                    builder.WithProperty("numberOfProjects", ViewModel.ProjectNames.Count);
                }
                else
                {
                    builder.WithProperty("values", values.ToList());
                }
            });
    }

}
