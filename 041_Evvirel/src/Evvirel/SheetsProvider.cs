/*
 * Supplies sheet selection for export, seeding the tree with sheets chosen before.
 */
using System.Collections.Generic;
using SharedGui.Cads.Sheets;
using SharedGui.Cads.Sheets.Components;
using SharedGui.Cads.Sheets.Infrastructure;

namespace Evvirel
{
    public class SheetsProvider : BaseSheetsProvider
    {
        public SheetsProvider(SheetContainer sheetContainer, vim.ExportParams exportParams, vim.HostApp.Id hostId) : base(sheetContainer, exportParams, hostId)
        {
            // Runs after the base constructor, so the previous selection from exportParams is
            // applied once sheetContainer is set.
            InitTreeSelection(exportParams);
        }

        protected override List<string> GetPrevSelected(vim.ExportParams exportParams)
        {
            var prevSelected = new List<string>();

            // When string_sheets is null an empty list is returned; otherwise every int_sheets
            // entry is added as a string.
            if (exportParams.string_sheets != null)
            {
                foreach (var i in exportParams.int_sheets)
                {
                    prevSelected.Add(i.ToString());
                }
            }

            return prevSelected;
        }
    }
}
