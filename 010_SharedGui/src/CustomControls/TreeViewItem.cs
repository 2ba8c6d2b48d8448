/*
 * Tree view item with a three-state IsItemSelected and indentation for wide or selectable layouts.
 * A click on the template's checkbox selects or clears the whole subtree through SetSelection,
 * which raises one IsItemSelectedChanged from that item. As the event bubbles, each ancestor's
 * handler collects the selected leaf items of its subtree into SelectedItems. It then sets its own
 * state from its direct children: true if all are selected, null if only some are, false if none.
 * Indentation is applied on Loaded, once the item's depth in the tree can be measured.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SharedGui.Extensions;

namespace SharedGui.CustomControls;

public class TreeViewItem : System.Windows.Controls.TreeViewItem
{
    /// <summary>
    /// Bubbling routing lets every ancestor item, and finally the tree view, react to a change made
    /// deep in the tree.
    /// </summary>
    public static readonly RoutedEvent IsItemSelectedChangedEvent =
        EventManager.RegisterRoutedEvent("IsItemSelectedChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
            typeof(TreeViewItem));

    public new event RoutedEventHandler IsItemSelectedChanged
    {
        add => AddHandler(IsItemSelectedChangedEvent, value);
        remove => RemoveHandler(IsItemSelectedChangedEvent, value);
    }

    public static readonly DependencyProperty IsItemSelectedProperty =
        DependencyProperty.Register(nameof(IsItemSelected), typeof(bool?), typeof(TreeViewItem),
            new PropertyMetadata(false));

    /// <summary>
    /// Null stands for a partly selected branch, that is, some but not all of its children are
    /// selected or partly selected.
    /// </summary>
    public new bool? IsItemSelected
    {
        get => (bool?)GetValue(IsItemSelectedProperty);
        set => SetValue(IsItemSelectedProperty, value);
    }

    public static readonly DependencyProperty SelectedItemsProperty =
        DependencyProperty.Register(nameof(SelectedItems), typeof(IList), typeof(TreeViewItem),
            new PropertyMetadata(new List<object>()));

    public IList SelectedItems
    {
        get => (IList)GetValue(SelectedItemsProperty);
        set => SetValue(SelectedItemsProperty, value);
    }

    public static readonly DependencyProperty SelectionEnabledProperty =
        DependencyProperty.Register(nameof(SelectionEnabled), typeof(bool), typeof(TreeViewItem),
            new PropertyMetadata(false));

    public bool SelectionEnabled
    {
        get => (bool)GetValue(SelectionEnabledProperty);
        set => SetValue(SelectionEnabledProperty, value);
    }

    public static readonly DependencyProperty ItemContainerTypeProperty =
        DependencyProperty.Register(nameof(ItemContainerType), typeof(TreeViewItemType),
            typeof(TreeViewItem), new PropertyMetadata(TreeViewItemType.Default));

    public TreeViewItemType ItemContainerType
    {
        get => (TreeViewItemType)GetValue(ItemContainerTypeProperty);
        set => SetValue(ItemContainerTypeProperty, value);
    }

    /// <summary>
    /// Walks the subtree depth-first, children before parent, and selects each container whose
    /// DataContext is in selectedItems. It only adds selections and never clears any. Selecting a
    /// branch this way also selects all of its generated descendants.
    /// </summary>
    public static void SetSelectedItems(TreeViewItem root, IList selectedItems, int depth = 0)
    {
        foreach (object item in root.Items)
        {
            if (root.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem treeItem)
            {
                SetSelectedItems(treeItem, selectedItems, depth + 1);
            }
        }

        if (!selectedItems.Contains(root.DataContext))
        {
            return;
        }

        SetSelection(root, true);
    }

    public TreeViewItem()
    {
        IsExpanded = true;
        // The handler runs on this item for events it raises itself and for events bubbling up
        // from its descendants.
        AddHandler(IsItemSelectedChangedEvent, new RoutedEventHandler(OnIsItemSelectedChanged));
    }

    protected override DependencyObject GetContainerForItemOverride()
    {
        // Child containers start with this item's selection, with a partial (null) state becoming
        // false, and with its layout settings.
        return new TreeViewItem
        {
            IsItemSelected = IsItemSelected ?? false, SelectionEnabled = SelectionEnabled, ItemContainerType = ItemContainerType
        };
    }

    protected override bool IsItemItsOwnContainerOverride(object item)
    {
        return item is TreeViewItem;
    }

    public override void OnApplyTemplate()
    {
        // The work is deferred to Loaded because the depth count needs the item to be connected to
        // its parent items control. Loaded can fire more than once, so the _indentedElement checks
        // keep the margin from being added twice.
        Loaded += (_, _) =>
        {
            int depthLevel = GetDepthLevel();
            if (GetTemplateChild("PART_CheckboxSelector") is CheckBox checkBox)
            {
                _checkBox = checkBox;
            }

            if (GetTemplateChild("PART_Expander") is ToggleButton toggleButton)
            {
                _toggleButton = toggleButton;
            }

            // A branch with an expander shifts the expander by 16 per level, so at depth 2 it
            // moves 32 further right.
            if (HasItems && _toggleButton is not null)
            {
                if (ItemContainerType == TreeViewItemType.Wide || SelectionEnabled)
                {
                    if (ReferenceEquals(_indentedElement, _toggleButton))
                    {
                        return;
                    }

                    _indentedElement = _toggleButton;
                    _toggleButton.Margin = new Thickness(
                        _toggleButton.Margin.Left + 16 * depthLevel,
                        _toggleButton.Margin.Top,
                        _toggleButton.Margin.Right,
                        _toggleButton.Margin.Bottom);
                    return;
                }
            }

            // Items without an expander shift their header instead by one extra level plus 4. At
            // depth 2 that adds 16 * 3 + 4 = 52.
            if (ItemContainerType == TreeViewItemType.Wide || SelectionEnabled)
            {
                if (GetTemplateChild("PART_ContentHeaderBorder") is Border header &&
                    !ReferenceEquals(_indentedElement, header))
                {
                    _indentedElement = header;
                    header.Margin = new Thickness(
                        header.Margin.Left + 16 * (depthLevel + 1) + 4,
                        header.Margin.Top,
                        header.Margin.Right,
                        header.Margin.Bottom);
                }
            }
        };
        base.OnApplyTemplate();
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseDown(e);
        // The item under the pointer is looked up from the original source, because the press may
        // have started inside a nested item.
        var item = (e.OriginalSource as UIElement)?.FindVisualParent<TreeViewItem>();
        if (item is null)
        {
            return;
        }

        // A press on the checkbox is marked handled and decides the new state from the checkbox's
        // current value. Unchecked selects the subtree, while checked or indeterminate clears it.
        if (_checkBox?.IsMouseOver == true)
        {
            e.Handled = true;
            SetSelection(item, _checkBox.IsChecked == false);
        }
    }

    /// <summary>
    /// Counts parent items upward. A top-level item's parent is the TreeView, not a TreeViewItem,
    /// so the loop stops after one step and gives 0; its child gives 1.
    /// </summary>
    private int GetDepthLevel()
    {
        int level = -1;
        TreeViewItem? temp = this;
        while (temp is not null)
        {
            // ReSharper disable once PossibleInvalidCastException
            temp = ItemsControlFromItemContainer(temp) as TreeViewItem;
            level += 1;
        }

        return level > -1 ? level : 0;
    }

    /// <summary>
    /// Sets descendants before the item itself, and raises the change event only at depth 0. As a
    /// result, one bulk change produces a single bubbling notification.
    /// </summary>
    private static void SetSelection(TreeViewItem root, bool isSelected, int depth = 0)
    {
        foreach (object item in root.Items)
        {
            if (root.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem treeItem)
            {
                SetSelection(treeItem, isSelected, depth + 1);
            }
        }

        root.IsItemSelected = isSelected;
        if (depth == 0)
        {
            root.RaiseEvent(new RoutedEventArgs(IsItemSelectedChangedEvent, root));
        }
    }

    /// <summary>
    /// Collects selected leaf data items into one shared list. Each branch child first adds its own
    /// leaves, then stores a copy of the list as it stands at that point as its SelectedItems.
    /// </summary>
    private static List<object> GetSelectedItems(TreeViewItem root, List<object>? list = null)
    {
        list ??= new List<object>();
        if (root.Items.Count == 0)
        {
            return list;
        }

        foreach (object item in root.Items)
        {
            if (root.ItemContainerGenerator.ContainerFromItem(item) is not TreeViewItem treeItem)
            {
                continue;
            }

            if (treeItem.Items.Count > 0)
            {
                GetSelectedItems(treeItem, list);
                treeItem.SelectedItems = list.ToList();
            }
            else if (treeItem.IsItemSelected == true)
            {
                list.Add(item);
            }
        }

        return list;
    }

    /// <summary>
    /// Because the handler is attached to this item, sender is this item. Leaves have nothing to
    /// aggregate and keep the state set on them.
    /// </summary>
    private void OnIsItemSelectedChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not TreeViewItem tvItem)
        {
            return;
        }

        if (!tvItem.HasItems)
        {
            return;
        }

        List<object> selectedItems = GetSelectedItems(tvItem);
        SelectedItems = selectedItems;

        // Only direct children with generated containers decide the state. For example, three
        // children that are true, null and false make this item null.
        List<TreeViewItem> itemsContainers = tvItem.Items.OfType<object>()
            .Select(i => ItemContainerGenerator.ContainerFromItem(i)).OfType<TreeViewItem>()
            .ToList();

        if (itemsContainers.All(i => i.IsItemSelected is true))
        {
            IsItemSelected = true;
        }
        else if (itemsContainers.Any(i => i.IsItemSelected is null || i.IsItemSelected == true))
        {
            IsItemSelected = null;
        }
        else
        {
            IsItemSelected = false;
        }
    }

    /// <summary>
    /// Template parts captured on Loaded; _checkBox is the one the mouse handler checks.
    /// </summary>
    private ToggleButton? _toggleButton;
    private CheckBox? _checkBox;
    /// <summary>
    /// Records which element already received the indent margin.
    /// </summary>
    private FrameworkElement? _indentedElement;
}
