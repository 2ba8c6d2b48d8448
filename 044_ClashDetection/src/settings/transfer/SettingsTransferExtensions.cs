/*
 * Maps each transfer OptionType to the matching right field of a TransferSettings.Responce.
 * GetRights reads that right directly from a response, and GetRightAccessor returns a delegate
 * that reads it later. GetCorrespondingAct converts a right into the request action with the same
 * numeric value. Both switches handle the same thirteen option types.
 */
using amazon.lib;
using UnityEngine;

namespace settings.transfer
{
    public static class SettingsTransferExtensions
    {
        /// <summary>
        /// A null response yields DENY, so missing rights never enable a transfer.
        /// </summary>
        public static TransferSettings.Responce.Right GetRights(
            this TransferSettings.Responce x, OptionType type)
        {
            if (x == null)
            {
                return TransferSettings.Responce.Right.DENY;
            }
            
            // Must list the same option types as GetRightAccessor; an unlisted type logs an error
            // and yields DENY.
            switch (type)
            {
                case OptionType.Tags:
                    return x.Tags;
                case OptionType.ClashSyncSettings:
                    return x.ClashSyncs;
                case OptionType.SharedIssueFilters:
                    return x.FilterPresets;
                case OptionType.StampTemplates:
                    return x.StampsTemplates;
                case OptionType.Reports:
                    return x.Reports;
                case OptionType.Dashboards:
                    return x.Dashboards;
                case OptionType.UsersAndPermissions:
                    return x.Members;
                case OptionType.CustomObjectProperties:
                    return x.CustomPropertySet;
                case OptionType.SharedSearchSets:
                    return x.SearchSets;
                case OptionType.SharedFavoriteProperties:
                    return x.FavoritePropertySet;
                case OptionType.Viewpoints:
                    return x.Viewpoints;
                case OptionType.SharedAppearanceTemplates:
                    return x.AppearSets;
                case OptionType.IssueWorkflows:
                    return x.IssueWorkflows;
            }
            
            Debug.LogErrorFormat("Not implemented GetRights for {0}", type);
            return TransferSettings.Responce.Right.DENY;
        }
        
        /// <summary>
        /// Unlike GetRights, an unlisted type yields null here, not DENY, after an error is logged.
        /// GetTransferAct checks for that null and turns it into NONE. The delegates returned do
        /// not check for a null response, so callers must pass a non-null one.
        /// </summary>
        public static System.Func<TransferSettings.Responce, TransferSettings.Responce.Right> GetRightAccessor(
            this OptionType type)
        {
            switch (type)
            {
                case OptionType.Tags:
                    return (x) => x.Tags;
                case OptionType.ClashSyncSettings:
                    return (x) => x.ClashSyncs;
                case OptionType.SharedIssueFilters:
                    return (x) => x.FilterPresets;
                case OptionType.StampTemplates:
                    return (x) => x.StampsTemplates;
                case OptionType.Reports:
                    return (x) => x.Reports;
                case OptionType.Dashboards:
                    return (x) => x.Dashboards;
                case OptionType.UsersAndPermissions:
                    return (x) => x.Members;
                case OptionType.CustomObjectProperties:
                    return (x) => x.CustomPropertySet;
                case OptionType.SharedSearchSets:
                    return (x) => x.SearchSets;
                case OptionType.SharedFavoriteProperties:
                    return (x) => x.FavoritePropertySet;
                case OptionType.Viewpoints:
                    return (x) => x.Viewpoints;
                case OptionType.SharedAppearanceTemplates:
                    return (x) => x.AppearSets;
                case OptionType.IssueWorkflows:
                    return (x) => x.IssueWorkflows;
            }
            
            Debug.LogErrorFormat("Not implemented GetRightAccessor for {0}", type);
            return null;
        }
        
        /// <summary>
        /// The conversion goes through int, so it depends on Right and Act having matching
        /// underlying values, not matching names. For example, a Right whose value is 1 becomes the
        /// Act whose value is 1. A value with no Act member still converts and produces an unnamed
        /// Act value, because C# does not range-check enum casts.
        /// </summary>
        public static TransferSettings.Request.Act GetCorrespondingAct(this TransferSettings.Responce.Right right)
        {
            var result = (TransferSettings.Request.Act)(int)right;
            return result;
        }
    }
}
