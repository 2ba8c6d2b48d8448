/*
 * Builds the user-facing text that lists blockers and warnings for an issue automation before
 * sync. It checks stamps, assignees, watchers, custom issue types, search sets and location
 * filters against the current project and account state. Both entry points take one of three
 * paths: an override template's own values, a simple automation's single fields, or an advanced
 * automation's merged lists from IssueAutomationHelperShared. Each check returns null, an empty
 * string or a false needsShow flag when it has nothing to report, and the entry points join the
 * non-empty messages with newlines. Per-item checks collect offending names lazily and pick a
 * single-item format or a count-plus-list format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ClashDetection.IssueAutomation;
using ClashDetection.IssueAutomation.Advanced.FilterByLocationTags;
using ClashDetection.TestPanel;
using Evvirel.Clashes;
using services;
using UnityEngine.Pool;
using static ralveto.Project.Props5;
using vim;


namespace aux 
{
    public static class AdvancedAutomationHelper
    {
        /// <summary>
        /// Returns true, with every blocker joined by newlines, when any check reports a problem;
        /// otherwise message is null and the result is false. An override template replaces the
        /// automation's own settings entirely, and only the advanced path checks search sets.
        /// </summary>
        public static bool TryGetITSyncBlockers(this SClashesTestIssueAutomation automation, IssueTemplateData overrideTemplate, out string message)
        {
            // The pooled list is given back when the method's scope ends, so the joined message is
            // built before returning and the list itself must not be kept.
            using var _ = CollectionPool<List<string>, string>.Get(out var problems);

            string stampAbr = default;
            ColorTypeEnum stampColor = default;
            if (overrideTemplate is not null)
            {
                // The stamp is checked only when the template has pin data that yields stamp data;
                // no guid is passed here, so GetStampWarning gets the default Guid and the
                // abbreviation alone.
                if (overrideTemplate.pinData != null && overrideTemplate.pinData.TryGetStampData(out stampAbr, out stampColor))
                {
                    (bool needsShow, var problem) = GetStampWarning(stampAbr);
                    if (needsShow)
                        problems.Add(problem);
                }

                // Assignee and custom type are checked even when the template has no pin data.
                var asigneeWarning = GetAssigneeWarning(overrideTemplate.Assignee);
                if (asigneeWarning.needsShow)
                    problems.Add(asigneeWarning.message);

                var issueType = GetIssueCustomTypeWarning(overrideTemplate.CustomTypeName);
                if (!string.IsNullOrEmpty(issueType))
                    problems.Add(issueType);
            }
            else if (IssueAutomationHelperShared.IsSimpleAutomation(automation)) // simple
            {
                // The simple path reads single fields from the automation; a Stamp field that is
                // not set produces no stamp warning.
                var stampWarning = GetSimpleAutomationStampWarning(automation);
                if (stampWarning.needsShow)
                    problems.Add(stampWarning.message);

                var assigneeWarning = GetSimpleAutomationAssigneeWarning(automation);
                if (assigneeWarning.needsShow)
                    problems.Add(assigneeWarning.message);

                var issueType = GetSimpleAutomationCustomTypeWarning(automation);
                if (!string.IsNullOrEmpty(issueType))
                    problems.Add(issueType);
            }
            else
            {
                // true selects the short form, in which not-shared search sets are reported
                // together with the problematic ones instead of in their own paragraph.
                var searchSetsWarning = GetAdvancedAutomationSearchsetsWarning(automation, true);
                if (!string.IsNullOrEmpty(searchSetsWarning))
                    problems.Add(searchSetsWarning);

                var stampsWarning = GetAdvancedAutomationStampsWarning(automation);
                if (!string.IsNullOrEmpty(stampsWarning))
                    problems.Add(stampsWarning);

                var asigneesWarning = GetAdvancedAutomationAssigneesWarning(automation);
                if (!string.IsNullOrEmpty(asigneesWarning))
                    problems.Add(asigneesWarning);

                var custormTypesWarning = GetAdvancedAutomationCustomTypesWarning(automation);
                if (!string.IsNullOrEmpty(custormTypesWarning))
                    problems.Add(custormTypesWarning);
            }

            if(problems.Count > 0)
            {
                // Problems appear in the order the checks ran: search sets, stamps, assignees,
                // then custom types.
                message = problems.FormStringGeneric("\n");
                return true;
            }

            message = null;
            return false;
        }

        /// <summary>
        /// Collects non-blocking warnings: watchers on every path, plus location-filter warnings
        /// only for advanced automations, checked against levelsModel. The result is true exactly
        /// when the joined text is non-empty.
        /// </summary>
        public static bool TryGetITSyncWarnings(this SClashesTestIssueAutomation automation, IssueTemplateData overrideTemplate, EntityIdNamed? levelsModel, out string message)
        {
            using var _ = CollectionPool<List<string>, string>.Get(out var warnings);

            if (overrideTemplate is not null)
            {
                (bool needsShow, var warning) = GetWatchersWarning(overrideTemplate.Watchers);
                if (needsShow)
                    warnings.Add(warning);

                // Returning here keeps an override template from also being checked against the
                // automation's own watchers.
                message = warnings.FormStringGeneric("\n");
                return !string.IsNullOrEmpty(message);
            }

            if (IssueAutomationHelperShared.IsSimpleAutomation(automation))
            {
                (bool needsShow, var warning) = GetSimpleAutomationWatchersWarning(automation);
                if (needsShow)
                    warnings.Add(warning);

                message = warnings.FormStringGeneric("\n");
                return !string.IsNullOrEmpty(message);
            }

            // The advanced path checks watchers merged from every part of the advanced automation
            // data.
            var advancedWatchersWarning = GetAdvancedAutomationWatchersWarning(automation);
            if (!string.IsNullOrEmpty(advancedWatchersWarning))
                warnings.Add(advancedWatchersWarning);

            var locationProblems = LocationTagsHelper.GetAdvancedAutomationLocationFiltersWarning(automation.AdvancedAutomationData, levelsModel);
            // The location helper may return null instead of an empty list, so the null test is
            // needed before AddRange.
            if (locationProblems is not null)
                warnings.AddRange(locationProblems);

            message = warnings.FormStringGeneric("\n");
            return !string.IsNullOrEmpty(message);
        }

        /// <summary>
        /// Returns captions only for sets whose status is NOT_FOUND. The result is null, not an
        /// empty list, when the input is null or nothing is missing, so callers must handle null.
        /// </summary>
        public static List<string> GetAdvancedAutomationMissingSearchsetsCaptions(IEnumerable<SSearchSetRef> searchSets)
        {
            if (searchSets is null)
                return null;

            List<string> missingSetsCaptions = null;

            foreach (var searchSetRef in searchSets)
            {
                if (ModelStateHelper.GetSearchsetStatus2(searchSetRef) is not ModelStateHelper.SearchsetSettingStatus2.NOT_FOUND)
                    continue;
                // The list is created only on the first missing set, so no allocation happens when
                // every set is found.
                missingSetsCaptions ??= new();
                missingSetsCaptions.Add(HelperV5.GetSearchSetName(searchSetRef));
            }

            return missingSetsCaptions;
        }

        /// <summary>
        /// Takes the automation's search sets from IssueAutomationHelperShared and formats them
        /// through the overload that sorts them by status.
        /// </summary>
        public static string GetAdvancedAutomationSearchsetsWarning(SClashesTestIssueAutomation automation, bool isShortWarning)
        {
            return GetAdvancedAutomationSearchsetsWarning(
                ClashDetection.IssueAutomation.IssueAutomationHelperShared.GetAdvancedAutomationSearchSets(automation),
                isShortWarning);
        }

        public static string GetAdvancedAutomationStampsWarning(SClashesTestIssueAutomation automation)
        {
            return GetAdvancedAutomationStampsWarning(IssueAutomationHelperShared.GetAdvancedAutomationStampRefsMerged(automation));
        }

        public static string GetAdvancedAutomationAssigneesWarning(SClashesTestIssueAutomation automation)
        {
            return GetAdvancedAutomationAssigneesWarning(IssueAutomationHelperShared.GetAdvancedAutomationAssigneeEmailsMerged(automation));
        }

        public static string GetAdvancedAutomationWatchersWarning(SClashesTestIssueAutomation automation)
        {
            // Watcher checks are delegated to ModelStateHelper; a null result means there is
            // nothing to show.
            var tuple = ModelStateHelper.GetWatchersWarning(IssueAutomationHelperShared.GetAdvancedAutomationWatcherEmailsMerged(automation));
            if (!tuple.hasProblem) 
                return null;
            return tuple.message;
        }

        public static List<string> GetAdvancedAutomationLocationFiltersWarning(ClashTestDataWrapper clashTest)
        {
            // Null propagation along this path gives null data to the location helper when the
            // test has no revision, customization or issue automation.
            var advancedAutomationData = clashTest.Data?.Revision?.Customization?.IssueAutomation.AdvancedAutomationData;
            return LocationTagsHelper.GetAdvancedAutomationLocationFiltersWarning(advancedAutomationData, clashTest?.GetCustomLevelModel());
        }


        /// <summary>
        /// Sorts each referenced search set into missing, not-shared or problematic by its status.
        /// OK sets are ignored, and any unlisted status counts as problematic.
        /// </summary>
        public static string GetAdvancedAutomationSearchsetsWarning(IEnumerable<SSearchSetRef> searchSets, bool isShortWarning)
        {
            // A null sequence gives null, so no warning, without any status lookups.
            if (searchSets is null)
                return null;

            List<string> missingSetsCaptions = null;
            List<string> nonSharedSetsCaptions = null;
            List<string> problematicSetsCaptions = null;

            foreach (var searchSetRef in searchSets)
            {
                var searchsetSettingStatus = ModelStateHelper.GetSearchsetStatus2(searchSetRef);
                switch (searchsetSettingStatus)
                {
                    case ModelStateHelper.SearchsetSettingStatus2.NOT_FOUND:
                        missingSetsCaptions ??= new();
                        missingSetsCaptions.Add(HelperV5.GetSearchSetName(searchSetRef));
                        break;
                    case ModelStateHelper.SearchsetSettingStatus2.NOT_SHARED:
                        nonSharedSetsCaptions ??= new();
                        nonSharedSetsCaptions.Add(HelperV5.GetSearchSetName(searchSetRef));
                        break;
                    case ModelStateHelper.SearchsetSettingStatus2.OK:
                        break;
                    // LINK_TO_LOCAL falls through to the default branch and is reported with the
                    // problematic sets.
                    case ModelStateHelper.SearchsetSettingStatus2.LINK_TO_LOCAL:
                    default:
                        problematicSetsCaptions ??= new();
                        problematicSetsCaptions.Add(HelperV5.GetSearchSetName(searchSetRef));
                        break;
                }
            }

            // The three lists stay null when their group is empty; the formatter treats null and
            // empty lists the same way.
            return GetAdvancedAutomationSearchsetsWarning(missingSetsCaptions, nonSharedSetsCaptions, problematicSetsCaptions, isShortWarning);
        }


        /// <summary>
        /// Builds up to three paragraphs, one for each non-empty group, separated by line breaks,
        /// and returns null when all groups are empty. Example: in short mode with one missing set
        /// and two not-shared sets, the not-shared sets are moved into the problematic group, so
        /// the output is the single missing-set line, a line break, then the problematic format
        /// with count 2.
        /// </summary>
        static string GetAdvancedAutomationSearchsetsWarning(List<string> missingSetsCaptions,
            List<string> nonSharedSetsCaptions,
            List<string> problematicSetsCaptions,
            bool isShortWarning)
        {
            bool needMissingWarning = missingSetsCaptions is not null && missingSetsCaptions.Count > 0;
            bool needNotSharedWarning = nonSharedSetsCaptions is not null && nonSharedSetsCaptions.Count > 0;
            bool needProblematicSetsWarning = problematicSetsCaptions is not null && problematicSetsCaptions.Count > 0;
            if (!needMissingWarning && !needNotSharedWarning && !needProblematicSetsWarning)
                return null;

            // In short mode, not-shared captions are appended to the problematic list, which is
            // created if it was empty, and the not-shared group is cleared so that it is not
            // printed twice.
            if (isShortWarning && needNotSharedWarning)
            {
                if (!needProblematicSetsWarning)
                {
                    problematicSetsCaptions = new();
                    needProblematicSetsWarning = true;
                }

                problematicSetsCaptions.AddRange(nonSharedSetsCaptions);
                nonSharedSetsCaptions = null;
                needNotSharedWarning = false;
            }


            var sb = new StringBuilder();
            if (needMissingWarning)
            {
                // One missing set uses its name directly; several use the count plus a caption
                // list that ListUtil shortens with a limit of 2.
                if (missingSetsCaptions.Count == 1)
                {
                    sb.Append(string.Format(UserText.IssueAutomation_Advanced_MissingSearchsetFormat, missingSetsCaptions[0]));
                }
                else
                {
                    var list = ListUtil.GetGenericShortCaptionForList(missingSetsCaptions, 2);
                    sb.Append(string.Format(UserText.IssueAutomation_Advanced_XMissingSearchsetsFormat, missingSetsCaptions.Count, list));
                }
            }

            if (needNotSharedWarning)
            {
                // A line break is added only when an earlier paragraph was written, so the text
                // never starts with an empty line.
                if (needMissingWarning)
                    sb.AppendLine();

                if (nonSharedSetsCaptions.Count == 1)
                {
                    sb.Append(string.Format(UserText.IssueAutomation_Advanced_NotSharedSearchsetFormat, nonSharedSetsCaptions[0]));
                }
                else
                {
                    // Several not-shared sets are listed with ListUtil.FormStringWithQuotes rather
                    // than with the limited short caption used for the other groups.
                    var list = ListUtil.FormStringWithQuotes(nonSharedSetsCaptions);
                    sb.Append(string.Format(UserText.IssueAutomation_Advanced_XNotSharedSearchsetsFormat, nonSharedSetsCaptions.Count, list));
                }
            }

            if (needProblematicSetsWarning)
            {
                if (needMissingWarning || needNotSharedWarning)
                    sb.AppendLine();

                if (problematicSetsCaptions.Count == 1)
                {
                    // The long form uses the refer-to-picker texts and the short form uses the
                    // plain ones; the choice is the same for one set and for several.
                    string format = isShortWarning
                        ? UserText.IssueAutomation_Advanced_ProblematicSearchsetFormat
                        : UserText.IssueAutomation_Advanced_ProblematicSearchsetReferToPickerFormat;
                    sb.Append(string.Format(format, problematicSetsCaptions[0]));
                }
                else
                {
                    string format = isShortWarning
                        ? UserText.IssueAutomation_Advanced_XProblematicSearchsetsFormat
                        : UserText.IssueAutomation_Advanced_XProblematicSearchsetsReferToPickerFormat;
                    var list = ListUtil.GetGenericShortCaptionForList(problematicSetsCaptions, 2);
                    sb.Append(string.Format(format, problematicSetsCaptions.Count, list));
                }
            }

            return sb.ToString();
        }



        /// <summary>
        /// Collects the abbreviations of stamp refs that FindStamp cannot resolve; null input or no
        /// missing stamps gives null. One missing stamp reuses the simple-path stamp text, while
        /// several use a count and a caption list limited to 8.
        /// </summary>
        static string GetAdvancedAutomationStampsWarning(List<IssueAutomationHelperShared.StampRef> stampRefs)
        {
            List<string> missingStampAbrs = null;

            if (stampRefs is not null)
            {
                foreach (var stampRef in stampRefs)
                {
                    if (IssueAutomationHelperShared.FindStamp(stampRef) is null)
                    {
                        missingStampAbrs ??= new();
                        missingStampAbrs.Add(stampRef.abr);
                    }
                }
            }

            if (missingStampAbrs is null || missingStampAbrs.Count == 0)
                return null;

            if (missingStampAbrs.Count == 1)
                return string.Format(UserText.ClashDetection_StampMissing, missingStampAbrs[0]);

            var list = ListUtil.GetGenericShortCaptionForList(missingStampAbrs, 8);
            var sb = new StringBuilder();
            sb.Append(string.Format(UserText.IssueAutomation_Advanced_XMissingStampsFormat, missingStampAbrs.Count, list));

            return sb.ToString();
        }

        /// <summary>
        /// Collects the emails that AccountController reports as missing users; null input or no
        /// missing users gives null. One missing user reuses the single-assignee text, while
        /// several use a count and a caption list limited to 2.
        /// </summary>
        static string GetAdvancedAutomationAssigneesWarning(List<string> assigneeEmails)
        {
            List<string> missingUsers = null;

            if (assigneeEmails is not null)
            {
                foreach (var assigneeEmail in assigneeEmails)
                {
                    if (AccountController.IsUserMissing(assigneeEmail))
                    {
                        missingUsers ??= new();
                        missingUsers.Add(assigneeEmail);
                    }
                }
            }

            if (missingUsers is null || missingUsers.Count == 0)
                return null;

            if (missingUsers.Count == 1)
                return UserText.ClashDetection_AssigneeMissing.FormatString(missingUsers[0]);

            var list = ListUtil.GetGenericShortCaptionForList(missingUsers, 2);
            var sb = new StringBuilder();
            sb.Append(string.Format(UserText.IssueAutomation_Advanced_XMissingAssigneesFormat, missingUsers.Count, list));

            return sb.ToString();
        }

        /// <summary>
        /// Returns string.Empty, not null, when the test has no issue automation; callers test the
        /// result with IsNullOrEmpty, so both mean no warning.
        /// </summary>
        public static string GetAdvancedAutomationCustomTypesWarning( ClashTestDataWrapper clashTest )
        {
            var automation = clashTest.Data?.Revision?.Customization?.IssueAutomation;
            if ( automation is null )
                return string.Empty;

            return GetAdvancedAutomationCustomTypesWarning( automation.Value );
        }

        public static string GetAdvancedAutomationCustomTypesWarning(SClashesTestIssueAutomation automation)
        {
            return GetAdvancedAutomationCustomTypesWarning(IssueAutomationHelperShared.GetAdvancedAutomationCustomTypesMerged(automation));
        }

        /// <summary>
        /// Reports only types that exist but are not visible. A name with no matching type is
        /// skipped here, whereas GetIssueCustomTypeWarning treats an unresolved type as invisible.
        /// </summary>
        static string GetAdvancedAutomationCustomTypesWarning(IReadOnlyList<string> customTypeIds )
        {
            if (customTypeIds is null)
                return string.Empty;
            List<string> hiddenIssueTypes = null;
            if ( customTypeIds != null )
            {
                foreach ( var typeName in customTypeIds )
                {
                    // IsTypeVisible takes the found type by reference, so the pattern variable is
                    // passed rather than the lookup result.
                    if ( CustomStatusHelper.GetCustomTypeByName( typeName ) is { } type
                         && !CustomStatusHelper.IsTypeVisible( ref type ) )
                    {
                        hiddenIssueTypes ??= new ();
                        hiddenIssueTypes.Add( typeName );
                    }
                }
            }

            // Two or more hidden types use the plural localized format with the count and a list
            // limited to 2; exactly one uses the single-type text; none gives an empty string.
            if ( hiddenIssueTypes?.Count > 1 )
            {
                var list = ListUtil.GetGenericShortCaptionForList( hiddenIssueTypes, 2 );
                return string.Format( "ClashDetection.CustomType.InvisibleWarning.Plural".LocalizeString(), hiddenIssueTypes.Count, list );
            }

            if ( hiddenIssueTypes?.Count == 1 )
            {
                return UserText.CustomTypeSelectionPopup_InvisibleWarning_Single.FormatString( hiddenIssueTypes[0] );
            }

            return string.Empty;
        }

        /// <summary>
        /// No warning when the automation's Stamp field is not set; otherwise the stamp is looked
        /// up by its guid and abbreviation.
        /// </summary>
        public static (bool needsShow, string message) GetSimpleAutomationStampWarning(SClashesTestIssueAutomation automation)
        {
            if (!automation.IsExist(SClashesTestIssueAutomation.Field.Stamp))
                return (false, string.Empty);
            return GetStampWarning(automation.Stamp, automation.StampGUID);
        }

        /// <summary>
        /// Callers without a guid get the default Guid; the warning text names the abbreviation in
        /// either case.
        /// </summary>
        public static (bool needsShow, string message) GetStampWarning(string abr, Guid stampGuid = default)
        {
            if (IssueAutomationHelperShared.FindStamp(stampGuid, abr) is not null)
                return (false, string.Empty);
            return (true, string.Format(UserText.ClashDetection_StampMissing, abr));
        }

        public static (bool needsShow, string message) GetSimpleAutomationAssigneeWarning(SClashesTestIssueAutomation automation)
        {
            return GetAssigneeWarning(IssueAutomationHelperShared.GetSimpleAutomationAssigneeEmail(automation));
        }

        /// <summary>
        /// AccountController.IsUserMissing alone decides; the returned message is empty whenever
        /// the flag is false.
        /// </summary>
        public static (bool needsShow, string message) GetAssigneeWarning(string userEmail)
        {
            if (!AccountController.IsUserMissing(userEmail))
                return (false, string.Empty);
            return (true, UserText.ClashDetection_AssigneeMissing.FormatString(userEmail));
        }

        public static string GetSimpleAutomationCustomTypeWarning(SClashesTestIssueAutomation automation)
        {
            return GetIssueCustomTypeWarning(IssueAutomationHelperShared.GetSimpleAutomationCustomType(automation));
        }

        /// <summary>
        /// A null or empty id means no custom type is set, so there is no warning. An id that does
        /// not resolve, or resolves to an invisible type, gets the single invisible-type warning.
        /// </summary>
        public static string GetIssueCustomTypeWarning(string issueTypeId)
        {
            if (string.IsNullOrEmpty(issueTypeId))
                return string.Empty;

            if ( CustomStatusHelper.GetCustomTypeByName( issueTypeId ) is { } type
                 && CustomStatusHelper.IsTypeVisible( ref type ) )
            {
                return string.Empty;
            }

            return UserText.CustomTypeSelectionPopup_InvisibleWarning_Single.FormatString(issueTypeId);
        }

        public static (bool needsShow, string message) GetSimpleAutomationWatchersWarning(SClashesTestIssueAutomation automation)
        {
            return GetWatchersWarning(IssueAutomationHelperShared.GetSimpleAutomationWatchersEmailsMerged(automation));
        }

        /// <summary>
        /// This is a thin wrapper, so the override and simple paths use the same watcher check as
        /// the advanced path.
        /// </summary>
        public static (bool needsShow, string message) GetWatchersWarning(List<string> userEmails)
        {
            return ModelStateHelper.GetWatchersWarning(userEmails);
        }
    }
}
