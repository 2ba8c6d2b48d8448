/*
 * Displays and edits a stamp template's custom issue type, and flags a stored type name that no
 * longer resolves. GetWarningCaption returns the name when it matches no known type or only a
 * hidden one. BuildViewData shows that name as the warning caption, and CheckForWarnings returns a
 * click action that opens a popup offering to reset the type to none.
 */
namespace info;

public sealed class StampTemplateCustomTypeSingleInfo : StampTemplateEditInfoField<IssueInfoData.CustomType, IssueInfoData.TypeEdit, string>
{
    private const string notFoundTypeWarningCaptionKey = "IssueTracker.IssueType.NotFoundWarningPopupCaption";

    public StampTemplateCustomTypeSingleInfo(vim.MarkerPreset mainData, vim.MarkerPreset parentData = null) : base(mainData, parentData)
    {
    }

    protected override IssueInfoData.CustomType BuildViewData()
    {
        // The displayed name may be inherited, but the warning checks only mainData's own
        // CustomType.
        var nameValue = StampsHelperShared.GetCustomTypeName(mainData, parentData, out var isInherited);
        var baseView = base.GetBaseViewData();
        baseView.warningCaption = GetWarningCaption(mainData.CustomType);

        return new IssueInfoData.CustomType
               {
                   baseData = baseView,
                   customTypeName = nameValue,
                   isInherited = isInherited
               };
    }

    protected override IssueInfoData.TypeEdit GetEditData()
    {
        // Called only for its isInherited output; the returned name is discarded.
        StampsHelperShared.GetCustomTypeName(mainData, parentData, out var isInherited);
        return new IssueInfoData.TypeEdit
               {
                   canSelectNone = !isInherited && !string.IsNullOrEmpty(mainData.CustomType),
                   OnReturn = HandleEditComplete,
                   OnCancel = HandleEditCancel
               };
    }

    public override string GetFieldName() => "StampTemplateCustomTypeSingleInfo";

    protected override void SaveChanges(string editedData)
    {
        StampsHelperShared.ChangeNullableCustomType(mainData, editedData, true);
    }

    /// <summary>
    /// Returns null when the stored type resolves and is visible, so there is nothing to warn
    /// about.
    /// </summary>
    protected override WarningButtonClickDelegate CheckForWarnings()
    {
        var typeName = mainData.CustomType;

        if (!HasWarning(typeName))
        {
            return null;
        }

        return () =>
               {
                   var title = aux.UserText.WarningTitle;
                   // The localized caption format gets the unresolved type name inserted.
                   var message = StringExtensions.FormatString(notFoundTypeWarningCaptionKey.LocalizeString(), typeName);
                   var okText = "IssueTracker.IssueType.ResetType.Button".LocalizeString();
                   var cancelText = aux.UserText.OK;

                   // The reset button clears mainData's type to null. The other button, labeled
                   // OK, does nothing.
                   aux.SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(title,
                                                                              message,
                                                                              okText,
                                                                              () => { StampsHelperShared.ChangeNullableCustomType(mainData, null, true); },
                                                                              cancelText,
                                                                              () => {});
               };
    }

    private static bool HasWarning(string typeName) => GetWarningCaption(typeName) != null;

    /// <summary>
    /// Example: a name with no matching type returns the name, a visible match returns null, and
    /// null or empty input returns null.
    /// </summary>
    private static string GetWarningCaption(string typeName)
    {
        if (!string.IsNullOrEmpty(typeName))
        {
            var type = CustomStatusHelper.GetCustomTypeByName(typeName);

            if (type == null || !CustomStatusHelper.IsTypeVisible(type.Value))
            {
                return typeName;
            }
        }

        return null;
    }
}
