/*
 * Reads the marker's stamp color for both the display and the edit selection, and writes the
 * chosen color back through ChangeStampColor once the edit completes.
 */
namespace info;

/// <summary>
/// Editable color of the stamp on one issue, guarded by the ChangeStampColor operation.
/// </summary>
public sealed class StampInstanceColorSingleEditableInfo : SingleIssueEditInfoField<IssueInfoData.ColorInfo, IssueInfoData.ColorEdit, RefNullable<vim.ColorTypeEnum>>
{
    /// <summary>
    /// StampColor is the watched field, so a reported change to it refreshes this view.
    /// </summary>
    public StampInstanceColorSingleEditableInfo(MarkerComponent issue) : base(issue, vim.Marker.Field.StampColor, vim.Marker.OP.ChangeStampColor)
    {
    }

    protected override IssueInfoData.ColorInfo BuildViewData()
    {
        // The color is never shown as inherited or as one of several values, because it belongs to
        // a single issue.
        return new IssueInfoData.ColorInfo
               {
                   valueEnum = new RefNullable<vim.ColorTypeEnum>(StampsHelperShared.GetStampEnumColor(marker)),
                   isInherited = false,
                   IsMultiple = false,
                   baseData = GetBaseViewData()
               };
    }

    protected override IssueInfoData.ColorEdit GetEditData()
    {
        return new IssueInfoData.ColorEdit()
               {
                   toSelect = new RefNullable<vim.ColorTypeEnum>(StampsHelperShared.GetStampEnumColor(marker)),
                   canSelectNone = false,
                   OnReturn = HandleEditComplete,
                   OnCancel = HandleEditCancel
               };
    }

    public override string GetFieldName() => aux.UserText.Color;

    protected override void ApplyChanges(RefNullable<vim.ColorTypeEnum> editedData)
    {
        // A null result changes nothing. A non-null result writes its Value.
        if (editedData != null)
        {
            MarkersHelperShared.ChangeStampColor(marker, editedData.Value, true);
        }
    }
}
