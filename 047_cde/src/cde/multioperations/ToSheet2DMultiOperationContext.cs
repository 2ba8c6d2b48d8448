/*
 * Defines the 2D-sheet operation for the controller: it decides which items may be picked and, on
 * commit, starts a ToSheet2DProcess on the selection through the platform runner.
 */
using System.Collections.Generic;
using aux;
using vim;
using static ralveto.CDE.Asite;
using ralveto;

namespace cde.multioperations
{
    public class ToSheet2DMultiOperationContext : BaseMultiOperationContext
    {
        public override string OperationDescription => UserText.ToSheet2DCDEMultiOpDescription;
        public override MultiOperationType MultiOperationType => MultiOperationType.To2D;
        public override bool IsAffectCDEItemFlags => true;

        private ralveto.Project.Sheet targetSheet;
        private List<string> targetPath;

        public ToSheet2DMultiOperationContext(ralveto.Project.Sheet targetSheet, List<string> targetPath)
        {
            this.targetSheet = targetSheet;
            this.targetPath = targetPath;
        }

        /// <summary>
        /// Selectable only when the item is a file, not yet flagged Has2DSheet, and its name passes
        /// CdeHelper.IsEmbeddedSheet; folders are never selectable.
        /// </summary>
        public override bool IsItemSelectable(BaseMultiOperationItem item)
        {
            return !item.IsFolder
                && !item.IsConvertedToSheet
                && CdeHelper.IsEmbeddedSheet(item.Name);
        }

        /// <summary>
        /// Every item stays interactable, folders included, even when it cannot be selected.
        /// </summary>
        public override bool IsItemInteractable(BaseMultiOperationItem item)
        {
            return true;
        }

        /// <summary>
        /// The process takes the selected set as it is; downloading and page checks happen inside
        /// the process, not here.
        /// </summary>
        protected override void ApplyChanges()
        {
            var process = new ToSheet2DProcess(selectedItems, targetSheet, targetPath);
            SingletonShared<IPlatformSpecific>.Instance.CDE_RunProgressSheetsTo2D(process);
        }
    }
}
