/*
 * DataGrid that raises BeforeSorting and AfterSorting around each sort and, between them,
 * re-announces the selection that existed before the sort as a SelectionChanged event.
 */
using System;
using System.Linq;
using System.Windows.Controls;

namespace SharedGui.CustomControls
{
    public class DataGrid : System.Windows.Controls.DataGrid
    {
        public event EventHandler BeforeSorting;
        public event EventHandler AfterSorting;
        
        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            BeforeSorting?.Invoke(this, EventArgs.Empty);
            // Copied before the base sort so the event reports the selection as it was when
            // sorting began.
            var selectedItems = SelectedItems.OfType<object>().ToList();
            base.OnSorting(eventArgs);
            RaiseEvent(new SelectionChangedEventArgs(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, Array.Empty<object>(), selectedItems));
            AfterSorting?.Invoke(this, EventArgs.Empty);
        }
    }
}
