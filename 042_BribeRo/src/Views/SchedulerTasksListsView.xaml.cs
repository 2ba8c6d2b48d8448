/*
 * Filters three scheduler task lists by link type and a shared search text, then tells the view
 * model which lists still have items. Filter stores the text in a field and refreshes each list's
 * collection view; each refresh reruns one of the three filter handlers, which read that field
 * through one shared matching method. Showing or hiding the view rechecks the global settings for
 * changes, and a button opens a modal that lists them.
 */
namespace BribeRo.Views;

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Controls;
using PellaTia;
using Scheduler.Library.Extensions;
using Scheduler.Library.Tasks.Export;
using ViewModels;
using SharedGui.CustomControls;
using SharedGui.Scheduler.Controls;
using SharedGui.Scheduler.ViewModels;

/// <summary>
/// SchedulerTasksListsView - Shows three scheduler task lists, filtered by a search text
/// matched against the task name and the project name
/// </summary>
public partial class SchedulerTasksListsView
{
    /// <summary>
    /// Stays false until the view's visibility first changes, because only that handler sets it
    /// from the global settings changes.
    /// </summary>
    public static readonly DependencyProperty GlobalSettingsHasChangesProperty =
        DependencyProperty.Register(nameof(GlobalSettingsHasChanges),
                                    typeof(bool),
                                    typeof(SchedulerTasksListsView),
                                    new PropertyMetadata(false));

    /// <summary>
    /// Set by Filter: true whenever the last accepted search text is not empty.
    /// </summary>
    public static readonly DependencyProperty HasSearchTextProperty =
        DependencyProperty.Register(nameof(HasSearchText),
                                    typeof(bool),
                                    typeof(SchedulerTasksListsView),
                                    new PropertyMetadata(false));

    /// <summary>
    /// Read by all three filter handlers during each refresh; it starts empty, so every task of the
    /// matching link type passes until Filter is called.
    /// </summary>
    private string _searchText = string.Empty;

    public SchedulerTasksListsView()
    {
        InitializeComponent();

        // Fires both when the view is shown and when it is hidden, so the changes flag is
        // recomputed each time.
        IsVisibleChanged += OnIsVisibleChanged;
    }

    public bool GlobalSettingsHasChanges
    {
        get => (bool)GetValue(GlobalSettingsHasChangesProperty);
        set => SetValue(GlobalSettingsHasChangesProperty, value);
    }

    public bool HasSearchText
    {
        get => (bool)GetValue(HasSearchTextProperty);
        set => SetValue(HasSearchTextProperty, value);
    }

    public void Filter(string text)
    {
        // Without the expected view model nothing is stored or refreshed, so the previous search
        // text stays in effect.
        if (DataContext is not SchedulerTasksListsViewModel viewModel)
            return;

        // Must be set before the refreshes below, because each Refresh reruns a filter handler
        // that reads this field.
        _searchText = text;
        HasSearchText = !string.IsNullOrEmpty(_searchText);

        // Refresh default tasks
        this.DefaultSchedulerTasksListControl.TasksCollectionViewSource?.View?.Refresh();
        // If the list has no view, the null falls back to false and the flag becomes true, so the
        // list is treated as having tasks.
        viewModel.HasDefaultTasks = !(this.DefaultSchedulerTasksListControl.TasksCollectionViewSource
                              ?.View?.IsEmpty ?? false);

        // Refresh other version tasks
        this.OtherVersionSchedulerTasksListControl.TasksCollectionViewSource?.View?.Refresh();
        viewModel.HasOtherVersionTasks = !(this.OtherVersionSchedulerTasksListControl.TasksCollectionViewSource
                                   ?.View?.IsEmpty ?? false);

        // Refresh unlinked tasks
        this.UnlinkedSchedulerTasksListControl.TasksCollectionViewSource?.View?.Refresh();
        viewModel.HasUnLinkTasks = !(this.UnlinkedSchedulerTasksListControl.TasksCollectionViewSource
                             ?.View?.IsEmpty ?? false);
    }

    /// <summary>
    /// OnIsVisibleChanged
    /// </summary>
    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) 
        => this.GlobalSettingsHasChanges = GlobalSettingsHelper.GetChanges().Any();

    /// <summary>
    /// SchedulerDefaultTasksListControl
    /// </summary>
    private void SchedulerDefaultTasks_OnFilter(object sender, FilterEventArgs e)
    {
        if (e.Item is SchedulerTaskViewModel taskViewModel)
        {
            // Accepts only tasks of link type SameCadAndVersion that also match the search; items
            // that are not task view models are rejected.
            e.Accepted = taskViewModel.LinkType == TasksLinkType.SameCadAndVersion && 
                         IsTaskMatchingSearchText(taskViewModel, _searchText);
        }
        else
        {
            e.Accepted = false;
        }
    }

    /// <summary>
    /// SchedulerOtherVersionTasksListControl
    /// </summary>
    private void SchedulerOtherVersionTasks_OnFilter(object sender, FilterEventArgs e)
    {
        if (e.Item is SchedulerTaskViewModel taskViewModel)
        {
            // Same rule as the default list but for SameCadOtherVersion; since a task has one link
            // type, it appears in at most one of the three lists.
            e.Accepted = taskViewModel.LinkType == TasksLinkType.SameCadOtherVersion && 
                         IsTaskMatchingSearchText(taskViewModel, _searchText);
        }
        else
        {
            e.Accepted = false;
        }
    }

    /// <summary>
    /// SchedulerUnlinkedTasksListControl
    /// </summary>
    private void SchedulerUnlinkedTasks_OnFilter(object sender, FilterEventArgs e)
    {
        if (e.Item is SchedulerTaskViewModel taskViewModel)
        {
            e.Accepted = taskViewModel.LinkType == TasksLinkType.Unlinked && 
                         IsTaskMatchingSearchText(taskViewModel, _searchText);
        }
        else
        {
            e.Accepted = false;
        }
    }

    /// <summary>
    /// IsTaskMatchingSearchText
    /// </summary>
    private static bool IsTaskMatchingSearchText(TaskViewModel task, string text)
    {
        // A null or empty search matches every task.
        if (string.IsNullOrEmpty(text))
            return true;

        // Case-insensitive substring test on either name; for example, the text "abc" matches a
        // project named "ProjectABC" even when the task name lacks it.
        return task.Name.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
               task.ProjectName.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Triggers the global settings changes modal to be shown
    /// </summary>
    private void GlobalSettingsChangesViewDetailsButton_OnClick(object sender, RoutedEventArgs e)
    {
        // ToList gives the control a fixed list of the changes at click time, together with the
        // config file path.
        var changesUserControl = new GlobalSettingsChangesControl
                                 {
                                     ConfigFilePath = GlobalSettingsHelper.GetConfigFilePath(),
                                     GlobalSettingsChanges =
                                         GlobalSettingsHelper.GetChanges().ToList()
                                 };

        ModalDialog.ShowInfo(PellaTia.Resources.Scheduler_GlobalSettingsModifiedTitle, changesUserControl);
    }
}
