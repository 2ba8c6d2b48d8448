/*
 * Shows and edits the assignee of a stamp template. The value may be set on mainData itself or be
 * inherited from parentData.
 */
namespace info;

public sealed class StampTemplateAssigneeSingleEditableInfo : StampTemplateEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit, UserSelectableData>
{
    public StampTemplateAssigneeSingleEditableInfo(vim.MarkerPreset mainData, vim.MarkerPreset parentData = null) : base(mainData, parentData)
    {
    }

    protected override IssueInfoData.CommonInfo BuildViewData()
    {
        // GetTotalClassSingleValue resolves Assigned across mainData and parentData and reports
        // whether the value was inherited. A null value switches the view to NONE mode.
        StampsHelperShared.GetTotalClassSingleValue(vim.Marker.Field.Assigned, (vim.MarkerPreset p) => p.Assigned, mainData, parentData, out var value, out var isInherited);
        var viewMode = value != null ? IssueInfoData.ViewMode.NORMAL : IssueInfoData.ViewMode.NONE;
        return new IssueInfoData.CommonInfo(base.GetBaseViewData(), value, viewMode, isInherited);
    }
    
    protected override IssueInfoData.SelectUserEdit GetEditData()
    {
        StampsHelperShared.GetTotalClassSingleValue(vim.Marker.Field.Assigned, (vim.MarkerPreset p) => p.Assigned, mainData, parentData, out var assigned, out var isInherited);
        // The selectable users come from the account service and are rebuilt on each edit.
        var selectables = UserSelectableData.GetListFromAccountService();

        var toSelect = UserSelectableData.TryFindOrAddInCollection(assigned, selectables);
        // Clearing is offered only when mainData has its own non-empty assignee. An inherited
        // assignee gives false.
        return new IssueInfoData.SelectUserEdit(selectables, !isInherited && !string.IsNullOrEmpty(assigned), toSelect, HandleEditComplete, HandleEditCancel, false);
    }

    public override string GetFieldName() => "StampTemplateAssigneeSingleEditableInfo";

    protected override void SaveChanges(UserSelectableData editedData)
    {
        // A null selection passes a null email on to ChangeNullableAssignee.
        var email = editedData?.Email;
        StampsHelperShared.ChangeNullableAssignee(mainData, email, true);
    }
}
