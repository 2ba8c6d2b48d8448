/*
 * Displays and edits a stamp template's color. GetColor resolves it across mainData and
 * parentData, and the chosen RefNullable is saved to mainData.
 */
namespace info;

public sealed class StampTemplateColorSingleEditableInfo : StampTemplateEditInfoField<IssueInfoData.ColorInfo, IssueInfoData.ColorEdit, RefNullable<vim.ColorTypeEnum>>
{
    public StampTemplateColorSingleEditableInfo(vim.MarkerPreset mainData, vim.MarkerPreset parentData = null) : base(mainData, parentData)
    {
    }

    protected override IssueInfoData.ColorInfo BuildViewData()
    {
        // GetColor also reports whether the value is inherited, and the view carries that flag
        // along.
        var enumNullable = StampsHelperShared.GetColor(mainData, parentData, out var isInherited);
        return new IssueInfoData.ColorInfo
               {
                   valueEnum = enumNullable,
                   isInherited = isInherited,
                   IsMultiple = false,
                   baseData = base.GetBaseViewData()
               };
    }

    protected override IssueInfoData.ColorEdit GetEditData()
    {
        var enumNullable = StampsHelperShared.GetColor(mainData, parentData, out var isInherited);
        return new IssueInfoData.ColorEdit
               {
                   toSelect = enumNullable,
                   canSelectNone = !isInherited && enumNullable != null,
                   OnReturn = HandleEditComplete,
                   OnCancel = HandleEditCancel
               };
    }

    public override string GetFieldName() => "StampTemplateColorSingleEditableInfo";

    protected override void SaveChanges(RefNullable<vim.ColorTypeEnum> editedData)
    {
        // editedData may be null when none was chosen, and it is passed on as is.
        StampsHelperShared.ChangeStampColor(mainData, editedData);
    }
}
