/*
 * Extends the WPF tree view with checkbox multi-selection and a search box. Its item containers
 * are the custom TreeViewItem. When any item raises the bubbling IsItemSelectedChanged event, the
 * tree gathers the selected data items from its top-level containers, replaces SelectedItems and
 * raises SelectionChanged with the difference. SetSelectedItems pushes a list the other way into
 * the containers. Text typed in the template's PART_SearchBox becomes SearchText and IsSearching
 * and is re-raised as SearchTextChanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace SharedGui.CustomControls;

public class TreeView : System.Windows.Controls.TreeView
{
    public TreeView()
    {
        // IsItemSelectedChanged bubbles, so every selection change in any nested item arrives at
        // this handler.
        AddHandler(TreeViewItem.IsItemSelectedChangedEvent, new RoutedEventHandler(Item_OnIsItemSelectedChanged));
    }

    public static readonly RoutedEvent SearchTextChangedEvent =
        EventManager.RegisterRoutedEvent("SearchTextChanged", RoutingStrategy.Direct, typeof(TextChangedEventHandler),
            typeof(TreeView));

    public event TextChangedEventHandler SearchTextChanged
    {
        add => AddHandler(SearchTextChangedEvent, value);
        remove => RemoveHandler(SearchTextChangedEvent, value);
    }

    public static readonly DependencyProperty SearchTextProperty =
        DependencyProperty.Register(nameof(SearchText), typeof(string), typeof(TreeView), new PropertyMetadata(null));

    public string SearchText
    {
        get => (string)GetValue(SearchTextProperty);
        set => SetValue(SearchTextProperty, value);
    }

    public static readonly DependencyProperty IsSearchingProperty =
        DependencyProperty.Register(nameof(IsSearching), typeof(bool), typeof(TreeView),
            new PropertyMetadata(false));

    public bool IsSearching
    {
        get => (bool)GetValue(IsSearchingProperty);
        set => SetValue(IsSearchingProperty, value);
    }

    public static readonly RoutedEvent SelectionChangedEvent =
        EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Direct,
            typeof(SelectionChangedEventHandler),
            typeof(TreeView));

    public event SelectionChangedEventHandler SelectionChanged
    {
        add => AddHandler(SelectionChangedEvent, value);
        remove => RemoveHandler(SelectionChangedEvent, value);
    }

    public static readonly DependencyProperty SelectedItemsProperty =
        DependencyProperty.Register(nameof(SelectedItems), typeof(IList), typeof(TreeView),
            new PropertyMetadata(new List<object>()));

    public IList SelectedItems
    {
        get => (IList)GetValue(SelectedItemsProperty);
        set => SetValue(SelectedItemsProperty, value);
    }

    public static readonly DependencyProperty SelectionEnabledProperty =
        DependencyProperty.Register(nameof(SelectionEnabled), typeof(bool), typeof(TreeView),
            new PropertyMetadata(false));

    public bool SelectionEnabled
    {
        get => (bool)GetValue(SelectionEnabledProperty);
        set => SetValue(SelectionEnabledProperty, value);
    }

    public static readonly DependencyProperty ItemContainerTypeProperty =
        DependencyProperty.Register(nameof(ItemContainerType), typeof(TreeViewItemType),
            typeof(TreeView), new PropertyMetadata(TreeViewItemType.Default));

    public TreeViewItemType ItemContainerType
    {
        get => (TreeViewItemType)GetValue(ItemContainerTypeProperty);
        set => SetValue(ItemContainerTypeProperty, value);
    }

    /// <summary>
    /// Only containers that are already generated are reached, because ContainerFromItem returns
    /// null for the others; each one then applies the list to its own subtree.
    /// </summary>
    public void SetSelectedItems(IList selectedItems)
    {
        foreach (object item in Items)
        {
            if (ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem treeItem)
            {
                TreeViewItem.SetSelectedItems(treeItem, selectedItems);
            }
        }
    }

    protected override DependencyObject GetContainerForItemOverride()
    {
        // Settings are copied only when a container is created, so later changes to these two
        // properties do not reach existing items.
        return new TreeViewItem { SelectionEnabled = SelectionEnabled, ItemContainerType = ItemContainerType };
    }

    protected override bool IsItemItsOwnContainerOverride(object item)
    {
        return item is TreeViewItem;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The search hook is attached only if the template has a SearchBox named PART_SearchBox.
        if (GetTemplateChild("PART_SearchBox") is SearchBox searchBox)
        {
            searchBox.TextChanged += SearchBox_OnTextChanged;
        }
    }

    private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not SearchBox searchBox)
        {
            return;
        }

        // Trimming makes whitespace-only text count as no search: "  ab " searches "ab", while "
        // " sets IsSearching to false.
        SearchText = searchBox.Text.Trim();
        IsSearching = !string.IsNullOrEmpty(SearchText);

        // The event is re-raised from the tree itself, with the box's undo action and change list.
        RaiseEvent(new TextChangedEventArgs(SearchTextChangedEvent, e.UndoAction, e.Changes));
    }

    private void Item_OnIsItemSelectedChanged(object sender, RoutedEventArgs e)
    {
        // The selection is rebuilt from scratch on every change, not updated in place.
        var selectedItems = new List<object>();
        foreach (object item in Items)
        {
            if (ItemContainerGenerator.ContainerFromItem(item) is not TreeViewItem treeItem)
            {
                continue;
            }

            // Branches contribute the SelectedItems list their own handler keeps. Leaves
            // contribute their data item only when IsItemSelected is true, so null or false leaves
            // are left out.
            if (treeItem.Items.Count > 0)
            {
                selectedItems.AddRange(treeItem.SelectedItems.OfType<object>());
            }
            else if (treeItem.IsItemSelected == true)
            {
                selectedItems.Add(item);
            }
        }

        //Calculate select changes as in standard SelectionChanged event
        List<object> currentSelectedItemSources = SelectedItems.OfType<object>().ToList();
        // Except uses default equality and drops duplicates. Old {A, B} and new {B, C} give
        // removed {A} and added {C}.
        List<object> removedItems = currentSelectedItemSources.Except(selectedItems).ToList();
        List<object> addedItems = selectedItems.Except(currentSelectedItemSources).ToList();
        // The new list is assigned before the event is raised, so SelectionChanged handlers
        // already see it.
        SelectedItems = selectedItems;

        // Nothing is raised when the set of selected items is unchanged.
        if (addedItems.Any() || removedItems.Any())
        {
            RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, removedItems, addedItems));
        }
    }
}
