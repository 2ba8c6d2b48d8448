/*
 * Shows and edits a stamp template's deadline. The deadline is stored as an offset on the preset,
 * and GetDeadlineData turns that offset into derivative date data.
 */
namespace info;

public sealed class StampTemplateDeadlineSingleEditableInfo : StampTemplateEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.DateOffsetEdit, Date.DerivativeDateData>
{
    public StampTemplateDeadlineSingleEditableInfo(vim.MarkerPreset mainData, vim.MarkerPreset parentData = null) : base(mainData, parentData)
    {
    }

    protected override IssueInfoData.CommonInfo BuildViewData()
    {
        // The deadline is resolved across mainData and parentData. A null result gives no caption
        // and NONE mode; otherwise DateDataHelper builds the caption.
        StampsHelperShared.GetTotalClassSingleValue(vim.Marker.Field.Deadline, GetDeadlineData, mainData, parentData, out var dateText, out var isInherited);
        var dateCaption = dateText != null ? Date.DateDataHelper.GetCaption(dateText) : null;
        var viewMode = dateText != null ? IssueInfoData.ViewMode.NORMAL : IssueInfoData.ViewMode.NONE;

        return new IssueInfoData.CommonInfo(base.GetBaseViewData(), dateCaption, viewMode, isInherited);
    }

    protected override IssueInfoData.DateOffsetEdit GetEditData()
    {
        StampsHelperShared.GetTotalClassSingleValue(vim.Marker.Field.Deadline, GetDeadlineData, mainData, parentData, out var dateText, out var isInherited);
        return new IssueInfoData.DateOffsetEdit
               {
                   dateData = dateText,
                   canSelectNone = !isInherited && dateText != null,
                   OnReturn = HandleEditComplete,
                   OnCancel = HandleEditCancel
               };
    }

    /// <summary>
    /// A preset without an offset yields null instead of date data.
    /// </summary>
    private static Date.DerivativeDateData GetDeadlineData(vim.MarkerPreset preset)
    {
        var offset = preset.DeadlineOffset;
        return offset != null ? Date.DateDataHelper.GetDateData(offset) : null;
    }

    public override string GetFieldName() => "StampTemplateDeadlineSingleEditableInfo";

    protected override void SaveChanges(Date.DerivativeDateData editedData)
    {
        // The edited date data, null included, goes unchanged to ChangeStampDeadline.
        StampsHelperShared.ChangeStampDeadline(mainData, editedData);
    }
}
