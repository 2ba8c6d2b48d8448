/*
 * Holds the set of items chosen during a multi-item operation and leaves it to subclasses to
 * decide which items can be selected and what committing means. Callers toggle items through
 * SetItemSelection and query the set, then call Commit, which runs the subclass's ApplyChanges on
 * the current selection.
 */
using System.Collections.Generic;
using System.Linq;
using aux;

namespace cde.multioperations {
    public abstract class BaseMultiOperationContext {

        protected HashSet<BaseMultiOperationItem> selectedItems;

        protected BaseMultiOperationContext() {
            selectedItems = new HashSet<BaseMultiOperationItem>();
        }

        public abstract bool IsItemSelectable(BaseMultiOperationItem item);

        public abstract bool IsItemInteractable(BaseMultiOperationItem item);

        /// <summary>
        /// Returns true for deselecting an item that was in the set, or for selecting a selectable
        /// item, even one already present, because HashSet.Add ignores duplicates. Deselecting an
        /// absent item or selecting a non-selectable one returns false and leaves the set
        /// unchanged.
        /// </summary>
        public virtual bool SetItemSelection(BaseMultiOperationItem item, bool needsToBeSelected) {
            bool isSelected = false;
            if (!needsToBeSelected && selectedItems.Remove(item)) {
                isSelected = true;
            } else if (IsItemSelectable(item) && needsToBeSelected) {
                selectedItems.Add(item);
                isSelected = true;
            }
            return isSelected;
        }

        public virtual bool IsItemSelected(BaseMultiOperationItem item) {
            return selectedItems.Contains(item);
        }

        public virtual bool CheckSelectionIsEmpty() {
            return !selectedItems.Any();
        }

        public virtual string GetCurrentSelectionText() {
            return string.Format(UserText.XSelectedFormat, selectedItems.Count);
        }

        public virtual void OnBeforeAbort() { }

        protected abstract void ApplyChanges();

        public void Commit() {
            ApplyChanges();
        }

        public abstract string OperationDescription { get; }

        public abstract MultiOperationType MultiOperationType { get; }

        public abstract bool IsAffectCDEItemFlags { get; }
    }
}
