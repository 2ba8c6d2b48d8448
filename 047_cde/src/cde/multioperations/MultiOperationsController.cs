/*
 * Holds the single active multi-item operation and exposes it to the UI: the Start methods install
 * a new context, the selection queries forward to it, and commit or abort end it. With no
 * operation active, every query returns a neutral answer such as false, empty text or an empty
 * selection. Every change of the active context, ending it included, raises
 * OnCurrentOperationChanged.
 */
using System;
using System.Collections.Generic;
using aux;
using ralveto;
using static ralveto.CDE.Asite;
using issue;

namespace cde.multioperations
{
    public class MultiOperationsController : IMultiOperationDataProvider, IMultiOperationsAPI
    {
        public MultiOperationType CurrentOperationType
            => currentOperation == null ? MultiOperationType.None : currentOperation.MultiOperationType;

        public bool CurrentOperationAffectsCDEItemFlags
            => currentOperation == null ? false : currentOperation.IsAffectCDEItemFlags;
        
        public event Action OnCurrentOperationChanged;

        private BaseMultiOperationContext currentOperation;

        /// <summary>
        /// Commit runs before the context is cleared, so it still sees the selection; listeners are
        /// notified only afterwards and then read None.
        /// </summary>
        public void TryCommitCurrentOperation()
        {
            if (currentOperation != null)
            {
                currentOperation.Commit();
                SetCurrentOperation(null);
            }
        }
        /// <summary>
        /// The context gets OnBeforeAbort before it is dropped; Commit is not called on this path.
        /// </summary>
        public void TryAbortCurrentOperation()
        {
            if (currentOperation != null)
            {
                currentOperation.OnBeforeAbort();
                SetCurrentOperation(null);
            }
        }
        /// <summary>
        /// Starting an operation replaces any active one directly, without calling Commit or
        /// OnBeforeAbort on the old context.
        /// </summary>
        public void StartAttachOperation(Action<List<VimCdeLinkData>> onAttach, Action onAbort)
        {
            SetCurrentOperation(new AttachMultiOperationContext(onAttach, onAbort));
        }
        public void StartMAOOperation()
        {
            SetCurrentOperation(new MAOMultiOperationContext());
        }
        public void StartExportOperation()
        {
            SetCurrentOperation(new ExportMultiOperationContext());
        }
        /// <summary>
        /// The statistic is recorded before the context is installed, so it counts even if the
        /// operation is later aborted.
        /// </summary>
        public void StartToSheet2DOperation(vim.StatActionType stat, ralveto.Project.Sheet targetSheet, List<string> targetPath)
        {
            Statistics.AddStat(stat, null);
            SetCurrentOperation(new ToSheet2DMultiOperationContext(targetSheet, targetPath));
        }

        /// <summary>
        /// Returns false when no operation is active; otherwise the context decides and reports
        /// whether the selection change was applied.
        /// </summary>
        public bool TrySetItemSelection(BaseMultiOperationItem item, bool needsToBeSelected)
        {
            if (currentOperation == null)
                return false;
            return currentOperation.SetItemSelection(item, needsToBeSelected);
        }

        public bool IsItemSelected(BaseMultiOperationItem item)
        {
            return currentOperation == null ? false : currentOperation.IsItemSelected(item);
        }

        public bool IsItemSelectable(BaseMultiOperationItem item)
        {
            return currentOperation == null ? false : currentOperation.IsItemSelectable(item);
        }
        
        public bool IsItemInteractable(BaseMultiOperationItem item)
        {
            return currentOperation == null ? false : currentOperation.IsItemInteractable(item);
        }

        public string GetCurrentSelectionText()
        {
            return currentOperation == null ? string.Empty : currentOperation.GetCurrentSelectionText();
        }

        public string GetCurrentOperationDescriptionText()
        {
            return currentOperation == null ? string.Empty : currentOperation.OperationDescription;
        }

        /// <summary>
        /// Having no active operation counts as an empty selection.
        /// </summary>
        public bool CheckCurrentSelectionIsEmpty()
        {
            return currentOperation == null ? true : currentOperation.CheckSelectionIsEmpty();
        }

        /// <summary>
        /// The single place that changes currentOperation, so every start, commit and abort raises
        /// the change event exactly once.
        /// </summary>
        private void SetCurrentOperation(BaseMultiOperationContext newValue)
        {
            currentOperation = newValue;
            OnCurrentOperationChanged?.Invoke();
        }
    }
}
