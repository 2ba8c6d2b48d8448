/*
 * Filters a file tree by the text typed into its search box and shows a "nothing found" label when
 * no top-level entry is left. The collection view source is looked up only once the control has
 * loaded. A refresh runs the filter again, and one is triggered by typing or by the view model
 * reporting that its files changed. Leaf nodes pass when their display name contains the search
 * text, ignoring case. A parent passes when any leaf below it passes. Filtering also rewrites each
 * descendant's IsVisible flag, so the nested levels follow the same result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SharedGui.CustomControls;
using SharedGui.Data;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Controls;

public partial class ImportModelsControl
{
    private CollectionViewSource _collectionViewSource;
    
    public ImportModelsControl()
    {
        InitializeComponent();
        
        Loaded += (_, _) =>
        {
            // Until Loaded has run this field is null, so any refresh requested before then does
            // nothing.
            _collectionViewSource = FindResource("FileTreeViewSource") as CollectionViewSource;
        };
        
        DataContextChanged += OnDataContextChanged;
    }
    
    private ImportModelsViewModel ViewModel => DataContext as ImportModelsViewModel;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // Each view model assigned as DataContext gets a handler that re-applies the filter when
        // its file list changes.
        ViewModel.FilesChanged += (_, _) =>
        {
            _collectionViewSource?.View?.Refresh();
        };
    }
    
    private void FilesTreeView_OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        _collectionViewSource?.View?.Refresh();

        // IsEmpty is read after the refresh, so it reflects the new filter; with no view available
        // the label stays collapsed.
        NothingFoundLabel.Visibility = _collectionViewSource?.View?.IsEmpty ?? false
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void FileTreeViewSource_OnFilter(object sender, FilterEventArgs e)
    {
        if (e.Item is not FileTreeNodeViewModel fileTreeNode)
        {
            return;
        }

        if (!fileTreeNode.Children.Any())
        {
            // An empty search string is contained in every name, so clearing the search accepts
            // every leaf.
            e.Accepted = fileTreeNode.DisplayName.Contains(FileTreeView.SearchText ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            return;
        }
        
        // Each child is judged by the leaves beneath it, and each descendant's visibility is
        // rewritten as a side effect of filtering.
        foreach (var node in fileTreeNode.Children.OfType<FileTreeNodeViewModel>())
        {
            node.IsVisible = MatchesSearch(node, FileTreeView.SearchText ?? string.Empty);
        }

        e.Accepted = fileTreeNode.Children.OfType<FileTreeNodeViewModel>().Any(n => n.IsVisible);
    }

    /// <summary>
    /// Recurses to the leaves. For example, with search "ab", a folder holding "ab.rvt" and
    /// "cd.rvt" marks the first visible and the second hidden, and returns true because one child
    /// matched.
    /// </summary>
    private static bool MatchesSearch(FileTreeNodeViewModel node, string searchText)
    {
        if (!node.Children.Any())
        {
            return node.DisplayName.Contains(searchText, StringComparison.OrdinalIgnoreCase);
        }

        var anyVisible = false;
        foreach (var child in node.Children.OfType<FileTreeNodeViewModel>())
        {
            child.IsVisible = MatchesSearch(child, searchText);
            anyVisible |= child.IsVisible;
        }

        return anyVisible;
    }
}
