/*
 * Extends the clash test result with two run paths, and clashes with lookups for each side.
 * do_local_jobs_with_sync does all its work inside one transaction. It prunes clashes that no
 * longer clash, drops empty groups not linked to issues and regroups. It then numbers new groups
 * and clashes from lastClashNumber, flushes, updates the current revision in the cache and
 * processes issues. run_on_session regroups and numbers only groups. Both need
 * prepareContextAndCustomForRunOrRegroup to succeed, and both build groupExts before grouping and
 * set it to null afterwards. On success they recompute stats; on failure they call LoadAll.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;

using amazon.lib;


using Newtonsoft.Json;

using SQLite;


using UnityEngine;
using UnityEngine.UI;


using Unity.Mathematics;

using Color = UnityEngine.Color;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using vim;


using static Evvirel.Clashes.ClashesAPI;
using static Evvirel.Clashes.ClashesAPI.ClashesTestResult;

using ClashesTestResultV45 = Evvirel.Clashes.ClashesAPI.ClashesTestResult;
using System.Threading.Tasks;
using System.Threading;

using Debug = UnityEngine.Debug;
using Vector3 = UnityEngine.Vector3;

namespace Evvirel.Clashes
{
	public partial class ClashesAPI
	{
		public sealed partial class ClashesTestResult : IClashesTestResult
		{
			public enum ParamType
			{
				TestFormat = 1,
				LastClashNumber = 2,

				SIZE = 32
			}
			private struct Params3d
			{
				public Marker.CameraTransform camera;
				public Marker.Snapshot snapshot;
				public Marker.MarkupsComment markupsComment;
				public SMarker.VisualOperations visual_operations;
				public List<Marker.Plane> sectioncuts;
			};

			private enum IssueActionEnum
			{
				None,
				Reopen,
				AutoCloseRemove,
				Remove
			}

			/// <summary>
			/// Runs a clash test and updates the stored clashes, groups, revision and linked issues
			/// </summary>
			public async Task<ResultInfo> do_local_jobs_with_sync(CancellationToken cancellationToken, ProgressData progress, bool isRunAndSyncOperation)
			{
				// The counters below are added with +=, so totals in progress.stats accumulate
				// across calls instead of being reset here.
				var runStat = progress.stats;

				Stopwatch sw = Stopwatch.StartNew();

				// Whatever ResultInfo the lambda returns, including early non-Ok results, becomes
				// try_transaction_commit_result.
				ResultInfo try_transaction_commit_result = await try_transaction_commit_async(async (dbc) =>
				{
					var (prepareResult, context, custom) = await prepareContextAndCustomForRunOrRegroup(cancellationToken, false);
					if (!prepareResult.IsOk)
					{
						return prepareResult;
					}

					return await Task.Run(async () =>
					{
						// groupExts must be built before the loops below enumerate it.
						makeGroupExts();

						List<Clash> clashesToRemove = new List<Clash>();
						foreach (var clashPair in clashes)
						{
							var clash = clashPair.Value;
							// Only clashes that no longer clash and are linked to neither an issue
							// nor a group are dropped here; grouped ones are handled per group
							// below.
							if (!clash.IsClashing && (clash.IssueGUID == Guid.Empty) && (clash.GroupGUID == Guid.Empty))
							{
								clashesToRemove.Add(clash);
							}
						}
						removeClashes(clashesToRemove);
						int removedClashesCount = clashesToRemove.Count;

						List<Group> groupsToRemove = new List<Group>();
						foreach (var groupPair in groupExts)
						{
							GroupExt group_ext = groupPair.Value;
							// A group linked to an issue keeps all its clashes, even non-clashing
							// ones, and is never queued for removal.
							if (group_ext.group.IssueGUID != Guid.Empty)
							{
								continue;
							}

							// The list is reused per group; its earlier count was already taken
							// into removedClashesCount.
							clashesToRemove.Clear();
							foreach (var clashPair in group_ext.clashes)
							{
								var clash = clashPair.Value;
								if (!clash.IsClashing)
								{
									clashesToRemove.Add(clash);
								}
							}
							removeClashes(clashesToRemove);
							removedClashesCount += clashesToRemove.Count;

							// Groups left with no clashes are removed only after the loop, not
							// while groupExts is being enumerated.
							if (group_ext.clashes.Count == 0)
							{
								groupsToRemove.Add(group_ext.group);
							}
						}
						removeGroups(groupsToRemove);

						runStat.removedClashesCount += removedClashesCount;
						runStat.removedGroupsCount += groupsToRemove.Count;

						progress.state = ProgressState.GROUPING;

						// Number 0 marks a group or clash that has not been numbered yet; the
						// loops below use it to find new ones.
						ResultInfo tr = await groupingClashesAsync(context, custom, progress);
						progress.grouping_Progress = 1f;
						if (!tr.IsOk)
						{
							return tr;
						}

						// One timestamp is shared by every clash numbered in this run and by
						// FillClashDetect.
						DateTime foundAt = DateTime.UtcNow;
						int addedClashesCount = 0;
						int addedGroupsCount = 0;
						int addedSingleGroupsCount = 0;

						foreach (var groupPair in groupExts)
						{
							GroupExt group_ext = groupPair.Value;
							Group group = group_ext.group;
							// Groups and clashes share one counter: with lastClashNumber at 10, a
							// new group with two new clashes gets 11, and its clashes get 12 and
							// 13.
							if (0 == group.internal_body.Number)
							{
								group.internal_body.Number = ++lastClashNumber;
								++addedGroupsCount;

								foreach (var clashPair in group_ext.clashes)
								{
									var clash = clashPair.Value;
									if (0 == clash.internal_body.Number)
									{
										// Inside a new group, FoundAt is set here. That clash
										// already has a number when the loop over all clashes
										// reaches it, so that loop skips it.
										clash.internal_body.FoundAt = foundAt;
										clash.internal_body.Number = ++lastClashNumber;
										++addedClashesCount;
									}
								}
							}
						}

						// Clashes still unnumbered get numbers after all new groups; those with no
						// GroupGUID are counted as single groups.
						foreach (var clashPair in clashes)
						{
							var clash = clashPair.Value;
							if (0 == clash.internal_body.Number)
							{
								clash.internal_body.FoundAt = foundAt;
								clash.internal_body.Number = ++lastClashNumber;
								++addedClashesCount;
								if (clash.internal_body.GroupGUID == Guid.Empty)
								{
									++addedSingleGroupsCount;
								}
							}
						}

						runStat.addedClashesCount += addedClashesCount;
						runStat.addedGroupsCount += addedGroupsCount;
						runStat.addedSingleGroupsCount += addedSingleGroupsCount;

						// Pending changes are written through dbc before the revision is touched.
						flushChanges(dbc);

						// A fresh ResultState_GUID is generated on every run. The selection and
						// rule states are copied from the customization states, recording what
						// this result was computed from.
						ClashesTestRevision rev = Instance.currentRevision;
						rev.internal_body.ResultState_GUID = Guid.NewGuid();
						rev.internal_body.Version = VersionByCategory(GetCategory((TestTypeEnum)rev.customization.Rule.TestType));
						rev.internal_body.Result3dState_GUID = SceneBuilder.Instance.project.Scene3dState;
						rev.internal_body.ResultSelectionState_GUID = rev.internal_body.CustomizationSelectionState_GUID;
						rev.internal_body.ResultRuleState_GUID = rev.internal_body.CustomizationRuleState_GUID;
						rev.internal_body.FillClashDetect(foundAt);

						// The revision is saved through the cache's own transaction, separate from
						// dbc.
						tr = Instance.cache.try_transaction_commit((cdbc) =>
						{
							Instance.cache.Update(ref rev.internal_body);
							return ResultInfo.Ok;
						}, false);

						if (!tr.IsOk)
						{
							return tr;
						}

						progress.state = ProgressState.PROCESSING_ISSUES;

						// Issue processing runs last, and its result becomes the transaction's
						// result.
						return await ProcessIssues(progress, cancellationToken, isRunAndSyncOperation, true);
					});
				}, false);

				// Stats are computed only after a successful transaction; a failure here is
				// returned instead.
				if (try_transaction_commit_result.IsOk)
				{
					SClashesTestStat current_clashes_test_stat = computeStat(true);
					try_transaction_commit_result = Instance.SetCurrentTestStats(current_clashes_test_stat, true);
				}

				// Textures and groupExts are cleared whatever the outcome.
				DestroyTextures();

				groupExts = null;

				if (!try_transaction_commit_result.IsOk)
				{
					// On any failure, LoadAll is called after groupExts has been cleared.
					LoadAll();
				}

				sw.Stop();
				// The elapsed time covers the transaction, the stats update and the cleanup.
				runStat.debugTotalRunElapsed = sw.ElapsedMilliseconds;

				return try_transaction_commit_result;
			}

			/// <summary>
			/// Runs a clash test on session
			/// </summary>
			public async Task<ResultInfo> run_on_session(
				CancellationToken cancellationToken,
				ProgressData progress
			)
			{
				var runStat = progress.stats;

				Stopwatch sw = Stopwatch.StartNew();

				// Unlike do_local_jobs_with_sync, preparation runs outside any transaction.
				var (prepareResult, context, custom) = await prepareContextAndCustomForRunOrRegroup(cancellationToken, false);

				if (!prepareResult.IsOk)
				{
					return prepareResult;
				}

				ResultInfo res = await Task.Run(async () =>
				{
					makeGroupExts();

					ResultInfo tr = await groupingClashesAsync(context, custom, progress);
					if (!tr.IsOk)
					{
						return tr;
					}

					// Only groups get numbers here; clashes are neither pruned nor numbered, and
					// no FoundAt is set.
					int inc_counter1 = 0;
					for (var indexes = groupExts.GetEnumerator(); indexes.MoveNext();)
					{
						var index = indexes.Current;

						GroupExt group_ext = index.Value;

						Group group = group_ext.group;

						if (0 == group.internal_body.Number)
						{
							group.internal_body.Number = ++lastClashNumber;
							++inc_counter1;
						}
					}
					runStat.addedGroupsCount += inc_counter1;

					// The flush and the revision update are committed in two separate
					// transactions.
					tr = try_transaction_commit((dbc) =>
					{
						flushChanges(dbc);
						return ResultInfo.Ok;
					}, false);

					if (!tr.IsOk)
					{
						return tr;
					}

					ClashesTestRevision current_test_rev = Instance.currentRevision;
					current_test_rev.internal_body.ResultState_GUID = Guid.NewGuid();
					// Only ResultState_GUID and Version are updated; the 3D, selection and rule
					// result states are left unchanged.
					current_test_rev.internal_body.Version = VersionByCategory(GetCategory((TestTypeEnum)current_test_rev.customization.Rule.TestType));

					tr = Instance.cache.try_transaction_commit((cdbc) =>
					{
						Instance.cache.Update(ref current_test_rev.internal_body);
						return ResultInfo.Ok;
					}, false);

					if (!tr.IsOk)
					{
						return tr;
					}

					return ResultInfo.Ok;
				});

				ResultInfo finRes = res;

				if (finRes.IsOk)
				{
					// Stats are computed with false here, against true in do_local_jobs_with_sync.
					var stat = computeStat(false);
					finRes = Instance.SetCurrentTestStats(stat, false);
				}

				groupExts = null;

				if (!finRes.IsOk)
				{
					LoadAll();
				}

				sw.Stop();
				runStat.debugTotalRunElapsed = sw.ElapsedMilliseconds;

				return finRes;
			}
		}

		public sealed partial class Clash : IClash, IClashBase
		{
			/// <summary>
			/// A side counts as empty only when its scene bind id, first object id and geometry id
			/// are all 0; true selects side B, false side A.
			/// </summary>
			public bool IsEmpty(bool B)
			{
				if (B)
				{
					return s.sceneBindUniqueIdB == 0 && s.firstObjectB_evvirel_id == 0 && s.geometryB_evvirel_id == 0;
				}
				else
				{
					return s.sceneBindUniqueIdA == 0 && s.firstObjectA_evvirel_id == 0 && s.geometryA_evvirel_id == 0;
				}
			}

			// The stored evvirel ids of a side's first object and geometry; 0 when that side has none.
			public ulong FirstObject(bool B) => B ? s.firstObjectB_evvirel_id : s.firstObjectA_evvirel_id;
			public ulong Geometry(bool B) => B ? s.geometryB_evvirel_id : s.geometryA_evvirel_id;

			/// <summary>
			/// Fills result through SceneBuilder.Get from the side's scene bind id and first object
			/// id, and returns Get's int. The factory id and slot are passed by ref, so values Get
			/// writes are kept in slots for later calls.
			/// </summary>
			public int FirstObject(bool B, List<ralveto.Project.Props5.EntityID> result)
			{
				var sb = SceneBuilder.Handle;
				if (B)
				{
					return sb.Get(s.sceneBindUniqueIdB, s.firstObjectB_evvirel_id, ref slots.factoryIdB, ref slots.firstObjectSlotB, slots.entities_cache, result);
				}
				else
				{
					return sb.Get(s.sceneBindUniqueIdA, s.firstObjectA_evvirel_id, ref slots.factoryIdA, ref slots.firstObjectSlotA, slots.entities_cache, result);
				}
			}

			/// <summary>
			/// Same as the first-object lookup, but uses the geometry id and geometry slot; the
			/// side's factory id slot is shared by both.
			/// </summary>
			public int Geometry(bool B, List<ralveto.Project.Props5.EntityID> result)
			{
				var sb = SceneBuilder.Handle;
				if (B)
				{
					return sb.Get(s.sceneBindUniqueIdB, s.geometryB_evvirel_id, ref slots.factoryIdB, ref slots.geometrySlotB, slots.entities_cache, result);
				}
				else
				{
					return sb.Get(s.sceneBindUniqueIdA, s.geometryA_evvirel_id, ref slots.factoryIdA, ref slots.geometrySlotA, slots.entities_cache, result);
				}
			}
			/// <summary>
			/// Whether the first object or the geometry is looked up depends on
			/// IsCollideAsFirstObject. The count returned by the lookup is discarded, and only the
			/// filled list is returned.
			/// </summary>
			public List<ralveto.Project.Props5.EntityID> EntityIds(bool B)
			{
				List<ralveto.Project.Props5.EntityID> ret = new List<ralveto.Project.Props5.EntityID>(1);
				if (IsCollideAsFirstObject)
				{
					FirstObject(B, ret);
				}
				else
				{
					Geometry(B, ret);
				}
				return ret;
			}

			/// <summary>
			/// This overload also passes the clash Center and Contacts to SceneBuilder.Get and
			/// fills ClashV70Item entries.
			/// </summary>
			public int FirstObject(bool B, List<SceneBuilder.ClashV70Item> result)
			{
				var sb = SceneBuilder.Handle;
				if (B)
				{
					return sb.Get(s.sceneBindUniqueIdB, s.firstObjectB_evvirel_id, ref slots.factoryIdB, ref slots.firstObjectSlotB, slots.entities_cache, this.Center, this.Contacts, result);
				}
				else
				{
					return sb.Get(s.sceneBindUniqueIdA, s.firstObjectA_evvirel_id, ref slots.factoryIdA, ref slots.firstObjectSlotA, slots.entities_cache, this.Center, this.Contacts, result);
				}
			}
			/// <summary>
			/// Stored clash data that supplies the ids for both sides.
			/// </summary>
			private SClash s;
			private ralveto.Project.Props5.EntityID linkEntityIdA;

			/// <summary>
			/// Resets the cached factory ids and slots, so the next lookup starts from reset slots.
			/// </summary>
			public void ClearEntitySlots()
			{
				slots.Reset();
			}

		}

		public class Box
		{
			/// <summary>
			/// Ext is used as a half-extent along the world axes; Up and Right are ignored. For
			/// example, Center (0,0,0) and Ext (1,2,3) give min (-1,-2,-3) and max (1,2,3).
			/// </summary>
			public void GetMinMax(out Vector3 min, out Vector3 max)
			{
				min = Center - Ext;
				max = Center + Ext;
			}

			public Vector3 Center { get; set; }
			public Vector3 Ext { get; set; }
			public Vector3 Up { get; set; }
			public Vector3 Right { get; set; }
		}

		public class Camera
		{
			public Vector3 Position { get; set; }
			public Vector3 Forward { get; set; }
			public Vector3 Up { get; set; }
			public float Fov { get; set; }
		}
	}
}
