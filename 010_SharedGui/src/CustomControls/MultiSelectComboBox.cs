using PellaTia;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using SharedGui.Extensions;

namespace SharedGui.CustomControls
{
  /// <summary>
  /// Represents a ComboBox that allows multiple item selection
  /// </summary>
  public class MultiSelectComboBox : ComboBox
  {
    private Popup _dropDown;
    private double _initialHorizontalOffset;
    private TextBlock _labelTextBlock;
    private ContentPresenter _contentPresenter;
    private SearchBox _searchBox;
    private Border _selectAllBorder;
    private CheckBox _selectAllCheckBox;
    private ListBox _listBox;

    /// <summary>
    /// The default list is created once in metadata and shared by every instance until
    /// OnSelectionChanged replaces it with the inner ListBox's SelectedItems.
    /// </summary>
    public static readonly DependencyPropertyKey SelectedItemsPropertyKey = DependencyProperty.RegisterReadOnly
      (
        "SelectedItems",
        typeof(IList),
        typeof(MultiSelectComboBox),
        new PropertyMetadata(new List<object>())
      );

    /// <summary>
    /// Same shared default as SelectedItems; OnSelectionChanged replaces it with a new list of
    /// values, one per selected item, in the same order.
    /// </summary>
    public static readonly DependencyPropertyKey SelectedValuesPropertyKey = DependencyProperty.RegisterReadOnly
      (
        "SelectedValues",
        typeof(IList),
        typeof(MultiSelectComboBox),
        new PropertyMetadata(new List<object>())
      );

    public static readonly DependencyProperty IsSearchEnabledProperty = DependencyProperty.Register
      (
        "IsSearchEnabled",
        typeof(bool),
        typeof(MultiSelectComboBox),
        new PropertyMetadata(true)
      );


    public static readonly DependencyProperty IsSelectAllEnabledProperty = DependencyProperty.Register
      (
        "IsSelectAllEnabled",
        typeof(bool),
        typeof(MultiSelectComboBox),
        new PropertyMetadata(true)
      );

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register
      (
        "Icon",
        typeof(Path),
        typeof(MultiSelectComboBox),
        new PropertyMetadata(null)
      );


    static MultiSelectComboBox()
    {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(MultiSelectComboBox), new FrameworkPropertyMetadata(typeof(MultiSelectComboBox)));
    }

    /// <summary>
    /// The selected items.
    /// </summary>
    public IList SelectedItems
    {
      get => (IList)GetValue(SelectedItemsPropertyKey.DependencyProperty);
      private set => SetValue(SelectedItemsPropertyKey, value);
    }

    /// <summary>
    /// The values of the selected items (if <see cref="SelectedValuePath"/> is set).
    /// </summary>
    public IList SelectedValues
    {
      get => (IList)GetValue(SelectedValuesPropertyKey.DependencyProperty);
      private set => SetValue(SelectedValuesPropertyKey, value);
    }

    /// <summary>
    /// Whether the user can search for an item.
    /// </summary>
    public bool IsSearchEnabled
    {
      get => (bool)GetValue(IsSearchEnabledProperty);
      set => SetValue(IsSearchEnabledProperty, value);
    }

    /// <summary>
    /// Whether the user can select all the items.
    /// </summary>
    public bool IsSelectAllEnabled
    {
      get => (bool)GetValue(IsSelectAllEnabledProperty);
      set => SetValue(IsSelectAllEnabledProperty, value);
    }

    /// <summary>
    /// An icon to be shown next to the selected items.
    /// </summary>
    public Path Icon
    {
      get => (Path)GetValue(IconProperty);
      set => SetValue(IconProperty, value);
    }

