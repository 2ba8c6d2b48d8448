/*
 * Remembers a sort column and direction for each column-state preset of the documents table, where
 * the preset depends on whether a folder holds subfolders, sheets, both or neither. User re-sorts
 * are saved under the current preset, switching presets reapplies the saved sort or clears it, and
 * GetComparison sorts any folder's children by the sort saved for that folder's own preset.
 */
using System;
using System.Collections.Generic;
using ui6.tableView;
using UnityEngine.Assertions;

namespace documents.v2
{
    public class SortByPresetComponent
    {
        private DocumentsTableView.ColumnStatePreset currentPreset;
        private readonly DocumentsTableView tableView;

        /// <summary>
        /// Example: hasFolders=true and hasSheets=false gives Folders; both false, as for an empty
        /// folder, gives None.
        /// </summary>
        public static DocumentsTableView.ColumnStatePreset GetNeededPreset(bool hasFolders, bool hasSheets)
        {
            if (hasFolders)
            {
                return hasSheets
                    ? DocumentsTableView.ColumnStatePreset.FoldersAndSheets
                    : DocumentsTableView.ColumnStatePreset.Folders;
            }
            
            return hasSheets
                ? DocumentsTableView.ColumnStatePreset.Sheets
                : DocumentsTableView.ColumnStatePreset.None;
        }

        /// <summary>
        /// Filled only by SaveCurrentSortInfoToPreset; a saved entry can hold a null column, which
        /// GetComparison treats as no ordering.
        /// </summary>
        private readonly Dictionary<DocumentsTableView.ColumnStatePreset, (ColumnPresenterBase<DocumentNode, DocumentNodeView> column, bool asc)> map
            = new Dictionary<DocumentsTableView.ColumnStatePreset, (ColumnPresenterBase<DocumentNode, DocumentNodeView>, bool)>();


        public SortByPresetComponent(DocumentsTableView tableView)
        {
            this.tableView = tableView;
        }

        public Comparison<DocumentNode> GetComparison(DocumentFolderNode folder)
        {
            (bool hasFolders, bool hasSheets) = GetChildrenTypes();

            var preset = GetNeededPreset(hasFolders, hasSheets);
            
            // Null means the caller should leave the children in their existing order.
            if (!map.TryGetValue(preset, out var sortInfo))
                return null;

            if (sortInfo.column == null)
                return null;
            
            // The lambda captures a copy of the tuple, so later saves into map don't change an
            // already returned comparison.
            return (x,y) => sortInfo.column.Compare(x, y, sortInfo.asc);

            (bool hasFolders, bool hasSheets) GetChildrenTypes()
            {
                bool hasFolders = false, hasSheets = false;
                
                foreach (var node in folder.Children)
                {
                    if (node.IsFolder)
                        hasFolders = true;
                    else
                        hasSheets = true;

                    if (hasFolders && hasSheets)
                        break;
                }

                return (hasFolders, hasSheets);
            }
        }

        public void ChangeCurrentPreset(DocumentsTableView.ColumnStatePreset preset)
        {
            currentPreset = preset;
            ApplyCurrentPreset();
        }

        public void OnUserChangeSorting()
        {
            SaveCurrentSortInfoToPreset();
        }

        private void ApplyCurrentPreset()
        {
            // With nothing saved, the sort is cleared so the previous preset's order does not
            // carry over.
            if (map.TryGetValue(currentPreset, out var data))
            {
                tableView.SetSortInfoAndReorder(data.column, data.asc);
            }
            else
            {
                tableView.SortInfo.Clear();
            }
        }

        private void SaveCurrentSortInfoToPreset()
        {
            var sortInfo = tableView.SortInfo;
            
            // Overwrites any earlier entry for currentPreset, which is the enum's default until
            // ChangeCurrentPreset is called.
            map[currentPreset] = (sortInfo.SortedByColumn, sortInfo.SortedAsc);
        }
    }
}
