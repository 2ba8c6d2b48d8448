/*
 * Adds an edit workflow on top of BaseInfoField. HandleEdit takes data from GetEditData and opens
 * the attached editor; the edit then ends through HandleEditComplete or HandleEditCancel, and both
 * hide the editor and rebuild the view data. IsEditViewOpen is the shared state that
 * GetBaseViewData copies into the view, so each of these steps ends with RefreshData. AttachEditor
 * has to run before HandleEdit.
 */
using UnityEngine;

namespace info
{
    public abstract class BaseEditInfoField<TData, TEditData, TEditResult> : BaseInfoField<TData>, IEditInfoField<TEditData>
    {
        protected bool IsEditViewOpen = false;

        protected IFieldEditorController<TEditData> Editor;

        protected abstract TEditData GetEditData();

        protected abstract void SaveChanges(TEditResult editedData);

        protected abstract bool ShowSelectionBackground();

        protected abstract bool HasChangeAccess();

        public void AttachEditor(IFieldEditorController<TEditData> editor)
        {
            this.Editor = editor;
        }

        /// <summary>
        /// Without an attached editor this only logs an error: nothing opens and IsEditViewOpen
        /// stays false.
        /// </summary>
        protected void HandleEdit(RectTransform sourceTransform)
        {
            if (Editor == null)
            {
                Debug.LogError("Field " + GetType().FullName + " can't be edited due editor was not assigned!");
                return;
            }

            TEditData editData = GetEditData();
            Editor.OpenEdit(GetFieldName(), editData, sourceTransform);

            IsEditViewOpen = true;

            // Rebuilds the view data so the view now reads isEditingNow as true.
            RefreshData();
        }

        protected virtual WarningButtonClickDelegate CheckForWarnings()
        {
            return null;
        }

        protected virtual bool EditButtonInteractable()
        {
            return HasChangeAccess();
        }

        /// <summary>
        /// The editor is hidden and IsEditViewOpen is cleared before SaveChanges runs. The single
        /// RefreshData afterwards then builds view data that shows the saved value and the closed
        /// state together.
        /// </summary>
        protected virtual void HandleEditComplete(TEditResult editedData)
        {
            ProcessEditFinished();
            SaveChanges(editedData);
            RefreshData();
        }

        protected void HandleEditCancel()
        {
            ProcessEditFinished();
            RefreshData();
        }

        private void ProcessEditFinished()
        {
            IsEditViewOpen = false;
            Editor.Hide();
        }
        
        /// <summary>
        /// The values are read once, when this is called, so a later change to access or editing
        /// state only reaches the view after the view data is rebuilt.
        /// </summary>
        protected IssueInfoData.BaseView GetBaseViewData()
        {
            return new IssueInfoData.BaseView()
            {
                EditHandler = this.HandleEdit,
                isEditable = this.EditButtonInteractable(),
                showSelectionBackground = this.ShowSelectionBackground(),
                isEditingNow = this.IsEditViewOpen,
                warningClickHandler = this.CheckForWarnings()
            };
        }
    }
}
