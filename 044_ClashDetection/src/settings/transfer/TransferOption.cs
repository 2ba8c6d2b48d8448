/*
 * Project data categories that can be transferred, and whether a transfer is an import or an
 * export.
 */
namespace settings.transfer
{
    public enum OptionType
    {
        /// <summary>
        /// Members take implicit values from 0, Tags, to 12, IssueWorkflows, so inserting a member
        /// shifts every later value.
        /// </summary>
        Tags,
        ClashSyncSettings,
        SharedIssueFilters,
        StampTemplates,
        Reports,
        Dashboards,
        UsersAndPermissions,
        CustomObjectProperties,
        SharedSearchSets,
        SharedAppearanceTemplates,
        SharedFavoriteProperties,
        Viewpoints,
        IssueWorkflows
    }

    public enum TransferOperation
    {
        Import,
        Export
    }
}
