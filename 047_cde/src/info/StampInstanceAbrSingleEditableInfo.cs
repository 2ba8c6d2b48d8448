/*
 * Shows and edits the stamp abbreviation of one issue. The field is refreshed on StampAbbr changes
 * and guarded by the ChangeStampAbbr operation.
 */
namespace info;

public sealed class StampInstanceAbrSingleEditableInfo : SingleIssueEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.SelectStampEdit, StampSelectableData>
{
    public StampInstanceAbrSingleEditableInfo(MarkerComponent issue) : base(issue, vim.Marker.Field.StampAbbr, vim.Marker.OP.ChangeStampAbbr)
    {

    }

    protected override IssueInfoData.CommonInfo BuildViewData()
    {
        // A null abbreviation is shown as empty text.
        var text = StampsHelperShared.GetABR(issue.data) ?? string.Empty;
        return new IssueInfoData.CommonInfo(base.GetBaseViewData(), text, IssueInfoData.ViewMode.NORMAL, false);
    }

    protected override IssueInfoData.SelectStampEdit GetEditData()
    {
        var stampList = StampSelectableData.GetListFromService();
        // The issue's current abbreviation is looked up in the fresh list. If it is missing, a
        // placeholder is appended so the editor can still preselect it.
        var toSelect = StampSelectableData.TryFindOrAddInCollection(issue.data, stampList);
        return new IssueInfoData.SelectStampEdit(stampList, false, toSelect, HandleEditComplete, HandleEditCancel);
    }

    public override string GetFieldName() => aux.UserText.Abbreviation;

    protected override void ApplyChanges(StampSelectableData editedData)
    {
        // A null result leaves the abbreviation as it was. Otherwise the chosen Abr is written.
        if (editedData != null)
        {
            MarkersHelperShared.ChangeStampABR(issue.data, editedData.Abr, true);
        }
    }
}
