/*
 * Resolves imported issue types and statuses against the project's current workflow, and asks the
 * user to remap any that do not match. Both public entry points flatten their input into a list of
 * MappedTypeWithStatus rows, one per type–status pair, then hand it to a shared path. That path
 * resolves types first and statuses second, because each status is checked against the workflow of
 * its row's mapped type. Each stage collects the mismatches, shows a popup only when there are
 * some, and writes the chosen ids back into the rows. The user's choices are then merged over the
 * stored default translations and saved on LoadedProject, and the rows are regrouped by imported
 * type and status name.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using vim;
using vim.AppOp;
using static vim.Marker;
using Context = vim.AppOp.Context;
using UserDecisionEnum = @async.UserDecisionEnum;

#nullable enable


/// <summary>
/// Handles mapping imported issue types and statuses to custom workflow definitions.
/// </summary>
public sealed class CustomStatusImportConfigurator : MarkerAPI.ITypeAndStatusMappingUI
{
    /// <summary>
    /// BCF entry point: there is no imported definition to look names up in, so every type and
    /// status is built from its raw name alone.
    /// </summary>
    public async Task<(ResultInfo, Dictionary<string, Dictionary<string, MarkerAPI.TypeStatus>>)> MatchToCurrentWorkflowBcfAsync(
        Context ctx, 
        Dictionary<string, HashSet<string>> typeStatuses
    )
    {
        // A null input returns an error result with a null dictionary, so callers must check
        // ResultInfo before using the second item.
        if (typeStatuses == null)
            return (new ResultInfo(Result.INVALID_INPUT_PARAMETERS, "Invalid input parameters for MapToCurrentWorkflowBCFAsync"), null);

        List<MappedTypeWithStatus>? unmappedPlaneCollection = ConvertToPlaneCollectionForBcf(typeStatuses);
        if (unmappedPlaneCollection == null)
            return (new ResultInfo(Result.INVALID_INPUT_PARAMETERS, "Invalid data in imported BD 'inCustom'"), null);

        return await CommonMatchToCurrentWorkflowAsync(ctx, unmappedPlaneCollection);
    }

    /// <summary>
    /// Entry point for a CustomAPI import: names are resolved through the imported definition's
    /// TypeByName and StatusByName lookups before matching.
    /// </summary>
    public async Task<(ResultInfo, Dictionary<string, Dictionary<string, MarkerAPI.TypeStatus>>)> MatchToCurrentWorkflowAsync(
        Context ctx, 
        MarkerAPI.CustomAPI inCustom, 
        Dictionary<string, HashSet<string>> typeStatuses
    )
    {
        if (inCustom == null || typeStatuses == null)
            return (new ResultInfo(Result.INVALID_INPUT_PARAMETERS, "Invalid input parameters for MatchToCurrentWorkflowAsync"), null);

        List<MappedTypeWithStatus>? unmappedPlaneCollection = ConvertDictionaryToPlaneCollection(inCustom, typeStatuses);
        if (unmappedPlaneCollection == null)
            return (new ResultInfo(Result.INVALID_INPUT_PARAMETERS, "Invalid data in imported BD 'inCustom'"), null);

        return await CommonMatchToCurrentWorkflowAsync(ctx, unmappedPlaneCollection);
    }

    /// <summary>
    /// Types must be settled before statuses, since ValidateAndMatchStatusesAsync looks up each
    /// row's workflow by the mappedTypeId written in the type stage.
    /// </summary>
    async Task<(ResultInfo resultInfo, Dictionary<string, Dictionary<string, MarkerAPI.TypeStatus>>)> CommonMatchToCurrentWorkflowAsync(
        Context ctx, 
        List<MappedTypeWithStatus> unmappedPlaneCollection
    )
    {
        (IReadOnlyDictionary<string, string> defaultTypeMapping, IReadOnlyDictionary<MarkerAPI.TypeStatus, string> defaultStatusMapping) = LoadedProject.Instance.LoadCustomTranslate();
        
        (ResultInfo resultInfo, List<MappedTypeWithStatus> typedData, IReadOnlyDictionary<string, string> typeMapping) 
            = await ValidateAndMatchTypesAsync(ctx, unmappedPlaneCollection, defaultTypeMapping);

        // A failed or cancelled type stage ends the import before any status popup appears or
        // anything is saved.
        if (!resultInfo.IsOk)
            return (resultInfo, null);

        // Cancellation is checked after each awaited stage, so a cancel raised while a popup was
        // open stops the import here.
        if (ctx.CancellationToken.IsCancellationRequested) 
            return (ResultInfo.UserCancel, null);

        (ResultInfo statusResultInfo, List<MappedTypeWithStatus> validatedData, IReadOnlyDictionary<string, IDictionary<string, string>> statusMapping) 
            = await ValidateAndMatchStatusesAsync(ctx, typedData, defaultStatusMapping);

        if (!statusResultInfo.IsOk)
            return (statusResultInfo, null);

        if (ctx.CancellationToken.IsCancellationRequested)
            return (ResultInfo.UserCancel, null);

        // If no type popup was shown, typeMapping is null and the stored default type translations
        // are saved back unchanged.
        IReadOnlyDictionary<string, string>? typeMappingToSave = RemoveEqales(typeMapping, defaultTypeMapping);
        IReadOnlyDictionary<MarkerAPI.TypeStatus, string>? statusMappingToSave = ConvertToTypeStatusDictionary(statusMapping, defaultStatusMapping);
        // Saving runs only after both stages succeed and neither was cancelled, so an aborted
        // import leaves the stored translations as they were.
        LoadedProject.Instance.SaveCustomTranslate(typeMappingToSave!, statusMappingToSave!);

        // The returned dictionary is keyed by imported type name, then imported status name, and
        // each value holds the mapped type and status ids.
        return (ResultInfo.Ok, ConvertToTypeWithStatusDictionary(validatedData));
    }

    /// <summary>
    /// Converts imported type-status collection from BCF
    /// </summary>
    static List<MappedTypeWithStatus>? ConvertToPlaneCollectionForBcf(IDictionary<string, HashSet<string>> typeWithStatusesCollection)
    {
        List<MappedTypeWithStatus> result = new();
        
        // Each status under each type becomes its own row; for example, {"Clash": {"Open",
        // "Closed"}} yields two rows that share the type "Clash".
        foreach (KeyValuePair<string, HashSet<string>> typePair in typeWithStatusesCollection) {
            string importedTypeName = typePair.Key;
            
            foreach (string importedStatusName in typePair.Value) {
                // The mapped ids start equal to the imported names, so rows that need no remapping
                // keep their own names.
                result.Add(new MappedTypeWithStatus {
                    importedType = new CustomType(importedTypeName),
                    mappedTypeId = importedTypeName,
                    importedStatus = new CustomStatus(importedStatusName),
                    mappedStatusId = importedStatusName
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Converts imported type-status collection from CustomAPI
    /// </summary>
    static List<MappedTypeWithStatus>? ConvertDictionaryToPlaneCollection(MarkerAPI.CustomAPI importedBD, IDictionary<string, HashSet<string>> typeWithStatusesCollection)
    {
        List<MappedTypeWithStatus> result = new();
        
        foreach (KeyValuePair<string, HashSet<string>> typePair in typeWithStatusesCollection) {
            string importedTypeName = typePair.Key;
            
            // A type name missing from the imported definition gives a null importedType and null
            // mappedTypeId; later stages treat it as the empty name.
            CustomType? importedType = importedBD.TypeByName.TryGetValue(importedTypeName, out var typeValue)
                ? typeValue
                : null;
            
            foreach (string importedStatusName in typePair.Value) {
                // Statuses are looked up independently of their type, so an unknown status gives a
                // null importedStatus on that row only.
                CustomStatus? importedStatus = importedBD.StatusByName.TryGetValue(importedStatusName, out var statusValue)
                    ? statusValue
                    : null;
                
                result.Add(new MappedTypeWithStatus {
                    importedType = importedType,
                    mappedTypeId = importedType?.Name,
                    importedStatus = importedStatus,
                    mappedStatusId = importedStatus?.Name
                });
            }
        }

        return result;
    }

    #region Member Types

    /// <summary>
    /// One flattened import row. Because it is a struct, reading it from a List yields a copy, so
    /// loops that change a row must store it back by index.
    /// </summary>
    struct MappedTypeWithStatus 
    {
        /// <summary>
        /// Type as read from the import, or null when it could not be resolved.
        /// </summary>
        public CustomType? importedType;
        /// <summary>
        /// Name of the project type the row will be assigned to.
        /// </summary>
        public string? mappedTypeId;
        public CustomStatus? importedStatus;
        /// <summary>
        /// Name of the workflow status the row will be assigned to.
        /// </summary>
        public string? mappedStatusId;
    }

    #endregion


    #region Mapping Issue Types

    /// <summary>
    /// Returns the rows with mappedTypeId filled in, plus the user's type choices keyed by imported
    /// type name, or null when no popup was needed.
    /// </summary>
    static async Task<(ResultInfo resultInfo, List<MappedTypeWithStatus>?, IReadOnlyDictionary<string, string>?)> ValidateAndMatchTypesAsync(
        Context context, 
        List<MappedTypeWithStatus> data,
        IReadOnlyDictionary<string, string>? defaultTypeMapping
    )
    {
        var problematicTypes = FindOutInconsistentTypes(data);
        // When every type is present and active, the rows pass through untouched and the null
        // mapping tells the caller there is nothing new to save.
        if (problematicTypes?.Count is null or 0)
            return (ResultInfo.Ok, data, null);

        (ResultInfo resultInfo, IReadOnlyDictionary<string, string>? mappedTypes) 
            = await MatchTypesAndShowPopup(context, problematicTypes, defaultTypeMapping);

        if (!resultInfo.IsOk)
            return (resultInfo, null, null);

        for (int i = 0; i < data.Count; i++) {
            MappedTypeWithStatus item = data[i];
            
            // A row with no imported type is looked up under the empty string, the same key
            // MatchTypesToOneTypeAsync uses for a null problem type.
            string typeToMap = item.importedType?.Name ?? string.Empty;
            // Types absent from the mapping are the consistent ones, so their mappedTypeId is
            // reset to their own imported name.
            item.mappedTypeId = mappedTypes.TryGetValue(typeToMap, out var mappedId) ? mappedId : typeToMap;
            
            data[i] = item;
        }

        return (ResultInfo.Ok, data, mappedTypes);
    }

    /// <summary>
    /// Find types that are missing or inactive + filter duplicates
    /// </summary>
    static IReadOnlyCollection<CustomType?>? FindOutInconsistentTypes(IReadOnlyCollection<MappedTypeWithStatus> planeRawData)
    {
        // CustomTypeComparer collapses repeats, so a type appearing in many rows, once per status,
        // is reported to the user only once.
        HashSet<CustomType?> inconsistentTypes = new(CustomTypeComparer.Instance);

        foreach (var item in planeRawData) {
            string? currentTypeName = item.importedType?.Name;
            
            // A null or empty name skips the lookup, so the row's type counts as inconsistent.
            CustomType? mappedType = !string.IsNullOrEmpty(currentTypeName) 
                ? CustomStatusHelper.GetCustomTypeByName(currentTypeName!)
                : null;

            // Both a missing type and one that exists but is inactive need remapping.
            if (mappedType?.IsActive != true)
                inconsistentTypes.Add(item.importedType);
        }

        // Returns null instead of an empty set; callers treat null and zero alike.
        if (inconsistentTypes.Count <= 0)
            return null;
        
        return inconsistentTypes;
    }

    static Task<(ResultInfo resultInfo, IReadOnlyDictionary<string, string>? mappedTypeMapping)> MatchTypesAndShowPopup(
        Context context,
        IReadOnlyCollection<CustomType?> problemTypes,
        IReadOnlyDictionary<string, string>? defaultTypeMapping
    )
    {
        IReadOnlyList<CustomType> existedTypes = CustomStatusHelper.GetAllVisibleTypes();
        var resultInfo = new ResultInfo(Result.INVALID_INPUT_PARAMETERS, "Invalid types in the project");

        // With no visible project types this stage fails; with exactly one, a confirmation is
        // shown; with more, the user picks a target for each problem type.
        return existedTypes?.Count switch {
            null or 0 => Task.FromResult<(ResultInfo resultInfo, IReadOnlyDictionary<string, string>)>((resultInfo, null)),
            1 => MatchTypesToOneTypeAsync(),
            _ => MatchTypesWithUserPopupAsync(),
        };

        async Task<(ResultInfo, IReadOnlyDictionary<string, string>)> MatchTypesToOneTypeAsync()
        {
            var typeMappingForLoadedProject = new Dictionary<string, string>(problemTypes.Count());
            var importedTypes = new List<string>(problemTypes.Count);

            CustomType currentType = existedTypes[0];
            foreach (CustomType? notMappedCurrentTypeId in problemTypes)
            {
                string importedTypeId = notMappedCurrentTypeId?.Name ?? string.Empty;
                // Every problem type is sent to the single existing type, so no choice is needed,
                // only consent.
                typeMappingForLoadedProject.Add(importedTypeId, currentType.Name!);

                // The message lists display names, with a localized fallback for rows that had no
                // type.
                string importedTypeName = notMappedCurrentTypeId?.GetNameLocalizedIfNeeded() ?? "IssueTracker.ImportIssuesPopup.BcfNoType".LocalizeString();
                importedTypes.Add(importedTypeName);
            }

            // The format string receives the joined imported type names as its first argument and
            // the target type's name as its second.
            string currentTypeMapping = string.Format("IssueTracker.ImportIssuesPopup.Message.TypesWillBeAssignedToOneType".LocalizeString(), string.Join(", ", importedTypes), currentType.GetNameLocalizedIfNeeded());
            UserDecisionEnum autoMappingResult = await SingletonShared<IMessageBoxAsync>.Instance.ShowMessage(
                currentTypeMapping,
                new InterruptionViewParams {
                    iconType = IconTypeEnum.Info,
                    WindowTitle = "IssueTracker.ImportIssuesPopup.Title.TypesNotFound".LocalizeString(),
                    DecisionTitle1 = "Confirm".LocalizeString(),
                    DecisionHotkey1 = KeyCodeEnum.Return,
                    DecisionTitle2 = UserText.Cancel,
                    DecisionHotkey2 = KeyCodeEnum.Escape
                },
            context);

            // Only UserDecisionEnum.Story1Result counts as confirmation; any other answer,
            // including the Escape hotkey, is treated as a user cancel.
            ResultInfo resultInfo = autoMappingResult == UserDecisionEnum.Story1Result 
                ? ResultInfo.Ok 
                : ResultInfo.UserCancel;
            
            // The mapping is returned even after a cancel, but the caller discards it because the
            // result is not Ok.
            return (resultInfo, typeMappingForLoadedProject);
        }

        async Task<(ResultInfo, IReadOnlyDictionary<string, string>)> MatchTypesWithUserPopupAsync()
        {
            // All visible type names are offered as choices in every row of the popup.
            IEnumerable<string> workflowTypesNames = CustomStatusHelper.GetAllVisibleTypesNames();

            var typeMappings = new List<IPlatformSpecific.IssueTypeMapping>(problemTypes.Count);
            foreach (CustomType? problemTypeID in problemTypes) {
                // A previously saved translation is used to preselect the target where it still
                // applies.
                string? defaultMappedTypeId = GetDefaultMappedTypeId(problemTypeID?.Name);
                var mappingItem = new IPlatformSpecific.IssueTypeMapping(problemTypeID, defaultMappedTypeId, workflowTypesNames);
                typeMappings.Add(mappingItem);
            }
            
            IReadOnlyList<IPlatformSpecific.MappedIssueType>? mappingResult = 
                await SingletonShared<IPlatformSpecific>.Instance.ShowIssueTypeMappingPopup(typeMappings, context);
            
            // A null popup result means the user cancelled, and ConvertToTypeDictionary then
            // returns null as well.
            return (mappingResult != null ? ResultInfo.Ok : ResultInfo.UserCancel, ConvertToTypeDictionary(mappingResult));

            // Find default mapping type ID
            string? GetDefaultMappedTypeId(string? importedTypeId)
            {
                // An empty string means no preselection in the popup.
                if (importedTypeId == null || defaultTypeMapping == null)
                    return string.Empty;

                // When the key is absent, defaultCurrentTypeId stays null and falls into the
                // no-type branch below.
                _ = defaultTypeMapping.TryGetValue(importedTypeId, out string? defaultCurrentTypeId);

                CustomType? type = !string.IsNullOrEmpty(defaultCurrentTypeId) 
                    ? CustomStatusHelper.GetCustomTypeByName(defaultCurrentTypeId!) 
                    : null;

                // A saved target is preselected only while it is still an active type in the
                // project.
                return type?.IsActive == true 
                    ? defaultCurrentTypeId // Default maps exists + still used
                    : string.Empty; // Don't found or inactive
            }
        }
    }

    #endregion


    #region Mapping Statuses

    /// <summary>
    /// Returns the rows with mappedStatusId filled in, plus the user's choices keyed by mapped type
    /// name, then imported status name, or null when no popup was needed.
    /// </summary>
    static async Task<(ResultInfo resultInfo, List<MappedTypeWithStatus>?, IReadOnlyDictionary<string, IDictionary<string, string>>?)> ValidateAndMatchStatusesAsync(
        Context context, 
        List<MappedTypeWithStatus> data,
        IReadOnlyDictionary<MarkerAPI.TypeStatus, string>? defaultStatusMapping
    )
    {
        var problematicStatuses = FindOutInconsistentStatuses(data, defaultStatusMapping);
        if (problematicStatuses?.Count is null or 0)
            return (ResultInfo.Ok, data, null);

        (ResultInfo resultInfo, IReadOnlyDictionary<string, IDictionary<string, string>>? mappedStatuses) 
            = await MatchStatusesAndShowPopup(context, problematicStatuses);

        if (!resultInfo.IsOk)
            return (resultInfo, null, null);

        for (int i = 0; i < data.Count; i++)
        {
            MappedTypeWithStatus item = data[i];

            // The lookup uses the mapped type, not the imported one, because the popup grouped
            // statuses under the target workflow's type.
            string typeToFind = item.mappedTypeId;
            string statusToMap = item.importedStatus?.Name ?? string.Empty;
            // Both levels must match; otherwise the row keeps its imported status name, as
            // statuses already valid in the workflow were never sent to the popup.
            item.mappedStatusId = mappedStatuses.TryGetValue(typeToFind, out var statusDict) && statusDict.TryGetValue(statusToMap, out var mappedId) 
                ? mappedId : statusToMap;
            
            data[i] = item;
        }

        return (ResultInfo.Ok, data, mappedStatuses);
    }

    /// <summary> Find statuses that are missing + filter duplicates (same missing status from different types) </summary>
    static IReadOnlyCollection<IPlatformSpecific.CustomStatusMapping>? FindOutInconsistentStatuses(IReadOnlyCollection<MappedTypeWithStatus> planeRawData, IReadOnlyDictionary<MarkerAPI.TypeStatus, string>? defaultStatusMapping)
    {
        // Deduplicates by mapped type name plus status name, so the same missing status shared by
        // several imported types under one target appears once.
        var statusesMapping = new HashSet<IPlatformSpecific.CustomStatusMapping>(TypeWithStatusComparer.Instance);
        foreach (var item in planeRawData)
        {
            CustomType? currentType = CustomStatusHelper.GetCustomTypeByName(item.mappedTypeId);
            // The valid statuses are those of the workflow attached to the row's mapped type.
            IEnumerable<string> currentStatuses = CustomStatusHelper.GetCustomStatuses(currentType == null ? null : CustomStatusHelper.GetCustomWorkflow(currentType.Value))
                .Select(s => s.Name!);
            
            // A row with no status is compared as the empty name.
            string? importedStatusName = item.importedStatus?.Name ?? string.Empty;
            // A status already present in the target workflow needs no mapping.
            if (currentStatuses.Contains(importedStatusName))
                continue;

            var status = new IPlatformSpecific.CustomStatusMapping(currentType, item.importedStatus, GetDefaultMappedStatusId(currentType!.Value, importedStatusName, currentStatuses), currentStatuses);
            statusesMapping.Add(status);
        }


        if (statusesMapping.Count <= 0)
            return null;

        return statusesMapping;


        // A local function that reads defaultStatusMapping from the enclosing method and returns
        // an empty string when there is nothing to preselect.
        string GetDefaultMappedStatusId(CustomType mappedType, string importedStatusId, IEnumerable<string> workflowStatuses) 
        {
            if (string.IsNullOrEmpty(importedStatusId) || workflowStatuses == null || defaultStatusMapping == null)
                return string.Empty;

            // The default key is the mapped type with the imported status; for example, (Clash,
            // Reopened) → Open preselects Open only if Clash's workflow has Open.
            _ = defaultStatusMapping.TryGetValue(new MarkerAPI.TypeStatus(mappedType.Name, importedStatusId), out string defaulMappedStatusId);

            // A missing key leaves the value null, which the workflow list does not contain, so
            // the result is an empty string.
            return workflowStatuses.Contains(defaulMappedStatusId) 
                ? defaulMappedStatusId
                : string.Empty;
        }
    }

    static async Task<(ResultInfo resultInfo, IReadOnlyDictionary<string, IDictionary<string, string>>?)> MatchStatusesAndShowPopup(
        Context context,
        IReadOnlyCollection<IPlatformSpecific.CustomStatusMapping> problemStatuses
    )
    {
        IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus> mappedStatuses = 
            await SingletonShared<IPlatformSpecific>.Instance.ShowCustomStatusMappingPopupForImportSpecifyingAsync(problemStatuses, context);

        // A null popup result is read as the user cancelling the status mapping.
        ResultInfo resultInfo = mappedStatuses != null ? ResultInfo.Ok : ResultInfo.UserCancel;
        return (resultInfo, ConvertToTypeWithStatusDictionary(mappedStatuses));
    }

    private sealed class TypeWithStatusComparer : IEqualityComparer<IPlatformSpecific.CustomStatusMapping>
    {
        /// <summary>
        /// Each read creates a new comparer; it holds no state, so instances are interchangeable.
        /// </summary>
        public static TypeWithStatusComparer Instance => new();

        private TypeWithStatusComparer()
        {
        }

        /// <summary>
        /// Two entries are equal when both their type names and their status names match, with null
        /// names comparing equal to each other.
        /// </summary>
        public bool Equals(IPlatformSpecific.CustomStatusMapping x, IPlatformSpecific.CustomStatusMapping y) =>
            x.currentIssueType?.Name == y.currentIssueType?.Name &&
            x.currentStatus?.Name == y.currentStatus?.Name;

        /// <summary>
        /// Hashes the concatenated names; equal pairs always hash alike, while pairs like "ab"+"c"
        /// and "a"+"bc" merely collide and are told apart by Equals.
        /// </summary>
        public int GetHashCode(IPlatformSpecific.CustomStatusMapping obj) =>
            (int)Hash.Int(obj.currentIssueType?.Name + obj.currentStatus?.Name);
    }
    #endregion

    /// <summary>
    /// Regroups validated rows into imported type name → imported status name → (mapped type,
    /// mapped status), the shape returned to the caller.
    /// </summary>
    static Dictionary<string, Dictionary<string, MarkerAPI.TypeStatus>> ConvertToTypeWithStatusDictionary(IReadOnlyCollection<MappedTypeWithStatus> validatedData)
    {
        var typeStatusDict = new Dictionary<string, Dictionary<string, MarkerAPI.TypeStatus>>();
        foreach (var item in validatedData)
        {
            // Rows without an imported type are grouped under the empty string.
            string typeToAdd = item.importedType?.Name ?? string.Empty;
            if (!typeStatusDict.TryGetValue(typeToAdd, out var statusDict))
            {
                statusDict = new Dictionary<string, MarkerAPI.TypeStatus>();
                typeStatusDict.Add(typeToAdd, statusDict);
            }

            var newStatus = new MarkerAPI.TypeStatus(item.mappedTypeId!, item.mappedStatusId!);
            string statusToAdd = item.importedStatus?.Name ?? string.Empty;
            // The indexer overwrites, so a repeated status under the same imported type keeps the
            // last row's mapping.
            statusDict[statusToAdd] = newStatus;
        }

        return typeStatusDict;
    }
    
    // Returns the default mappings overridden by the user-selected ones
    static IReadOnlyDictionary<string, string>? RemoveEqales(IReadOnlyDictionary<string, string>? typeMapping, IReadOnlyDictionary<string, string>? defaultTypeMapping)
    {
        // With no user choices the defaults are kept as they are; with no defaults, the user
        // choices alone are saved.
        if (typeMapping == null)
            return defaultTypeMapping;
        
        if (defaultTypeMapping == null)
            return typeMapping;
        
        // Works on a copy so the loaded defaults are not modified; defaults {A→X, B→Y} with
        // choices {B→Z, C→W} give {A→X, B→Z, C→W}.
        var customMapping = defaultTypeMapping.ToDictionary(p => p.Key, p => p.Value);
        foreach (var item in typeMapping)
            customMapping[item.Key] = item.Value;
        
        return customMapping;
    }

    static IReadOnlyDictionary<MarkerAPI.TypeStatus, string>? ConvertToTypeStatusDictionary(IReadOnlyDictionary<string, IDictionary<string, string>>? statusMapping, IReadOnlyDictionary<MarkerAPI.TypeStatus, string>? defaultStatusMapping)
    {
        // No status popup means nothing new to store, so the defaults pass through.
        if (statusMapping == null)
            return defaultStatusMapping;
        
        // Keys are compared with TypeStatusComparer, so a user choice replaces a default entry for
        // the same type and status instead of sitting beside it.
        var customStatusMapping = new Dictionary<MarkerAPI.TypeStatus, string>(TypeStatusComparer.Instance);
        if (defaultStatusMapping != null)
        {
            foreach (var item in defaultStatusMapping)
                customStatusMapping[item.Key] = item.Value;
        }

        foreach (var item in statusMapping)
        {
            foreach (var statusPair in item.Value)
            {
                // Flattens the nested popup result, type → {status → new status}, into one entry
                // per (type, status) key, and the user's choice wins over the default.
                var src = new MarkerAPI.TypeStatus(item.Key, statusPair.Key);
                customStatusMapping[src] = statusPair.Value;
            }
        }
        
        return customStatusMapping;
    }

    internal static IReadOnlyDictionary<string, string>? ConvertToTypeDictionary(IReadOnlyCollection<IPlatformSpecific.MappedIssueType>? mappedTypes)
    {
        if (mappedTypes == null)
            return null;
            
        // Each currentTypeId is expected once; Dictionary.Add throws on a repeated key.
        var typeDictionary = new Dictionary<string, string>(mappedTypes.Count);
        foreach (var item in mappedTypes)
            typeDictionary.Add(item.currentTypeId, item.newTypeId);

        return typeDictionary;
    }

    /// <summary>
    /// Groups the status popup's answers by issue type name into the nested form that
    /// ValidateAndMatchStatusesAsync looks rows up in.
    /// </summary>
    internal static IReadOnlyDictionary<string, IDictionary<string, string>>? ConvertToTypeWithStatusDictionary(IReadOnlyCollection<IPlatformSpecific.IssueTypeWithMappedStatus>? mappedStatuses)
    {
        if (mappedStatuses == null)
            return null;

        var typeStatusDict = new Dictionary<string, IDictionary<string, string>>();
        foreach (IPlatformSpecific.IssueTypeWithMappedStatus item in mappedStatuses)
        {
            // issueType is read through Value, so every popup entry is expected to carry a type.
            string typeToAdd = item.issueType.Value.Name!;
            if (!typeStatusDict.TryGetValue(typeToAdd, out IDictionary<string, string> statusDict)) 
            {
                statusDict = new Dictionary<string, string>();
                typeStatusDict.Add(typeToAdd, statusDict);
            }

            string statusToAdd = item.currentStatus?.Name ?? string.Empty;
            // A status is expected only once per type, because Dictionary.Add throws on a repeated
            // key, unlike the indexer used for the final result.
            statusDict.Add(statusToAdd, item.newStatusId);
        }

        return typeStatusDict;
    }
}