    /// <summary>
    /// Select the items identified with the given collection of values (if <see cref="SelectedValuePath"/> is set)
    /// or the given collection of item's references. <br/>
    /// If the UI items have not been generated yet the method will expand the DropDown internally to construct them.
    /// </summary>
    /// <param name="items"></param>
    public void SelectItems(IList items)
    {
      // A null collection or a template without PART_ItemsListBox makes this a no-op.
      if (items == null)
        return;
      if (_listBox == null)
        return;

      var generator = _listBox.ItemContainerGenerator;
      // Containers exist only after the ListBox has been laid out at least once, so
      // ContainerFromItem would return null for every item before that.
      var generationNotStarted = generator.Status == GeneratorStatus.NotStarted;
      if (generationNotStarted)
      {
        // Open the drop-down in order to construct UIElements for the items in _listBox.
        IsDropDownOpen = true;
        // The layout pass must run while the popup is open, otherwise no containers get generated.
        _listBox.UpdateLayout();
        IsDropDownOpen = false;
      }

      // Items without a realized container, such as those outside a virtualized viewport, are
      // skipped silently.
      foreach (var item in items)
      {
        // Matches by item reference, so the values passed in must be the instances held in
        // ItemsSource.
        if (generator.ContainerFromItem(item) is ListBoxItem uiElem)
        {
          if (uiElem.IsSelected == false)
            uiElem.IsSelected = true;
        }
      }
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      // These handlers are added on every template application, so a re-applied template
      // subscribes them again.
      Loaded += OnLoaded;
      DropDownOpened += OnDropDownOpened;

      if (GetTemplateChild("PART_IconToggleButtonBorder") is Border toggleButtonBorder)
      {
        // Toggle the drop-down when the icon border is clicked
        toggleButtonBorder.PreviewMouseLeftButtonDown += (_, _) => { IsDropDownOpen = !IsDropDownOpen; };
      }

      var scrollViewer = GetTemplateChild("PART_ItemsScrollViewer") as ScrollViewer;
      if (scrollViewer != null)
      {
        DropDownClosed += (_, _) =>
        {
          // Revert to scroll view to the top when reopening the drop-down
          scrollViewer.ScrollToTop();
        };
      }

      if (GetTemplateChild("PART_ContentSite") is ContentPresenter contentPresenter)
      {
        _contentPresenter = contentPresenter;
        // The summary starts with the "All" text, because no selection is shown as all.
        _contentPresenter.Content = PellaTia.Resources.MultiSelect_All;
      }

      if (GetTemplateChild("PART_SelectAllCheckBox") is CheckBox selectAllCheckBox)
      {
        _selectAllCheckBox = selectAllCheckBox;
      }

      if (GetTemplateChild("PART_DropDownGrid") is Grid dropDownGrid)
      {
        dropDownGrid.LayoutUpdated += (_, _) =>
        {
          // Update the search box width as the drop-down grid width can change
          if (_searchBox != null && dropDownGrid.ActualWidth > 0)
            _searchBox.MaxWidth = dropDownGrid.ActualWidth - _searchBox.Margin.Left - _searchBox.Margin.Right;
        };
      }

      if (GetTemplateChild("PART_DropDownSearch") is SearchBox searchBox)
      {
        _searchBox = searchBox;
        _searchBox.TextChanged += (_, _) => Filter(_searchBox.Text.Trim());
      }

      // The select-all border is wired only when the checkbox part exists, because its handler
      // toggles that checkbox.
      if (GetTemplateChild("PART_SelectAllBorder") is Border selectAllBorder && _selectAllCheckBox != null)
      {
        _selectAllBorder = selectAllBorder;
        _selectAllBorder.PreviewMouseDown += SelectAllBorder_OnPreviewMouseLeftButtonDown;
      }

      if (GetTemplateChild("PART_ItemsListBox") is ListBox listBox)
      {
        _listBox = listBox;
        _listBox.SelectionChanged += ListBox_OnSelectionChanged;
        _listBox.PreviewMouseWheel += ListBox_OnPreviewMouseWheel;
      }

      if (GetTemplateChild("PART_ClearSelectionButton") is Button clearSelectionButton)
      {
        clearSelectionButton.Click += ClearSelectionButton_OnClick;
      }

      // Both parts are needed to compute the drop-down offset; if either is missing, neither field
      // is set and the offset is left alone.
      if (GetTemplateChild("PART_DropDownPopup") is Popup dropDown
          && GetTemplateChild("PART_Label") is TextBlock labelTextBlock)
      {
        _dropDown = dropDown;
        _initialHorizontalOffset = dropDown.HorizontalOffset;
        _labelTextBlock = labelTextBlock;
      }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      // Moves the removal handler to the new collection so deselection follows the current
      // ItemsSource only.
      if (e.Property.Name == ItemsSourceProperty.Name)
      {
        if (e.OldValue is INotifyCollectionChanged oldCollection)
          oldCollection.CollectionChanged -= ItemsSource_OnCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged newCollection)
          newCollection.CollectionChanged += ItemsSource_OnCollectionChanged;
      }

