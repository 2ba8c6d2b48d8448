using amazon.lib;
using issue;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using vim.AppOp;
using vim;
using aux;

namespace Evvirel.Clashes
{
	public partial class ClashesAPI
	{
		public sealed partial class ClashesTestResult : IClashesTestResult
		{
			/// <summary>
			/// Signs off all loaded issues that are lost and not closed yet.
			/// Changes are flushed when any issue was changed.
			/// </summary>
			/// <returns>
			/// ResultInfo with an error code when flushing the changes fails.
			/// </returns>
			public async Task<ResultInfo> trySignOffLostIssues(ProgressData progress)
			{
				Marker.api.GetAllLoaded(out List<Marker> markers);
				bool changed = false;

				foreach (Marker marker in markers)
				{
					// Markers that are not lost, or are already closed, are left untouched and do
					// not count as a change.
					if (!isLostNotClosed(marker)) continue;

					// Each sign-off runs on the UI context; the await sits inside the loop because
					// the loop may resume on another thread.
					await AsyncUtil.SynchronizationContextUI;

					CloseIssueAsResolved(marker, progress, ref changed);
				}

				// Nothing is flushed when no marker changed, so an empty list or a list with no
				// lost issues returns Ok without saving.
				if (changed)
				{
					var flushResult = this.flushChanges();
					if (!flushResult.IsOk) return flushResult;
				}

				return ResultInfo.Ok;
			}

