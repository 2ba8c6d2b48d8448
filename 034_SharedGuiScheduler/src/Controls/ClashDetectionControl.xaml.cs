/*
 * Code-behind that filters a tree of clash test nodes by search text and passes the select-tests
 * button click to the view model. The CollectionViewSource resource is fetched only once the
 * control has loaded, so searches made before that do nothing. Each change to the search text
 * refreshes the view, which re-runs the filter handler, and then shows the nothing-found label
 * when no item passes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Controls
{
    public partial class ClashDetectionControl
    {
        private CollectionViewSource _collectionViewSource;

        public ClashDetectionControl()
        {
            InitializeComponent();

            Loaded += (_, _) =>
            {
                _collectionViewSource = FindResource("ClashDetectionItems") as CollectionViewSource;
            };
        }

        private ClashDetectionViewModel ViewModel => DataContext as ClashDetectionViewModel;

        private void SelectClashTestsButton_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel?.SelectClashTests();
        }

        private void TreeView_OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            _collectionViewSource?.View?.Refresh();
            NothingFoundLabel.Visibility = (_collectionViewSource?.View?.IsEmpty ?? false)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void ClashDetectionItems_OnFilter(object sender, FilterEventArgs e)
        {
            if (e.Item is not ClashTestTreeNodeViewModel tree)
                return;

            // Items that are not tree nodes keep the default acceptance. A null search text
            // becomes empty, and an empty string matches every name.
            e.Accepted = tree.DisplayName.Contains(ClashDetectionTreeView.SearchText ?? string.Empty,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
