/*
 * Extension methods on ClashTestDataWrapper that read and write the issue-automation settings
 * stored at Data.Revision.Customization.IssueAutomation. Getters walk that chain with
 * null-conditionals and forward to the matching method on the settings value. A missing link
 * therefore gives null, false or null out lists instead of throwing. Every setter goes through
 * SetSimpleAutomationValueGeneric or one of its two advanced siblings. Each computes an updated
 * settings value, marks the wrapper dirty, then hands the result to ClashTestsManager for storage.
 */
using aux;
using ClashDetection.TestPanel;
using Date;
using info;
using Localization;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;

namespace ClashDetection.IssueAutomation
{
    public static class IssueAutomationHelper
	{
		/// <summary>
		/// Returns false when the settings chain is null, so a test without automation settings is
		/// treated as non-simple, which is how the popup decides to open the advanced tab.
		/// </summary>
		public static bool IsSimpleAutomation(this ClashTestDataWrapper clashTest)
		{
			SClashesTestIssueAutomation? automation = clashTest.Data?.Revision?.Customization?.IssueAutomation;
			return automation.HasValue && automation.Value.IsSimpleAutomation();
		}

		public static IssueAutomationHelperShared.StampRef GetSimpleAutomationStampRef(this ClashTestDataWrapper clashTest)
		{
			SClashesTestIssueAutomation? automation = clashTest.Data?.Revision?.Customization?.IssueAutomation;
			return automation?.GetSimpleAutomationStampRef();
		}

		public static string GetSimpleAutomationCustomType(this ClashTestDataWrapper clashTest)
		{
			// The null-conditional chain short-circuits the whole expression including the final
			// call, so a null wrapper or any null link returns null rather than calling into the
			// settings.
			return clashTest?.Data?.Revision?.Customization?.IssueAutomation.GetSimpleAutomationCustomType();
		}
		
		/// <summary>
		/// True only when settings exist and CustomType is not stored in them; a null chain gives
		/// null == false, which is false, so missing settings never count as inherited.
		/// </summary>
		public static bool CheckCustomTypeIsInherited(this ClashTestDataWrapper clashTest)
		{
			SClashesTestIssueAutomation? automationSettings = clashTest?.Data?.Revision?.Customization?.IssueAutomation;
			return automationSettings?.IsExist(SClashesTestIssueAutomation.Field.CustomType) == false;
		}

		public static string GetSimpleAutomationAssigneeEmail(this ClashTestDataWrapper clashTest)
		{
			return clashTest.Data?.Revision?.Customization?.IssueAutomation.GetSimpleAutomationAssigneeEmail();
		}

		public static DerivativeDateData GetSimpleAutomationDeadline(this ClashTestDataWrapper clashTest)
		{
			return clashTest.Data?.Revision?.Customization?.IssueAutomation.GetSimpleAutomationDeadline();
		}

		public static RefNullable<vim.Marker.PriorityEnum> GetSimpleAutomationPriority(this ClashTestDataWrapper clashTest)
		{
			return clashTest.Data?.Revision?.Customization?.IssueAutomation.GetSimpleAutomationPriority();
		}

		/// <summary>
		/// When there are no settings both out lists are set to null together; otherwise the
		/// settings value fills both.
		/// </summary>
		public static void GetSimpleAutomationWatchersEmailsUniqueSeparate(this ClashTestDataWrapper clashTest, out List<string> mainList, out List<string> inheritedList)
		{
			SClashesTestIssueAutomation? issueAutomation = clashTest.Data?.Revision?.Customization?.IssueAutomation;

			if (issueAutomation == null)
			{
				mainList = null;
				inheritedList = null;
				return;
			}

			issueAutomation.Value.GetSimpleAutomationWatchersEmailsUniqueSeparate(out mainList, out inheritedList);
		}

		public static void GetSimpleAutomationTagsUniqueSeparate(this ClashTestDataWrapper clashTest, out List<string> mainList, out List<string> inheritedList)
		{
			SClashesTestIssueAutomation? automation = clashTest?.Data?.Revision?.Customization?.IssueAutomation;

			if (automation == null)
			{
				mainList = null;
				inheritedList = null;
				return;
			}

			automation.Value.GetSimpleAutomationTagsUniqueSeparate(out mainList, out inheritedList);
		}

		/// <summary>
		/// Each Set method below pairs a setter from IssueAutomationHelperShared with its value and
		/// delegates to SetSimpleAutomationValueGeneric, so all of them share its preconditions and
		/// dirty-marking.
		/// </summary>
		public static amazon.lib.ResultInfo SetAutomationIsAddClashNumberToIssueName(this ClashTestDataWrapper clashTest, bool value)
		{
			return SetSimpleAutomationValueGeneric(clashTest, IssueAutomationHelperShared.SetAutomationIsAddClashNumberToIssueName, value);
		}

