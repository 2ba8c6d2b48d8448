using System.Collections.Generic;
using System.Collections.ObjectModel;
using SharedGui.Cads.Sheets.Components;
using SharedGui.Cads.Sheets.Infrastructure;
using SharedGui.Cads.Sheets.ViewModels;
using vim;

namespace Evvirel
{
    /// <summary>
    /// The Tekla drawings for the sheet picker; a drawing is known by its guid (Sheets.GetGuid), which
    /// export_params.string_sheets holds for the selected ones.
    /// </summary>
    public class SheetsProvider : BaseSheetsProvider
    {
        public SheetsProvider(SheetContainer sheetContainer, ExportParams exportParams, HostApp.Id hostId) : base(sheetContainer, exportParams, hostId)
        {
            InitTreeSelection(ExportParams);
        }

        protected override void CheckRecursive(ObservableCollection<SheetNode> items, List<string> prevSelected)
        {
            if (items == null) return;
            foreach (var item in items)
            {
                if (item == null) continue;
                if (item.Children != null && item.Children.Count != 0)
                    CheckRecursive(item.Children, prevSelected);
                if (item.SSheet != null && prevSelected.Contains(item.SSheet.guid))
                    item.IsChecked = true;
            }
        }
    }
}
