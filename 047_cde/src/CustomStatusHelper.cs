/*
 * Static helpers that resolve custom issue types, statuses and workflows through the custom API
 * reached via Marker.api, and turn them into icons, colours, localized captions, sort orders and
 * filter lists for markers. Lookups by name or GUID return null, default or an empty collection
 * when the API is absent or the key is unknown, and most of them log an error, so callers must
 * handle missing values. Statuses sort by category, then by a tracking sub-group, then standard
 * before custom, then by natural name order. A nested evented flag caches whether custom statuses
 * are enabled and refreshes itself on workflow sync, on project change and on this helper's own
 * change event. Two equality comparers for types and type/status pairs sit beside the helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using vim;
using static vim.MarkerAPI;
using static vim.Marker;
using Color = UnityEngine.Color;

public static class CustomStatusHelper
{
    /// <summary>
    /// Built during static initialization; its constructor subscribes to the refresh events and
    /// computes the first value at once.
    /// </summary>
    private static IssueTypeEnabledProp issueTypeEnabled = new IssueTypeEnabledProp();
    /// <summary>
    /// Null whenever Marker.api is null, which is why nearly every lookup below checks it first.
    /// </summary>
    public static CustomAPI api => Marker.api?.Custom;
    /// <summary>
    /// Exposed only through the read-only evented interface, so outside code can observe the flag
    /// but cannot set it.
    /// </summary>
    public static IGetEventedProperty<bool> IssueTypeEnabled => issueTypeEnabled;
    public static Sprite IssueTypeUnknownIcon => Singleton<SerializedDataHolder>.Instance.IssueTypeIcon_Unknown;
    public static Color IssueTypeUnknownIconColor => Singleton<SerializedDataHolder>.Instance.IssueTypeIcon_UnknownColor;
    public static CustomType StandardCustomType => api.TypeStandardIssue;

    /// <summary>
    /// Returns true when a non-empty name does not resolve to a type, or when the resolved type is
    /// hidden by IsTypeVisible.
    /// </summary>
    public static bool CustomTypeIsNullOrInvisible(string customTypeName)
    {
        if (string.IsNullOrEmpty(customTypeName))
        {
            return false;
        }

        var customTypes = GetCustomTypeByName(customTypeName);
        if (customTypes.HasValue)
        {
            return !IsTypeVisible(customTypes.Value);
        }
        else
        {
            return true;
        }
    }

    public static (Sprite icon, Color iconColor) GetIssueTypeIconAndColor(string customTypeName)
    {
        CustomType? customTypes = GetCustomTypeByName(customTypeName);
        return GetIssueTypeIconAndColor(customTypes);
    }

    /// <summary>
    /// Falls back to the unknown icon and colour in two cases: no type, or an icon value that
    /// EnumUtil.TryFromInt rejects when checked against CustomType.IconEnum.COUNT.
    /// </summary>
    public static (Sprite icon, Color iconColor) GetIssueTypeIconAndColor(in CustomType? customType)
    {
        if (customType == null)
        {
            return GetUnknownIssueTypeIconAndColor();
        }

        CustomType.IconEnum icon;
        if (!EnumUtil.TryFromInt((int)customType.Value.Icon, CustomType.IconEnum.COUNT, out icon))
        {
            return GetUnknownIssueTypeIconAndColor();
        }

        return (GetIssueTypeIcon(icon), customType.Value.IconColor.ToColor());
    }

    public static (Sprite icon, Color iconColor) GetUnknownIssueTypeIconAndColor()
    {
        return (IssueTypeUnknownIcon, IssueTypeUnknownIconColor);
    }


    /// <summary>
    /// An empty name skips the lookup, so it returns the empty caption without logging the error
    /// GetStatusByName would write.
    /// </summary>
    public static (string caption, Color textColor, Color barColor) GetCustomStatusCaptionAndColors(string customStatusName)
    {
        CustomStatus? status = string.IsNullOrEmpty(customStatusName) ? (CustomStatus?)null : GetStatusByName(customStatusName);

        return GetCustomStatusCaptionAndColors(status);
    }

    /// <summary>
    /// With no status the caption is an empty string and both colours are Color.clear, so the
    /// caller draws nothing visible.
    /// </summary>
    public static (string caption, Color textColor, Color barColor) GetCustomStatusCaptionAndColors(CustomStatus? status)
    {
        return (status?.GetNameLocalizedIfNeeded() ?? string.Empty, status?.TextColor.ToColor() ?? Color.clear, status?.BackgroundColor.ToColor() ?? Color.clear);
    }

    /// <summary>
    /// Empty and unknown names both log an error and return null; contrast GetCustomTypeByName,
    /// which returns null silently.
    /// </summary>
    public static CustomStatus? GetStatusByName(string name)
    {
        if (api == null)
        {
            PrintCantGetAPILog();
            return null;
        }

        if (!string.IsNullOrEmpty(name) && api.StatusByName.TryGetValue(name, out CustomStatus customStatus))
        {
            return customStatus;
        }
        else
        {
            Debug.LogError("Can't find status with name " + name);
            return null;
        }
    }

    /// <summary>
    /// Logs an error for each unknown GUID, so bulk callers such as ConvertGuidsToStatusNames log
    /// once per missing status.
    /// </summary>
    public static CustomStatus? GetStatusByGuid(Guid guid)
    {
        if (api == null)
        {
            PrintCantGetAPILog();
            return null;
        }

        if (api.StatusByGuid.TryGetValue(guid, out CustomStatus customStatus))
        {
            return customStatus;
        }
        else
        {
            Debug.LogError($"Can't find status with guid {guid}");
            return null;
        }
    }

    public static CustomWorkflow? GetWorkflowByGuid(Guid guid)
    {
        if (api == null)
        {
            PrintCantGetAPILog();
            return null;
        }

        if (api.WorkflowByGuid.TryGetValue(guid, out CustomWorkflow workflow))
        {
            return workflow;
        }
        else
        {
            Debug.LogError($"Can't find WorkflowByGuid {guid}");
            return null;
        }
    }

    public static CustomStatus? GetStatus(Marker marker)
    {
        return GetStatusByName(marker.GetCustomStatusName());
    }

    /// <summary>
    /// Quiet lookup: only a missing API is logged, while empty or unknown names simply give null.
    /// </summary>
    public static CustomType? GetCustomTypeByName(string name)
    {
        if (api == null)
        {
            PrintCantGetAPILog();
            return null;
        }

        if (!string.IsNullOrEmpty(name) && api.TypeByName.TryGetValue(name, out CustomType customType))
        {
            return customType;
        }
        else
        {
            return null;
        }
    }

    public static Sprite GetIssueTypeIcon(CustomType.IconEnum icon)
    {
        return Singleton<SerializedDataHolder>.Instance.GetIssueTypeIcon(icon);
    }

    public static bool IsDoneCategory(this CustomStatus status) => status.Category == CustomStatus.CategoryEnum.Completed;

    public static bool IsTodoOrTrackingCategory(this CustomStatus status)
    {
        CustomStatus.CategoryEnum category = status.Category;
        return category == CustomStatus.CategoryEnum.ToDo || category == CustomStatus.CategoryEnum.Tracking;
    }

    public static string GetWorkflowFirstTodoOrTrackingStatusName(System.Guid workflowGUID)
    {
        CustomWorkflow? workflow = GetWorkflowByGuid(workflowGUID);
        if (!workflow.HasValue)
        {
            Debug.LogError($"Can't get workflow by guid {workflowGUID}");
            return null;
        }
        if (ListUtil.IsNullOrEmpty(workflow.Value.StatusesGUIDs))
        {
            Debug.LogError("There are no statuses in workflow with name " + workflow.Value.Name);
            return null;
        }

        // Trying to find first TodoOrTracking status
        string firstStatus = null;
        // Example: statuses [deleted A, Completed B, Tracking C] skip A, remember B as the
        // fallback, then return C.
        foreach (Guid statusGUID in workflow.Value.StatusesGUIDs)
        {
            CustomStatus? status = GetStatusByGuid(statusGUID);
            if (!status.HasValue || status.Value.IsDeleted)
                continue;
            if (CustomStatusHelper.IsTodoOrTrackingCategory(status.Value))
            {
                return status.Value.Name;
            }
            if (firstStatus == null)
            {
                firstStatus = status.Value.Name;
            }
        }

        return firstStatus;
    }


    /// <summary>
    /// When the marker's custom status name does not resolve, the legacy Status field decides
    /// instead, and only Closed counts as done.
    /// </summary>
    public static bool IsDoneCategoryWithFallBack(this Marker marker)
    {
        TypeHelperShared.LogTask("REV-21195");
        CustomStatus? status = marker.GetCustomStatus();
        return status.HasValue
            ? status.Value.IsDoneCategory()
            : marker.Status == StatusEnum.Closed;
    }

    /// <summary>
    /// Returns fixed identifiers, not localized text; any category outside the three listed gives
    /// null.
    /// </summary>
    public static string GetStatusCategoryId(this CustomStatus.CategoryEnum category)
    {
        return category switch
        {
            CustomStatus.CategoryEnum.ToDo => "To do",
            CustomStatus.CategoryEnum.Tracking => "Tracking",
            CustomStatus.CategoryEnum.Completed => "Completed",
            _ => null
        };
    }
       
    /// <summary>
    /// A null status is never done.
    /// </summary>
    public static bool IsDoneCategory(this CustomStatus? status) => status.HasValue && status.Value.IsDoneCategory();

    public static IEnumerable<string> GetAllVisibleTypesNames()
    {
        return GetAllVisibleTypes().Select(t => t.Name);
    }

    /// <summary>
    /// Unresolved GUIDs are skipped, so the list keeps input order but can be shorter than the
    /// input.
    /// </summary>
    public static List<string> ConvertGuidsToStatusNames(IReadOnlyCollection<Guid> statusGuids)
    {
        List<string> statusNames = new List<string>(statusGuids.Count);
        foreach (Guid statusGuid in statusGuids)
        {
            CustomStatus? customStatus = GetStatusByGuid(statusGuid);
            if (customStatus != null)
            {
                statusNames.Add(customStatus.Value.Name);
            }
        }

        return statusNames;
    }
    /// <summary>
    /// Sorts in place; each comparison looks both names up again, and names that do not resolve
    /// become null statuses that sort first.
    /// </summary>
    public static void SortCustomStatuses(List<string> statuses)
    {
        statuses.Sort((statusA, statusB) =>
        {
            CustomStatus? customStatusA = GetStatusByName(statusA);
            CustomStatus? customStatusB = GetStatusByName(statusB);
            return CompareCustomStatus(in customStatusA, in customStatusB);
        });
    }

    /// <summary>
    /// Null statuses order before any real status and two nulls are equal, keeping the comparison
    /// consistent for List.Sort.
    /// </summary>
    public static int CompareCustomStatus(in CustomStatus? statusA, in CustomStatus? statusB)
    {
        if (statusA == null && statusB == null)
        {
            return 0;
        }
        if (statusA == null || statusB == null)
        {
            if (statusA == null)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }


        var a = statusA.Value;
        var b = statusB.Value;

        return CompareCustomStatus(in a, in b);
    }

    /// <summary>
    /// Example: standard In Progress against a custom Tracking status "Review" ties on category,
    /// then gets grouping 0 against 1, so In Progress comes first before any name is compared.
    /// </summary>
    public static int CompareCustomStatus(in CustomStatus statusA, in CustomStatus statusB)
    {
        // Compares by the enum's underlying order, so category order follows the declaration order
        // of CategoryEnum.
        static int compareCategories(CustomStatus.CategoryEnum catA, CustomStatus.CategoryEnum catB) => catA.CompareTo(catB);

        int compareResult = compareCategories(statusA.Category, statusB.Category);

        // Sub-grouping applies only when both are Tracking, since equal categories are required to
        // reach this branch.
        if (compareResult == 0 && statusA.Category == CustomStatus.CategoryEnum.Tracking)
        {
            compareResult = statusA.GetGroupingForSortInTracking().CompareTo(statusB.GetGroupingForSortInTracking());
        }

        if (compareResult == 0)
        {
            // sorting standard statuses before custom ones
            compareResult = statusB.IsStandard.CompareTo(statusA.IsStandard);
        }

        if (compareResult == 0)
        {
            // Natural ordering keeps names like "Step 2" before "Step 10".
            compareResult = NaturalOrderComparer.Instance.Compare(statusA.Name, statusB.Name);
        }

        return compareResult;
    }

    /// <summary>
    /// Within Tracking, standard In Progress gets 0, standard Solved gets 2 and every other
    /// tracking status gets 1, so custom tracking statuses sit between those two; outside Tracking
    /// the value is always 0.
    /// </summary>
    internal static int GetGroupingForSortInTracking(this in CustomStatus status)
    {
        if (status.Category != CustomStatus.CategoryEnum.Tracking)
        {
            return 0;
        }

        if (status.IsStandard)
        {
            if (status.GUID.Equals(CustomAPI.StatusStandardInProgressGUID))
                return 0;

            if (status.GUID.Equals(CustomAPI.StatusStandardSolvedGUID))
                return 2;
        }

        return 1;
    }

   
   

#region EXTENSION_METHODS

    public static string GetCustomStatusName(this Marker marker)
    {
        return marker.CustomStatusName;
    }

    /// <summary>
    /// A null name is ignored and leaves the current value unchanged; an empty string is still
    /// written.
    /// </summary>
    public static void SetCustomStatusName(this Marker marker, string name)
    {
        if (name == null)
        {
            return;
        }

        marker.CustomStatusName = name;
    }

    public static string GetCustomTypeName(this Marker marker)
    {
        return marker.CustomTypeName;
    }

    /// <summary>
    /// Same null guard as SetCustomStatusName: null leaves the type name unchanged.
    /// </summary>
    public static void SetCustomTypeName(this Marker marker, string name)
    {
        if (name == null)
        {
            return;
        }

        marker.CustomTypeName = name;
    }

    public static CustomStatus? GetCustomStatus(this Marker marker)
    {
        return GetStatusByName(marker.CustomStatusName);
    }

    public static CustomType? GetCustomType(this Marker marker)
    {
        return GetCustomTypeByName(marker.CustomTypeName);
    }

    /// <summary>
    /// Reads types by GUID and keeps only those IsTypeVisible accepts; without the API it returns
    /// an empty list instead of null.
    /// </summary>
    public static IReadOnlyList<CustomType> GetAllVisibleTypes()
    {
        if (api == null)
        {
            PrintCantGetAPILog();
            return new List<CustomType>();
        }

        List<CustomType> result = new List<CustomType>();
        foreach (var type in api.TypeByGuid.Values)
        {
            if (IsTypeVisible(type))
            {
                result.Add(type);
            }
        }
        return result;
    }

    /// <summary>
    /// Unions the status names of every visible type's workflow; deleted statuses are not filtered,
    /// and the set removes duplicates shared between workflows.
    /// </summary>
    public static ISet<string> GetAllActiveStatusNames()
    {
        IReadOnlyList<CustomType> visibleTypes = GetAllVisibleTypes();
        HashSet<string> result = new HashSet<string>(visibleTypes.Count);
        foreach (CustomType type in visibleTypes)
        {
            IEnumerable<string> statusNames = GetCustomStatuses(GetCustomWorkflow(type)).Select(s => s.Name);
            result.UnionWith(statusNames);
        }
        return result;
    }

    /// <summary>
    /// True only with two or more visible types; the Navisworks clash type and inactive types are
    /// not counted.
    /// </summary>
    public static bool MoreThanOneVisibleTypes()
    {
        return GetAllVisibleTypes().Count > 1;
    }

    /// <summary>
    /// Hides the Navisworks clash type even when it is active, along with every inactive type.
    /// </summary>
    public static bool IsTypeVisible(this in CustomType type)
    {
        return type.GUID != CustomAPI.TypeNavisworksClashGUID && type.IsActive;
    }

    /// <summary>
    /// Compares against the clash type taken from the live API object rather than the constant GUID
    /// used in IsTypeVisible.
    /// </summary>
    public static bool IsNavisworksClashType(this CustomType customType)
    {
        return customType.GUID == CustomStatusHelper.api.TypeNavisworksClash.GUID;
    }

    /// <summary>
    /// Maps each legacy status to its standard counterpart; unlisted values fall back to Open, and
    /// every result is null when the API is absent.
    /// </summary>
    public static CustomStatus? LegacyToCustomStatus(this StatusEnum marker)
    {
        var result = marker switch
        {
            StatusEnum.Open => api?.StatusStandardOpen,
            StatusEnum.In_Progress => api?.StatusStandardInProgress,
            StatusEnum.Solved => api?.StatusStandardSolved,
            StatusEnum.Closed => api?.StatusStandardClosed,
            _ => api?.StatusStandardOpen,
        };
        TypeHelperShared.LogTask("REV-21195");
        return result;
    }

    /// <summary>
    /// Two-step resolution, type name to type to workflow GUID to workflow; a type that does not
    /// resolve gives null before any workflow lookup.
    /// </summary>
    public static CustomWorkflow? GetCustomWorkflow(this Marker marker)
    {
        CustomType? customType = GetCustomTypeByName(marker.GetCustomTypeName());
        if (!customType.HasValue) return null;
        return GetCustomWorkflow(customType.Value);
    }

    public static CustomWorkflow? GetCustomWorkflow(this CustomType customType)
    {
        return GetWorkflowByGuid(customType.WorkflowGUID);
    }

    public static CustomWorkflow GetStandardCustomWorkflow()
    {
        return api.WorkflowByGuid[CustomAPI.WorkflowStandardGUID];
    }

    /// <summary>
    /// True when the marker's type cannot be resolved or is inactive; an active Navisworks clash
    /// type still counts as valid here.
    /// </summary>
    public static bool CurrentTypeIsInvalid(this Marker marker)
    {
        CustomType? type = marker.GetCustomType();

        return !(type?.IsActive ?? false);
    }

    /// <summary>
    /// Lazily maps status GUIDs to statuses, dropping those that do not resolve; deleted statuses
    /// are kept, and a null workflow yields an empty sequence.
    /// </summary>
    public static IEnumerable<CustomStatus> GetCustomStatuses(this CustomWorkflow? customWorkflow)
    {
        if (customWorkflow == null) return Enumerable.Empty<CustomStatus>();
        return customWorkflow.Value.StatusesGUIDs.Select(GetStatusByGuid).Where(s => s.HasValue).Select(s => s.Value);
    }

    /// <summary>
    /// True only when the type resolves and is not the Navisworks clash type.
    /// </summary>
    public static bool TypeIsNotNullOrNavisworks(Marker marker)
    {
        CustomType? type = marker.GetCustomType();

        if (type.HasValue && type.Value.IsNavisworksClashType())
            return false;

        return type.HasValue;
    }

    /// <summary>
    /// Categories outside the three listed give an empty string rather than null, unlike
    /// GetStatusCategoryId.
    /// </summary>
    public static string GetNameLocalized(this CustomStatus.CategoryEnum category)
    {
        return category switch
        {
            CustomStatus.CategoryEnum.ToDo => StringExtensions.LocalizeString("IssueTracker.Status.Todo"),
            CustomStatus.CategoryEnum.Tracking => StringExtensions.LocalizeString("IssueTracker.Status.Tracking"),
            CustomStatus.CategoryEnum.Completed => StringExtensions.LocalizeString("IssueTracker.Status.Done"),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Custom statuses keep their stored name; standard statuses are matched by GUID to a fixed key
    /// and localized, and a standard status with any other GUID has its stored name localized.
    /// </summary>
    public static string GetNameLocalizedIfNeeded(this CustomStatus status)
    {
        string name = status.Name;
        if (status.IsStandard)
        {
            if (status.GUID == CustomAPI.StatusStandardOpenGUID) name = "StatusOpen";
            else if (status.GUID == CustomAPI.StatusStandardInProgressGUID) name = "In Progress";
            else if (status.GUID == CustomAPI.StatusStandardSolvedGUID) name = "Solved";
            else if (status.GUID == CustomAPI.StatusStandardClosedGUID) name = "Closed";

            name = name.LocalizeString();
        }
        return name;
    }

    /// <summary>
    /// Only the two known standard types are localized by GUID; every other type, standard or
    /// custom, shows its stored name.
    /// </summary>
    public static string GetNameLocalizedIfNeeded(this in CustomType type)
    {
        if (type.IsStandard)
        {
            if (type.GUID == CustomAPI.TypeStandardIssueGUID)
                return StringExtensions.LocalizeString("IssueTracker.IssueType.Standard.StandardIssue");

            if (type.GUID == CustomAPI.TypeNavisworksClashGUID)
                return StringExtensions.LocalizeString("IssueTracker.IssueType.Standard.NavisworksClash");
        }

        return type.Name;
    }

    /// <summary>
    /// Reads TypeByName rather than TypeByGuid and returns null without the API, whereas
    /// GetAllVisibleTypes returns an empty list.
    /// </summary>
    public static List<CustomType> GetSortedListOfCustomTypes()
    {
        if (api == null)
        {
            PrintCantGetAPILog();
            return null;
        }

        List<CustomType> result = new List<CustomType>();
        foreach (var item in api.TypeByName.Values)
        {
            if (IsTypeVisible(item)) //just don't show system types to the user
            {
                result.Add(item);
            }
        }
        // Ordering uses the localized display name, so the order can change with the UI language.
        result.Sort(CompareCustomTypes);
        return result;
    }

    /// <summary>
    /// Same null-first rule as the status comparison, so it can serve as a total order for
    /// List.Sort.
    /// </summary>
    public static int CompareCustomTypes(CustomType? typeA, CustomType? typeB)
    {
        if (typeA == null && typeB == null)
        {
            return 0;
        }
        if (typeA == null || typeB == null)
        {
            if (typeA == null)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }
        return CompareCustomTypes(typeA.Value, typeB.Value);
    }

    public static int CompareCustomTypes(CustomType typeA, CustomType typeB)
    {
        return NaturalOrderComparer.Instance.Compare(typeA.GetNameLocalizedIfNeeded(), typeB.GetNameLocalizedIfNeeded());
    }

    /// <summary>
    /// Without the API this returns default(CustomType), not null, so callers cannot tell that case
    /// apart by HasValue.
    /// </summary>
    public static CustomType GetDefaultCustomType()
    {
        if (api == null)
        {
            PrintCantGetAPILog();
            return default;
        }

        // The API's default type applies only when custom statuses are enabled; otherwise the
        // standard issue type is used.
        if (HelperV5.HasEvvirelPlusCustomStatuses())
        {
            return api.TypeDefault;
        }
        else
        {
            return api.TypeStandardIssue;
        }
    }

    /// <summary>
    /// Returns true whenever the stamp carries a type name, even if that name does not resolve, so
    /// type can be null while the result is true.
    /// </summary>
    public static bool TryGetCustomTypeFromStamp(StampType stampType, out CustomType? type)
    {
        type = null;
        if (string.IsNullOrEmpty(stampType.CustomTypeName))
            return false;

        type = CustomStatusHelper.GetCustomTypeByName(stampType.CustomTypeName);
        return true;
    }

    public static event Action OnEvvirelPlusCustomStatusesChanged;

    /// <summary>
    /// Raising this event also refreshes the cached IssueTypeEnabled flag, which subscribes to it.
    /// </summary>
    public static void OnWorkflowEnabledChangedHandler()
    {
        OnEvvirelPlusCustomStatusesChanged?.Invoke();
    }

    /// <summary>
    /// Logs only while a project is loaded, so a missing API with no project open stays silent.
    /// </summary>
    private static void PrintCantGetAPILog()
    {
        if (LoadedProject.Instance != null)
        {
            Debug.LogError("Can't get customAPI");
        }
    }

    /// <summary>
    /// DateTime.MinValue marks a marker that has not been deleted; any other timestamp means
    /// deleted.
    /// </summary>
    public static bool IsDeleted(this Marker marker)
    {
        return marker.DeletedAt != DateTime.MinValue;
    }
#endregion

    /// <summary>
    /// Cached flag for whether custom statuses are enabled, recomputed on workflow sync, on project
    /// change and whenever OnEvvirelPlusCustomStatusesChanged fires.
    /// </summary>
    private class IssueTypeEnabledProp : EventedProperty<bool>
    {
        public IssueTypeEnabledProp()
        {
            // Without a MarkerAPI at construction the workflow-sync subscription is skipped and
            // only the other two triggers refresh the value.
            if (Marker.api != null)
            {
                Marker.api.OnWorkflowSynced += Refresh;
            }
            else
            {
                Debug.LogError("Can't get MarkerAPI");
            }

            LoadedProject.OnProjectWasChanged += (_, _) => Refresh();
            OnEvvirelPlusCustomStatusesChanged += Refresh;

            // Sets an initial value so readers see a real state before any event fires.
            Refresh();
        }

        public void Refresh()
        {
            Value = HelperV5.HasEvvirelPlusCustomStatuses();
        }
    }

    /// <summary>
    /// Builds the status names for filters: names from visible types' workflows, minus the standard
    /// workflow's names when no visible type uses it, plus every loaded issue's current status
    /// name, then sorted.
    /// </summary>
    public static IReadOnlyList<string> GetCustomStatusIdsForFilters()
    {
        HashSet<string> allStatuses = new HashSet<string>();

        IReadOnlyList<CustomType> activeTypes = GetAllVisibleTypes();

        bool containsStandardWF = false;
        foreach (CustomType type in activeTypes)
        {
            CustomWorkflow? workflow = GetCustomWorkflow(type);

            if (workflow.HasValue)
            {
                containsStandardWF |= workflow.Value.IsStandard;

                List<string> workflowStatusesNames = ConvertGuidsToStatusNames(workflow.Value.StatusesGUIDs);
                allStatuses.UnionWith(workflowStatusesNames);
            }
        }

        if (!containsStandardWF && api != null)
        {
            List<string> workflowStatusesNames = ConvertGuidsToStatusNames(api.WorkflowStandard.StatusesGUIDs);
            // Example: if every visible type uses a custom workflow, the standard Open, In
            // Progress, Solved and Closed names are removed here unless an issue still carries one
            // of them.
            allStatuses.ExceptWith(workflowStatusesNames);
        }

        // Runs after the removal step, so a status actually in use by an issue always appears,
        // even a standard one or a name no workflow lists.
        foreach (MarkerComponent issue in Singleton<Markers2>.Instance.issues)
        {
            allStatuses.Add(issue.data.GetCustomStatusName());
        }

        List<string> sortedStatuses = allStatuses.ToList();
        SortCustomStatuses(sortedStatuses);

        return sortedStatuses;
    }

    /// <returns>
    /// the first todo or tracking status id; <br />
    /// if it doesn't exist returns an empty string.
    /// </returns>
    public static string GetFirstToDoOrTrackingStatusId(this CustomWorkflow workflow)
    {
        // A deleted workflow gives an empty string at once, without looking at its statuses.
        if (workflow.IsDeleted)
        {
            Debug.LogError("Workflow is deleted: " + workflow.Name);
            return string.Empty;
        }

        // Unlike GetWorkflowFirstTodoOrTrackingStatusName, there is no fallback to a status of
        // another category; an empty string is returned instead.
        foreach (Guid statusId in workflow.StatusesGUIDs)
        {
            CustomStatus? status = GetStatusByGuid(statusId);
            if (status is { IsDeleted: false })
            {
                var category = status.Value.Category;
                if (category == CustomStatus.CategoryEnum.ToDo || category == CustomStatus.CategoryEnum.Tracking)
                    return status.Value.Name;
            }
        }

        Debug.LogError("Can't find first ToDo or Tracking status for workflow " + workflow.Name);
        return string.Empty;
    }

    /// <returns>
    /// the last done status id; <br />
    /// if it doesn't exist returns an empty string.
    /// </returns>
    public static string GetLastDoneStatusId(this CustomWorkflow workflow)
    {
        if (workflow.IsDeleted)
        {
            Debug.LogError("Workflow is deleted: " + workflow.Name);
            return string.Empty;
        }

        // Walks the statuses from the end, so the match is the last non-deleted Completed status
        // in workflow order.
        foreach (Guid statusGuid in workflow.StatusesGUIDs.Reverse())
        {
            CustomStatus? status = GetStatusByGuid(statusGuid);
            if (status is { IsDeleted: false })
            {
                if (status.Value.Category == CustomStatus.CategoryEnum.Completed)
                {
                    return status.Value.Name;
                }
            }
        }

        Debug.LogError("Can't find last Done status for workflow " + workflow.Name);
        return string.Empty;
    }

    /// <returns>
    /// the first status that the issue is moved when setting Resolved status; <br />
    /// if it doesn't exist returns the last Done status; <br/>
    /// if there is none returns an empty string.
    /// </returns>
    public static string GetResolvedClashStatusId(this CustomWorkflow workflow)
    {
        if (workflow.IsDeleted)
        {
            Debug.LogError("Workflow is deleted: " + workflow.Name);
            return string.Empty;
        }

        // Trying to find 'Special status 1'
        string specialStatusName = workflow.ResolvedClashStatusName;

        // The configured special status is used only if it resolves by name and is not deleted;
        // otherwise a warning is logged and the last Done status is tried.
        if (!string.IsNullOrEmpty(specialStatusName))
        {
            CustomStatus? specialStatus = GetStatusByName(specialStatusName);
            if (specialStatus is { IsDeleted: false })
            {
                return specialStatusName;
            }
        }

        Debug.LogWarning("Can't find <special status 1> - '" + specialStatusName + "' for workflow '" + workflow.Name + "'");

        // Falling back to last Done status
        specialStatusName = GetLastDoneStatusId(workflow);

        if (!string.IsNullOrEmpty(specialStatusName))
        {
            return specialStatusName;
        }
        return string.Empty;
    }

    /// <returns>
    /// the first status that the issue is moved when setting Reappeared status; <br />
    /// if it doesn't exist returns the first ToDo or Tracking status; <br/>
    /// if there is none returns an empty string.
    /// </returns>
    public static string GetReappearedClashStatusId(this CustomWorkflow workflow)
    {
        // Unlike the resolved-clash lookup, a deleted workflow returns an empty string here
        // without logging.
        if (workflow.IsDeleted)
        {
            return string.Empty;
        }

        // Trying to find 'Special status 2'
        string specialStatusName = workflow.ReappearedClashStatusName;

        if (!string.IsNullOrEmpty(specialStatusName))
        {
            CustomStatus? specialStatus = GetStatusByName(specialStatusName);
            if (specialStatus is { IsDeleted: false })
            {
                return specialStatusName;
            }
        }

        Debug.LogWarning("Can't find <special status 2> - '" + specialStatusName + "' for workflow '" + workflow.Name + "'");

        // Falling back to first ToDo or Tracking status
        specialStatusName = GetFirstToDoOrTrackingStatusId(workflow);

        if (!string.IsNullOrEmpty(specialStatusName))
        {
            return specialStatusName;
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns a click handler only when the API allows a status change, the marker's type is
    /// missing or inactive, and issue types are enabled; otherwise null, meaning no warning button.
    /// </summary>
    public static info.WarningButtonClickDelegate GetWarningForCurrentStatus(Marker marker)
    {
        void ShowWarningPopupHandler()
        {
            // Shows an informational popup only; OK does nothing, and the marker is left
            // unchanged.
            SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(
                    header: "IssueTracker.MultiEdit.InvalidTypeWarningHeader".LocalizeString(),
                    text: "IssueTracker.MultiEdit.InvalidTypeWarningText".LocalizeString(),
                    button: UserText.OK,
                    onOk: () => { },
                    cancel: null,
                    cancelCallback: null
                );
        }

        if (!MarkersHelperShared.ChangeStatusIsAllowedByApi(marker))
            return null;

        if (!CurrentTypeIsInvalid(marker) || !CustomStatusHelper.IssueTypeEnabled.Value)
            return null;

        return ShowWarningPopupHandler;
    }

    /// <summary>
    /// Only visible types and the Navisworks clash type are checked; the status must match by exact
    /// name in the type's workflow, deleted statuses included, and a null type always gives false.
    /// </summary>
    public static bool TypeAllowsThisStatus(string newCustomStatusName, CustomType? customType)
    {
        if (customType.HasValue)
        {
            if (IsTypeVisible(customType.Value) || IsNavisworksClashType(customType.Value))
            {
                return CustomStatusHelper.GetCustomStatuses(CustomStatusHelper.GetCustomWorkflow(customType.Value)).Any(s => s.Name == newCustomStatusName);
            }
        }

        return false;
    }
}

/// <summary>
/// Treats two nullable types as equal when their names match, so it can dedupe or key types by name
/// in hashed collections.
/// </summary>
public sealed class CustomTypeComparer : IEqualityComparer<CustomType?>
{
    /// <summary>
    /// Returns a new comparer on every access; the comparer holds no state, so separate instances
    /// behave the same.
    /// </summary>
    public static CustomTypeComparer Instance => new CustomTypeComparer();

    private CustomTypeComparer()
    {
    }

    public bool Equals(CustomType? x, CustomType? y)
    {
        // Two nulls compare equal, and so do a null and a type whose name is null, because both
        // sides become null.
        return x?.Name == y?.Name;
    }
    
    public int GetHashCode(CustomType? type)
    {
        // Hashes only the name, matching Equals so that equal types always share a hash code.
        return (int)Hash.Int(type?.Name, seed: 0);
    }
}

/// <summary>
/// Equality on type/status pairs, where both fields must match.
/// </summary>
public sealed class TypeStatusComparer : IEqualityComparer<MarkerAPI.TypeStatus>
{
    public static TypeStatusComparer Instance => new TypeStatusComparer();

    private TypeStatusComparer()
    {
    }

    public bool Equals(MarkerAPI.TypeStatus x, MarkerAPI.TypeStatus y)
    {
        return x.Type == y.Type && x.Status == y.Status;
    }
    
    public int GetHashCode(MarkerAPI.TypeStatus type)
    {
        // Built from both fields, so pairs that are equal under Equals hash alike.
        return (int)Hash.Int(type.Type + type.Status, seed: 0);
    }
}
