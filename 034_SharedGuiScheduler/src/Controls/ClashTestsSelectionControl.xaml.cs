using SharedGui.Extensions;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.ViewModels;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using vim.AppOp;
using Timer = System.Timers.Timer;

#nullable enable
namespace SharedGui.Scheduler.Controls
{
  using CustomControls = global::SharedGui.CustomControls;
  public class ClashTestsSelectionControl : UserControl, IComponentConnector, IStyleConnector
  {
    private readonly Timer _delayTimer = new Timer(300.0);
    internal CustomControls.SearchBox SearchBox;
    internal CustomControls.DataGrid ClashTestsTable;
    private readonly CollectionViewSource? _collectionViewSource;
    internal CustomControls.CheckBox SelectAllCheckBox;
    private bool _contentLoaded;

    public ClashTestsSelectionControl()
    {
      this.InitializeComponent();
      this._collectionViewSource = this.FindResource((object) "ClashDetectionItemsSource") as CollectionViewSource;
      this.ClashTestsTable.Loaded += new RoutedEventHandler(this.ClashTestsTable_OnLoaded);
      this.DataContextChanged += (DependencyPropertyChangedEventHandler) ((_, _) => this._collectionViewSource?.View?.Refresh());
    }

    private ClashTestsSelectionViewModel? ViewModel => this.DataContext as ClashTestsSelectionViewModel;

    private void UpdateSelectAllState()
    {
      List<ClashTestsSelectionItem>? list = this._collectionViewSource?.View?.OfType<ClashTestsSelectionItem>().ToList<ClashTestsSelectionItem>();
      if (list == null || !list.Any<ClashTestsSelectionItem>())
      {
        this.SelectAllCheckBox.IsChecked = new bool?(false);
      }
      else
      {
        bool? nullable;
        if (list.All<ClashTestsSelectionItem>((Func<ClashTestsSelectionItem, bool>) (i => i.IsSelected)))
          nullable = new bool?(true);
        else
          nullable = list.Any<ClashTestsSelectionItem>((Func<ClashTestsSelectionItem, bool>) (i => i.IsSelected)) ? new bool?() : new bool?(false);
        if (this.SelectAllCheckBox.IsChecked != nullable)
          this.SelectAllCheckBox.IsChecked = nullable;
      }
    }

    private void DataGrid_CheckBoxSelectAll_OnClick(object sender, RoutedEventArgs e)
    {
      CheckBox? checkBox = sender as CheckBox;
      if (checkBox == null || this._collectionViewSource?.View == null)
        return;
      this.ClashTestsTable.SelectionChanged -= new SelectionChangedEventHandler(this.ClashTestsTable_OnSelectionChanged);
      bool isChecked = checkBox.IsChecked.GetValueOrDefault();
      foreach (ClashTestsSelectionItem testsSelectionItem in this._collectionViewSource.View.OfType<ClashTestsSelectionItem>().ToList<ClashTestsSelectionItem>())
        testsSelectionItem.IsSelected = isChecked;
      if (isChecked)
        this.ClashTestsTable.SelectAll();
      else
        this.ClashTestsTable.UnselectAll();
      this.ClashTestsTable.SelectionChanged += new SelectionChangedEventHandler(this.ClashTestsTable_OnSelectionChanged);
    }

    private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
      if (this._delayTimer.Enabled)
      {
        this._delayTimer.Stop();
        this._delayTimer.Elapsed -= new ElapsedEventHandler(this.DelayTimer_OnElapsed);
      }
      this._delayTimer.Elapsed += new ElapsedEventHandler(this.DelayTimer_OnElapsed);
      this._delayTimer.Start();
    }

    private async void DelayTimer_OnElapsed(object? o, ElapsedEventArgs elapsedEventArgs)
    {
      this._delayTimer.Stop();
      this._delayTimer.Elapsed -= new ElapsedEventHandler(this.DelayTimer_OnElapsed);
      await AsyncUtil.SynchronizationContextUI;
      this.ClashTestsTable.LayoutUpdated += new EventHandler(this.ClashTestsTable_OnLayoutUpdated);
      this.ClashTestsTable.SelectionChanged -= new SelectionChangedEventHandler(this.ClashTestsTable_OnSelectionChanged);
      this._collectionViewSource?.View?.Refresh();
      this.ClashTestsTable.SelectionChanged += new SelectionChangedEventHandler(this.ClashTestsTable_OnSelectionChanged);
    }

