/*
 * Displays and edits a stamp template's abbreviation. The same IStampExistsChecker is passed both
 * to the editor and to ChangeABR when the result is saved.
 */
namespace info;

public sealed class StampTemplateAbrSingleEditableInfo : StampTemplateEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.StampTemplateAbrEdit, string>
{
    private readonly IStampExistsChecker stampExistsChecker;

    public StampTemplateAbrSingleEditableInfo(vim.MarkerPreset mainData, vim.MarkerPreset parentData, IStampExistsChecker stampExistsChecker) : base(mainData, parentData)
    {
        this.stampExistsChecker = stampExistsChecker;
    }

    protected override IssueInfoData.CommonInfo BuildViewData()
    {
        // Only mainData is read, so the shown abbreviation is never inherited. A null value shows
        // as empty.
        var text = mainData.StampAbbr ?? string.Empty;
        return new IssueInfoData.CommonInfo(base.GetBaseViewData(), text, false, false);
    }

    protected override IssueInfoData.StampTemplateAbrEdit GetEditData()
    {
        return new IssueInfoData.StampTemplateAbrEdit
               {
                   title = mainData.StampAbbr ?? string.Empty,
                   OnReturn = HandleEditComplete,
                   OnCancel = HandleEditCancel,
                   stampExistsChecker = this.stampExistsChecker,
                   colorEnum = StampsHelperShared.GetColorOrDefault(mainData, parentData)
               };
    }
    
    public override string GetFieldName() => "StampTemplateAbrSingleEditableInfo";

    protected override void SaveChanges(string editedData)
    {
        // The edited string and the checker go straight to ChangeABR.
        StampsHelperShared.ChangeABR(mainData, editedData, stampExistsChecker);
    }
}
