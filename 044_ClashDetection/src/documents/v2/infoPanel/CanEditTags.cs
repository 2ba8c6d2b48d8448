/*
 * Publishes a bool that is true only when edit operations are enabled for the loaded project and
 * every node in the current selection has tag rights on its sheet. Init hooks permission and
 * project changes, and RefreshSheets supplies the selection. Each path recomputes its own half,
 * and Refresh combines the two halves.
 */
using System.Collections.Generic;
using aux;

namespace documents.v2.infoPanel
{
    public class CanEditTags : EventedProperty<bool>
    {
        private bool operationsEnabled;
        private bool canEditSheets;

        /// <summary>
        /// Null until RefreshSheets runs, so a permission change before that treats the selection
        /// as uneditable.
        /// </summary>
        private IReadOnlyCollection<DocumentNode> currentSelection;
        
        public void Init()
        {
            Markers2.Instance.OnPermissionsChanged += PermissionChangedHandler;
            Markers2.Instance.OnLoadedProjectChanged += _ => RefreshIsOperationEnabled();
            
            RefreshIsOperationEnabled();
        }
        
        public void RefreshSheets(IReadOnlyCollection<DocumentNode> nodes)
        {
            this.currentSelection = nodes;
            RefreshCanEditCurrentNodes();
        }
        
        private void RefreshCanEditCurrentNodes()
        {
            // Starts false for a null or empty selection. A node without a sheet or without the
            // TAG right turns it false and stops the loop.
            var canEdit = !currentSelection.IsNullOrEmptyRO();
            if (currentSelection != null)
            {
                foreach (var node in currentSelection)
                {
                    canEdit &= node != null && node.Sheet != null && SheetsHelper.HasActionRights(node.Sheet, SheetsHelper.eSheetActions.TAG);
                    if (!canEdit)
                        break;
                }
            }

            canEditSheets = canEdit;
            Refresh();
        }

        private void PermissionChangedHandler()
        {
            RefreshCanEditCurrentNodes();
            RefreshIsOperationEnabled();
        }
        
        private void RefreshIsOperationEnabled()
        {
            // The null check on Instance runs before isDisableEdit2d, so a missing project gives
            // false without that call.
            operationsEnabled = !LoadedProject.AllChangeOperationsDisabled() && (LoadedProject.Instance != null) && !LoadedProject.Instance.isDisableEdit2d();
            Refresh();
        }

        private void Refresh()
        {
            Value = operationsEnabled && canEditSheets;
        }
    }
}
