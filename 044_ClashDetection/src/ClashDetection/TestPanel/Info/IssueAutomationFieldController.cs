/*
 * Builds the read-only summary of one clash test's issue automation for the settings panel, plus
 * the warning text shown with it. GetViewData reads the automation from the test's revision
 * customization. A missing or empty automation yields only the base data. Otherwise it splits into
 * simple and advanced automation and produces a caption and a count for each category: stamps,
 * assignees, deadlines, priorities, watchers, tags and issue types. The private caption helpers
 * turn stored values into display strings and map null input to null. GetWarningCaption makes the
 * same missing/empty and simple/advanced split, gathers each non-empty warning into a list it
 * creates on first use, and joins the list with newlines. Editing is handed to the
 * IssueAutomationPopup singleton, and the popup visibility observer supplies the base class's
 * visibility property.
 */
using static Evvirel.Clashes.ClashesAPI;
using ClashDetection.IssueAutomation;
using Date;
using static vim.Marker;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using services;

namespace ClashDetection.TestPanel.Info
{
    public class IssueAutomationFieldController : BaseSingleEditFieldController<IssueAutomationEditableInfo.RefreshData, IssueAutomationEditableInfo>
    {
        /// <summary>
        /// The visibility value comes from the popup observer; no code in this class assigns it,
        /// unlike the labels controller, which sets its own flag.
        /// </summary>
        private PopupVisibilityObserver<IssueAutomationPopup> isEditViewVisibleProp = new PopupVisibilityObserver<IssueAutomationPopup>();

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        /// <summary>
        /// True because the view data holds localized text, such as the advanced automation
        /// caption, priority names and custom type names.
        /// </summary>
        protected override bool HasLocalizableViewData => true;



        public IssueAutomationFieldController(ClashTestDataWrapper data, Func<bool> accessChecker) : base(data, accessChecker, false) { }



        protected override IssueAutomationEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.automationInfo;
        }

