/*
 * Lets the user pick which worksets to load, under one of four modes chosen in a combo box. The
 * constructor merges the incoming worksets by uuid into check-box rows, presets their check state
 * for the mode, and binds them to a list whose view is filtered by the search text and sorted by
 * name. Click, shift-range, select-all and mode-change handlers edit the rows' IsChecked flags,
 * and the mode handler can invert every flag. On OK, NightWorksets is rebuilt for the chosen mode
 * and WorksetsLoadType is set from the combo index; Cancel only sets IsCancel and closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using vim;

using ralveto;
using static ralveto.WorksetsHelper;

namespace SharedGui.Scheduler.Windows
{
  /// <summary>
  /// One check-box row holding a workset's name, uuid and check state as plain properties with no
  /// change notification; the window refreshes the collection view after it changes flags.
  /// </summary>
  public class Workset_ViewModel 
  {
    public Workset_ViewModel(ExportWorkset w, bool isInverse=false)
          {
            // With isInverse the row starts opposite to the workset's open flag, so an open
            // workset starts unchecked.
            this.IsChecked = isInverse ? !w.open : w.open;
            ws_name = w.name;
            ws_uuid = w.uuid;
          }
    public void ForceSet(bool isCheck) {
      this.IsChecked = isCheck;
    }
    public void Inverse() {
      this.IsChecked = !this.IsChecked;
    }

    public string    ws_name { get; set; }
    public string    ws_uuid { get; set; }
    public bool IsChecked { get; set; }
  }


  /// <summary>
  /// Логика взаимодействия для WorksetsWindow.xaml
  /// </summary>
  public partial class WorksetsWindow : Window
  {
    /// <summary>
    /// Read at click time, so a check-box click with either Shift key held becomes a range
    /// selection in HandleCheck.
    /// </summary>
    private bool ShiftPressed => Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);


    /// <summary>
    /// Keyed by uuid; the constructor skips any later workset whose uuid is already present, so the
    /// first entry with a given uuid wins.
    /// </summary>
    private Dictionary<string, ExportWorkset> from_revit = new Dictionary<string, ExportWorkset>();
    /// <summary>
    /// The default view of this collection carries the filter and sort, so indices into
    /// WorksetsList.Items follow sorted, filtered order rather than this collection's order.
    /// </summary>
    private ObservableCollection<Workset_ViewModel> ui_worksets = new ObservableCollection<Workset_ViewModel>();
    private readonly List<ExportWorkset> _worksetsFromCad = new List<ExportWorkset>();
    public List<ExportWorkset> NightWorksets { get; } = new List<ExportWorkset>();

    public WorksetsWindow(IReadOnlyCollection<ExportWorkset> nightWorksets, int worksetsLoadType, IReadOnlyCollection<ExportWorkset> worksetsFromCad)
    {
      InitializeComponent();

      SearchingBorder.Visibility = Visibility.Hidden;
      WsList.Visibility = Visibility.Hidden;

      if(worksetsFromCad != null && worksetsFromCad.Any())
      {
        _worksetsFromCad.AddRange(worksetsFromCad);
      }

      if (nightWorksets != null && nightWorksets.Any()) { 
        NightWorksets.AddRange(nightWorksets); 
      }

      // The int is cast without a range check; any value outside the named cases falls to the
      // default branch.
      WorksetsLoadType = (LoadedWorksetsType)worksetsLoadType;
      _isInversView = false;
      _lastSelectedIndex = -1;
      switch (WorksetsLoadType)
      {
        case LoadedWorksetsType.AllOpen:
          // The stored type is kept here and in the next case, and it picks the combo box index
          // below.
          WorksetsLoadType = LoadedWorksetsType.AllOpen;
          foreach (var w in _worksetsFromCad.Where(w => !from_revit.ContainsKey(w.uuid)))
          {
            from_revit.Add(w.uuid, w);
            ui_worksets.Add(new Workset_ViewModel(w));
            // In this mode every row starts checked, whatever the workset's open flag.
            ui_worksets.Last().ForceSet(true);
          }
          break;

        case LoadedWorksetsType.NoneOpen:
          WorksetsLoadType = LoadedWorksetsType.NoneOpen;

          foreach (var w in _worksetsFromCad.Where(w => !from_revit.ContainsKey(w.uuid)))
          {
            from_revit.Add(w.uuid, w);
            // In this mode each row keeps the check state taken from the workset's open flag.
            ui_worksets.Add(new Workset_ViewModel(w));
          }
          break;

        case LoadedWorksetsType.CurrentOpen:
        case LoadedWorksetsType.CurrentClosed:
          // The list is marked inverted only for CurrentClosed, yet no flag is flipped here, so
          // the later call to OnDropDown_workset_loadedType leaves the flags as set.
          _isInversView = (WorksetsLoadType == LoadedWorksetsType.CurrentClosed);

          foreach (var w in _worksetsFromCad.Where(w => !from_revit.ContainsKey(w.uuid)))
          {
            from_revit.Add(w.uuid, w);
            bool was_found = false;
            // A row is checked when its uuid appears in NightWorksets and unchecked otherwise,
            // ignoring the open flag; with NightWorksets holding A and B, rows A, B and C start
            // checked, checked and unchecked.
            if (NightWorksets.Any(nw => nw.uuid == w.uuid))
            {
              ui_worksets.Add(new Workset_ViewModel(w));
              ui_worksets.Last().ForceSet(true);
              was_found = true;
            }
            if(!was_found)
            {
              ui_worksets.Add(new Workset_ViewModel(w));
              ui_worksets.Last().ForceSet(false);
            }
          }
          break;

        default:
          // The value is stored as AllOpen, but unlike the AllOpen branch the rows keep their open
          // flag.
          WorksetsLoadType = LoadedWorksetsType.AllOpen;
          foreach (var w in _worksetsFromCad.Where(w => !from_revit.ContainsKey(w.uuid)))
          {
            from_revit.Add(w.uuid, w);
            ui_worksets.Add(new Workset_ViewModel(w));
          }
          break;
      }

      WorksetsList.ItemsSource = ui_worksets;

      // The combo index and the enum value are used interchangeably here and in the handlers, so
      // the combo items must follow the enum's order.
      WorksetLoadedType.SelectedIndex = (int)WorksetsLoadType;
      // Called directly to apply the mode's panel visibility and view filter once at start.
      OnDropDown_workset_loadedType(WorksetLoadedType, EventArgs.Empty);

      // The filter and sort are attached only when the default view is a ListCollectionView.
      var lcv = CollectionViewSource.GetDefaultView(WorksetsList.ItemsSource) as ListCollectionView;
      if (lcv == null)
        return;
      lcv.Filter = VisibilityFilter;
      lcv.CustomSort = new WorksetSorter();
    }

    public LoadedWorksetsType WorksetsLoadType { get; private set; }

    public bool IsCancel { get; private set; }

    private void cancel_Click(object sender, RoutedEventArgs e)
    {
      this.IsCancel = true;
      this.Close();
    }
    private bool _isInversView = false;
    private int _lastSelectedIndex = -1;

    // Обработчик для CheckBox
    private void HandleCheck(object sender, RoutedEventArgs e)
    {
      // A null sender, as passed from the filter and mode handlers, skips the click logic and only
      // recomputes the select-all box.
      if (sender is CheckBox checkBox) {
        bool isChecked = checkBox.IsChecked.Value;

        int currentIndex = -1;
        // Finds the clicked row by name in the view's current order, so the first visible row with
        // that name is taken; the index stays -1 when none matches.
        for (int i = 0; i < WorksetsList.Items.Count; i++) {
          if (((Workset_ViewModel)WorksetsList.Items[i]).ws_name == ((TextBlock)checkBox.Content).Text)
          {
            currentIndex = i;
            break;
          }
        }

        // shift is pressed
        if (ShiftPressed)
        {
          // Example: a last click at 5 and this click at 2 give rows 2 to 5 inclusive, all set to
          // this click's state; nothing happens when either index is -1 or both are equal.
          int start = _lastSelectedIndex < currentIndex? _lastSelectedIndex: currentIndex;
          int end   = _lastSelectedIndex > currentIndex? _lastSelectedIndex: currentIndex;
          if (start != end && start != -1)
          {
            for(int i = start; i <= end; ++i)
              ((Workset_ViewModel)WorksetsList.Items[i]).IsChecked = isChecked;

            VisibilityFilterUpdate();
          }
        }

        // Сохраняем текущий индекс для следующих кликов
        _lastSelectedIndex = currentIndex;
      }
      // The select-all box shows checked only when every visible row is checked, and an empty view
      // counts as all checked.
      bool all_state = true;
      foreach(Workset_ViewModel ws in WorksetsList.Items)
      {
        all_state &= ws.IsChecked;
      }
      // The handlers are detached while IsChecked is set so that this update does not run the
      // select-all toggle over the rows.
      CheckBoxSelectAll.Unchecked -= OnSelectAll_UnChecked;
      CheckBoxSelectAll.Checked   -= OnSelectAll_Checked;
      CheckBoxSelectAll.IsChecked = all_state;
      CheckBoxSelectAll.Checked   += OnSelectAll_Checked;
      CheckBoxSelectAll.Unchecked += OnSelectAll_UnChecked;
    }
    private void VisibilityFilterUpdate()
    {
      if (WorksetsList?.ItemsSource != null) {
        var collectionView = CollectionViewSource.GetDefaultView(WorksetsList.ItemsSource);
        collectionView?.Refresh();
      }
    }

    private bool VisibilityFilter(object item)
    {
      Workset_ViewModel work = item as Workset_ViewModel;
      if (work == null)
        return false;

      // Поиск
      string filter = TextFilter.Text;
      // An empty filter keeps every row, and a row with an empty name is kept under any filter;
      // otherwise the name must contain the text, ignoring case, so "arc" keeps "Architecture".
      if (!string.IsNullOrEmpty(filter) &&
          !string.IsNullOrEmpty(work.ws_name) &&
          work.ws_name.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) < 0)
      {
        return false;
      }

      return true;
    }
    private void TextFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
      // The range anchor is dropped because row indices shift when the filtered set changes.
      _lastSelectedIndex = -1;
      VisibilityFilterUpdate();
      HandleCheck(null, null);
    }

    private void TextFilter_remove_Click(object sender, RoutedEventArgs e)
    {
      // Only the Unchecked handler is detached, so clearing select-all here changes no rows.
      TextFilter.Text = "";
      CheckBoxSelectAll.Unchecked -= OnSelectAll_UnChecked;
      CheckBoxSelectAll.IsChecked = false;
      CheckBoxSelectAll.Unchecked += OnSelectAll_UnChecked;
      VisibilityFilterUpdate();
      HandleCheck(null, null);
    }

    private void Filter_CheckedUnchecked(object sender, RoutedEventArgs e)
    {
      VisibilityFilterUpdate();
    }

    private void MakeInverse()
    {
      // Flips every row, including rows hidden by the search filter.
      foreach(var WS in this.ui_worksets)
        WS.Inverse();
    }

    /// <summary>
    /// Sender must be the mode combo box; the constructor passes it directly.
    /// </summary>
    private void OnDropDown_workset_loadedType(object sender, EventArgs a) {
      ComboBox combo_box = sender as ComboBox;
      var WorksetsListView = CollectionViewSource.GetDefaultView(WorksetsList.ItemsSource);
      switch ((LoadedWorksetsType)combo_box.SelectedIndex)
      {
        case LoadedWorksetsType.AllOpen:
          // The two whole-set modes undo any inversion first and hide the search panel and the
          // list.
          if(_isInversView)
            MakeInverse();
          _isInversView = false;
          SearchingBorder.Visibility = Visibility.Hidden;
          WsList.Visibility = Visibility.Hidden;
          break;

        case LoadedWorksetsType.NoneOpen:
          if(_isInversView)
            MakeInverse();
          _isInversView = false;
          SearchingBorder.Visibility = Visibility.Hidden;
          WsList.Visibility = Visibility.Hidden;
          break;
          
        case LoadedWorksetsType.CurrentOpen:
        {
          if(_isInversView)
            MakeInverse();
          _isInversView = false;
          var wsv = CollectionViewSource.GetDefaultView(WorksetsList.ItemsSource) as ListCollectionView;
          wsv.Filter = VisibilityFilter;
          SearchingBorder.Visibility = Visibility.Visible;
          WsList.Visibility = Visibility.Visible;

          HandleCheck(null, null);
          wsv.Refresh();
          break;
        }

        case LoadedWorksetsType.CurrentClosed:
        {
          // Entering CurrentClosed flips all flags once and marks the list inverted, and leaving
          // it for any other mode flips them back.
          if (!_isInversView)
            MakeInverse();
          _isInversView = true;
          var wsv = CollectionViewSource.GetDefaultView(WorksetsList.ItemsSource) as ListCollectionView;
          wsv.Filter = VisibilityFilter;

          SearchingBorder.Visibility = Visibility.Visible;
          WsList.Visibility = Visibility.Visible;

          HandleCheck(null, null);
          wsv.Refresh();
          break;
        }
      }
    }
    private void ok_Click(object sender, RoutedEventArgs e)
    {
      LoadedWorksetsType inTime = (LoadedWorksetsType)WorksetLoadedType.SelectedIndex;

      switch (inTime)
      {
        case LoadedWorksetsType.NoneOpen:
        {
          this.NightWorksets.Clear();
          // For this mode the result comes from the worksets' own open flags, not from the rows.
          this.NightWorksets.AddRange(_worksetsFromCad.Where(w => w.open));
          break;
        }
          
        case LoadedWorksetsType.AllOpen:
        {
          this.NightWorksets.Clear();
          foreach (var w in _worksetsFromCad)
          {
            // The open flag is set on the workset objects passed in, not on copies.
            w.open = true;
            this.NightWorksets.Add(w);
          }
          break;
        }

        case LoadedWorksetsType.CurrentOpen:
        case LoadedWorksetsType.CurrentClosed:
        {
          NightWorksets.Clear();
          // Clearing the search text and refreshing first makes Items hold every row, not only the
          // filtered ones.
          TextFilter.Text = "";
          VisibilityFilterUpdate();
          // Checked rows become new ExportWorkset objects that carry only name and uuid.
          NightWorksets.AddRange(WorksetsList.Items.OfType<Workset_ViewModel>().Where(w => w.IsChecked).Select(w => new ExportWorkset() { name = w.ws_name, uuid = w.ws_uuid }));
          break;
        }
      }
      WorksetsLoadType = (LoadedWorksetsType)WorksetLoadedType.SelectedIndex;
      this.Close();
    }

    /// <summary>
    /// Toggles only the visible rows: when all are checked they are unchecked, otherwise they are
    /// all checked, and rows hidden by the filter keep their state.
    /// </summary>
    private void OnSelectAll_Checked(object sender, RoutedEventArgs e)
    {
      var view = CollectionViewSource.GetDefaultView(WorksetsList.ItemsSource);
      if (view != null)
      {
        bool all_checked = true;
        foreach (var item in view)
        {
          if(!((Workset_ViewModel)item).IsChecked)
          {            
            all_checked = false;
            break;
          }
        }
        if(all_checked)
        {
          foreach (var item in view)
          {
            ((Workset_ViewModel)item).IsChecked = false;
          }
        }
        else
        {
          foreach (var item in view)
          {
            ((Workset_ViewModel)item).IsChecked = true;
          }
        }
        view.Refresh();
      }
    }
    /// <summary>
    /// Unchecks the visible rows only when every one of them is checked; otherwise the rows are
    /// left as they are.
    /// </summary>
    private void OnSelectAll_UnChecked(object sender, RoutedEventArgs e)
    {
      var view = CollectionViewSource.GetDefaultView(WorksetsList.ItemsSource);
      if (view != null)
      {
        bool all_checked = true;
        foreach (var item in view)
        {
          if(!((Workset_ViewModel)item).IsChecked)
          {            
            all_checked = false;
            break;
          }
        }
        if(all_checked)
        {
          foreach (var item in view)
          {
            ((Workset_ViewModel)item).IsChecked = false;
          }
        }


        view.Refresh();
      }
    }

    /// <summary>
    /// Orders rows by name with culture-sensitive string.Compare, where a null name sorts before
    /// any other.
    /// </summary>
    private class WorksetSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            Workset_ViewModel ws1 = x as Workset_ViewModel;
            Workset_ViewModel ws2 = y as Workset_ViewModel;
            return string.Compare(ws1.ws_name, ws2.ws_name);
        }
    }
  }

}
