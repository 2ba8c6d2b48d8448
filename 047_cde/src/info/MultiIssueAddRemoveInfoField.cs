/*
 * Base for multi-issue fields that are edited as separate add and remove lists. Clicking add or
 * remove gets edit data from the subclass and opens the attached editor, so AttachEditor must be
 * called first. Completing an edit stores the result in addedValues or removedValues, while
 * cancelling only closes the editor. Pending values reach each issue through ApplyTo and
 * InnerApply. Each refresh rebuilds the view, including a warning handler when changes are
 * pending.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;

namespace info
{
    public abstract class MultiIssueAddRemoveInfoField<TEditData, TEditResult> : BaseInfoField<IssueInfoData.MultiAddRemoveList>,
        IEditInfoField<TEditData>,
        IRespondToIssueFieldChange,
        IMultiInfoField,
        IMultiEditIssueOpenDataHandler
    {
        /// <summary>
        /// These are the pending values. An item never stays in both lists, because saving one list
        /// strips matching items from the other.
        /// </summary>
        protected readonly List<TEditResult> addedValues = new();
        protected readonly List<TEditResult> removedValues = new();
        protected readonly IssuesHolder issues;
        protected bool isInherited;
        protected readonly bool applyImmediately;
        private readonly Marker.Field field;

        protected bool isExpanded;
        protected bool isAddViewOpen;
        protected bool isRemoveViewOpen;
        private readonly IIssueFieldAccessChecker accessChecker;
        /// <summary>
        /// Set during Init by casting the subclass's GetApplyOrder value.
        /// </summary>
        public int ApplyOrder { get; private set; }
        private IFieldEditorController<TEditData> editor;
        private readonly IIssueWarningsExporter exporter;

        protected MultiIssueAddRemoveInfoField(IssuesHolder issues, Marker.Field field, Marker.OP operation, IIssueWarningsExporter exporter)
        {
            this.exporter = exporter;
            this.issues = issues;
            this.field = field;
            // Access is checked over the whole issue holder for the given operation, together with
            // the runtime flag for change operations.
            accessChecker = new IssueMultipleInfoAccessChecker(issues, RuntimePropertiesShared.Instance.IsChangeOperationsEnabled, operation);
            // List updates trigger a refresh, so the view follows changes to the selected issues.
            issues.OnListUpdated += Issues_OnListUpdated;
            Init();
        }

        /// <summary>
        /// Overridden so that ApplyOrder is set right after the base Init. The constructor calls it
        /// last, after every field is assigned.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            ApplyOrder = (int)GetApplyOrder();
        }

        public void AttachEditor(IFieldEditorController<TEditData> editor)
        {
            this.editor = editor;
        }

        public override bool HasData => issues.list.Count != 0;

        protected IssueInfoData.BaseView GetBaseData(string warningCaption = null)
        {
            return new IssueInfoData.BaseView
            {
                warningCaption = warningCaption,
                warningClickHandler = CheckForWarnings(),
            };
        }

        protected void HandleExpandClick()
        {
            isExpanded = !isExpanded;
            RefreshData();
        }

        protected void HandleAddClick(RectTransform sourceTransform)
        {
            TEditData editData = GetAddEditData();
            editor.OpenEdit(GetFieldName(), editData, sourceTransform);
            // The flags are set after OpenEdit and before RefreshData, so the rebuilt view shows
            // which editor is open; opening add clears the remove state.
            isAddViewOpen = true;
            isRemoveViewOpen = false;
            RefreshData();
        }

        protected void HandleRemoveClick(RectTransform sourceTransform)
        {
            TEditData editData = GetRemoveEditData();
            editor.OpenEdit(GetFieldName(), editData, sourceTransform);
            isAddViewOpen = false;
            isRemoveViewOpen = true;
            RefreshData();
        }

        protected virtual void HandleAddEditComplete(List<TEditResult> editedData)
        {
            ProcessEditFinished();
            SaveAddChanges(editedData);
            RefreshData();
        }

        protected virtual void HandleRemoveEditComplete(List<TEditResult> editedData)
        {
            ProcessEditFinished();
            SaveRemoveChanges(editedData);
            RefreshData();
        }

        protected void HandleEditCancel()
        {
            ProcessEditFinished();
            RefreshData();
        }

        /// <summary>
        /// Replaces the pending add list rather than merging into it. For example, with adds [A]
        /// and removes [B,C], an add result of [C,D] leaves adds [C,D] and removes [B]. A null
        /// result just empties the adds.
        /// </summary>
        private void SaveAddChanges(List<TEditResult> editedData)
        {
            addedValues.Clear();
            if (editedData != null)
            {
                addedValues.AddRange(editedData);
                RemoveSameData(removedValues, editedData);
            }
        }

        private void SaveRemoveChanges(List<TEditResult> editedData)
        {
            removedValues.Clear();
            if (editedData != null)
            {
                removedValues.AddRange(editedData);
                RemoveSameData(addedValues, editedData);
            }
        }

        /// <summary>
        /// Walks target backwards so that RemoveAt does not shift items still to be visited. Each
        /// target item is removed at its first IsSameData match.
        /// </summary>
        protected void RemoveSameData(List<TEditResult> target, List<TEditResult> toRemove)
        {
            int targetCount = target.Count;
            int count = toRemove.Count;
            for (int i = targetCount - 1; i >= 0; i--)
            {
                for (int j = 0; j < count; j++)
                {
                    if (IsSameData(target[i], toRemove[j]))
                    {
                        target.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        private void ProcessEditFinished()
        {
            isAddViewOpen = false;
            isRemoveViewOpen = false;
            // Uses the attached editor, just as opening an edit does.
            editor.Hide();
        }

        void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
        {
            if (MarkersHelperShared.IssuesHaveChange(issues.list, field, changes))
            {
                RefreshData();
            }
        }

        private void Issues_OnListUpdated()
        {
            RefreshData();
        }

        /// <summary>
        /// With no pending add or remove values there is no warning handler. Otherwise the helper
        /// judges each issue with CanApplyChangesTo and builds the message with FormWarnings.
        /// </summary>
        private WarningButtonClickDelegate CheckForWarnings()
        {
            if (!HasChanges)
            {
                return null;
            }

            return MarkersHelperShared.TryCreateWarningClickDelegate(issues.list, exporter, CanApplyChangesTo, FormWarnings);
        }

        private string FormWarnings(List<MarkerComponent> nonEditableIssues, List<MarkerComponent> totalIssues)
        {
            return MarkersHelperShared.FormWarningMessageForNonEditableIssues(nonEditableIssues.Count, totalIssues.Count);
        }

        public bool HasChanges => addedValues.Any() || removedValues.Any();

        protected bool HasChangeAccess()
        {
            return accessChecker.HasAccess();
        }

        public virtual bool IssueHasField(MarkerComponent issue)
        {
            return true;
        }

        public void ApplyTo(MarkerComponent issue)
        {
            // Calls InnerApply with no CanApplyChangesTo check at this level.
            InnerApply(issue);
        }

        public void ClearChanges()
        {
            addedValues.Clear();
            removedValues.Clear();
        }

        public virtual bool CanApplyChangesTo(MarkerComponent issue)
        {
            // An issue without access still passes if changes are pending and the subclass reports
            // the changed value as the same as that issue's old one.
            return accessChecker.HasAccess(issue) || (HasChanges && ChangedValueIsSameAsOld(issue));
        }

        protected abstract TEditData GetAddEditData();
        protected abstract TEditData GetRemoveEditData();
        protected abstract bool IsSameData(TEditResult dataElement, TEditResult other);
        protected abstract void InnerApply(MarkerComponent issue);
        protected abstract InfoFieldsApplyOrder GetApplyOrder();
        public abstract void SaveDataToContainer(MultiEditIssuesOpenData dataContainer);
        public abstract void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer);
        protected abstract bool ChangedValueIsSameAsOld(MarkerComponent issue);
    }
}