        protected override IssueAutomationEditableInfo.RefreshData GetViewData()
        {
            var baseData = GetBaseData();

            // Each null-conditional step means a missing Data, Revision or Customization gives
            // null, which is handled the same as having no automation.
            var issueAutomation = clashTest.Data?.Revision?.Customization?.IssueAutomation;

            if (issueAutomation == null || IssueAutomationHelperShared.IsEmptyAutomation(issueAutomation.Value))
            {
                // Only baseData is set here, so every caption is left null and every count left at
                // zero.
                return new IssueAutomationEditableInfo.RefreshData() { baseData = baseData };
            }

            string automationTypeCaption;
            string stampCaptions;
            string assigneesCaption;
            string deadlinesCaption;
            string prioritiesCaption;
            string watchersCaption;
            string tagsCaption;
            string issueTypesCaption;
            // Only the advanced branch assigns this count, so it starts at zero for simple
            // automation; every other local is assigned in both branches.
            int locationFiltersCount = 0;
            int stampsCount;
            int assigneesCount;
            int deadlinesCount;
            int prioritiesCount;
            int watchersCount;
            int tagsCount;
            int issueTypesCount;

            var customization = issueAutomation.Value;

            // In simple automation, stamp, assignee, deadline and priority each hold at most one
            // value, so their counts are 0 or 1. Watchers and tags are merged lists and can count
            // more.
            if (IssueAutomationHelperShared.IsSimpleAutomation(customization))
            {
                // Simple automation has no type caption; only the advanced branch sets a localized
                // label.
                automationTypeCaption = null;

                var simpleKeyAutomationRef = IssueAutomationHelperShared.GetSimpleAutomationStampRef(customization);
                IssueAutomationHelperShared.FindStampAndResolveCaptions(simpleKeyAutomationRef, out var stampTypeCaption, out var stampTitleCaption);

                stampCaptions = StampsHelperShared.GetUICaption(stampTypeCaption, stampTitleCaption);
                // The count is 1 whenever a stamp reference exists, even if resolving its captions
                // finds nothing.
                stampsCount = simpleKeyAutomationRef == null ? 0 : 1;

                var simpleAssigneeEmail = IssueAutomationHelperShared.GetSimpleAutomationAssigneeEmail(customization);
                assigneesCaption = GetUserCaption(simpleAssigneeEmail);
                // An empty email counts as zero, but it is still passed to GetUserCaption, which
                // only returns early on null.
                assigneesCount = string.IsNullOrEmpty(simpleAssigneeEmail) ? 0 : 1;

                var simpleDeadline = IssueAutomationHelperShared.GetSimpleAutomationDeadline(customization);
                deadlinesCaption = GetDeadlineCaption(simpleDeadline);
                deadlinesCount = simpleDeadline == null ? 0 : 1;

                var simplePriority = IssueAutomationHelperShared.GetSimpleAutomationPriority(customization);
                prioritiesCaption = GetPriorityCaption(simplePriority);
                prioritiesCount = simplePriority == null ? 0 : 1;

                var simpleWatchers = IssueAutomationHelperShared.GetSimpleAutomationWatchersEmailsMerged(customization);
                watchersCaption = ListUtil.FormStringGeneric(simpleWatchers, null, GetUserCaption);
                watchersCount = simpleWatchers == null ? 0 : simpleWatchers.Count;

                var simpleTags = IssueAutomationHelperShared.GetSimpleAutomationTagsMerged(customization);
                tagsCaption = ListUtil.FormString(simpleTags);
                tagsCount = simpleTags == null ? 0 : simpleTags.Count;

                // While the issue-type feature is on, the count is always 1, whatever the stored
                // custom type; GetCustomTypeCaption falls back to the stored name.
                if (CustomStatusHelper.IssueTypeEnabled.Value)
                {
                    var simpleCustomType = IssueAutomationHelperShared.GetSimpleAutomationCustomType(customization);
                    issueTypesCaption = GetCustomTypeCaption(simpleCustomType);
                    issueTypesCount = 1;
                }
                else
                {
                    issueTypesCaption = null;
                    issueTypesCount = 0;
                }
            }
            else
            {
                // Marks the summary as advanced automation with a localized caption.
                automationTypeCaption = "ClashDetection.SettingsPanel.IssueAutomation.AdvancedAutomation".LocalizeString();

                var stampRefs = IssueAutomationHelperShared.GetAdvancedAutomationStampRefsMerged(customization);
                stampsCount = stampRefs == null ? 0 : stampRefs.Count;

                // Each stamp reference is resolved on its own and formatted the same way as the
                // single stamp in the simple branch.
                stampCaptions = ListUtil.FormStringGeneric(stampRefs, null, (stampRef) => {
                    IssueAutomationHelperShared.FindStampAndResolveCaptions(stampRef, out var stampTypeCaption, out var stampTitleCaption);
                    return StampsHelperShared.GetUICaption(stampTypeCaption, stampTitleCaption);
                });
                // Location filters exist only in advanced automation, so only this branch
                // overwrites the zero default.
                locationFiltersCount = IssueAutomationHelperShared.GetAdvancedAutomationLocationFiltersCount(customization);

                var assignees = IssueAutomationHelperShared.GetAdvancedAutomationAssigneeEmailsMerged(customization);
                assigneesCaption = ListUtil.FormStringGeneric(assignees, null, GetUserCaption);
                assigneesCount = assignees == null ? 0 : assignees.Count;

                var deadlines = IssueAutomationHelperShared.GetAdvancedAutomationDeadlinesMerged(customization);
                deadlinesCaption = ListUtil.FormStringGeneric(deadlines, null, GetDeadlineCaption);
                deadlinesCount = deadlines == null ? 0 : deadlines.Count;

                var priorities = IssueAutomationHelperShared.GetAdvancedAutomationPrioritiesMerged(customization);
                prioritiesCaption = ListUtil.FormStringGeneric(priorities, null, GetPriorityCaption);
                prioritiesCount = priorities == null ? 0 : priorities.Count;

                var watchersEmails = IssueAutomationHelperShared.GetAdvancedAutomationWatcherEmailsMerged(customization);
                watchersCaption = ListUtil.FormStringGeneric(watchersEmails, null, GetUserCaption);
                watchersCount = watchersEmails == null ? 0 : watchersEmails.Count;

                var tags = IssueAutomationHelperShared.GetAdvancedAutomationTagsMerged(customization);
                tagsCaption = ListUtil.FormString(tags);
                tagsCount = tags == null ? 0 : tags.Count;

                // With the issue-type feature off, stored custom types are ignored: the caption is
                // null and the count is zero.
                if (CustomStatusHelper.IssueTypeEnabled.Value)
                {
                    var customTypes = IssueAutomationHelperShared.GetAdvancedAutomationCustomTypesMerged(customization);
                    issueTypesCaption = ListUtil.FormStringGeneric(customTypes, null, GetCustomTypeCaption);
                    issueTypesCount = customTypes == null ? 0 : customTypes.Count;
                }
                else
                {
                    issueTypesCaption = null;
                    issueTypesCount = 0;
                }
            }

            return new IssueAutomationEditableInfo.RefreshData()
            {
                baseData = baseData,
                automationTypeCaption = automationTypeCaption,
                stampCaptions = stampCaptions,
                assigneesCaption = assigneesCaption,
                deadlinesCaption = deadlinesCaption,
                prioritiesCaption = prioritiesCaption,
                watchersCaption = watchersCaption,
                tagsCaption = tagsCaption,
                issueTypesCaption = issueTypesCaption,
                locationFiltersCount = locationFiltersCount,
                stampsCount = stampsCount,
                assigneesCount = assigneesCount,
                deadlinesCount = deadlinesCount,
                prioritiesCount = prioritiesCount,
                watchersCount = watchersCount,
                tagsCount = tagsCount,
                issueTypesCount = issueTypesCount,
            };
        }

        /// <summary>
        /// Looks up the stored name among the known custom types. If one is found, its name is
        /// localized where needed; an unknown name is shown as stored.
        /// </summary>
        private string GetCustomTypeCaption(string customTypeNameStored)
        {
            var customStatus = CustomStatusHelper.GetCustomTypeByName(customTypeNameStored);

            if (customStatus != null)
            {
                var customStatusValue = customStatus.Value;
                // The value is copied into a local because the helper takes it by ref, and a
                // nullable's Value cannot be passed by ref.
                return CustomStatusHelper.GetNameLocalizedIfNeeded(ref customStatusValue);
            }

            return customTypeNameStored;
        }