			/// <summary>
			/// This wraps the main logic for 3D clash ISSUE creation.
			/// Override the clashes included in this.clashes for an older API.
			/// </summary>
			/// <returns></returns>
			public async Task<ResultInfo> CreateIssues(
				CancellationToken cancellationToken,
				ProgressData progress,
				OverrideClashIssueGeneration overrideClashIssueGeneration = null,
				bool reviewedOnlyForManualTest = false)
			{
				progress.toCreateNewIssues = 0;
				progress.createdNewIssues = 0;

				var automation = ClashesAPI.Instance.currentCustomization.IssueAutomation;
				var viewSettings = ClashesAPI.Instance.currentCustomization.IssueViewSettings;

				// "reviewed only" is false when the clash is overridden
				var createOnReviewedOnly = overrideClashIssueGeneration == null
					&& GetReviewedOnlyForTest(reviewedOnlyForManualTest, automation);

				var issueTemplateData = new IssueTemplateData("clash");
				issueTemplateData.FillClashIssueDataFromSimpleAutomation(automation);

				var useLevels = ClashHelperShared.GetLevelsIdToUse(ClashesAPI.Instance.currentCustomization);

				// There's no dictionary for RClashes, likely due to the look-up of these RClashes
				// being unlikely, so we have to associate RClashes associated with Clash/Group IDs
				// In addition, the includedClashes set only use Clash/Group IDs.
				var rclashesToClashOrGroupIDs =
					new Dictionary<RAutomatedClash, (ClashesAPI.IClashBase clashBase, Marker.Bind3d bind3d)>();

				foreach (var clash in clashes.Values)
				{
					// Without an override, the clash must pass the group rules for the
					// reviewed-only setting; with an override, it qualifies only when it has no
					// issue yet and its GUID is in the override list.
					var shouldCreateIssue = overrideClashIssueGeneration == null
						? shouldCreateIssueFromThisGroup(clash, createOnReviewedOnly)
						: clash.IssueGUID == Guid.Empty && overrideClashIssueGeneration.clashes.Contains(clash.GUID);

					if (!shouldCreateIssue) continue;

					var rclash = clash.NewRClash(
						viewSettings.ClashColorSelectionA, viewSettings.ClashColorSelectionB,
						viewSettings.ClashColorResolvedIgnored, automation.IsAddClashNumberToIssueName, out var bind3d);

					rclashesToClashOrGroupIDs[new RAutomatedClash(rclash)] = (clash, bind3d);
				}

				foreach (var clashGroupExt in groupExts.Values)
				{
					var group = clashGroupExt.group;
					// A group with no clashes never qualifies on the normal path, but an
					// overridden group qualifies even when empty.
					var shouldCreateIssue = overrideClashIssueGeneration == null
						? (clashGroupExt.clashes.Count > 0 && shouldCreateIssueFromThisGroup(group, createOnReviewedOnly))
						: group.IssueGUID == Guid.Empty && overrideClashIssueGeneration.clashes.Contains(group.GUID);

					if (!shouldCreateIssue) continue;

					var rclash = group.NewRClash(
						clashGroupExt.clashes.Values, viewSettings.ClashColorSelectionA,
						viewSettings.ClashColorSelectionB, viewSettings.ClashColorResolvedIgnored,
						automation.IsAddClashNumberToIssueName, out var bind3d);

					rclashesToClashOrGroupIDs[new RAutomatedClash(rclash)] = (group, bind3d);
				}

				// Advanced automation runs only on the normal path, so an overridden clash always
				// follows the override template and never a rule.
				AdvancedClashAutomator advancedAutomator = null;
				if (overrideClashIssueGeneration == null &&
					ClashHelperShared.HasAdvancedIssueAutomation(automation.AdvancedAutomationData))
				{
					progress.RunningAdvancedAutomation = true;
					// The automator starts on the UI context, and the flag stays set for as long
					// as it runs.
					await AsyncUtil.SynchronizationContextUI;

					advancedAutomator = new AdvancedClashAutomator(null);
					await advancedAutomator.Run(rclashesToClashOrGroupIDs.Keys, automation);

					progress.RunningAdvancedAutomation = false;
				}

				// This pass only counts, so toCreateNewIssues is known before the first issue is
				// made; the second loop must ask the same rule again so that the two counts match.
				foreach (var (key, item) in rclashesToClashOrGroupIDs)
				{
					var createIssueFromRule =
							advancedAutomator == null
						|| ClashesTestResult.GetRuleFromAdvancedAutomation(automation, advancedAutomator, key).isCreateIssueRule;

					if (createIssueFromRule)
						progress.toCreateNewIssues++;
					else if (advancedAutomator != null)
						progress.stats.issueNotCreatedDueToAdvancedAutomation++;
				}

				foreach (var (key, item) in rclashesToClashOrGroupIDs)
				{
					// add topics per group -- only ADD created issues

					var result = advancedAutomator == null
						? (isCreateIssueRule: true, creatingRule: null)
						: ClashesTestResult.GetRuleFromAdvancedAutomation(automation, advancedAutomator, key);

					if (!result.isCreateIssueRule)
						continue;

					// A clash skipped here was already counted in toCreateNewIssues, so
					// createdNewIssues can end lower than that total even when every step
					// succeeds.
					if (!IsValidAnyClashes(key.rclash))
					{
						// Note: Clash that has no objects URNs might be created from clash detection. In
						// some cases clash object is a point (intersection), but not any of clashed objects.
						// This may be a clash between the empty space and an object, which we can't bind to. We
						// should not create such issues.

						progress.stats.issuesNotCreatedForClashingObjectsNotFound++;
						continue;
					}

					var (clashBase, bind3d) = item;

					// This overriding is so that we can run the checklist automation as if this where
					// the same clash testing API that we had pre/non-advanced-automation.
					IssueTemplateData templateData;
					string comment = null;

					// The override template and comment win over any rule; the shared template
					// from simple automation is used only when no rule produced this issue.
					if (overrideClashIssueGeneration != null)
					{
						templateData = overrideClashIssueGeneration.template;
						comment = overrideClashIssueGeneration.comment;
					}
					else if (result.creatingRule != null)
					{
						templateData = new IssueTemplateData("clash");
						templateData.FillClashIssueFromAdvancedAutomationRule(automation, result.creatingRule);
					}
					else
					{
						templateData = issueTemplateData;
					}

					var resultInfo = await CreateSingleIssue(clashBase, key.rclash, bind3d, templateData, comment);
					// The first failure stops the loop, so issues already made stay saved and the
					// remaining clashes get no issue in this run.
					if (!resultInfo.IsOk) return resultInfo;

					progress.createdNewIssues++;
				} // foreach advancedAutomator.Run(rclashes)

				return ResultInfo.Ok;

				async Task<ResultInfo> CreateSingleIssue(IClashBase clashBase, Marker.RClash rclash, Marker.Bind3d bind3d, IssueTemplateData templateData, string comment)
				{
					// Cancellation is checked once per issue, so an issue already in progress is
					// still finished and flushed.
					if (cancellationToken.IsCancellationRequested)
					{
						return new ResultInfo(Result.Cancelled);
					}

					var (resultInfo, getParams3dResult) = await TestSingleClash(
						progress, rclash, cancellationToken, useLevels, viewSettings, true, clashBase);

					if (!resultInfo.IsOk) return resultInfo;

					var clashName = GetClashName(ClashesAPI.Instance?.currentTest?.Name ?? "", clashBase, automation.IsAddClashNumberToIssueName);
					Marker marker = new Marker(new Marker.NewArgs
					{
						title = clashName,
						rclash = rclash,
						reporter = UserInfo.CurrentUserEMail,
						bind3d = bind3d,

						camera = getParams3dResult.camera,
						snapshot = getParams3dResult.snapshot,
						visual_operations = getParams3dResult.visual_operations,
						sectioncuts = getParams3dResult.sectioncuts
					});

					// Set the type and status right away, so the marker is created with its final state.
					MarkersHelperShared.ApplyTemplateDataToVimMarker(templateData, false, vim.UserInfo.CurrentUserEMail, marker);
					if (!string.IsNullOrEmpty(templateData.CustomTypeName))
						MarkersHelperShared.SetMarkerCustomTypeAndCustomStatus(marker,
							templateData.CustomTypeName,
							MarkersHelperShared.SetCustomStatusStrategy.FirstTodoOrTrackingFromWorkflow);

					// Main thread messaging work starts here
					await AsyncUtil.SynchronizationContextUI;

					// This runs after the switch to the UI context and after the type and status
					// are set, so it takes the final custom status name.
					marker.CustomStatusExtend = new Marker.CustomStatusExt(marker.CustomStatusName, true);

					TypeHelperShared.LogTask("REV-21195");

					// The status and GUID go on the clash before the marker is added, so the
					// override filter (which needs an empty IssueGUID) never picks this clash
					// again.
					clashBase.PrevIssueStatusExtend = marker.StatusExtend;
					clashBase.IssueGUID = marker.GUID;

					if (getParams3dResult.markupsComment != null)
						Marker.api.Add(marker, getParams3dResult.markupsComment,
							SMarkerOperation.Src.ClashImport);
					else
						Marker.api.Add(marker, SMarkerOperation.Src.ClashImport);

					// Schedule with newly assigned GUID.
					Singleton<Markers2>.Instance.CreateInnerIssue(marker, /* blocking */ true);

					if (!string.IsNullOrEmpty(comment))
					{
						var chatData = new ChatData(null, comment, null);
						var comments = MarkersHelperShared.GetComments(chatData, out _, out _, out _, false);
						MarkersHelperShared.Send(marker, comments);
					}

					progress.stats.createdIssuesCount++;

					// Flushing after each issue means a later failure or cancellation does not
					// lose the issues made before it.
					var flushResult = this.flushChanges();
					if (!flushResult.IsOk) return flushResult;

					return ResultInfo.Ok;
				}
			}
		}
	}
}
