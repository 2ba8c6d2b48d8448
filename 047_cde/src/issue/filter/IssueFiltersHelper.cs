/*
 * Converts issue filter presets between the local dictionary of rules keyed by IssueFilterRuleType
 * and the API preset's flat list of numeric rules, and keeps the lookup tables, naming, sorting
 * and permission helpers around that conversion. Loading goes through CreatePresetDataFromApi into
 * CreateLocalRulesFromApi, which maps each numeric type and filter set, drops unknown and excluded
 * types, then runs the CreatedFrom, type stamp and status migrations in a fixed order. Saving goes
 * through CreateApiRulesFromLocal, which leaves out types missing from allRuleTypes and writes an
 * extra numeric status rule next to each custom status rule. The static tables are built once per
 * type initialization and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using aux.Extensions;
using UnityEngine;
using VIMAPIPreset = vim.MarkerFilterPreset;
using id = vim.Marker.PropEnum;
using maxApi = vim.Marker;


namespace issue.filter
{
    public static class IssueFiltersHelper
    {
        public const string AnyStampId = "78f63fa3-0bfa-44ec-928f-5c92bab647f2";
        public const string currentUserStringId = "_Current_User_Key_";
        public const string NoTagStringId = "_No_Tag_Key_";

        /// <summary>
        /// Title keys for the rule types: most are plain English phrases, isClashString and
        /// byStatusCategoryString are dotted keys, and byTypeString and byIssueTypeString hold the
        /// same text.
        /// </summary>
        public const string byStampColorString = "By stamp color";
        public const string byStampCategoryString = "By stamp category";
        public const string byStampTemplateString = "By stamp";
        public const string byCreatedFromString = "Created from";
        public const string byTypeString = "By type";
        public const string isClashString = "IssueFilter.IsClash.Title";
        public const string byAssigneeString = "By assignee";
        public const string byPriorityString = "By priority";
        public const string byStatusString = "By status";
        public const string byReporterString = "By reporter";
        public const string byWatchersString = "By watchers";
        public const string byTagsString = "By tag";
        public const string bySheetsString = "By sheets";
        public const string byDisciplineString = "By discipline";
        public const string byCategoryString = "By category";
        public const string byLevelString = "By level";
        public const string byAreaString = "By area";
        public const string byRoomString = "By room";
        public const string bySpaceString = "By space";
        public const string byZoneString = "By zone";
        public const string byTest = "By test";
        public const string bySourceFile = "By source file";
        public const string byGrid1 = "By grid x";
        public const string byGrid2 = "By grid y";
        public const string byPrivacy = "By privacy";
        public const string byAttachedDocs = "By attached docs";
        public const string byRFI = "By RFI";
        public const string byRFIStatus = "By RFI status";
        public const string byDeadline = "By deadline";
        public const string byCreatedDate = "By created date";
        public const string byClosedDate = "By closed date";
        public const string byAssigneeCompany = "By assignee company";
        public const string byAssigneeLocation = "By assignee location";
        public const string byAssigneeDepartment = "By assignee department";
        public const string bySheetTags = "By sheet tag";
        public const string byIssueTypeString = "By type";
        public const string byStatusCategoryString = "IssueFilter.ByStatusCategory.Title";

        /// <summary>
        /// A type counts as deprecated when it is not in allRuleTypes, which is seeded from the
        /// keys of ruleType2localizationKey. So a type with no title entry, such as ByStatus, is
        /// left out when saving.
        /// </summary>
        public static bool IsDeprecated(this IssueFilterRuleType filterType)
        {
            return !allRuleTypes.Contains(filterType);
        }
        /// <summary>
        /// Throws KeyNotFoundException for any type without an entry, which includes every
        /// deprecated type, so check IsDeprecated first when the type may be old.
        /// </summary>
        public static string GetLocalizationString(this IssueFilterRuleType type)
        {
            return ruleType2localizationKey[type];
        }

        /// <summary>
        /// Membership test against rulesWithReadableTypeIds. Types such as ByStampColor,
        /// ByPriority, ByPrivacy and the date rules give false.
        /// </summary>
        public static bool IsReadableIds(this IssueFilterRuleType type)
        {
            return rulesWithReadableTypeIds.Contains(type);
        }

        /// <summary>
        /// Each entry does two jobs: it names the title key for a rule type, and through
        /// allRuleTypes it marks the type as current. Removing an entry makes that type deprecated,
        /// so it is no longer saved to the API, and GetLocalizationString throws for it.
        /// </summary>
        private static Dictionary<IssueFilterRuleType, string> ruleType2localizationKey = new Dictionary<IssueFilterRuleType, string>
        {
            { IssueFilterRuleType.ByStampColor,         byStampColorString },
            { IssueFilterRuleType.ByStampCategory,      byStampCategoryString },
            { IssueFilterRuleType.ByCreatedFrom,        byCreatedFromString },
            { IssueFilterRuleType.ByAssigne,            byAssigneeString },
            { IssueFilterRuleType.ByPriority,           byPriorityString },
            { IssueFilterRuleType.ByReporter,           byReporterString },
            { IssueFilterRuleType.ByWatchers,           byWatchersString },
            { IssueFilterRuleType.ByTag,                byTagsString },
            { IssueFilterRuleType.BySheets,             bySheetsString },
            { IssueFilterRuleType.ByDiscipline,         byDisciplineString },
            { IssueFilterRuleType.ByCategory,           byCategoryString },
            { IssueFilterRuleType.ByLevel,              byLevelString },
            { IssueFilterRuleType.ByTest,               byTest },
            { IssueFilterRuleType.BySourceFile,         bySourceFile },
            { IssueFilterRuleType.ByGridX,              byGrid1 },
            { IssueFilterRuleType.ByGridY,              byGrid2 },
            { IssueFilterRuleType.ByPrivacy,            byPrivacy },
            { IssueFilterRuleType.ByAttachedDocs,       byAttachedDocs },
            { IssueFilterRuleType.ByProcoreRFIType,     byRFI },
            { IssueFilterRuleType.ByProcoreRFIStatus,   byRFIStatus },
            { IssueFilterRuleType.ByDeadline,           byDeadline },
            { IssueFilterRuleType.ByCreatedDate,        byCreatedDate },
            { IssueFilterRuleType.ByClosedDate,         byClosedDate },
            { IssueFilterRuleType.ByType3,              isClashString },
            { IssueFilterRuleType.ByStamp2,             byStampTemplateString },
            { IssueFilterRuleType.ByArea,               byAreaString },
            { IssueFilterRuleType.ByRoom,               byRoomString },
            { IssueFilterRuleType.BySpace,              bySpaceString },
            { IssueFilterRuleType.ByZone,               byZoneString },
            { IssueFilterRuleType.ByAssigneeCompany,     byAssigneeCompany },
            { IssueFilterRuleType.ByAssigneeLocation,    byAssigneeLocation },
            { IssueFilterRuleType.ByAssigneeDepartment,  byAssigneeDepartment },
            { IssueFilterRuleType.BySheetTags,  bySheetTags },
            { IssueFilterRuleType.ByCustomType,  byIssueTypeString },
            { IssueFilterRuleType.ByCustomStatus,  byStatusString },
            { IssueFilterRuleType.ByStatusCategory,  byStatusCategoryString },
        };

        /// <summary>
        /// Static field initializers run in textual order, so ruleType2localizationKey is already
        /// built when this copies its keys. Moving this field above that dictionary would pass null
        /// and fail type initialization. The set is public and can be edited at run time, which
        /// changes IsDeprecated without touching the title table.
        /// </summary>
        public static HashSet<IssueFilterRuleType> allRuleTypes = new HashSet<IssueFilterRuleType>(ruleType2localizationKey.Keys);

        private static HashSet<IssueFilterRuleType> rulesWithReadableTypeIds = new HashSet<IssueFilterRuleType>
        {
            IssueFilterRuleType.ByAssigne,
            IssueFilterRuleType.ByReporter,
            IssueFilterRuleType.ByWatchers,
            IssueFilterRuleType.ByTag,
            IssueFilterRuleType.ByDiscipline,
            IssueFilterRuleType.ByCategory,
            IssueFilterRuleType.ByLevel,
            IssueFilterRuleType.ByArea,
            IssueFilterRuleType.ByRoom,
            IssueFilterRuleType.BySpace,
            IssueFilterRuleType.ByZone,
            IssueFilterRuleType.ByTest,
            IssueFilterRuleType.BySourceFile,
            IssueFilterRuleType.ByGridX,
            IssueFilterRuleType.ByGridY,
            IssueFilterRuleType.ByStampCategory,
            IssueFilterRuleType.ByStamp2,
            IssueFilterRuleType.ByAssigneeCompany,
            IssueFilterRuleType.ByAssigneeLocation,
            IssueFilterRuleType.ByAssigneeDepartment,
            IssueFilterRuleType.BySheetTags,
            IssueFilterRuleType.ByCustomType,
            IssueFilterRuleType.ByCustomStatus,
            IssueFilterRuleType.ByStatusCategory,
        };

       
        /// <summary>
        /// Maps eleven marker property ids to their rule types. GetRuleType throws
        /// KeyNotFoundException for any property not listed here.
        /// </summary>
        private static Dictionary<id, IssueFilterRuleType> prop2ruleType = new Dictionary<id, IssueFilterRuleType>
        {
            {  id.Discipline,   IssueFilterRuleType.ByDiscipline  },
            {  id.Category,     IssueFilterRuleType.ByCategory  },
            {  id.Level,        IssueFilterRuleType.ByLevel  },
            {  id.Area,         IssueFilterRuleType.ByArea  },
            {  id.Room,         IssueFilterRuleType.ByRoom  },
            {  id.Space,        IssueFilterRuleType.BySpace  },
            {  id.Zone,         IssueFilterRuleType.ByZone  },
            {  id.Test,         IssueFilterRuleType.ByTest  },
            {  id.SourceFile,   IssueFilterRuleType.BySourceFile  },
            {  id.GridLine1,        IssueFilterRuleType.ByGridX  },
            {  id.GridLine2,        IssueFilterRuleType.ByGridY  },
        };

        public static IssueFilterRuleType GetRuleType(this id property) => prop2ruleType[property];
        /// <summary>
        /// Returns a new set on each call, so callers can add or remove entries without changing
        /// the table.
        /// </summary>
        public static HashSet<IssueFilterRuleType> GetPropRuleTypes() => new HashSet<IssueFilterRuleType>(prop2ruleType.Values);

        private static readonly List<IssueFilterRuleType> StampsRuleTypes = new List<IssueFilterRuleType>
        {
            IssueFilterRuleType.ByStamp2,
            IssueFilterRuleType.ByStampCategory
        };

        /// <summary>
        /// Like GetPropRuleTypes, this copies the list into a new set each time, so the two stamp
        /// types can be edited by the caller freely.
        /// </summary>
        public static HashSet<IssueFilterRuleType> GetStampsRuleTypes() => new HashSet<IssueFilterRuleType>(StampsRuleTypes);
        
        /// <summary>
        /// Pairs an API preset with a sort position so that List.Sort, which uses IComparable here,
        /// orders presets by that position alone and ignores their contents.
        /// </summary>
        public class ApiPresetSortContainer : IComparable<ApiPresetSortContainer>
        {
            public VIMAPIPreset data { get; private set; }
            private int order;

            public ApiPresetSortContainer(VIMAPIPreset model, int order)
            {
                this.data = model;
                this.order = order;
            }

            public int CompareTo(ApiPresetSortContainer other)
            {
                return order.CompareTo(other.order);
            }
        }

        /// <summary>
        /// Hands the comparison to the presenter's own CompareTo, so presenters can be sorted by
        /// APIs that take an IComparer.
        /// </summary>
        public class PresetComparer6 : IComparer<IssueFilterPresetPresenter>
        {
            public int Compare(IssueFilterPresetPresenter x, IssueFilterPresetPresenter y)
            {
                return x.CompareTo(y);
            }
        }

        /// <summary>
        /// Reorders presets by the positions in orderMap. Presets whose GUID is missing get
        /// position 1000, so they land after any preset mapped below 1000. For example, with map
        /// {A: 2, B: 0} and an unmapped C, the result is B, A, C. List.Sort is not stable, so
        /// presets with equal positions may come out in any relative order.
        /// </summary>
        public static void SortListByOrderMap(ref List<VIMAPIPreset> list, Dictionary<Guid, int> orderMap)
        {
            List<ApiPresetSortContainer> sortings = new List<ApiPresetSortContainer>();
            foreach (var preset in list)
            {
                if (!orderMap.TryGetValue(preset.GUID, out var ordIndex))
                    ordIndex = 1000;
                sortings.Add(new ApiPresetSortContainer(preset, ordIndex));
            }

            sortings.Sort();
            // The caller's variable is replaced with a new list built from the sorted containers;
            // the original list object is left in its old order.
            list = sortings.ConvertAll(p => p.data);
        }
        
        /// <summary>
        /// Assign a unique name based to the preset. 
        /// </summary>
        /// <param name="preset">Model of a preset.</param>
        /// <param name="fullList">List of shared presets</param>
        /// <param name="all">List of personal and shared presets</param>
        public static void AssignUniqueName(VIMAPIPreset preset, List<VIMAPIPreset> fullList, List<PresetCore> all)
        {            
            // baseName is taken once, so suffixes do not stack: if "Report" is taken, the name
            // becomes "Report 1", then "Report 2", never "Report 1 1". The fullList check skips
            // the preset itself by reference, but the check against all does not skip anything, so
            // a match there under the current name always forces a suffix.
            var baseName = preset.Name;
            var ndx = 0;
            
            while (fullList.Exists(n => n != preset && n.Name == preset.Name) 
            || all.Exists(p => p.nameStr == preset.Name))
            {
                preset.Name = $"{baseName} {++ndx}";
            }
        }

        public static IssueFilterPresetCreateData CreatePresetDataFromApi(VIMAPIPreset apiPreset)
        {            
            // Rules pass through CreateLocalRulesFromApi, so the returned create data already
            // holds migrated rules rather than the raw API ones.
            var rules = CreateLocalRulesFromApi(apiPreset.notNullRules());
            // Any share value other than Everyone is treated as personal.
            var presetSharingType = apiPreset.Share == VIMAPIPreset.ShareEnum.Everyone ? PresetCore.pType.SHARED : PresetCore.pType.PERSONAL;

            // Sorting stays null when the API preset has none. CreateApiSortingFromLocal maps null
            // back to null, so a missing sorting survives a round trip.
            issue.sorting.SortingPreset sorting = null;

            if(apiPreset.Sorting != null)
            {
                sorting = new issue.sorting.SortingPreset(apiPreset.Sorting);
            }

            return new IssueFilterPresetCreateData(apiPreset.GUID, apiPreset.Name, rules, sorting, false, presetSharingType);
        }

        /// <summary>
        /// Maps the API's numeric filter set to a mode: 0 is AND, 1 is OR, 2 is NOT. Any other
        /// value, such as 7 or -1, falls back to OR rather than failing.
        /// </summary>
        public static  IssueFilterMode FilterSetToFilterMode(int mode)
        {
            switch (mode)
            {
                case 0:
                    return IssueFilterMode.AND;
                case 1:
                    return IssueFilterMode.OR;
                case 2:
                    return IssueFilterMode.NOT;
                default:
                    return IssueFilterMode.OR;
            }
        }

        /// <summary>
        /// The raw number is cast only when IssueFilterRuleType defines it. Anything else becomes
        /// Unknown, and CreateLocalRulesFromApi skips Unknown.
        /// </summary>
        private static IssueFilterRuleType GetTypeById(int id)
        {
            if (Enum.IsDefined(typeof(IssueFilterRuleType), id))
            {
                return (IssueFilterRuleType)id;
            }

            return IssueFilterRuleType.Unknown;
        }

        /// <summary>
        /// Each API rule becomes a FilteringRule whose items go into a HashSet, so duplicate ids
        /// collapse to one. If two API rules share a type, the later one replaces the earlier one
        /// through the indexer assignment below.
        /// </summary>
        public static Dictionary<IssueFilterRuleType, FilteringRule> CreateLocalRulesFromApi(List<VIMAPIPreset.Rule> apiRules)
        {
            var rules = new Dictionary<IssueFilterRuleType, FilteringRule>();

            foreach (var apiRule in apiRules)
            {
                var type = GetTypeById(apiRule.RuleType);
                var isUnknownType = type == IssueFilterRuleType.Unknown;
                bool isPropIssueType = type == IssueFilterRuleType.ByProcoreCoordinationIssueStatus
                    || type == IssueFilterRuleType.ByProcoreCoordinationIssueType;
                bool isDeletedAt = type == IssueFilterRuleType.ByDeletedAt;

                // Unknown numbers, the two coordination issue types and ByDeletedAt are dropped
                // here, so they never reach the local dictionary or the migrations.
                if (isUnknownType || isPropIssueType || isDeletedAt)
                    continue;

                var filterMode = FilterSetToFilterMode(apiRule.FilterSet);
                var rule = new FilteringRule(new HashSet<string>(apiRule.Items), filterMode);

                rules[type] = rule;
            }

            // Migrations run only after every rule is collected, because they look across types.
            // The CreatedFrom step may add or extend BySheets, and the status migration checks for
            // ByCustomStatus and ByStatusCategory, which may come later in the API list.
            if (rules.ContainsKey(IssueFilterRuleType.ByCreatedFrom))
                CreatedFromSelected2DMigration.Apply(rules);

            if (TypeStampMigration.IsRequired(rules))
                TypeStampMigration.Apply(rules);

            // Apply returns the same dictionary it was given, now with ByCustomStatus added.
            if (IssueStatusMigration.IsRequired(rules))
                rules = IssueStatusMigration.Apply(in rules);

            // Runs whether or not the migration ran, so a ByStatus rule never survives loading.
            // That includes the case where migration was skipped because a newer status rule
            // already existed.
            rules = IssueStatusMigration.RemoveOldFormat(in rules);

            return rules;
        }

        /// <summary>
        /// Flattens the preset's rules into API rules, writing enum values as ints and copying ids
        /// into a list. Deprecated types are left out, so a loaded preset that still held one loses
        /// it when saved.
        /// </summary>
        public static List<VIMAPIPreset.Rule> CreateApiRulesFromLocal(IFilteringPreset preset)
        {
            string category2status(string customStatusId)
            {
                var status = CustomStatusHelper.GetStatusByName(customStatusId);

                if(status == null)
                    return string.Empty;

                maxApi.StatusEnum standard;


                if (status.Value.IsStandard)
                    standard = vim.MarkerAPI.CustomAPI.StatusStandardGUIDToStatus[status.Value.GUID];
                else
                    standard = status.Value.Category switch
                    {
                        maxApi.CustomStatus.CategoryEnum.ToDo => maxApi.StatusEnum.Open,
                        maxApi.CustomStatus.CategoryEnum.Tracking => maxApi.StatusEnum.InProgress,
                        maxApi.CustomStatus.CategoryEnum.Done => maxApi.StatusEnum.Closed,
                        _ => maxApi.StatusEnum.Open
                    };

                return ((int)standard).ToString();
            }

            var dict = preset.GetRules();
            var rules = new List<VIMAPIPreset.Rule>();

            foreach (var kvp in dict)
            {
                var type = kvp.Key;

                if (type.IsDeprecated())
                    continue;

                var rule = kvp.Value;
                var vimRule = new VIMAPIPreset.Rule()
                {
                    Items = rule.ids.ToList(),
                    FilterSet = (int)rule.filterMode,
                    RuleType = (int)type
                };

                rules.Add(vimRule);

                // Next to each ByCustomStatus rule, a second rule with raw type number 3 is
                // written. It keeps the same filter mode and lists the converted numeric statuses
                // in the same order as the ids. Names that did not resolve appear in it as empty
                // strings.
                if (type == IssueFilterRuleType.ByCustomStatus)
                {
                    var statusConvertedRule = new VIMAPIPreset.Rule()
                    {
                        Items = rule.ids.SelectToList(category2status),
                        FilterSet = (int)rule.filterMode,
                        RuleType = 3
                    };
                    rules.Add(statusConvertedRule);
                }
            }

            return rules;
        }

        /// <summary>
        /// Returns null when there is no sorting. Otherwise it copies both options, writing each
        /// option type as an int, along with the unread-first flag.
        /// </summary>
        public static VIMAPIPreset.SortingPreset CreateApiSortingFromLocal(issue.sorting.SortingPreset preset)
        {
            if (preset == null)
                return null;

            return new VIMAPIPreset.SortingPreset
            {
                Primary = new VIMAPIPreset.SortingPreset.Option()
                {
                    Type = (int)preset.primary.type,
                    IsAscending = preset.primary.isAscending
                },
                Secondary = new VIMAPIPreset.SortingPreset.Option()
                {
                    Type = (int)preset.secondary.type,
                    IsAscending = preset.secondary.isAscending
                },
                UnreadFirst = preset.unreadFirst
            };
        }

        /// <summary>
        /// Looks up each presenter's loaded API preset by GUID. Presenters without one are logged
        /// and skipped, so the result can be shorter than the input and its indices need not match
        /// the presenters list.
        /// </summary>
        public static List<VIMAPIPreset> GetApiPresets(List<IssueFilterPresetPresenter> presenters)
        {
            var apiPresets = new List<VIMAPIPreset>();

            foreach (var p in presenters)
            {
                var apiPreset = vim.Marker.api.FilterPresets.GetLoaded(p.GUID);

                if (apiPreset != null)
                {
                    apiPresets.Add(apiPreset);
                }
                else
                {
                    Debug.LogError("UpdatePresetRules: could not find api preset to update: " + p.nameStr);
                }
            }

            return apiPresets;
        }

        /// <summary>
        /// Compares rule lists without regard to order: the counts must match, and each rule in
        /// aList must have an equal rule somewhere in bList. Matches are not paired one to one, so
        /// [X, X, Y] and [X, Y, Y] compare equal.
        /// </summary>
        public static bool IsSame(List<VIMAPIPreset.Rule> aList, List<VIMAPIPreset.Rule> bList)
        {
            return aList.Count == bList.Count && aList.TrueForAll(a =>
               bList.Exists(b =>
                   IsSame(a, b)
               )
           );
        }

        /// <summary>
        /// Matches filter set, type and item count, then checks that each item of a occurs in b,
        /// ignoring order. As with lists, duplicates are not paired, so items ["1", "1"] and ["1",
        /// "2"] compare equal.
        /// </summary>
        public static bool IsSame(VIMAPIPreset.Rule a, VIMAPIPreset.Rule b)
        {
            return a.FilterSet == b.FilterSet &&
                a.RuleType == b.RuleType &&
                a.Items.Count == b.Items.Count &&
                a.Items.TrueForAll(aitem => b.Items.Exists(bitem => aitem == bitem));
        }

        /// <summary>
        /// Only the names are passed on; picking the new name is left to
        /// DocumentHelperShared.GenerateNewName.
        /// </summary>
        public static string GetUniqueName(string name, List<PresetCore> list)
        {
            var all = list.ConvertAll(f => f.nameStr);
            return DocumentHelperShared.GenerateNewName(name, all);
        }

        /// <summary>
        /// Builds a zero-padding format with one "0" per decimal digit of count, and at least one.
        /// For count 250: 10 &lt;= 250 gives "00", 100 &lt;= 250 gives "000", and 1000 &gt; 250
        /// stops the loop, so the result is "000". Zero or a negative count gives "0".
        /// </summary>
        public static string GetFormat(int count)
        {
            int fmtCount = 1;
            string result = "0";

            while (Mathf.Pow(10, fmtCount) <= count)
            {
                fmtCount++;
                result += "0";
            }

            return result;
        }

        /// <summary>
        /// Assign a unique name by appending an increasing index to the base name.
        /// </summary>
        /// <param name="preset">Model of a preset.</param>
        /// <param name="fullList">List of presets</param>
        public static void AssignUniqueName(VIMAPIPreset preset, List<VIMAPIPreset> fullList)
        {
            // Uses the same suffix loop as the three-argument overload, but checks only fullList,
            // and skips the preset itself by reference.
            var baseName = preset.Name;
            var ndx = 0;
            
            while (fullList.Exists(n => n != preset && n.Name == preset.Name))
            {
                preset.Name = $"{baseName} {++ndx}";
            }
        }

        /// <summary>
        /// The non-short-circuit &amp; binds tighter than ||, so this reads PERSONAL || (SHARED
        /// &amp; hasRights). Personal presets can always be renamed, shared ones only with rights,
        /// and any other preset type gives false.
        /// </summary>
        public static bool CanRenamePreset(PresetCore model, bool hasRights)
        {
            return model.type == PresetCore.pType.PERSONAL ||
                   model.type == PresetCore.pType.SHARED & hasRights;
        }

        /// <summary>
        /// Same condition as CanRenamePreset, so changing one without the other makes rename and
        /// remove rights differ.
        /// </summary>
        public static bool CanRemovePreset(PresetCore model, bool hasRights)
        {
            return model.type == PresetCore.pType.PERSONAL ||
                   model.type == PresetCore.pType.SHARED & hasRights;
        }

        /// <summary>
        /// Lists the modes a filter set offers, in the order AND, OR, NOT. A set not handled below
        /// gives an empty list.
        /// </summary>
        public static List<IssueFilterMode> GetPossibleModes(this IssueFilterSet filterSet)
        {
            var result = new List<IssueFilterMode>();

            switch (filterSet)
            {
                case IssueFilterSet.AND_OR_NOT:
                    result.Add(IssueFilterMode.AND);
                    result.Add(IssueFilterMode.OR);
                    result.Add(IssueFilterMode.NOT);
                    break;
                case IssueFilterSet.OR_NOT:
                    result.Add(IssueFilterMode.OR);
                    result.Add(IssueFilterMode.NOT);
                    break;
                case IssueFilterSet.OR:
                    result.Add(IssueFilterMode.OR);
                    break;
                default:
                    break;
            };

            return result;
        }
        /// <summary>
        /// Returns the label key for a mode. Any mode other than AND, NOT or OR gives null, so
        /// callers must handle null.
        /// </summary>
        public static string GetLocalizationKey(this IssueFilterMode mode)
        {
            switch (mode)
            {
                case IssueFilterMode.AND:
                    return "All";
                case IssueFilterMode.NOT:
                    return "None of";
                case IssueFilterMode.OR:
                    return "Any";
            }

            return null;
        }

        public static Dictionary<IssueFilterRuleType, FilteringRule> GetIssuesWithAttachedDocPresetRules(cde.CDEId id)
        {
            var preset = GetCurrentIssuesPresetRules();
            preset[IssueFilterRuleType.ByAttachedDocs] = GetAttachedDocRule(id);
            return preset;
        }

        /// <summary>
        /// Builds a new dictionary on every call, so callers such as
        /// GetIssuesWithAttachedDocPresetRules can add rules without affecting each other.
        /// </summary>
        public static Dictionary<IssueFilterRuleType, FilteringRule> GetCurrentIssuesPresetRules()
        {
            return new()
            {
                [IssueFilterRuleType.ByStatusCategory] = GetStatusCategoryToDoAndTrackingRule()
            };
        }

        /// <summary>
        /// A one-id OR rule holding the document's strId.
        /// </summary>
        private static FilteringRule GetAttachedDocRule(cde.CDEId id)
        { 
            return new FilteringRule(new() {id.strId},IssueFilterMode.OR);
        }

        /// <summary>
        /// The category ids come from CustomStatusHelper. With OR mode, an issue in either category
        /// matches.
        /// </summary>
        private static FilteringRule GetStatusCategoryToDoAndTrackingRule()
        {
            return new FilteringRule(new() 
            {
                CustomStatusHelper.GetStatusCategoryId(maxApi.CustomStatus.CategoryEnum.ToDo),
                CustomStatusHelper.GetStatusCategoryId(maxApi.CustomStatus.CategoryEnum.Tracking)
            }, 
            IssueFilterMode.OR);
        }
    }
}
