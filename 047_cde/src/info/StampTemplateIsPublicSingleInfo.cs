/*
 * Shows a stamp template's visibility as yes or no and edits it as a nullable bool. The two
 * Convert overloads map between the enum and bool, so the editor only works with bools, and null
 * passes through both ways.
 */
namespace info;

public sealed class StampTemplateIsPublicSingleInfo : StampTemplateEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.BoolEdit, RefNullable<bool>>
{
    public StampTemplateIsPublicSingleInfo(vim.MarkerPreset mainData, vim.MarkerPreset parentData = null) : base(mainData, parentData)
    {
    }

    protected override IssueInfoData.CommonInfo BuildViewData()
    {
        // Visibility is resolved across mainData and parentData. Null gives no text and NONE mode,
        // All shows Yes, and any other value shows No.
        StampsHelperShared.GetTotalStructSingleValue(vim.Marker.Field.Visibility, (vim.MarkerPreset p) => p.Visibility, mainData, parentData, out var visibility, out var isInherited);
        string text = null;

        if (visibility != null)
        {
            text = visibility.Value == vim.Marker.VisibilityEnum.All ? aux.UserText.Yes : aux.UserText.No;
        }

        var viewMode = visibility != null ? IssueInfoData.ViewMode.NORMAL : IssueInfoData.ViewMode.NONE;
        return new IssueInfoData.CommonInfo(base.GetBaseViewData(), text, viewMode, isInherited);
    }

    protected override IssueInfoData.BoolEdit GetEditData()
    {
        StampsHelperShared.GetTotalStructSingleValue(vim.Marker.Field.Visibility, (vim.MarkerPreset p) => p.Visibility, mainData, parentData, out var visibility, out var isInherited);
        return new IssueInfoData.BoolEdit
               {
                   refvalue = Convert(visibility),
                   OnReturn = HandleEditComplete,
                   OnCancel = HandleEditCancel,
                   canSelectNone = visibility != null && !isInherited
               };
    }

    public override string GetFieldName() => "StampTemplateIsPublicSingleInfo";

    protected override void SaveChanges(RefNullable<bool> editedData)
    {
        // Example: true is saved as All, false as Watchers, and null stays null for
        // ChangeNullableVisibility.
        StampsHelperShared.ChangeNullableVisibility(mainData, Convert(editedData));
    }

    private RefNullable<vim.Marker.VisibilityEnum> Convert(RefNullable<bool> boolValue)
    {
        RefNullable<vim.Marker.VisibilityEnum> enumValue = null;

        if (boolValue != null)
        {
            enumValue = new RefNullable<vim.Marker.VisibilityEnum>(boolValue.Value ? vim.Marker.VisibilityEnum.All : vim.Marker.VisibilityEnum.Watchers);
        }

        return enumValue;
    }

    private RefNullable<bool> Convert(RefNullable<vim.Marker.VisibilityEnum> enumValue)
    {
        RefNullable<bool> boolValue = null;

        if (enumValue != null)
        {
            // Every value other than All maps to false, and saving false writes Watchers.
            boolValue = new RefNullable<bool>(enumValue.Value == vim.Marker.VisibilityEnum.All);
        }

        return boolValue;
    }
}
