/*
 * Row field whose Caption reads and writes its Text component directly.
 */
using UnityEngine;

namespace ui6.tableView
{
    public class FieldCaption : TableViewRowFieldBaseMono
    {
        [SerializeField] UnityEngine.UI.Text text;
        public string Caption { get { return text.text; } set { text.text = value; } }
    }
}