      base.OnPropertyChanged(e);
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
      // Holds the ListBox's own live SelectedItems collection, not a copy, so it changes with
      // later selections.
      SelectedItems = _listBox?.SelectedItems ?? new List<object>();

      var items = SelectedItems.OfType<object>().ToList();
      SelectedValues = items.Select(GetSelectedValue).ToList();

      // No selection and full selection both show the same "All" label; only the checkbox state
      // tells them apart.
      if (!items.Any()) // = None selected, show the default label
      {
        if (_selectAllCheckBox != null)
          _selectAllCheckBox.IsChecked = false;
        _contentPresenter.Content = PellaTia.Resources.MultiSelect_All;
      }
      else if (items.Count == ItemsSource.OfType<object>().Count()) // = All selected, show default label
      {
        if (_selectAllCheckBox != null)
          _selectAllCheckBox.IsChecked = true;
        _contentPresenter.Content = PellaTia.Resources.MultiSelect_All;
      }
      else if (items.Count == 1) // = Single selected, show item
      {
        if (_selectAllCheckBox != null)
          _selectAllCheckBox.IsChecked = null;
        _contentPresenter.Content = GetDisplayMemberValue(items.Single());
      }
      else // = Some selected, show N selected
      {
        if (_selectAllCheckBox != null)
          _selectAllCheckBox.IsChecked = null;
        // For example, 3 of 10 selected shows the resource format filled with 3.
        _contentPresenter.Content = string.Format(PellaTia.Resources.MultiSelect_NItemsSelected, items.Count);
      }

