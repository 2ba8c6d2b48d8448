/*
 * Table cell for a document's date. Refresh shows the date display and passes it the date type,
 * text and error caption, while RefreshAsEmpty hides it, as the date column does for nodes without
 * a sheet.
 */
using ui6.tableView;
using ui7;
using UnityEngine;

namespace documents.v2
{
    public class FieldDocumentDate : TableViewRowFieldBaseMono
    {
        [SerializeField] private SheetDateDisplay dateDisplay;

        public void Refresh(SheetsHelper.CompleteDateInfoType type, string regularText, string errorCaption)
        {
            dateDisplay.gameObject.SetActive(true);
            dateDisplay.Display(type, regularText, errorCaption);
        }

        public void RefreshAsEmpty()
        {
            dateDisplay.gameObject.SetActive(false);
        }
    }
}