		public static amazon.lib.ResultInfo SetAutomationIsSyncAllClashes(this ClashTestDataWrapper clashTest, bool value)
		{
			return SetSimpleAutomationValueGeneric(clashTest, IssueAutomationHelperShared.SetAutomationIsSyncAllClashes, value);
		}

		public static amazon.lib.ResultInfo SetSimpleAutomationStampRef(this ClashTestDataWrapper clashTest, IssueAutomationHelperShared.StampRef stampRef)
		{
			return SetSimpleAutomationValueGeneric(clashTest, IssueAutomationHelperShared.SetSimpleAutomationStamp, stampRef);
		}

		public static amazon.lib.ResultInfo SetSimpleAutomationCustomType(this ClashTestDataWrapper clashTest, string customTypeName)
		{
			return SetSimpleAutomationValueGeneric(clashTest, IssueAutomationHelperShared.SetSimpleAutomationCustomType, customTypeName);
		}

		public static amazon.lib.ResultInfo SetSimpleAutomationAssignee(this ClashTestDataWrapper clashTest, string email)
		{
			return SetSimpleAutomationValueGeneric(clashTest, IssueAutomationHelperShared.SetSimpleAutomationAssignee, email);
		}

		public static amazon.lib.ResultInfo SetSimpleAutomationPriority(this ClashTestDataWrapper clashTest, RefNullable<vim.Marker.PriorityEnum> priority)
		{
			return SetSimpleAutomationValueGeneric(clashTest, IssueAutomationHelperShared.SetSimpleAutomationPriority, priority);
		}

		public static amazon.lib.ResultInfo SetSimpleAutomationDeadline(this ClashTestDataWrapper clashTest, DerivativeDateData dateData)
		{
			return SetSimpleAutomationValueGeneric(clashTest, IssueAutomationHelperShared.SetSimpleAutomationDeadline, dateData);
		}

		public static amazon.lib.ResultInfo SetSimpleAutomationWatchers(this ClashTestDataWrapper clashTest, List<string> userEmails)
		{
			return SetSimpleAutomationValueGeneric(clashTest, IssueAutomationHelperShared.SetSimpleAutomationWatchers, userEmails);
		}

		public static amazon.lib.ResultInfo SetSimpleAutomationTags(this ClashTestDataWrapper clashTest, List<string> tags)
		{
			return SetSimpleAutomationValueGeneric(clashTest, IssueAutomationHelperShared.SetSimpleAutomationTags, tags);
		}

		/// <summary>
		/// The setter receives the current settings and the new value and returns a new settings
		/// value; only that returned value is stored. Data, Revision and Customization are
		/// dereferenced without null checks, so the chain must be populated before any setter is
		/// called.
		/// </summary>
		public static amazon.lib.ResultInfo SetSimpleAutomationValueGeneric<T>(this ClashTestDataWrapper clashTest, Func<SClashesTestIssueAutomation, T, SClashesTestIssueAutomation> setter, T value)
		{
			SClashesTestIssueAutomation current = clashTest.Data.Revision.Customization.IssueAutomation;
			SClashesTestIssueAutomation updated = setter(current, value);
			// The dirty flag is raised before the manager call, so it stays set even when the
			// returned ResultInfo reports failure.
			clashTest.IsDataDirty = true;
			return ClashTestsManager.Instance.SetClashTestAutomation(clashTest.Data, updated, true);
		}

		/// <summary>
		/// Same read, update, mark-dirty, store sequence as the generic setter, but the new
		/// settings come from applying advanced automation data together with default create-issue
		/// data.
		/// </summary>
		public static amazon.lib.ResultInfo SetAdvancedAutomationData(this ClashTestDataWrapper clashTest, SAdvancedAutomationData advancedAutomation, SAdvancedAutomationActionCreateIssue defaultIssueData)
		{
			SClashesTestIssueAutomation current = clashTest.Data.Revision.Customization.IssueAutomation;
			SClashesTestIssueAutomation updated = current.SetAdvancedAutomationData(advancedAutomation, defaultIssueData);
			clashTest.IsDataDirty = true;
			return ClashTestsManager.Instance.SetClashTestAutomation(clashTest.Data, updated, true);
		}

		/// <summary>
		/// Rebuilds the simple settings from the advanced default create-issue data, using the same
		/// mark-dirty-then-store sequence.
		/// </summary>
		public static amazon.lib.ResultInfo SetSimpleAutomationByAdvancedDefaults(this ClashTestDataWrapper clashTest, SAdvancedAutomationActionCreateIssue defaultIssueData)
		{
			SClashesTestIssueAutomation current = clashTest.Data.Revision.Customization.IssueAutomation;
			SClashesTestIssueAutomation updated = current.SetSimpleAutomationByAdvancedDefaults(defaultIssueData);
			clashTest.IsDataDirty = true;
			return ClashTestsManager.Instance.SetClashTestAutomation(clashTest.Data, updated, true);
		}
	}
}
