/*
 * Holds a table's current sort column and direction, raising OnChanged only when one of them
 * actually changes.
 */
using System;

namespace ui6.tableView
{
    public class SortInfo<COLUMN> where COLUMN : ColumnPresenterBase
    {
        public COLUMN SortedByColumn { get; private set; }
        public bool SortedAsc { get; private set; }
        /// <summary>
        /// Enabled is a plain field, and changing it raises no event.
        /// </summary>
        public bool Enabled;

        public event Action OnChanged;

        public void SetInfo(COLUMN column, bool sortedAsc)
        {
            if(SortedByColumn == column && SortedAsc == sortedAsc)
            {
                return;
            }

            SortedByColumn = column;
            SortedAsc = sortedAsc;

            OnChanged?.Invoke();
        }

        /// <summary>
        /// Clearing means no column with ascending direction; it raises OnChanged unless that is
        /// already the state.
        /// </summary>
        public void Clear()
        {
            SetInfo(null, true);
        }
    }
}
