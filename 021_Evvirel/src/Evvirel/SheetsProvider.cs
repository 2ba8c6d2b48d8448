/*
 * Builds and restores the sheet selection tree for a hierarchy of sheet containers.
 * PopulateTreeRecursive adds one leaf node per sheet, labelled "number name". CheckRecursive later
 * finds each node's sheet again by that label, and also by guid when the node has one, and ticks
 * the node when that guid was selected before.
 */
using SharedGui.Cads.Sheets.Components;
using SharedGui.Cads.Sheets.Infrastructure;
using SharedGui.Cads.Sheets.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using vim;

namespace Evvirel
{
    public class SheetsProvider : BaseSheetsProvider
    {
        protected override SSheet GetSheetByName(SheetContainer sheetCont, string name)
        {
            return GetSheetByName(sheetCont, name, null);
        }

        /// <summary>
        /// Depth-first search: a container's own sheets are checked before any child container, so
        /// the first match in that order wins; returns null when none match. A null guid matches on
        /// the label alone.
        /// </summary>
        private SSheet GetSheetByName(SheetContainer sheetCont, string name, string guid)
        {
            foreach (var item in sheetCont.Sheets)
            {
                if (item == null)
                    continue;
                var itemName = $"{item.number} {item.name}";
                if (itemName.Equals(name))
                {
                    if (guid != null && item.guid != guid)
                    {
                        continue;
                    }
                    return item;
                }
            }
            foreach (var item in sheetCont.Children)
            {
                if (item == null)
                    continue;
                var s = GetSheetByName(item, name, guid);
                if (s != null)
                {
                    return s;
                }
            }

            return null;
        }

        protected override void CheckRecursive(ObservableCollection<SheetNode> items, List<string> prevSelected)
        {
            if (items == null)
                return;
            foreach (var item in items)
            {
                if (item != null)
                {
                    // Children are handled before the node itself, so nested sheets are ticked
                    // even when a parent node has no sheet.
                    if (item.Children != null && item.Children.Any())
                    {
                        CheckRecursive(item.Children, prevSelected);
                    }
                    // Nodes without an SSheet pass a null guid, so two sheets with the same number
                    // and name both resolve to the first one found.
                    var s = GetSheetByName(SheetContainer, item.Text, item.SSheet?.guid);
                    if (s != null && prevSelected.Exists(x => x.Equals(s.guid)))
                    {
                        item.IsChecked = true;
                    }
                }
            }
        }

        protected override void PopulateTreeRecursive(SheetNode sheet, SheetContainer sheetCont)
        {
            CopyChildrenToSheetNode(sheet, sheetCont);
            foreach (var item in sheetCont.Sheets)
            {
                var lSheet = new SheetNode
                {
                    Text = $"{item.number} {item.name}",
                    SSheet = item,
                    IsExpanded = true
                };
                // Links the nodes both ways: the new node lists its parent and the parent lists
                // the node.
                lSheet.Parent.Add(sheet);
                sheet.Children.Add(lSheet);
            }
        }

        public SheetsProvider(SheetContainer sheetContainer, ExportParams exportParams, HostApp.Id hostId)
            : base(sheetContainer, exportParams, hostId)
        {
            InitTreeSelection(ExportParams);
        }
    }
}
