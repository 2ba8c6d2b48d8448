/*
 * Base for editable fields bound to one issue. It keeps the component, its marker data and the
 * field flags it watches, and reloads its data when a reported change touches those flags. Saving
 * goes to the subclass's ApplyChanges.
 */
using System.Collections.Generic;

namespace info;

public abstract class SingleIssueEditInfoField<TData, TEditData, TEditResult> : SingleEditInfoField<TData, TEditData, TEditResult>, IRespondToIssueFieldChange
{
    protected readonly MarkerComponent issue;
    protected readonly vim.Marker marker;
    private readonly vim.Marker.Field field;

    protected abstract void ApplyChanges(TEditResult editedData);

    /// <summary>
    /// This overload builds the access checker from the issue's marker and the given operation. The
    /// other overload takes a ready-made checker.
    /// </summary>
    protected SingleIssueEditInfoField(MarkerComponent issue, vim.Marker.Field field, vim.Marker.OP operation) : base(new IssueInfoAccessChecker(issue.data, operation))
    {
        this.issue = issue;
        this.marker = issue.data;
        this.field = field;
        // Init runs last, after issue, marker and field are all set.
        Init();
    }

    protected SingleIssueEditInfoField(MarkerComponent issue, vim.Marker.Field field, IAccessChecker accessChecker) : base(accessChecker)
    {
        this.issue = issue;
        this.marker = issue.data;
        this.field = field;
        Init();
    }

    public override bool HasData => true;

    void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
    {
        // The watched mask ORs FieldStampHiddenInt into the field's own flags, so changes matching
        // either one trigger RefreshData.
        if (MarkersHelperShared.IssueHasChange(issue, field | (vim.Marker.Field)vim.Marker.FieldStampHiddenInt, changes))
        {
            RefreshData();
        }
    }

    protected override bool ShowSelectionBackground() => false;

    protected override void SaveChanges(TEditResult editedData)
    {
        // Saving passes the edit result to ApplyChanges unchanged.
        ApplyChanges(editedData);
    }
}