      // Forward the event
      base.OnSelectionChanged(e);
    }

    /// <summary>
    /// Filters the items on PART_ItemsListBox and toggles their visibility.
    /// </summary>
    /// <param name="text"></param>
    private void Filter(string text)
    {
      if (_listBox == null)
        return;

      var generator = _listBox.ItemContainerGenerator;
      foreach (var item in _listBox.Items)
      {
        // The UIElement is not unrealized => Non-virtualized items
        if (generator.ContainerFromItem(item) is UIElement presenter)
        {
          // Get the text to compare the filter against
          if (GetDisplayMemberValue(item)?.ToString() is not { } itemText)
            return;

          // Check if the item text contains the filter text.
          presenter.Visibility = itemText.IndexOf(text ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        }
      }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
      UpdateDropDownOffset();
    }

    private void OnDropDownOpened(object sender, EventArgs e)
    {
      if (_searchBox == null)
        return;
      
      // Reapplies the filter on opening because containers may be regenerated while the drop-down
      // is closed.
      Filter(_searchBox.Text);
    }

    private void UpdateDropDownOffset()
    {
      if (_dropDown == null || _labelTextBlock == null)
        return;

      // Adds to the offset the popup had when the template was applied, so repeated calls give
      // the same result; it is called only from Loaded.
      var initialHorizontalOffset = _initialHorizontalOffset;
      // For example, a visible label 40 wide with margins 4 and 6 moves the popup 50 to the right.
      var addOnOffset = _labelTextBlock.IsVisible
        ? _labelTextBlock.ActualWidth + _labelTextBlock.Margin.Left + _labelTextBlock.Margin.Right
        : 0;

      _dropDown.HorizontalOffset = initialHorizontalOffset + addOnOffset;
    }

    private object GetDisplayMemberValue(object obj)
    {
      return GetValueByPath(obj, DisplayMemberPath);
    }

    private object GetSelectedValue(object obj)
    {
      return GetValueByPath(obj, SelectedValuePath);
    }

    private static object GetValueByPath(object obj, string path)
    {
      if (string.IsNullOrEmpty(path))
        return obj;

      // A dotted path walks nested properties; for "A.B" it reads A, then B on that result.
      var fields = path.Split('.');
      object value = obj;
      foreach (var field in fields)
      {
        System.Reflection.PropertyInfo prop = value?.GetType().GetProperty(field);
        // A segment that does not name a public property is skipped, and the value reached so far
        // is kept.
        if (prop != null)
          value = prop.GetValue(value);
      }

      return value;
    }

    private void ItemsSource_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Items are removed => Deselect them in UI (ensure no items are selected that are not part of ItemsSource)
      if (e.OldItems == null)
        return;
      if (_listBox == null)
        return;

      foreach (var removedItem in e.OldItems)
      {
        var uiElement = _listBox.ItemContainerGenerator.ContainerFromItem(removedItem) as ListBoxItem;
        if (uiElement != null)
          uiElement.IsSelected = false;
      }
    }

    private void SelectAllBorder_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (_selectAllCheckBox == null)
        return;
      if (_listBox == null)
        return;
      // With no filter text the click toggles all items; a filter makes it act on the visible
      // items only.
      if (string.IsNullOrEmpty(_searchBox?.Text))
      {
        // Toggle the _selectAllCheckBox as preview mouse event happens before the toggle of the CheckBox
        _selectAllCheckBox.IsChecked = !_selectAllCheckBox.IsChecked.GetValueOrDefault();
        if (_selectAllCheckBox.IsChecked == true)
          _listBox.SelectAll();
        else
          _listBox.UnselectAll();
      }
      else
      {
        // Filter is on => Replicate the default behaviour of the combo box i.e., Unselect All
        if (_selectAllCheckBox.IsChecked ?? true)
        {
          _selectAllCheckBox.IsChecked = false;
          _listBox.UnselectAll();
        }
        else
        {
          // Filter is on => Select all the items that are shown currently
          var visibleItems = new List<object>();
          var generator = _listBox.ItemContainerGenerator;
          foreach (var item in _listBox.Items)
          {
            var uiElement = generator.ContainerFromItem(item) as ListBoxItem;
            // Items whose containers are collapsed by Filter or not realized are left unselected.
            if (uiElement != null && uiElement.IsVisible)
            {
              uiElement.IsSelected = true;
              visibleItems.Add(item);
            }
          }

          // Only items that meet the filter's criterion are selected
          _selectAllCheckBox.IsChecked = visibleItems.Count == _listBox.Items.Count ? true : null;
        }
      }
    }

    private void ListBox_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      // The inner ListBox has its own ScrollViewer that would take the wheel event, so it is
      // re-raised on the outer PART_ItemsScrollViewer.
      var originalSource = sender as ListBox;
      if (originalSource == null)
        return;

      var virtualScrollViewer = originalSource.FindVisualChild<ScrollViewer>();
      if (virtualScrollViewer == null)
        return;

      // Create the a scroll event and scroll the outer scroll viewer
      var newMouseEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
      {
        RoutedEvent = MouseWheelEvent,
        Source = virtualScrollViewer
      };

      (GetTemplateChild("PART_ItemsScrollViewer") as ScrollViewer)?.RaiseEvent(newMouseEvent);
    }

    private void ListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      OnSelectionChanged(e);
    }

    private void ClearSelectionButton_OnClick(object sender, RoutedEventArgs e)
    {
      // The handler is meant only for a Button sender.
      if (sender is not Button)
        return;

      // Close drop-down 
      IsDropDownOpen = false;
      _listBox?.UnselectAll();
    }
  }
}
