/*
 * Shows a checkable, filterable list of strings and reports the user's choice back to the caller.
 * Init must be called first: it stores the caller's lists and callback, creates one UIItem per
 * entry, marks the preselected ones, and binds the list through a default view that filters and
 * sorts by FullName. While the result callback is null, every handler returns early. OK and Cancel
 * invoke the callback and then reset the dialog. OK rewrites the caller's selected list in place.
 * In single-choice mode, picking a row checks only that row and confirms at once, and toggling on
 * mouse-up is disabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using static ralveto.Project;


namespace BribeRo
{
    public partial class MarkersDialogWatchers : ContentControl
    {
        /// <summary>
        /// One row per entry. IsSelected raises change notification so bound controls update when
        /// code changes it, as clear and single-choice selection do.
        /// </summary>
        public class UIItem : INotifyPropertyChanged
        {
            #region INotifyPropertyChanged

            public event PropertyChangedEventHandler PropertyChanged;

            public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            #endregion

            bool isSelected = false;
            /// <summary>
            /// Notifies only on an actual change, so setting the same value again raises no event.
            /// </summary>
            public bool IsSelected { get { return isSelected; } set { if (isSelected != value) { isSelected = value; NotifyPropertyChanged(); } } }
            public string Title { get; set; }

            ClashesWindow wnd { get { return App.THIS.clashesWindow; } }

            /// <summary>
            /// Computed on each read from the clashes window using Title, not cached. Sorting and
            /// filtering both read it.
            /// </summary>
            public string FullName { get { return wnd.markersTeamFullName(Title); } }

            public UIItem THIS { get { return this; } }


            public UIItem(string title)
            {
                Title = title;
            }

        }

        /// <summary>
        /// The same collection instance is reused across sessions. doClose empties it, and init
        /// appends to it.
        /// </summary>
        ObservableCollection<UIItem> items = new ObservableCollection<UIItem>();
        List<string>? all;
        List<string>? selected;
        bool onlyOne;
        /// <summary>
        /// Non-null only between init and doClose, and every handler uses it as the "dialog is
        /// active" flag.
        /// </summary>
        Action<bool>? result;


        public MarkersDialogWatchers()
        {
            InitializeComponent();
        }

        private void opDialogCancel()
        {
            cancel_Click(null, null);
        }
        /// <summary>
        /// Nulls result before clearing the rows, so any selection change raised by emptying the
        /// list hits the handlers' null guard instead of confirming.
        /// </summary>
        private void doClose()
        {
            all = null;
            selected = null;
            result = null;
            items.Clear();
        }

        /// <summary>
        /// The restore button is always hidden. Clear is offered only when several entries may be
        /// checked.
        /// </summary>
        public void Init(List<string> all, List<string> selected, bool onlyOne, Action<bool> result, bool sort = true)
        {
            restore.Visibility = System.Windows.Visibility.Collapsed;
            if (onlyOne)
                clear.Visibility = System.Windows.Visibility.Collapsed;
            else
                clear.Visibility = System.Windows.Visibility.Visible;

            init(all, selected, onlyOne, result, sort);
        }

        /// <summary>
        /// Rows are appended to items, so the previous session must have ended through doClose, or
        /// its rows stay in the list.
        /// </summary>
        private void init(List<string> all, List<string> selected, bool onlyOne, Action<bool> result, bool sort = true)
        {
            this.all = all;
            this.selected = selected;
            this.onlyOne = onlyOne;
            this.result = result;

            var all_selected = new Dictionary<string, UIItem>();
            foreach (var one in all)
            {
                var item = new UIItem(one);
                items.Add(item);
                // Dictionary.Add throws ArgumentException when all contains the same string twice.
                all_selected.Add(one, item);
            }
            // Entries of selected that are missing from all are ignored.
            foreach (var one in selected)
            {
                if (all_selected.ContainsKey(one))
                    all_selected[one].IsSelected = true;
            }

            lstItems.ItemsSource = items;
            // The default view belongs to the collection, so its filter and sort persist while the
            // same items instance is bound.
            var view = CollectionViewSource.GetDefaultView(lstItems.ItemsSource) as ListCollectionView;
            view.Filter = this.lstItems_Filter;

            if (sort)
            {
                view.SortDescriptions.Add(new SortDescription("FullName", ListSortDirection.Ascending));
            }
            else
            {
                // Drops a sort description left on the shared view by an earlier Init with sort
                // enabled.
                view.SortDescriptions.Clear();
            }
        }

        /// <summary>
        /// Maps team members to their EMail values, keeping team order.
        /// </summary>
        private List<string> makeAll(List<TeamUser> team)
        {
            var all = new List<string>(team.Count);
            foreach (var one in team)
                all.Add(one.EMail);
            return all;
        }

        /// <summary>
        /// Keeps a row when the filter text is empty, or when FullName contains it as a
        /// case-insensitive substring. For example, "ann" keeps "Joanna Smith".
        /// </summary>
        private bool lstItems_Filter(object _item)
        {
            if (!(_item is UIItem item))
                return false;
            var text = lstItems_TitleFilter.Text;
            if (!string.IsNullOrEmpty(text) && item.FullName.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) < 0)
                return false;

            return true;
        }

        /// <summary>
        /// Refresh re-runs lstItems_Filter on every row.
        /// </summary>
        private void lstItems_TitleFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (result == null)
                return;
            if (lstItems.ItemsSource != null)
                CollectionViewSource.GetDefaultView(lstItems.ItemsSource).Refresh();
        }

        private void lstItems_TitleFilter_remove_Click(object sender, RoutedEventArgs e)
        {
            if (result == null)
                return;
            lstItems_TitleFilter.Text = null;
            if (lstItems.ItemsSource != null)
                CollectionViewSource.GetDefaultView(lstItems.ItemsSource).Refresh();
        }

        /// <summary>
        /// Behaves exactly like OK.
        /// </summary>
        private void restore_Click(object sender, RoutedEventArgs e)
        {
            if (result == null)
                return;

            ok_Click(null, null);
        }

        private void clear_Click(object sender, RoutedEventArgs e)
        {
            if (result == null)
                return;

            if (result == null)
                return;

            // Iterates items rather than the view, so rows hidden by the filter are unchecked too.
            foreach (var item in items)
                item.IsSelected = false;
        }

        /// <summary>
        /// Reports false and leaves the caller's selected list untouched.
        /// </summary>
        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            if (result == null)
                return;

            result(false);

            doClose();
        }

        /// <summary>
        /// Titles are added in the order of all, not the sorted view, and rows hidden by the filter
        /// still count. The callback runs before doClose, while the fields are still set.
        /// </summary>
        private void ok_Click(object sender, RoutedEventArgs e)
        {
            if (result == null)
                return;

            selected.Clear();
            foreach (var item in items)
                if (item.IsSelected)
                    selected.Add(item.Title);

            result(true);

            doClose();
        }

        /// <summary>
        /// In multi-choice mode, a left-button release toggles the check of the list's current
        /// item.
        /// </summary>
        private void border_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (result == null)
                return;

            if (onlyOne)
                return;

            if (e.ChangedButton == MouseButton.Left)
            {
                var item = lstItems.SelectedItem as UIItem;
                if (item != null)
                    item.IsSelected = !item.IsSelected;
            }
        }

        /// <summary>
        /// If SelectedItem is null, every row is unchecked and OK still fires, so the selection
        /// comes back empty.
        /// </summary>
        private void lstItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (result == null)
                return;

            if (!onlyOne || all == null || selected == null)
                return;

            var item = lstItems.SelectedItem as UIItem;
            foreach (var one in items)
                one.IsSelected = (one == item);

            ok_Click(null, null);
        }
    }
}
