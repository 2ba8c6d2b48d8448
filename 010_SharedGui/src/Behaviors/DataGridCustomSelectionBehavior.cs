/*
 * Replaces the DataGrid's own left-click selection with handling on mouse-up. A mouse-down on a
 * row cell is marked handled so the grid does not select on its own, and it sets a flag so only a
 * mouse-up that follows a mouse-down here is processed. In Extended mode, Ctrl toggles the clicked
 * row and Shift toggles it and then applies that state to the range from the last clicked item.
 * Otherwise, a click over the row's CheckBox or a cell Button is forwarded to that control, and
 * other clicks follow ClickRowMode and raise RowClicked. LastClickedItem persists across clicks as
 * the Shift anchor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;
using SharedGui.Extensions;

namespace SharedGui.Behaviors;

/// <summary>
/// SelectSingle marks the row selected and makes it the grid's SelectedItem. SwitchSelection
/// toggles the row and its CheckBox.
/// </summary>
public enum ClickMode
{
    SelectSingle,
    SwitchSelection
}

public class DataGridCustomSelectionBehavior : Behavior<DataGrid>
{
    /// <summary>
    /// The default value is SelectSingle, the first enum member.
    /// </summary>
    public static readonly DependencyProperty ClickRowModeProperty = DependencyProperty.Register(nameof(ClickRowMode),
        typeof(ClickMode), typeof(DataGridCustomSelectionBehavior),
        new PropertyMetadata(default(ClickMode)));

    /// <summary>
    /// Set on mouse-down and cleared on mouse-up, so a release that started elsewhere is ignored.
    /// </summary>
    private bool              _isMouseCaptured;
    public  event EventHandler<RowClickedEventArgs>? RowClicked;

    /// <summary>
    /// Anchor item for Shift ranges. Every path that reaches a row updates it, including Ctrl,
    /// checkbox and button clicks.
    /// </summary>
    private object? _lastClickedRow;
    private object? LastClickedItem
    {
        get => _lastClickedRow;
        set => _lastClickedRow = value;
    }

    public ClickMode ClickRowMode
    {
        get => (ClickMode)GetValue(ClickRowModeProperty);
        set => SetValue(ClickRowModeProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.PreviewMouseLeftButtonDown += Grid_OnPreviewMouseLeftButtonDown;
        AssociatedObject.PreviewMouseLeftButtonUp += Grid_OnPreviewMouseLeftButtonUp;
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject.PreviewMouseLeftButtonDown -= Grid_OnPreviewMouseLeftButtonDown;
        AssociatedObject.PreviewMouseLeftButtonUp -= Grid_OnPreviewMouseLeftButtonUp;
    }

    private void Grid_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isMouseCaptured = true;
        // Only presses inside a cell of a row are swallowed. Headers, scroll bars and empty space
        // keep their normal behavior.
        if ((e.OriginalSource as UIElement)?.FindVisualParent<DataGridCell>()?.FindVisualParent<DataGridRow>() != null)
        {
            e.Handled = true;
        }
    }

    private void Grid_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isMouseCaptured)
        {
            return;
        }

        _isMouseCaptured = false;
        var cell = (e.OriginalSource as UIElement)?.FindVisualParent<DataGridCell>();
        var row  = cell?.FindVisualParent<DataGridRow>();
        if (row == null)
        {
            return;
        }

        var currentIndex = AssociatedObject.Items.IndexOf(row.Item);

        var isCtrlPressed  = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
        var isShiftPressed = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

        // Ctrl and Shift handling applies only in Extended selection mode. In other modes,
        // modified clicks fall through to the plain-click logic.
        if (AssociatedObject.SelectionMode == DataGridSelectionMode.Extended)
        {
            if (isCtrlPressed)
            {
                e.Handled    = true;
                row.IsSelected = !row.IsSelected;
                // The first CheckBox found inside the row is kept in step with the row's
                // selection.
                var checkBox = row.FindVisualChild<CheckBox>();
                if (checkBox != null)
                {
                    checkBox.IsChecked = row.IsSelected;
                }
                LastClickedItem = row.Item;
                return;
            }

            if (isShiftPressed)
            {
                e.Handled    = true;
                row.IsSelected = !row.IsSelected;
                var checkBox = row.FindVisualChild<CheckBox>();
                if (checkBox != null)
                {
                    checkBox.IsChecked = row.IsSelected;
                }

                if (LastClickedItem != null)
                {
                    // If the anchor item is no longer in Items, IndexOf gives -1 and the clicked
                    // row's index is used instead, so the range is just that row.
                    var lastIndex = AssociatedObject.Items.IndexOf(LastClickedItem) is var found and >= 0 ? found : currentIndex;
                    var start     = Math.Min(lastIndex, currentIndex);
                    var end       = Math.Max(lastIndex, currentIndex);
                    // Example: anchor at index 2 and Shift-click at index 5 walks rows 2 through
                    // 5, setting each to the clicked row's new state.
                    for (var index = start; index <= end; index++)
                    {
                        var item       = AssociatedObject.Items[index];
                        // ContainerFromIndex returns null for rows without a generated container,
                        // such as virtualized ones. Their CheckBox is skipped, but SelectedItems
                        // is still updated.
                        var rowForItem = (AssociatedObject.ItemContainerGenerator.ContainerFromIndex(index) as DataGridRow)?.FindVisualChild<CheckBox>();
                        if (row.IsSelected)
                        {
                            if (rowForItem != null)
                            {
                                rowForItem.IsChecked = true;
                            }

                            if (!AssociatedObject.SelectedItems.Contains(item))
                            {
                                AssociatedObject.SelectedItems.Add(item);
                            }
                        }
                        else
                        {
                            if (rowForItem != null)
                            {
                                rowForItem.IsChecked = false;
                            }

                            if (AssociatedObject.SelectedItems.Contains(item))
                            {
                                AssociatedObject.SelectedItems.Remove(item);
                            }
                        }
                    }
                }

                LastClickedItem = row.Item;
                return;
            }
        }

        LastClickedItem = row.Item;
        var checkRowCell = row.FindVisualChild<CheckBox>();
        // A click over the row's CheckBox only toggles that CheckBox. Row selection is not changed
        // and RowClicked is not raised.
        if (checkRowCell?.IsMouseOver == true)
        {
            e.Handled = true;
            checkRowCell.IsChecked = !checkRowCell.IsChecked;
            return;
        }

        // The cell is non-null here because the row was found from it.
        var button = cell!.FindVisualChild<Button>();
        if (button?.IsMouseOver == true)
        {
            e.Handled = true;
            // Because the preview press was handled, the button did not receive its own press, so
            // its Click is raised here.
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            return;
        }

        switch (ClickRowMode)
        {
            case ClickMode.SelectSingle:
                row.IsSelected               = true;
                AssociatedObject.SelectedItem = row.Item;
                break;
            case ClickMode.SwitchSelection:
                row.IsSelected = !row.IsSelected;
                if (checkRowCell != null)
                {
                    checkRowCell.IsChecked = row.IsSelected;
                }
                break;
            default:
                // Thrown for a ClickRowMode value outside the two defined members.
                throw new ArgumentOutOfRangeException();
        }

        // Raised only for plain clicks, with the row as sender. The Ctrl, Shift, checkbox and
        // button paths return before this.
        RowClicked?.Invoke(row, new RowClickedEventArgs { Item = row.Item });
    }
}