        private string GetDeadlineCaption(DerivativeDateData deadline)
        {
            if (deadline == null) return null;
            return DateDataHelper.GetCaption(deadline);
        }

        /// <summary>
        /// Null maps to null. Otherwise AccountController resolves the email to a user name.
        /// </summary>
        private string GetUserCaption(string email)
        {
            if (email == null) return null;
            return Singleton<AccountController>.Instance.GetUserName(email);
        }

        /// <summary>
        /// Null priority gives a null caption. Otherwise the enum value is turned into its
        /// localized name.
        /// </summary>
        private string GetPriorityCaption(RefNullable<PriorityEnum> priority)
        {
            if (priority == null) return null;
            return MarkersHelperShared.GetLocalizedPriorityName(priority.Value);
        }

        /// <summary>
        /// The popup gets the inverted access flag, so a user without access gets it opened in its
        /// restricted mode.
        /// </summary>
        protected override void TryOpenEditView(bool hasAccess)
        {
            Singleton<IssueAutomationPopup>.Instance.ShowAsPopup(clashTest, !hasAccess);
        }


        protected override string GetWarningCaption()
        {
            var issueAutomation = clashTest.Data?.Revision?.Customization?.IssueAutomation;

            if (issueAutomation == null || IssueAutomationHelperShared.IsEmptyAutomation(issueAutomation.Value))
            {
                return null;
            }

            var automation = issueAutomation.Value;

            List<string> warningCaptions = null;

            // The list is created lazily, so when no warnings are found, warningCaptions stays
            // null when it is passed to FormStringGeneric.
            void addToWarningCaptions(string value)
            {
                if (warningCaptions == null) warningCaptions = new List<string>();
                warningCaptions.Add(value);
            }

            if (IssueAutomationHelperShared.IsSimpleAutomation(automation))
            {
                // Simple-automation helpers return a flag and a text. Only the flag decides
                // whether the text is added.
                var (hasAbsentStamps, absentStampsWarning) = AdvancedAutomationHelper.GetSimpleAutomationStampWarning(automation);
                if (hasAbsentStamps) addToWarningCaptions(absentStampsWarning);

                var (hasMissingAssignees, missingAssigneesWarning) = AdvancedAutomationHelper.GetSimpleAutomationAssigneeWarning(automation);
                if (hasMissingAssignees) addToWarningCaptions(missingAssigneesWarning);

                var (hasMissingWatchers, missingWatchersWarning) = AdvancedAutomationHelper.GetSimpleAutomationWatchersWarning(automation);
                if (hasMissingWatchers) addToWarningCaptions(missingWatchersWarning);

                var missingCustomTypeWarning = AdvancedAutomationHelper.GetSimpleAutomationCustomTypeWarning(automation);
                if (!string.IsNullOrEmpty(missingCustomTypeWarning)) addToWarningCaptions(missingCustomTypeWarning);
            }
            else
            {
                // Advanced-automation helpers return a string, and a null or empty string means no
                // warning.
                var searchsetsWarning = AdvancedAutomationHelper.GetAdvancedAutomationSearchsetsWarning(automation, true);
                if (!string.IsNullOrEmpty(searchsetsWarning)) addToWarningCaptions(searchsetsWarning);

                var abscentStampsWarning = AdvancedAutomationHelper.GetAdvancedAutomationStampsWarning(automation);
                if (!string.IsNullOrEmpty(abscentStampsWarning)) addToWarningCaptions(abscentStampsWarning);

                var missingAssigneesWarning = AdvancedAutomationHelper.GetAdvancedAutomationAssigneesWarning(automation);
                if (!string.IsNullOrEmpty(missingAssigneesWarning)) addToWarningCaptions(missingAssigneesWarning);

                var missingWatchersWarning = AdvancedAutomationHelper.GetAdvancedAutomationWatchersWarning(automation);
                if (!string.IsNullOrEmpty(missingWatchersWarning)) addToWarningCaptions(missingWatchersWarning);

                // This helper takes the whole clash test rather than the automation and can return
                // several warnings. Each one is added as its own line.
                var missingLocationFiltersWarning = AdvancedAutomationHelper.GetAdvancedAutomationLocationFiltersWarning(clashTest);

                if (missingLocationFiltersWarning != null && missingLocationFiltersWarning.Any())
                {
                    foreach (var v in missingLocationFiltersWarning)
                    {
                        addToWarningCaptions(v);
                    }
                }

                var absentCustomTypeWarning = AdvancedAutomationHelper.GetAdvancedAutomationCustomTypesWarning(clashTest);
                if (!string.IsNullOrEmpty(absentCustomTypeWarning)) addToWarningCaptions(absentCustomTypeWarning);
            }

            // The warnings are joined with newlines, one per line.
            return ListUtil.FormStringGeneric(warningCaptions, "\n");
        }
    }
}
