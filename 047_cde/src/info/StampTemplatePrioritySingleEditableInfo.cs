/*
 * Shows and edits a stamp template's priority. GetTotalStructSingleValue resolves it across
 * mainData and parentData, and the result is saved to mainData as a nullable enum.
 */
namespace info;

public sealed class StampTemplatePrioritySingleEditableInfo : StampTemplateEditInfoField<IssueInfoData.Priority, IssueInfoData.PriorityEdit, RefNullable<vim.Marker.PriorityEnum>>
{
    public StampTemplatePrioritySingleEditableInfo(vim.MarkerPreset mainData, vim.MarkerPreset parentData = null) : base(mainData, parentData)
    {
    }

    protected override IssueInfoData.Priority BuildViewData()
    {
        // The static lambda picks Priority from each preset. isInherited tells the view whether
        // the resolved value is inherited.
        StampsHelperShared.GetTotalStructSingleValue(vim.Marker.Field.Priority, static (vim.MarkerPreset p) => p.Priority, mainData, parentData, out var priority, out var isInherited);
        return new IssueInfoData.Priority
               {
                   priorityEnum = priority,
                   isInherited = isInherited,
                   IsMultiple = false,
                   baseData = base.GetBaseViewData()
               };
    }

    protected override IssueInfoData.PriorityEdit GetEditData()
    {
        StampsHelperShared.GetTotalStructSingleValue(vim.Marker.Field.Priority, static (vim.MarkerPreset p) => p.Priority, mainData, parentData, out var priority, out var isInherited);
        return new IssueInfoData.PriorityEdit
               {
                   toSelect = priority,
                   canSelectNone = !isInherited && priority != null,
                   OnReturn = HandleEditComplete,
                   OnCancel = HandleEditCancel
               };
    }

    public override string GetFieldName() => "StampTemplatePrioritySingleEditableInfo";

    protected override void SaveChanges(RefNullable<vim.Marker.PriorityEnum> editedData)
    {
        // A null result is passed through to ChangeNullablePriority as is.
        StampsHelperShared.ChangeNullablePriority(mainData, editedData);
    }
}