    private void ClashDetectionItemsSource_OnFilter(object sender, FilterEventArgs e)
    {
      if (!(e.Item is ClashTestsSelectionItem clashTestsSelectionItem))
        return;
      e.Accepted = clashTestsSelectionItem.Name.Contains(this.SearchBox.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private void ClashTestsTable_OnLoaded(object sender, RoutedEventArgs e)
    {
      if (this.ViewModel == null)
        return;
      ItemContainerGenerator itemContainerGenerator = this.ClashTestsTable.ItemContainerGenerator;
      foreach (ClashTestsSelectionItem testsSelectionItem in this.ViewModel.Items)
      {
        if (itemContainerGenerator.ContainerFromItem((object) testsSelectionItem) is DataGridRow dataGridRow)
          dataGridRow.IsSelected = testsSelectionItem.IsSelected;
      }
      this.ClashTestsTable.SelectionChanged += new SelectionChangedEventHandler(this.ClashTestsTable_OnSelectionChanged);
      this.UpdateSelectAllState();
    }

    private void CheckBox_OnChanged(object sender, RoutedEventArgs e)
    {
      if (!(sender is CheckBox checkBox))
        return;
      DataGridRow dataGridRow = checkBox.FindVisualParent<DataGridRow>();
      if (dataGridRow == null)
        return;
      dataGridRow.IsSelected = checkBox.IsChecked.GetValueOrDefault();
    }

    private void ClashTestsTable_OnLayoutUpdated(object? sender, EventArgs e)
    {
      this.ClashTestsTable.LayoutUpdated -= new EventHandler(this.ClashTestsTable_OnLayoutUpdated);
      this.UpdateSelectAllState();
      foreach (DataGridRow allRow in this.ClashTestsTable.GetAllRows())
      {
        if (allRow.DataContext is ClashTestsSelectionItem dataContext)
          allRow.IsSelected = dataContext.IsSelected;
      }
    }

    private void ClashTestsTable_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      foreach (ClashTestsSelectionItem testsSelectionItem in e.AddedItems.OfType<ClashTestsSelectionItem>())
        testsSelectionItem.IsSelected = true;
      foreach (ClashTestsSelectionItem testsSelectionItem in e.RemovedItems.OfType<ClashTestsSelectionItem>())
        testsSelectionItem.IsSelected = false;
      this.UpdateSelectAllState();
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.16.0")]
    public void InitializeComponent()
    {
      if (this._contentLoaded)
        return;
      this._contentLoaded = true;
      Application.LoadComponent((object) this, new Uri("/SharedGui.Scheduler;component/controls/clashtestsselectioncontrol.xaml", UriKind.Relative));
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.16.0")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void IComponentConnector.Connect(int connectionId, object target)
    {
      switch (connectionId)
      {
        case 1:
          ((CollectionViewSource) target).Filter += new FilterEventHandler(this.ClashDetectionItemsSource_OnFilter);
          break;
        case 2:
          this.SearchBox = (CustomControls.SearchBox) target;
          ((TextBoxBase) this.SearchBox).TextChanged += new TextChangedEventHandler(this.SearchBox_OnTextChanged);
          break;
        case 3:
          this.ClashTestsTable = (CustomControls.DataGrid) target;
          break;
        case 4:
          this.SelectAllCheckBox = (CustomControls.CheckBox) target;
          ((ButtonBase) this.SelectAllCheckBox).Click += new RoutedEventHandler(this.DataGrid_CheckBoxSelectAll_OnClick);
          break;
        default:
          this._contentLoaded = true;
          break;
      }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.16.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    void IStyleConnector.Connect(int connectionId, object target)
    {
      if (connectionId != 5)
        return;
      ((ToggleButton) (CustomControls.CheckBox) target).Checked += new RoutedEventHandler(this.CheckBox_OnChanged);
      ((ToggleButton) (CustomControls.CheckBox) target).Unchecked += new RoutedEventHandler(this.CheckBox_OnChanged);
    }
  }
}
