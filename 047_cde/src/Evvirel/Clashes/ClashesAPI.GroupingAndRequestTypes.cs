/*
 * Holds the data shapes used around clash tests: level, grid, grouping and ignore-rule settings,
 * web request arguments and results, run progress and statistics, and wrappers around serialized
 * test, revision and customization bodies. RequestResult sends a JSON array of test, revision and
 * result ids and waits on a shared semaphore around the call. It then decodes each base64 result
 * from the reply and keeps only those whose GUID matches the one asked for. CollectActions counts
 * nested scopes on the shared ClashesAPI instance under its lock and calls tryAddTestsAction once
 * the count drops back to zero. Progress adds scaled steps atomically, with a stack of nested
 * scales.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using amazon.lib;
using System.Threading;
using ralveto;
using LitJson;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Concurrent;
using vim;
using Web = amazon.lib.Web;

namespace Evvirel.Clashes
{
	public partial class ClashesAPI
	{
		/// <summary>
		/// LinkIdNamed is nullable, so a level model can exist with no link chosen.
		/// </summary>
		public struct ClashesTestLevelModel
		{
			public Project.Props5.EntityIdNamed? LinkIdNamed { get; set; }
			public bool IsUseLevelAboveClash { get; set; }
		}

		/// <summary>
		/// Grid settings: a list of links, a flag, and a float distance that goes with that flag.
		/// </summary>
		public struct ClashesTestGridModels
		{
			public List<Project.Props5.EntityIdNamed> LinkIdNameds { get; set; }
			public bool IsStoreGridIntersectionsInProximity { get; set; }
			public float ProximityOfGridIntersections { get; set; }
		}

		/// <summary>
		/// Base for grouping entries. The public constructor serves only the kinds that carry no
		/// extra settings. The four kinds that carry settings are built through their subclasses,
		/// which use the protected constructor and set type themselves.
		/// </summary>
		public class GroupingItem
		{
			public SClashesTestGrouping.TypeEnum type { get; protected set; }

			protected GroupingItem() { }
			
			public GroupingItem(SClashesTestGrouping.TypeEnum type)
			{
				// Rejects Selection, Proximity, ChainedProximity and Property with a message-less
				// ArgumentException, because a plain GroupingItem of those kinds would lack its
				// settings object.
				if(type == SClashesTestGrouping.TypeEnum.Selection
				|| type == SClashesTestGrouping.TypeEnum.Proximity || type == SClashesTestGrouping.TypeEnum.ChainedProximity || type == SClashesTestGrouping.TypeEnum.Property ) throw new ArgumentException();
				this.type = type;
			}
		}

		/// <summary>
		/// This subclass and the three after it each pair one fixed type value with the settings
		/// object for that kind. Reading type is enough to know which subclass an item is.
		/// </summary>
		public class GroupingBySelection : GroupingItem
		{
			public SGroupingBySelection Selection { get; }
			public GroupingBySelection(SGroupingBySelection Selection)
			{
				this.type = SClashesTestGrouping.TypeEnum.Selection;
				this.Selection = Selection;
			}
		}

		public class GroupingByProximity : GroupingItem
		{
			public SGroupingByProximity Proximity { get; }
			public GroupingByProximity(SGroupingByProximity Proximity)
			{
				this.type = SClashesTestGrouping.TypeEnum.Proximity;
				this.Proximity = Proximity;
			}
		}

		public class GroupingByChainedProximity : GroupingItem
		{
			public SGroupingByChainedProximity ChainedProximity { get; }
			public GroupingByChainedProximity(SGroupingByChainedProximity ChainedProximity)
			{
				this.type = SClashesTestGrouping.TypeEnum.ChainedProximity;
				this.ChainedProximity = ChainedProximity;
			}
		}

		public class GroupingByProperty : GroupingItem
		{
			public SGroupingByProperty Property { get; }
			public GroupingByProperty(SGroupingByProperty Property)
			{
				this.type = SClashesTestGrouping.TypeEnum.Property;
				this.Property = Property;
			}
		}

		/// <summary>
		/// Items can mix plain GroupingItem entries and the four subclasses. NameFormat is held
		/// alongside them.
		/// </summary>
		public struct ClashesGrouping
		{
			public List<GroupingItem> Items { get; set; }
			public List<SClashesNameFormatItem> NameFormat { get; set; }
		}

		/// <summary>
		/// RuleType is kept as a raw Int32. There are two search-set lists plus an optional
		/// property condition.
		/// </summary>
		public struct ClashTestIgnoreRule
		{
			public Int32 RuleType { get; set; }
			public List<Project.Props5.Search.SetRef> SearchSets { get; set; }
			public List<Project.Props5.Search.SetRef> SearchSetsB { get; set; }
			public Project.Props5.Search.PropertyCondition Condition { get; set; }
		}

		private partial class WebApi
		{
			/// <summary>
			/// Bundles the wrapper objects for one test with the revision, customization and result
			/// to commit. OverRevisionGUID is carried next to them.
			/// </summary>
			public struct RequestCommitTestArg
			{
				public ClashesTest Test;
				public Guid OverRevisionGUID;
				public SClashesTestRevision Revision;
				public ClashesTestCustomization Customization;
				public ClashesTestResult Result;
			}

			/// <summary>
			/// One entry of a result request. ResultGUID is sent to the server and is also used
			/// afterwards to filter what comes back.
			/// </summary>
			public struct RequestResultItemArg
			{
				public Guid TestGUID;
				public Guid RevisionGUID;
				public Guid ResultGUID;
			}
			public struct RequestResultItemResult
			{
				public Guid TestGUID;
				public Guid RevisionGUID;
				public SClashesTestResult Result;
			}
			/// <summary>
			/// resInfo reports the request outcome. Items holds only the entries that were found
			/// and matched.
			/// </summary>
			public struct RequestResultResult
			{
				public ResultInfo resInfo;
				public List<RequestResultItemResult> Items;
			}
			/// <summary>
			/// Requests several stored results in one call. The entries go out as one JSON array,
			/// the reply's "ok" object is read per test GUID, and each decoded SClashesTestResult
			/// whose GUID equals the requested ResultGUID is returned. The semaphore caps how many
			/// of these calls run at once. The cancellation token reaches only the request, not the
			/// semaphore wait.
			/// </summary>
			public async Task<RequestResultResult> RequestResult(List<RequestResultItemArg> items, SemaphoreSlim semaphoreLimit, CancellationToken cancellationToken)
			{
				RequestResultResult ret = new RequestResultResult{
					resInfo = ResultInfo.Ok,
					Items = new List<RequestResultItemResult>()
				};
				// Builds text such as [{"clashTestUuid":"…","revisionUuid":"…","resultUuid":"…"}]
				// using Guid's default hyphenated format. An empty items list gives "[]", and the
				// request is still sent.
				var list_items = new LitJson.JsonWriter();
				list_items.WriteArrayStart();
				foreach(var item in items)
				{
					list_items.WriteObjectStart();
					list_items.WritePropertyName("clashTestUuid");
					list_items.Write(item.TestGUID.ToString());
					list_items.WritePropertyName("revisionUuid");
					list_items.Write(item.RevisionGUID.ToString());
					list_items.WritePropertyName("resultUuid");
					list_items.Write(item.ResultGUID.ToString());
					list_items.WriteObjectEnd();
				}
				list_items.WriteArrayEnd();
				string json = list_items.ToString();

				// The semaphore slot is held only for the network call. Decoding runs after
				// Release, so it does not block other callers.
				await semaphoreLimit.WaitAsync();
				var (res, jsonResult) = await RequestTryAsync(cancellationToken, Web.Methods.clashTestResults, new string[] { Web.PROJECT_UUID_TAG, ClashesAPI.Instance.project.Params.uuid, "entities", json });
				semaphoreLimit.Release();
				// The request's ResultInfo is copied as is. When it is not ok, Items stays empty.
				ret.resInfo = res;
				if(res.IsOk)
				{
					try
					{
						// The reply is keyed by test GUID string, looked up with the same ToString
						// format used when writing the request.
						var oks = jsonResult["ok"];
						foreach(var item in items)
						{
							// A test absent from the reply is skipped silently. The caller sees it
							// only as a missing entry in Items.
							if(!oks.TryGetValue(item.TestGUID.ToString(), out JsonData content))
							{
								continue;
							}
					
							// Each "content" value is base64 text. It is decoded to bytes and
							// passed to SClashesTestResult.Deserialize.
							RequestResultItemResult res2 = new RequestResultItemResult
							{
								TestGUID = item.TestGUID,
								RevisionGUID = item.RevisionGUID,
								Result = SClashesTestResult.Deserialize(Convert.FromBase64String(content["content"].GetString()))
							};

							// Drops a result whose GUID differs from the requested one. For
							// example, if the server holds a newer result for that test, it is
							// left out rather than returned under the old id.
							if(res2.Result.GUID != item.ResultGUID)
							{
								continue;
							}
							ret.Items.Add(res2);
						}
					}
					catch(Exception ex)
					{
						Log.Write(ex.ToString());
						ret.resInfo = new ResultInfo(Result.ParseError, ex.Message, ex);
					}
				}
				return ret;
			}

			/// <summary>
			/// Same three-id pattern as the result request, for customizations.
			/// </summary>
			public struct RequestCustomizationItemArg
			{
				public Guid TestGUID;
				public Guid RevisionGUID;
				public Guid CustomizationGUID;
			}
			public struct RequestCustomizationItemResult
			{
				public Guid TestGUID;
				public Guid RevisionGUID;
				public SClashesTestCustomization Customization;
			}
			public struct RequestCustomizationResult
			{
				public ResultInfo resInfo;
				public List<RequestCustomizationItemResult> Items;
			}
			
			/// <summary>
			/// Revision lookups need only the test and revision ids. Each returned item carries its
			/// test GUID.
			/// </summary>
			public struct RequestRevisionItemArg
			{
				public Guid TestGUID;
				public Guid RevisionGUID;
			}
			public struct RequestRevisionItemResult
			{
				public Guid TestGUID;
				public SClashesTestRevision Revision;
			}
			public struct RequestRevisionsResult
			{
				public ResultInfo resInfo;
				public List<RequestRevisionItemResult> Items;
			}

			/// <summary>
			/// StampSync is kept per item as an opaque string.
			/// </summary>
			public struct RequestHistoryTestItemResult
			{
				public SClashesTest Test;
				public SClashesTestRevision Revision;
				public string StampSync;
			}
			/// <summary>
			/// limit, total and page describe the page of history returned with Items.
			/// </summary>
			public struct RequestHistoryTestsResult
			{
				public ResultInfo resInfo;
				public int limit;
				public int total;
				public int page;
				public List<RequestHistoryTestItemResult> Items;
			}

			public struct RequestRemovedTestItemResult
			{
				public SClashesTest Test;
				public SClashesTestRevision Revision;
			}

			/// <summary>
			/// Same paging fields as the history result, for removed tests.
			/// </summary>
			public struct RequestRemovedTestsResult
			{
				public ResultInfo resInfo;
				public int limit;
				public int total;
				public int page;
				public List<RequestRemovedTestItemResult> Items;
			}

			public struct RequestHeadCommitTestArg
			{
				public ClashesTest Test;
				public List<string> Prms;
			}
			/// <summary>
			/// IsRemoved marks an update entry for a test that has been removed.
			/// </summary>
			public struct UpdateTestItemResult
			{
				public SClashesTest Test;
				public Guid RevisionGUID;
				public bool IsRemoved;
			}

			/// <summary>
			/// LastStampSync is returned once for the whole batch, next to paging data.
			/// </summary>
			public struct UpdateTestsResult
			{
				public ResultInfo resInfo;
				public string LastStampSync;
				public int limit;
				public int total;
				public int page;
				public List<UpdateTestItemResult> Items;
			}
		}

		/// <summary>
		/// Scope guard used with using. Construction increments
		/// ClashesAPI.Instance.actionsSleepCounter and Dispose decrements it. For example, counter
		/// 0, outer scope 1, inner scope 2, inner disposed 1 with no call, outer disposed 0,
		/// tryAddTestsAction runs.
		/// </summary>
		private class CollectActions : IDisposable
		{
			private ralveto.Project prj = null;

			public CollectActions()
			{
				// The project is captured at construction. If there is none, both construction and
				// Dispose do nothing to the counter.
				prj = ClashesAPI.Instance.project;
				if(prj == null) return;
				lock(ClashesAPI.Instance.actionsLock)
				{
					ClashesAPI.Instance.actionsSleepCounter++;
				}
			}

			public void Dispose()
			{
				if(prj == null) return;

				// If the active project changed since construction, Dispose returns without
				// decrementing or calling tryAddTestsAction.
				if(prj != ClashesAPI.Instance.project)
				{
					return;
				}

				lock(ClashesAPI.Instance.actionsLock)
				{
					ClashesAPI.Instance.actionsSleepCounter--;
					// The zero check and the call run inside the same lock, so a concurrent
					// constructor cannot raise the counter between the two.
					if(ClashesAPI.Instance.actionsSleepCounter == 0)
					{
						ClashesAPI.Instance.tryAddTestsAction();
					}
				}
			}
		}

		/// <summary>
		/// Live state of one test run, read while the run updates it.
		/// </summary>
		public class ProgressData
		{
			public bool RunningAdvancedAutomation { get; internal set; }
			
			public string clashTestName;

			public ProgressState state;
			public float restoring_Progress;
			/// <summary>
			/// Created once in the constructor. Its reference never changes, though its value does.
			/// </summary>
			public readonly Progress clashing;
			public long progressClashesFound;
			public long progressNewClashesFound;

			public float grouping_Progress;
			public float changeExistingIssuesInIT_Progress;
			public int toCreateNewIssues;
			public int createdNewIssues;

			/// <summary>
			/// Gets the same test name as this object.
			/// </summary>
			public readonly RunTestStat stats;

			// Run timing: the selection search (seconds until the first UpdateTimeStat) and the
			// operand preparation (milliseconds between the later updates).
			public double SearchingSelection;
			public int PreparingOperands;
			public int allSetAItemCount, allSetBItemCount;
			public int overall;
			/// <summary>
			/// Started at construction, so the first UpdateTimeStat measures from when this object
			/// was created.
			/// </summary>
			private readonly System.Diagnostics.Stopwatch timeStat = System.Diagnostics.Stopwatch.StartNew();
			private long lastTimeStat = -1;

			public ProgressData(string clashTestName)
			{
				this.clashTestName = clashTestName;
				clashing = new Progress();
				stats = new RunTestStat(clashTestName);
			}

			/// <summary>
			/// First call at 2500 ms gives SearchingSelection = 2.5. A second call at 3700 ms gives
			/// PreparingOperands = 1200. A third at 4000 ms overwrites it with 300, so only the
			/// latest interval is kept.
			/// </summary>
			public void UpdateTimeStat()
			{
				var now = timeStat.ElapsedMilliseconds;
				if (lastTimeStat < 0)
					SearchingSelection = now / 1000.0;
				else
					PreparingOperands = (int)(now - lastTimeStat);
				lastTimeStat = now;
			}
		}

		/// <summary>
		/// Counters and timings for one run. Counts are longs and default to zero.
		/// </summary>
		public class RunTestStat
		{
			public long closedIssuesCount = 0;
			public long reopenedIssuesCount = 0;
			public long createdIssuesCount = 0;
			public long evvirelIdDublicatesCount = 0;
			public long evvirelIdLostedCount = 0;
			public long evvirelIdRestoredCount = 0;
			public long removedClashesCount = 0;
			public long removedGroupsCount = 0;
			public long addedClashesCount = 0;
			public long addedGroupsCount = 0;
			public long addedSingleGroupsCount = 0;
			public long selectedALinksCount = 0;
			public long selectedBLinksCount = 0;
			public long selectedACount = 0;
			public long selectedBCount = 0;
			public int screenshotsTaken = 0;
			public long clashesResolved = 0;
			public bool anyIssueStatusChanged = false;
			public long issueNotCreatedDueToAdvancedAutomation = 0;
			public long issuesNotCreatedForClashingObjectsNotFound = 0;
			public String clashTestName;
			public ResultInfo TestResult;
			public ResultInfo RelinquishResult;
			public long debugMetadataElapsed_Total = 0;
			public long debugMetadataElapsed_Grids = 0, debugMetadataElapsed_Levels = 0, debugMetadataElapsed_Rooms = 0, debugMetadataElapsed_Spaces = 0, debugMetadataElapsed_Zones = 0, debugMetadataElapsed_Areas = 0;
			public long debugElapsedTotalAppearanceAndScreenshot = 0;
			public long debugElapsedAppearance = 0;
			public long debugElapsedColors = 0;
			public long debugElapsedBox = 0;
			internal long debugElapsedBox_GetAABB = 0;
			public long debugElapsedCamera = 0;
			public long debugWaitForRender = 0;
			public long debugClashingElapsed = 0;
			public Int32 ClashesFound = 0;
			public Int32 debugGroupsComposed = 0;
			public long debugTotalRunElapsed = 0;
			public long debugCheckManualRemovedClosedReopenedIssuesElaspsed = 0;
			internal string debugGroupingsString;
			internal long debugGroupingTotalElasped = 0;
			internal long CheckingAndRestoringObjectIDsElapsedSec = 0;
			internal long FindPairElapsedSec = 0;
			public double SearchingSelection = 0;
			public long OverallClashing = 0;
			public int overall = 0;

			/// <summary>
			/// Merges another run's counts into this one and returns this, so calls can be chained.
			/// A null argument changes nothing. Only the counters listed are summed; the link
			/// counts, ClashesFound, the timings and both ResultInfo fields are left unchanged.
			/// anyIssueStatusChanged becomes true if either side had it.
			/// </summary>
			public RunTestStat Add(RunTestStat other)
			{
				if(other != null)
				{
					this.closedIssuesCount += other.closedIssuesCount;
					this.reopenedIssuesCount += other.reopenedIssuesCount;
					this.createdIssuesCount += other.createdIssuesCount;
					this.evvirelIdDublicatesCount += other.evvirelIdDublicatesCount;
					this.evvirelIdLostedCount += other.evvirelIdLostedCount;
					this.evvirelIdRestoredCount += other.evvirelIdRestoredCount;
					this.removedClashesCount += other.removedClashesCount;
					this.removedGroupsCount += other.removedGroupsCount;
					this.addedClashesCount += other.addedClashesCount;
					this.addedGroupsCount += other.addedGroupsCount;
					this.addedSingleGroupsCount += other.addedSingleGroupsCount;
					this.selectedACount += other.selectedACount;
					this.selectedBCount += other.selectedBCount;
					this.screenshotsTaken += other.screenshotsTaken;
					this.clashesResolved += other.clashesResolved;
					this.issueNotCreatedDueToAdvancedAutomation += other.issueNotCreatedDueToAdvancedAutomation;
					this.issuesNotCreatedForClashingObjectsNotFound += other.issuesNotCreatedForClashingObjectsNotFound;
					this.anyIssueStatusChanged |= other.anyIssueStatusChanged;
				}

				return this;
			}

			public RunTestStat(string clashTestName)
			{
				this.clashTestName = clashTestName;
			}

			/// <summary>
			/// Builds a multi-line text where each line appears only for a non-zero value. The
			/// result starts with a newline when any line is written. Only the total and clashing
			/// times go through MillisecToString; the others print raw milliseconds.
			/// </summary>
			public String GetLogString()
			{
				String ret = String.Empty;

				if(debugTotalRunElapsed != 0)
				{
					ret += "\ntime total: " + ralveto.Utils.MillisecToString(debugTotalRunElapsed);
				}
				if(debugClashingElapsed != 0)
				{
					ret += "\nClashing: " + ralveto.Utils.MillisecToString(debugClashingElapsed);
				}
				if(debugCheckManualRemovedClosedReopenedIssuesElaspsed != 0)
				{
					ret += $"\nManualRemovedClosedReopenedIssues: {debugCheckManualRemovedClosedReopenedIssuesElaspsed} ms";
				}
				if(debugGroupingTotalElasped != 0)
				{
					ret += $"\nGrouping total: {debugGroupingTotalElasped} ms";
				}
				// debugGroupingsString is appended verbatim. When it is null, string concatenation
				// adds nothing.
				ret += debugGroupingsString;
				if(debugMetadataElapsed_Total != 0)
				{
					ret += $"\nMetadata: {debugMetadataElapsed_Total} ms";
				}
				if(debugMetadataElapsed_Levels != 0)
				{
					ret += $"\n Levels {debugMetadataElapsed_Levels} ms";
				}
				if(debugMetadataElapsed_Grids != 0)
				{
					ret += $"\n Grids {debugMetadataElapsed_Grids} ms";
				}
				if(debugMetadataElapsed_Rooms != 0)
				{
					ret += $"\n Rooms {debugMetadataElapsed_Rooms} ms";
				}
				if(debugMetadataElapsed_Zones != 0)
				{
					ret += $"\n Zones {debugMetadataElapsed_Zones} ms";
				}
				if(debugMetadataElapsed_Spaces != 0)
				{
					ret += $"\n Spaces {debugMetadataElapsed_Spaces} ms";
				}
				if(debugElapsedTotalAppearanceAndScreenshot != 0)
				{
					ret += $"\nAppearance and screenshots: {debugElapsedTotalAppearanceAndScreenshot} ms ";
				}
				if(screenshotsTaken != 0)
				{
					ret += $"\n Screenshots count {screenshotsTaken}";
				}
				if(debugElapsedAppearance != 0)
				{
					ret += $"\n Appearance {debugElapsedAppearance} ms";
				}
				if(debugElapsedBox != 0)
				{
					ret += $"\n Box {debugElapsedBox} ms";
				}
				if(debugElapsedBox_GetAABB != 0)
				{
					ret += $"\n   aabb: {debugElapsedBox_GetAABB} ms";
				}
				if(debugElapsedCamera != 0)
				{
					ret += $"\n Camera {debugElapsedCamera} ms";
				}
				if(debugWaitForRender != 0)
				{
					ret += $"\n WaitForRender {debugWaitForRender} ms";
				}
				// Always adds a blank separator between the timing lines and the count lines, even
				// when both are empty.
				ret += "\n";
				if(selectedACount != 0)
				{
					// Link counts are shown only inside the selection lines, so they are hidden
					// when the matching selected count is zero.
					ret += $"\n selectedACount (links: {selectedALinksCount}) {selectedACount}";
				}
				if(selectedBCount != 0)
				{
					ret += $"\n selectedBCount (links: {selectedBLinksCount}) {selectedBCount}";
				}
				if(ClashesFound != 0) ret += $"\n ClashesFound {ClashesFound}";
				if(debugGroupsComposed != 0) ret += $"\n GroupsComposed {debugGroupsComposed}";
				if(closedIssuesCount != 0)
				{
					ret += $"\n closedIssuesCount {closedIssuesCount}";
				}
				if(reopenedIssuesCount != 0)
				{
					ret += $"\n reopenedIssuesCount {reopenedIssuesCount}";
				}
				if(createdIssuesCount != 0)
				{
					ret += $"\n createdIssuesCount {createdIssuesCount}";
				}
				if(issueNotCreatedDueToAdvancedAutomation != 0)
				{
					ret += $"\n notCreatedIssueDueToAdvancedAutomation {issueNotCreatedDueToAdvancedAutomation}";
				}
				if(issuesNotCreatedForClashingObjectsNotFound != 0)
				{
					ret += $"\n issuesNotCreatedForClashingObjectsNotFound {issuesNotCreatedForClashingObjectsNotFound}";
				}
				if(evvirelIdDublicatesCount != 0)
				{
					ret += $"\n evvirelIdDublicatesCount {evvirelIdDublicatesCount}";
				}
				if(evvirelIdLostedCount != 0)
				{
					ret += $"\n evvirelIdLostedCount {evvirelIdLostedCount}";
				}
				if(evvirelIdRestoredCount != 0)
				{
					ret += $"\n evvirelIdRestoredCount {evvirelIdRestoredCount}";
				}
				if(removedClashesCount != 0)
				{
					ret += $"\n removedClashesCount {removedClashesCount}";
				}
				if(removedGroupsCount != 0)
				{
					ret += $"\n removedGroupsCount {removedGroupsCount}";
				}
				if(addedClashesCount != 0)
				{
					ret += $"\n addedClashesCount {addedClashesCount}";
				}
				if(addedSingleGroupsCount != 0)
				{
					ret += $"\n addedSingleGroupsCount {addedSingleGroupsCount}";
				}
				if(addedGroupsCount != 0)
				{
					ret += $"\n addedGroupsCount {addedGroupsCount}";
				}

				return ret;
			}

			/// <summary>
			/// Unlike GetLogString, every key is always present, zeros included, and each value is
			/// the number's ToString text.
			/// </summary>
			public Dictionary<string, string> ParamsForStatistics()
			{
				Dictionary<string, string> pairs = new Dictionary<string, string>
				{
					{ "CheckingAndRestoringObjectIDsSec", CheckingAndRestoringObjectIDsElapsedSec.ToString() },
					{ "FindPairsSec", FindPairElapsedSec.ToString() },

					{ "selectedALinksCount", selectedALinksCount.ToString() },
					{ "selectedBLinksCount", selectedBLinksCount.ToString() },

					{ "selectedACount", selectedACount.ToString() },
					{ "selectedBCount", selectedBCount.ToString() },
					{ "ClashesFound", ClashesFound.ToString() },

					{ "evvirelIdDublicatesCount", evvirelIdDublicatesCount.ToString() },
					{ "evvirelIdLostedCount", evvirelIdLostedCount.ToString() },
					{ "evvirelIdRestoredCount", evvirelIdRestoredCount.ToString() },
					{ "addedClashesCount", addedClashesCount.ToString() },
					{ "addedGroupsCount", addedGroupsCount.ToString() },
				};

				return pairs;
			}
		}

		/// <summary>
		/// Accumulated progress where each step is multiplied by the current scale. Nested stages
		/// push a smaller share and pop it afterwards.
		/// </summary>
		public class Progress
		{
			private double value = 0;
			private double stepScale = 1;
			private Stack<double> stackScale = new Stack<double>();
			private Stack<long> stackTimeInit = new Stack<long>();

			public double Value
			{
				get { return this.value; }
			}

			public double StepScale
			{
				get { return this.stepScale; }
			}

			/// <summary>
			/// Scales multiply. Starting at 1, push 0.5 and then push 0.2 gives a scale of 0.1, and
			/// step(1) then adds 0.1 to Value. Each pop restores the previous scale.
			/// </summary>
			public void PushStepScale(double newStepScale)
			{
				this.stackScale.Push(this.StepScale);
				this.stepScale = newStepScale * this.stepScale;
			}

			/// <summary>
			/// Marks the start of the stage that follows (Stopwatch ticks).
			/// </summary>
			public void pushTimeInit()
			{
				this.stackTimeInit.Push(System.Diagnostics.Stopwatch.GetTimestamp());
			}

			public void PopStepScale()
			{
				// Extra pops beyond the pushes are ignored and the scale keeps its value.
				if(this.stackScale.Count > 0)
				{
					this.stepScale = this.stackScale.Pop();
				}
			}

			/// <summary>
			/// Safe to call from several threads. The scale is read once up front, and the add is
			/// retried until no other thread has changed value between the read and the exchange,
			/// so no increment is lost.
			/// </summary>
			public void step(double inc)
			{
				double scaledInc = inc * this.StepScale;
				double oldValue;
				double newValue;

				do
				{
					oldValue = this.value;
					newValue = oldValue + scaledInc;
				}
				while(oldValue != Interlocked.CompareExchange(ref this.value, newValue, oldValue));
			}
		}

		/// <summary>
		/// Wraps an SClashesTest body and up to two revisions, cloud and local. Most properties
		/// read straight through to the body.
		/// </summary>
		public sealed class ClashesTest : IClashesTest
		{
			private SClashesTest s;

			public Guid GUID
			{
				get { return s.GUID; }
			}

			public string Name
			{
				get { return s.Name; }
			}

			public bool IsLocal
			{
				// A test with no cloud revision counts as local only.
				get { return cloud_revision == null; }
			}

			public bool IsChanged
			{
				get
				{
					// True only when both revisions exist and they differ in customization state,
					// result state or SyncITAt. A test holding just one revision never counts as
					// changed.
					return cloud_revision != null && local_revision != null
						&& (cloud_revision.CustomizationState != local_revision.CustomizationState
						|| cloud_revision.ResultState != local_revision.ResultState
						|| cloud_revision.SyncITAt != local_revision.SyncITAt);
				}
			}

			public string Autor
			{
				get { return s.Autor; }
			}

			public DateTime Created
			{
				get { return s.Created; }
			}

			public bool IsPublic
			{
				get { return s.IsPublic; }
			}

			public bool IsLocked
			{
				get { return s.IsLock; }
			}

			public bool IsLockedByMe
			{
				get { return s.IsMyLock; }
			}

			public string LockAuthor
			{
				get { return s.LockAuthor; }
			}

			public DateTime LockDateTime
			{
				get { return s.LockDateTime; }
			}

			public IEnumerable<string> Tags
			{
				get { return s.Tags; }
			}

			public IEnumerable<SClashesTestEditor> Editors
			{
				get { return s.Editors; }
			}

			public Guid LastITSyncedResultState
			{
				get { return s.LastITSyncedResultState_GUID; }
			}

			public IClashesTestRevision Revision
			{
				get { return revision; }
			}

			/// <summary>
			/// Returns a reference to the stored field itself, so assignments through it act on
			/// what this wrapper holds. body returns the value instead.
			/// </summary>
			public ref SClashesTest internal_body
			{
				get { return ref s; }
			}

			public SClashesTest body
			{
				get { return s; }
			}

			public void setBody(SClashesTest s)
			{
				this.s = s;
			}

			/// <summary>
			/// Prefers the local revision and falls back to the cloud one. It is null when neither
			/// is set.
			/// </summary>
			public ClashesTestRevision revision
			{
				get
				{
					if(local_revision == null)
					{
						return cloud_revision;
					}
					return local_revision;
				}
			}

			public ClashesTestRevision cloud_revision { get; private set; }
			public ClashesTestRevision local_revision { get; private set; }

			public void setLocalRevision(ClashesTestRevision Revision)
			{
				local_revision = Revision;
			}

			public void setCloudRevision(ClashesTestRevision Revision)
			{
				cloud_revision = Revision;
			}

			public void onSceneLoaded()
			{
				// Does nothing when there is no revision or it has no customization.
				revision?.customization?.onSceneLoaded();
			}

			/// <summary>
			/// Nullable, so it can tell "not recorded" apart from visible or hidden.
			/// </summary>
			public bool? PrevVisible { get; set; }

			public ClashesTest(SClashesTest s)
			{
				setBody(s);
			}
		}

		/// <summary>
		/// Wraps an SClashesTestRevision body together with the customization and result objects
		/// attached to it.
		/// </summary>
		public sealed class ClashesTestRevision : IClashesTestRevision
		{
			private SClashesTestRevision s;

			public int Number
			{
				get { return s.Number; }
			}

			public bool IsRemoved
			{
				get { return s.IsRemoved; }
			}

			public string Autor
			{
				get { return s.Autor; }
			}

			public DateTime Created
			{
				get { return s.Created; }
			}

			public Guid CustomizationState
			{
				get { return s.CustomizationState_GUID; }
			}

			public Guid CustomizationSelectionState
			{
				get { return s.CustomizationSelectionState_GUID; }
			}

			public Guid CustomizationRuleState
			{
				get { return s.CustomizationRuleState_GUID; }
			}

			public Guid ResultState
			{
				get { return s.ResultState_GUID; }
			}

			public Guid Result3dState
			{
				get { return s.Result3dState_GUID; }
			}

			public Guid ResultSelectionState
			{
				get { return s.ResultSelectionState_GUID; }
			}

			public Guid ResultRuleState
			{
				get { return s.ResultRuleState_GUID; }
			}

			public SClashesTestStat Stat
			{
				get { return s.Stat; }
			}

			public IClashesTestCustomization Customization
			{
				get { return customization; }
			}

			public IClashesTestResult Result
			{
				get { return result; }
			}

			/// <summary>
			/// LocalCreatedAt and LocalCreatedBy read the same fields as ClashDetectionAt and
			/// ClashDetectionBy.
			/// </summary>
			public DateTime LocalCreatedAt
			{
				get { return s.ClashDetectionAt; }
			}

			public string LocalCreatedBy
			{
				get { return s.ClashDetectionBy; }
			}

			public DateTime ClashDetectionAt
			{
				get { return s.ClashDetectionAt; }
			}

			public string ClashDetectionBy
			{
				get { return s.ClashDetectionBy; }
			}

			public DateTime SyncITAt
			{
				get { return s.SyncITAt; }
			}

			public string SyncITBy
			{
				get { return s.SyncITBy; }
			}

			public int Version
			{
				get { return s.Version; }
			}

			public Guid GUID
			{
				get { return s.GUID; }
			}

			/// <summary>
			/// Like ClashesTest.internal_body, it exposes the stored field by reference.
			/// </summary>
			public ref SClashesTestRevision internal_body
			{
				get { return ref s; }
			}

			public SClashesTestRevision body
			{
				get { return s; }
			}

			public void setBody(SClashesTestRevision s)
			{
				this.s = s;
			}

			/// <summary>
			/// Attached separately through the setters. They stay null until set.
			/// </summary>
			public ClashesTestCustomization customization { get; private set; }
			public ClashesTestResult result { get; private set; }

			public void setCustomization(ClashesTestCustomization Customization)
			{
				customization = Customization;
			}

			public void setResult(ClashesTestResult Result)
			{
				result = Result;
			}

			public ClashesTestRevision(SClashesTestRevision s)
			{
				setBody(s);
			}
		}

		public sealed partial class ClashesTestCustomization : IClashesTestCustomization
		{
			/// <summary>
			/// Each of the five cached settings below sits next to its own is…Valid flag.
			/// </summary>
			private SClashesTestCustomization s;
			private ClashesTestLevelModel levelModel;
			private bool isLevelModelValid;
			private ClashesTestGridModels gridModels;
			private bool isGridModelsValid;
			private SClashesTestClashNaming clashNaming;
			private bool isClashNamingValid;
			private ClashesGrouping grouping;
			private bool isGroupingValid;
			private List<ClashTestIgnoreRule> ignoreRules;
			private bool isIgnoreRulesValid;
			/// <summary>
			/// Three GUIDs held next to the customization state GUIDs that the revision exposes.
			/// </summary>
			private Guid startCustomizationState;
			private Guid startCustomizationSelectionState;
			private Guid startCustomizationRuleState;
			private bool changed;
			private bool revision_changed;

			/// <summary>
			/// Picks list B when B is true, otherwise list A, and copies each entry into a new
			/// SetRef from its GUID and path. A null list yields an empty list. The result is
			/// always a fresh list, so changing it leaves s untouched.
			/// </summary>
			public List<Project.Props5.Search.SetRef> SearchSets(bool B)
			{
				List<Project.Props5.Search.SetRef> ret = new List<Project.Props5.Search.SetRef>();
				List<SSearchSetRef> sets = B ? s.SearchSetsB : s.SearchSetsA;
				if(sets != null)
				{
					foreach(SSearchSetRef set in sets)
					{
						ret.Add(new Project.Props5.Search.SetRef(set.GUID, set.path));
					}
				}
				return ret;
			}

			public SClashesTestRule Rule
			{
				get { return s.Rule; }
			}
		}
	}
}
