/*
 * A checklist popup for picking strings, with text filtering, optional adding of new entries and
 * an optional intersection/union choice. Init must run first: it wraps each string of the caller's
 * list in a UIItem, checks those found in the selected list, and installs the filter and optional
 * sort on the default view. Every handler returns early while result is null, so the control does
 * nothing before Init and after DoClose. OK rewrites the caller's selected list in place, and
 * adding appends to the caller's all list. The callback then receives whether OK was pressed and
 * the current bcross value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace BribeRo
{
    /// <summary>
    /// Interaction logic for MarkersDialogTags.xaml
    /// </summary>
    public partial class MarkersDialogTags : ContentControl
    {
        /// <summary>
        /// Raises PropertyChanged only when IsSelected actually changes, so bound check boxes
        /// follow changes made in code.
        /// </summary>
        public class UIItem : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            bool isSelected;
            public bool IsSelected
            {
                get { return isSelected; }
                set
                {
                    if (isSelected != value)
                    {
                        isSelected = value;
                        NotifyPropertyChanged();
                    }
                }
            }
            public string Title { get; set; }

            public UIItem THIS { get { return this; } }
            public UIItem(string title) { Title = title; }
        }

        List<string> all = null;
        List<string> selected = null;
        bool enableAdd = false;
        ObservableCollection<UIItem> items = new ObservableCollection<UIItem>();

        /// <summary>
        /// Null hides the intersection/union choice; true means intersection and false means union,
        /// as set by the radio button handlers.
        /// </summary>
        bool? bcross = null;

        /// <summary>
        /// Callback receiving whether OK was pressed and the final bcross value. It also acts as
        /// the open flag checked by every handler.
        /// </summary>
        Action<bool, bool?> result = null;

        public MarkersDialogTags()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clearing items and result leaves the control inert until the next Init; enableAdd and
        /// bcross are kept.
        /// </summary>
        void DoClose()
        {
            all = null;
            selected = null;
            result = null;

            items.Clear();
        }

        /// <summary>
        /// Set while Init checks the radio buttons, so their Checked handlers do not overwrite
        /// bcross during setup.
        /// </summary>
        bool ignore_Checked = false;

        public void Init(List<string> all, List<string> selected, bool? bcross, bool enableAdd, Action<bool, bool?> result, bool sort = true)
        {
            this.all = all;
            this.selected = selected;
            this.enableAdd = enableAdd;
            this.result = result;
            this.bcross = bcross;

            if (enableAdd == false)
                add.Visibility = Visibility.Hidden;

            Dictionary<string, UIItem> allDic = new Dictionary<string, UIItem>();

            // allDic.Add throws on a repeated string, so all must hold distinct titles.
            foreach (var s in this.all)
            {
                UIItem item = new UIItem(s);
                items.Add(item);
                allDic.Add(s, item);
            }

            // Selected strings that are not in all are ignored here. Because ok_Click rebuilds
            // selected only from items, they are dropped on OK.
            foreach (var s in selected)
            {
                if (allDic.ContainsKey(s))
                {
                    allDic[s].IsSelected = true;
                }
            }

            lstItems.ItemsSource = items;

            // Filter and sort act on the view only. items keeps insertion order, so the list
            // rebuilt on OK follows the order of all plus added entries.
            ListCollectionView cv = CollectionViewSource.GetDefaultView(lstItems.ItemsSource) as ListCollectionView;
            cv.Filter = lstItems_Filter;
            if (sort)
                cv.SortDescriptions.Add(new SortDescription("Title", ListSortDirection.Ascending));
            else
                cv.SortDescriptions.Clear();

            if (bcross.HasValue == true)
            {
                crossItems.Visibility = Visibility.Visible;
                // The guard must wrap both assignments, because checking either radio button fires
                // its Checked handler.
                ignore_Checked = true;
                intersection.IsChecked = bcross.Value;
                union.IsChecked = !bcross.Value;
                ignore_Checked = false;
            }
            else
            {
                crossItems.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// Case-insensitive substring match; for example, the filter "ab" keeps "Tab". An empty
        /// filter keeps every item.
        /// </summary>
        bool lstItems_Filter(object _item)
        {
            UIItem item = _item as UIItem;
            if (item == null)
                return false;
            
            string filter = lstItems_TitleFilter.Text;
            if (!string.IsNullOrEmpty(filter))
                if (item.Title.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) < 0)
                    return false;
            
            return true;
        }
        /// <summary>
        /// The view does not re-run its filter by itself, so each text change forces a Refresh.
        /// </summary>
        void lstItems_TitleFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (result == null)
                return;
            
            if (lstItems.ItemsSource != null)
                CollectionViewSource.GetDefaultView(lstItems.ItemsSource).Refresh();
        }
        void lstItems_TitleFilter_remove_Click(object sender, RoutedEventArgs e)
        {
            if (result == null)
                return;
            
            lstItems_TitleFilter.Text = null;
            if (lstItems.ItemsSource != null)
                CollectionViewSource.GetDefaultView(lstItems.ItemsSource).Refresh();
        }
        /// <summary>
        /// An existing title that matches the filter exactly and case-sensitively is only checked,
        /// and the filter text stays. Otherwise, a new checked item is added to both items and the
        /// caller's all list, and the filter is cleared. For example, "Roof" creates a new entry
        /// even when "roof" exists, because the filter itself ignores case.
        /// </summary>
        void add_Click(object sender, RoutedEventArgs e)
        {
            if (result == null)
                return;
            
            string filter = lstItems_TitleFilter.Text;
            if (!string.IsNullOrEmpty(filter))
            {
                foreach (var i in items)
                {
                    if (filter.Equals(i.Title))
                    {
                        i.IsSelected = true;
                        return;
                    }
                }
                UIItem ui = new UIItem(filter);
                 ui.IsSelected = true;
                items.Add(ui);
                all.Add(filter);
                lstItems_TitleFilter.Text = null;
            }
        }
        /// <summary>
        /// Unchecks every item, including those hidden by the current filter.
        /// </summary>
        void clear_Click(object sender, RoutedEventArgs e)
        {
            if (result == null)
                return;
            
            foreach (var item in items)
                item.IsSelected = false;
        }
        /// <summary>
        /// Leaves selected untouched but still passes bcross, which the radio buttons may have
        /// changed.
        /// </summary>
        void cancel_Click(object sender, RoutedEventArgs e)
        {
            if (result == null)
                return;
            
            result(false, bcross);
            DoClose();
        }

        void ok_Click(object sender, RoutedEventArgs e)
        {
            if (result == null)
                return;
            
            // Clears and refills the caller's own list instance rather than returning a new one.
            selected.Clear();
            foreach (var item in items)
            {
                if (item.IsSelected == true)
                    selected.Add(item.Title);
            }
            result(true, bcross);
            DoClose();
        }

        /// <summary>
        /// A left click toggles the check of the row that the list currently has selected, so
        /// clicking a row flips its box.
        /// </summary>
        void border_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (result == null)
                return;
            
            if (e.ChangedButton == MouseButton.Left)
            {
                var item = lstItems.SelectedItem as UIItem;
                if (item != null)
                {
                    item.IsSelected = !item.IsSelected;
                }
            }
        }
        void lstItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (result == null)
                return;
        }

        private void intersection_Checked(object sender, RoutedEventArgs e)
        {
            if (ignore_Checked)
                return;
            bcross = true;
        }

        private void union_Checked(object sender, RoutedEventArgs e)
        {
            if (ignore_Checked)
                return;
            bcross = false;
        }
    }
}
