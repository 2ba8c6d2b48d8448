/*
 * Table row views give a parent Transform per column position, and each row field can be
 * positioned, sized, shown and reparented.
 */
using UnityEngine;

namespace ui6.tableView
{
    public interface ITableViewRowView
    {
        Transform GetFieldParent(ColumnPresenterBase.ColumnPositions columnPos);
    }

    public interface ITableViewRowField
    {
        void SetPosition(float x);
        void SetWidth(float w);
        void SetIsVisible(bool value);
        
        void SetParent(Transform parent);
    }
}
