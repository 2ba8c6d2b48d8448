/*
 * Edits a stamp template's title and picks the validator by the template's kind: CheckCategoryName
 * for a category, CheckStampTypeDescription for a stamp type.
 */
namespace info;

public sealed class StampTemplateTitleSingleEditableInfo : StampTemplateEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.TitleEdit, string>
{
    private readonly bool isStampsCategory;

    /// <summary>
    /// Only mainData is passed, so parentData stays null and the title is never inherited.
    /// </summary>
    public StampTemplateTitleSingleEditableInfo(vim.MarkerPreset mainData, bool isStampsCategory) : base(mainData)
    {
        this.isStampsCategory = isStampsCategory;
    }

    protected override IssueInfoData.CommonInfo BuildViewData()
    {
        return new IssueInfoData.CommonInfo(base.GetBaseViewData(), notNullTitle, false, false);
    }

    /// <summary>
    /// A null title becomes empty for both display and editing.
    /// </summary>
    private string notNullTitle => mainData.Title ?? string.Empty;

    protected override IssueInfoData.TitleEdit GetEditData()
    {
        return new IssueInfoData.TitleEdit
               {
                   title = notNullTitle,
                   OnReturn = HandleEditComplete,
                   OnCancel = HandleEditCancel,
                   allowRestore = false,
                   ValidatorFunc = isStampsCategory
                                       ? StampsHelperShared.CheckCategoryName
                                       : StampsHelperShared.CheckStampTypeDescription
               };
    }

    public override string GetFieldName() => "StampTemplateTitleSingleEditableInfo";

    protected override void SaveChanges(string editedData)
    {
        // The edited string goes straight to ChangeTitle.
        StampsHelperShared.ChangeTitle(mainData, editedData);
    }
}
