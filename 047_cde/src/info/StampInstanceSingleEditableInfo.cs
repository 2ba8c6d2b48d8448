/*
 * Combined stamp field for one issue. It displays the abbreviation, the color and the clash flag,
 * lets the user pick a stamp from the service list, and writes the picked abbreviation plus its
 * color when the pick has one.
 */
namespace info;

public sealed class StampInstanceSingleEditableInfo : SingleIssueEditInfoField<IssueInfoData.StampInfo, IssueInfoData.SelectStampEdit, StampSelectableData>
{
    /// <summary>
    /// Watching both flags means a change to either the abbreviation or the color refreshes this
    /// field.
    /// </summary>
    private const vim.Marker.Field Field = vim.Marker.Field.StampAbbr | vim.Marker.Field.StampColor;

    /// <summary>
    /// Access is checked against the ChangeStampAbbr operation only.
    /// </summary>
    private const vim.Marker.OP AccessOperation = vim.Marker.OP.ChangeStampAbbr;

    public StampInstanceSingleEditableInfo(MarkerComponent issue) : base(issue, Field, AccessOperation)
    {
    }

    public override string GetFieldName() => aux.UserText.Filters_Stamp;

    protected override IssueInfoData.StampInfo BuildViewData()
    {
        return new IssueInfoData.StampInfo
               {
                   baseData = GetBaseViewData(),
                   Abr = StampsHelperShared.GetABR(marker),
                   Color = StampsHelperShared.GetStampEnumColor(marker),
                   IsClash = MarkersHelperShared.IsClash(marker)
               };
    }

    protected override IssueInfoData.SelectStampEdit GetEditData()
    {
        var stampList = StampSelectableData.GetListFromService();
        // If the current abbreviation is not in the list, a placeholder is appended so it stays
        // selectable.
        var toSelect = StampSelectableData.TryFindOrAddInCollection(issue.data, stampList);
        return new IssueInfoData.SelectStampEdit(stampList, false, toSelect, HandleEditComplete, HandleEditCancel);
    }

    protected override void ApplyChanges(StampSelectableData editedData)
    {
        if (editedData != null)
        {
            // The abbreviation is always written first, and the color only afterwards.
            MarkersHelperShared.ChangeStampABR(issue.data, editedData.Abr, true);

            // Placeholders from CreateMissing have no Color, so picking one changes only the
            // abbreviation.
            if (editedData.Color.HasValue)
            {
                MarkersHelperShared.ChangeStampColor(issue.data, editedData.Color.Value, true);
            }
        }
    }
}
