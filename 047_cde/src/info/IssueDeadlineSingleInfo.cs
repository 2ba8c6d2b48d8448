/*
 * Shows and edits a single issue's deadline, with editing governed by the edit-deadline operation
 * given to the base. The text comes from GetDeadlineString and uses the red style when IsDeadline
 * returns true. The editor opens on the local deadline with the no-date choice disabled, and a
 * confirmed date is written back through ChangeDeadline.
 */
using System;
using aux;

namespace info
{
    public sealed class IssueDeadlineSingleInfo : SingleIssueEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.DateEdit, RefNullable<DateTime>>
    {
        public IssueDeadlineSingleInfo(MarkerComponent issue) : base(issue, vim.Marker.Field.Deadline,
            vim.Marker.OP.EditDeadline)
        {

        }

        protected override IssueInfoData.CommonInfo BuildViewData()
        {
            var style = MarkersHelperShared.IsDeadline(marker)
                ? IssueInfoData.CommonInfo.Style.Red
                : IssueInfoData.CommonInfo.Style.Normal;
            string deadlineString = MarkersHelperShared.GetDeadlineString(marker.Deadline);
            // Filling base data lets the view show the edit button, whether it is enabled and
            // whether the editor is open now.
            return new IssueInfoData.CommonInfo
            {
                baseData = new IssueInfoData.BaseView
                {
                    EditHandler = HandleEdit,
                    isEditable = EditButtonInteractable(),
                    isEditingNow = IsEditViewOpen
                },
                mode = IssueInfoData.ViewMode.NORMAL,
                style = style,
                text = deadlineString,
            };
        }

        protected override IssueInfoData.DateEdit GetEditData()
        {
            return new IssueInfoData.DateEdit
            {
                OnReturn = HandleEditComplete,
                OnCancel = HandleEditCancel,
                date = MarkersHelperShared.DeadlineLocal(marker),
                canSelectNone = false
            };
        }

        public override string GetFieldName()
        {
            return UserText.Deadline;
        }

        protected override void ApplyChanges(RefNullable<DateTime> editedData)
        {
            // A null result leaves the deadline unchanged.
            if (editedData != null)
            {
                MarkersHelperShared.ChangeDeadline(marker, editedData.Value, true);
            }
        }
    }
}
