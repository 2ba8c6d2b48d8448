/*
 * Defines a point-cloud scene instance and the search that finds clashes between its octree-like
 * node tree and a regular mesh's bounding-volume tree. It also defines the per-CAD container and
 * two hashable pair keys. InstanceCadPartPointCloud loads its shared cadPart and pairs Use with
 * UnUse. Its ClashesDataPC records which test side the instance is selected on and creates a
 * FindPairsProcessPC. findPairs descends B's tree, culling by selection states and box overlap. At
 * each B leaf it either merges contacts from every point-cloud level into one pair, or descends
 * levels until one yields contacts. Hash sets shared across calls keep node, object and geometry
 * pairs from being checked or reported twice.
 */
using amazon.lib;
using FTS;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Serialization;
using Evvirel;
using Evvirel.Clashes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using UnityEngine.Video;
using Object = UnityEngine.Object;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using ralveto;
using static SceneBuilder;
using vim;
using static Extension;
using ralveto.ProjectExtensions.CadParts;

sealed public partial class SceneBuilder
{
	public partial class InstanceCadPartPointCloud : InstanceCadPart
	{
		public PointCloudTree.PotreeWalker walkerFrontToBackPlanes = new PointCloudTree.PotreeWalker();
		/// <summary>
		/// -1 means not computed yet; the first GetHighlightLevel call stores the result and later
		/// calls return it unchanged.
		/// </summary>
		public int HighlightLevel = -1;
		object HighlightLevelLocker = new object();

		public InstanceCadPartPointCloud(CadPartPointCloud cadPart, int index)
		{
			this.cadPart = cadPart;
			this.index = index;
		}

		/// <summary>
		/// Creates clash data only while AccessibleDraw holds, but returns true whenever clash data
		/// already exists, even if it was created earlier.
		/// </summary>
		public bool TryInitClashesData()
		{
			if (AccessibleDraw)
			{
				clashesData ??= new ClashesDataPC(this);
			}
			return this.clashesData != null;
		}

		/// <summary>
		/// Counts how many times the world-space box diagonal must be halved to fit into the
		/// highlight box, which is twice PCloudHighlightHalfSizeBox times 1.4, capped at 8.
		/// Example: half size 1 gives a box of 2.8; diagonal 20 halves to 10, 5, 2.5, so the level
		/// is 3.
		/// </summary>
		internal int GetHighlightLevel()
		{
			lock (HighlightLevelLocker)
			{
				if (HighlightLevel >= 0)
				{
					return this.HighlightLevel;
				}
				// The tree's local min/max is transformed by the instance matrix, so a scaled
				// instance gets a different level from an unscaled one.
				Bounds minMax = EntitiesFactoryCad.TransformMinMax(this.cadPart.tree.m_AabbMin, this.cadPart.tree.m_AabbMax, matrix);
				float len = (minMax.max - minMax.min).magnitude;
				double sizePCloudHighlightBox = PCloudHighlightHalfSizeBox * 2;
				sizePCloudHighlightBox *= 1.4;
				this.HighlightLevel = 0;
				for (int i = 0; i < 8; i++)
				{
					if (sizePCloudHighlightBox > len)
					{
						break;
					}
					this.HighlightLevel++;
					len = len / 2;
				}
				Log.Write($"HighlightLevel = {this.HighlightLevel}");
				return this.HighlightLevel;
			}
		}

		public override CadPart CadPartBase { get { return cadPart; } }

		/// <summary>
		/// Loads the shared cadPart with the winding flag of this instance's matrix if it is not
		/// loaded yet; if that fails the instance stays unloaded.
		/// </summary>
		public override void Load()
		{
			if (!cadPart.Loaded)
			{
				cadPart.Load(this.matrix.HasWrongWinding());
				if (!cadPart.Loaded)
				{
					return;
				}
			}
			int n = this.cadPart.fragments.Length;
			// One entry per fragment of the cad part.
			visible_colors = new int[n];

			// Balanced by UnUse in UnLoad, which only runs while Loaded is set, so each successful
			// Load is matched once.
			this.cadPart.Use();
			this.Loaded = true;
		}

		public override void UnLoad()
		{
			if (Loaded)
			{
				visible_colors = null;
				Loaded = false;
				unloadState = UnloadState.None;

				this.cadPart.UnUse();
			}
		}

		/// <summary>
		/// Drops references without calling UnUse, so UnLoad must come first if the part is still
		/// in use.
		/// </summary>
		public override void Clear()
		{
			visible_colors = null;
			cadPart = null;
		}

		public class ClashesDataPC : ClashesData
		{
			/// <summary>
			/// Two flags, one per clash test side: index 0 is side A, index 1 is side B.
			/// </summary>
			public bool[] selectedForTest = new bool[2];

			InstanceCadPartPointCloud instanceCadPartPointCloud;
			public override InstanceCadPart InstanceCadPart { get => instanceCadPartPointCloud; }

			public ClashesDataPC(InstanceCadPartPointCloud instanceCadPartPointCloud)
			{
				this.instanceCadPartPointCloud = instanceCadPartPointCloud;
			}

			/// <summary>
			/// With no argument, reports whether either side is selected; true reads index 1 and
			/// false reads index 0.
			/// </summary>
			public bool IsExistSelected(bool? B = null)
			{
				if (B is null)
				{
					return selectedForTest[0] || selectedForTest[1];
				}
				return selectedForTest[B.Value ? 1 : 0];
			}

			public void FillSelected(int indx)
			{
				EntityID entityID = instanceCadPartPointCloud.entityID;
				// Selection state is read from the scene hierarchy for this instance's entity and
				// stored for side indx.
				selectedForTest[indx] = THIS.treeModelSceneImpl.getIsSelectedInHierarchy(entityID);
			}

			internal override FindPairsProcess CreateFindPairsProcess(InstanceCadPart instA, InstanceCadPartRegular instB, ClashesPairRules rules, ClashesAPI.ProgressData progress, Func<ClashesPair, bool> accum)
			{
				// The process constructor reads instA's clashesData and tree, so instA must be a
				// point-cloud instance whose clash data has been created.
				return new FindPairsProcessPC(instA as InstanceCadPartPointCloud, instB, rules, progress, accum);
			}

			class FindPairsProcessPC : FindPairsProcess
			{
				readonly InstanceCadPartPointCloud instPC;   // A
				readonly bool[] selectedForTestA;
				readonly PointCloudTree treeA;
				readonly bool continueWithSkippedNodes;

				/// <summary>
				/// Keys are stored as (B node, point-cloud node); an entry means that point-cloud
				/// node already supplied contacts against that B node.
				/// </summary>
				readonly HashSet<(int objNodeIdx, int pcNodeIdx)> processedNodes = new HashSet<(int, int)>();
				/// <summary>
				/// B leaf indices that produced contacts; IsFull compares its count with
				/// rules.MaxPointCloudSubClashes.
				/// </summary>
				readonly HashSet<int> collidedObjects = new HashSet<int>();

				public FindPairsProcessPC(
							InstanceCadPartPointCloud instA, InstanceCadPartRegular instB,
							ClashesPairRules rules, ClashesAPI.ProgressData progress,
							Func<ClashesPair, bool> accum)
							: base(instA, instB, rules, progress, accum)
				{
					this.instPC = instA;
					this.selectedForTestA = instA.clashesData.selectedForTest;
					this.treeA = instPC.cadPart.tree;
					this.maxContacts = rules.MaxCollectCloudContacts;
					// When set, each accepted pair counts as one contact in tryAddPair, whatever
					// count the accumulator reports.
					this.continueWithSkippedNodes = GlobalConfig.SettingsInstance.CD_ContinueWithSkippedNodes;
				}

				protected override InstanceCadPart InstA { get => instPC; }

				/// <summary>
				/// While true, checkPair accepts a contact only the first time its (B node,
				/// point-cloud node) key is registered.
				/// </summary>
				static bool skipSameNode = true;
				/// <param name="pcNodeIdxA"> global A node index</param>
				/// <param name="idxB">global B node index</param>

				(int numContacts, bool alreadyCollided) tryAddPair(int pcNodeIdxA, int geometryEntityA,                /*pair A*/
							int idxB, bool AB,   /*pair B*/
							Func<ClashesPair, (bool, int)> tryAccum
				)
				{
					int pcNodeIndx = pcNodeIdxA;

					// The B object id packs the batch into the high 16 bits and the instance into
					// the low 16 bits: batch 3, instance 5 gives 196613.
					treeB.getNodeInfo(idxB, out int batchNum, out int instanceNum, out int _);
					int entityId = (batchNum << 16) | instanceNum;
					int propertyEntityB = instB.dbc.objectToEntityMap[entityId];
					// The nearest set bit at or before the property entity marks the first object
					// of that entity's group, used as the first-object key.
					int firstEntityIdB = instB.dbc.firstObjectStates.PreviousSetBit(propertyEntityB);

					ClashesSortedPairLite lightPairAB = new ClashesSortedPairLite(instPC.index, pcNodeIndx, instB.index, entityId);
					// A point-cloud node and B object pair is tested once, even if it is reached
					// again from another traversal path.
					if (!processedObj.Add(lightPairAB)) // Already processed
					{
						return (0, true); // skip double checking in different instances mesh <-> pc
					}

					ClashesSortedPair pairAPartB = new ClashesSortedPair(instPC.entityID.FactoryId, geometryEntityA, instB.dbc.EntitiesFactoryId, firstEntityIdB);

					if (rules.IsCollideAsFirstObject)
					{
						if (processedFirstObject.Contains(pairAPartB))
						{
							return (0, true); // skip if firstState already registered
						}
					}
					ClashesSortedPair clashesPairAB = new ClashesSortedPair(instPC.entityID.FactoryId, geometryEntityA, instB.dbc.EntitiesFactoryId, propertyEntityB);
					// If this geometry pair already clashed, a pair is handed to tryAccum without
					// running narrow phase again; narrow phase runs only if tryAccum rejects it.
					if (processedGeometry.Contains(clashesPairAB))  // Already clashed
					{
						var (accumulated, _) = tryAccum(new ClashesPair(new ObjID(instPC.index, pcNodeIndx), 0, new ObjID(instB.index, entityId), idxB, true, idxB));
						if (accumulated) return (0, true);
					}

					bool alreadyCollided = false;
					int numContacts = 0;
					// Tests every consecutive object id that maps to the same property entity, so
					// one property entity split across several objects is fully covered.
					do
					{
						ClashesPairEx pair = new ClashesPairEx(new ObjID(instPC.index, pcNodeIndx), 0, new ObjID(instB.index, entityId), idxB, true);

						if (base.narrowPhaseExec(ref pair).intersect)
						{
							processedFirstObject.Add(pairAPartB);
							processedGeometry.Add(clashesPairAB);

							alreadyCollided = true;
							// Pairs are built with the point cloud as the first item; they are
							// swapped when the B object belongs to the first test side.
							if (!AB)
							{
								pair.Swap();
							}

							var (accumulated, accumNumContacts) = tryAccum(pair.pair);

							if (accumulated) numContacts += continueWithSkippedNodes ? 1/*hack to continue*/ : accumNumContacts;
						}
						// With MaxCollectCloudContacts at 0 only the first object of the group is
						// tested.
						if (rules.MaxCollectCloudContacts == 0)
						{
							break;
						}
					} while (++entityId != instB.dbc.objectToEntityMap.Length && instB.dbc.objectToEntityMap[entityId] == propertyEntityB);

					return (numContacts, alreadyCollided);
				}

				/// <summary>
				/// Moves the center and half extent of B's node box into A's space with mB2A and
				/// mB2A_ABS, rebuilds it as min/max, and compares it with A's node box axis by
				/// axis.
				/// </summary>
				bool overlapAabb(int idxA, int idxB)
				{
					PointCloudTree.Node node = treeA.nodes[idxA];
					treeA.getNodeAABB(node, out Vector3 minA, out Vector3 maxA);

					QuantizedBvh.Node node2 = treeB.m_quantizedContiguousNodes[idxB];
					var aabbMinB = treeB.unQuantize(ref node2.aabbMin);
					var aabbMaxB = treeB.unQuantize(ref node2.aabbMax);

					Vector3 center = (aabbMinB + aabbMaxB) * 0.5f;
					Vector3 extent = aabbMaxB - center;

					center = mB2A.MultiplyPoint3x4(center); // to space A
					extent = mB2A_ABS.MultiplyVector(extent);  // to space A	

					aabbMinB = center - extent;
					aabbMaxB = center + extent;

					var testType = (TestTypeEnum)rules.TestType;
					// Duplicate and inside tests accept boxes that merely touch; other tests use
					// the tolerance branch below.
					if (testType == TestTypeEnum.FindDublicates || testType == TestTypeEnum.Inside)
					{
						// isOverlapping(objs, idxs) =
						//	0.x > 1.x || 0.max.x < 1.min.x ||
						//	0.y > 1.y || 0.max.y < 1.min.y ||
						//	0.z > 1.z || 0.max.z < 1.min.z;

						if (minA.x > aabbMaxB.x)
						{
							return false;
						}
						if (maxA.x < aabbMinB.x)
						{
							return false;
						}
						if (minA.y > aabbMaxB.y)
						{
							return false;
						}
						if (maxA.y < aabbMinB.y)
						{
							return false;
						}
						if (minA.z > aabbMaxB.z)
						{
							return false;
						}
						if (maxA.z < aabbMinB.z)
						{
							return false;
						}
					}
					else
					{

						// isSoftOverlapping(objs, idxs, tolerance) =
						//	0.x > 1.x + tolerance || 0.max.x < 1.min.x - tolerance ||
						//	0.y > 1.y + tolerance || 0.max.y < 1.min.y - tolerance ||
						//	0.z > 1.z + tolerance || 0.max.z < 1.min.z - tolerance;
						if (minA.x + this.tolerance.x > aabbMaxB.x)
						{
							return false;
						}
						if (maxA.x - this.tolerance.x < aabbMinB.x)
						{
							return false;
						}
						if (minA.y + this.tolerance.y > aabbMaxB.y)
						{
							return false;
						}
						if (maxA.y - this.tolerance.y < aabbMinB.y)
						{
							return false;
						}
						if (minA.z + this.tolerance.z > aabbMaxB.z)
						{
							return false;
						}
						if (maxA.z - this.tolerance.z < aabbMinB.z)
						{
							return false;
						}
					}
					return true;
				}

				/// <summary>
				/// Maps a world contact point into the cloud's local space with the inverse
				/// collision transform and returns the last node FindNodesWithPoint yields from
				/// startNode. If none is yielded, it logs and falls back to startNode.
				/// </summary>
				int FindLastNode(int startNode, in vim.Vector3d center)
				{
					int last_node = -1;
					var c = instPC.transform_collision.TransformPointInv(center).toUnity2();
					PointCloudTree tree = instPC.cadPart.tree;
					foreach (var (idx, _) in tree.FindNodesWithPoint(c, startNode))
					{
						last_node = idx;
					}
					if (last_node == -1)
					{
						Log.Write("last_node == -1");
						last_node = startNode;
					}
					return last_node;
				}

				(int num_contacts, bool alreadyCollided) FindPairs2(ClashesPair[] pairs, int pcNodeIdxA, int idxB, bool AB, double progressStep)
				{
					// Stops at once if an earlier contact already registered this point-cloud node
					// for B node idxB.
					if (processedNodes.Contains((idxB, pcNodeIdxA)))
					{
						Log.Write(GlobalConfig.LogFlag.ClashingDebug_2, $"skip finding pair - node {pcNodeIdxA} already registered with obj {idxB}");
						return (0, true);
					}

					(bool ok, int num_contacts) TryAccum(ClashesPair local_pair)
					{
						// Holds the node found by the latest checkPair call, used only in log
						// messages.
						int last_node = -1;

						bool checkPair(in vim.Vector3d v) // fn
						{
							// Registers the contact's node for idxB; returns false when it was
							// registered before, which drops the contact.
							int _last_node = last_node = FindLastNode(pcNodeIdxA, in v);
							if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.ClashingDebug_2))
								if (!processedNodes.Contains((idxB, _last_node)))
								{
									Log.Write(GlobalConfig.LogFlag.ClashingDebug_2, $"register node { (idxB, _last_node) }");
								}

							return !skipSameNode || processedNodes.Add((idxB, _last_node));
						}

						// Point-cloud test pairs go straight to accum and count as one contact.
						if (local_pair.IsPointCloudTest)
						{
							return (accum(local_pair), 1);
						}
						int skipped_num_contacts = 0;

						// pairs[0] is the single merged pair for this B leaf and stays invalid
						// until a first pair is accepted.
						if (!pairs[0].IsValid) // first time 
						{
							// Check first member contact
							bool first_contact_neew_process = false;
							// At least one contact on A shold be processed
							bool processed = checkPair(local_pair.center);
							// If the center's node was already registered, the first contact on a
							// fresh node becomes the new center and is removed from the list.
							// Contacts on registered nodes are removed too.
							if (!processed)
								first_contact_neew_process = true;

							if (local_pair.contacts != null)
								for (int i = 0; i < local_pair.contacts.Count; i++)
								{
									vim.Vector3d v = local_pair.contacts[i];
									if (checkPair(in v))
									{
										if (first_contact_neew_process)
										{
											first_contact_neew_process = false;
											local_pair.center = v;
											processed = true;
											local_pair.contacts.RemoveAt(i);
											i--;
										}
									}
									else
									{
										local_pair.contacts.RemoveAt(i);
										i--;
									}
								}

							if (processed)
							{
								pairs[0] = local_pair;
								// The count of contacts kept becomes the value tryAddPair sums
								// when continueWithSkippedNodes is off.
								skipped_num_contacts = local_pair.NumContacts;
							}
							else
							{
								Log.Write(GlobalConfig.LogFlag.ClashingDebug_2, $"skip pair - node {last_node} already registered with obj {idxB}");
								return (false, 0); // skip collect if first point was processed before
							}
						}
						else
						{
							// Later pairs are merged into pairs[0], with checkPair filtering their
							// contacts.
							var len = pairs[0].AppendPair(local_pair, contactFilterFunc: checkPair);
							if (len > 0)
							{
								skipped_num_contacts = local_pair.NumContacts - len;
								Log.Write(GlobalConfig.LogFlag.ClashingDebug_2, $"skip added {len}/{local_pair.NumContacts} contact(s) - node {last_node} already registered with obj {idxB}");
							}
						}
						return (true, skipped_num_contacts);
					}
					// The node index is also passed as the geometry entity, so the geometry and
					// first-object keys are per point-cloud node in this mode.
					var (num_contacts, alreadyCollided) = tryAddPair(pcNodeIdxA, pcNodeIdxA,   /*pair A*/
							idxB, AB,   /*pair B*/
							TryAccum
					);
					return (num_contacts, alreadyCollided);
				}

				// return total contpair
				(int total_num_contacts, bool alreadyCollided) TraversePCNodes(ClashesPair[] pair, int parentNodeIdx, int idxB, bool AB, double progressStep)
				{
					// Visits a point-cloud node and, through recursion, every child level against
					// one B leaf, adding up contacts. A box miss advances progress and prunes the
					// whole subtree.
					int total_num_contacts = 0;
					bool alreadyCollided = false;
					if (userCancelState.request)
					{
						return (0, false);
					}

					if (!overlapAabb(parentNodeIdx, idxB))
					{
						progress.clashing.step(progressStep);
						return (0, false);
					}
					// Enum.HasFlag with combined flags needs both debug flags set before a
					// stopwatch is created.
					using var timer = GlobalConfig.LogFlags.HasFlag(GlobalConfig.LogFlag.ClashingDebug_1 | GlobalConfig.LogFlag.ClashingDebug_2) ?
									  new LogStopwatch($"pc_node lev:{treeA.nodes[parentNodeIdx].AbsLevel} idx:{parentNodeIdx}") : null;

					PointCloudTree.Node nodeA = treeA.nodes[parentNodeIdx];
					var (num_contacts, alreadyCollided2) = FindPairs2(pair, parentNodeIdx, idxB, AB, progressStep);

					if (num_contacts > 0) if (timer != null) timer.ExtInfo = $"({num_contacts} contacts)";

					if (alreadyCollided2 && num_contacts == 0) if (timer != null) timer.ExtInfo = $"(already collided)";

					total_num_contacts += num_contacts;

					if (nodeA.HasChild)
					{
						// The node's progress share is split evenly among its children.
						progressStep /= nodeA.ChildsCount;
						for (uint i = 0; i < nodeA.ChildsCount; i++)
						{
							int child = (int)(nodeA.FirstChildIndex + i);
							var (n, stop) = TraversePCNodes(pair, child, idxB, AB, progressStep);
							total_num_contacts += n;
							if (alreadyCollided2) alreadyCollided = true;
						}
					}

					return (total_num_contacts, alreadyCollided);
				}

				/// <summary>
				/// A limit of 0 or less means no limit on collided objects.
				/// </summary>
				bool IsFull
				{
					get
					{
						return rules.MaxPointCloudSubClashes > 0 && collidedObjects.Count >= rules.MaxPointCloudSubClashes;
					}
				}

				/// <summary>
				/// Recurses over B's tree for one point-cloud node. It checks cancellation, the
				/// object limit, the selection pairing and box overlap in that order, then handles
				/// a B leaf or splits into both B children.
				/// </summary>
				protected override int findPairs(int pcNodeIdxA, int idxB, double progressStep)
				{
					if (userCancelState.request)
					{
						return 0;
					}

					if (IsFull) throw new ClashesData.CollectionFullException();

					// Proceeds only if A on side 0 meets B in state 1, or A on side 1 meets B in
					// state 0; any other pairing just advances progress.
					if (!(selectedForTestA[0] && treeStatesB[1].IsSet(idxB)) &&
						!(selectedForTestA[1] && treeStatesB[0].IsSet(idxB)))
					{
						progress.clashing.step(progressStep);
						return 0;
					}

					if (!overlapAabb(pcNodeIdxA, idxB))
					{
						progress.clashing.step(progressStep);
						return 0;
					}

					int total_num_contacts = 0;

					if (treeB.isLeafNode(idxB))
					{
						// True when A is the first side, so pairs keep A first; otherwise
						// tryAddPair swaps them.
						bool AB = selectedForTestA[0] && treeStatesB[1].IsSet(idxB);
						// Walks every level below this node, merges all contacts into one pair and
						// reports it to accum once.
						if (rules.MaxCollectCloudContacts > 1)
						{
							string extInfo = null;
							ClashesPair[] _pair = new ClashesPair[1];
							using var timer1 = GlobalConfig.LogFlags.HasFlag(GlobalConfig.LogFlag.ClashingDebug_2) ?
										  LogStopwatch.New($"traversePCNodes: idxB={idxB}{extInfo}",
										  () =>
										  {
										  }) : null;

							var (num_contacts, alreadyCollided2) = TraversePCNodes(_pair, pcNodeIdxA, idxB, AB, progressStep); // traverse copy LOD

							if (num_contacts > 0)
							{
								if (timer1 != null) timer1.ExtInfo = $"{num_contacts} contacts";
								collidedObjects.Add(idxB);
								accum(_pair[0]);
							}
							else if (alreadyCollided2)
							{
								if (timer1 != null) timer1.ExtInfo = $"already collided";
							}
							total_num_contacts += num_contacts;
						}
						else
						{
							// Geometry entity 0 makes the geometry and first-object keys the same
							// for every node of the cloud against a given B entity.
							var (total_num_contacts2, alreadyCollided) =
										tryAddPair(
											pcNodeIdxA, 0,                /*pair A*/
											idxB, AB,   /*pair B*/
											(pair) => {
												var ok = accum(pair);
												return (ok, ok ? 1 : 0);
											}
							);
							total_num_contacts += total_num_contacts2;
							if (total_num_contacts2 > 0) collidedObjects.Add(idxB);
							// Returns when this node intersected or was already handled; finer
							// levels are searched only after a miss here.
							if (alreadyCollided) return total_num_contacts;

							PointCloudTree.Node node = treeA.nodes[pcNodeIdxA];
							// traverse all LOD
							if (node.HasChild)
							{
								progressStep /= node.ChildsCount;
								for (uint i = 0; i < node.ChildsCount; i++)
									{
									int child = (int)(node.FirstChildIndex + i);
									// Stops at the first child that yields contacts.
									int num_contacts = findPairs(child, idxB, progressStep);
									if (num_contacts > 0)
									{
										total_num_contacts += num_contacts;
										break; // skip other children
									}
								}
							}
						}
					}
					else
					{
						// Each B child gets half the step: a step of 1.0 gives 0.5 to the left and
						// 0.5 to the right.
						progressStep *= 0.5f;
						total_num_contacts += findPairs(pcNodeIdxA, treeB.getLeftNode(idxB), progressStep);
						total_num_contacts += findPairs(pcNodeIdxA, treeB.getRightNode(idxB), progressStep);
					}

					return total_num_contacts;
				}

				protected override (bool, ExecResult) NarrowPhaseItemExec(ClashNarrowPhaseItem narrowPhaseItem, int duplicatesOpt, ref ClashesPairEx pair)
				{
					bool as_non_clashed;
					// A pair that ExecPointCloud marks as non-clashed is reported as a duplicate.
					var intersect = narrowPhaseItem.ExecPointCloud(duplicatesOpt, ref pair, out as_non_clashed);
					return (intersect, as_non_clashed ? ExecResult.Duplicate : ExecResult.None);
				}
			}
		}
	}

	/// <summary>
	/// Holds one CAD's project entry, model and north-rotation matrices, property database and its
	/// parts and instances.
	/// </summary>
	[DebuggerDisplay("{Name}")]
	public class Cad
	{
		public ralveto.Project.Cad prj_cad;

		public String Name;
		public vim.Transform_d model_matrix_d; // modelMatrix

		internal ralveto.Matrix4 north_rotation;

		public DBConnection dbc;

		SceneBuilder THIS;


		public List<CadPart> cadParts = new List<CadPart>();
		public List<InstanceCadPart> instanceCadParts = new List<InstanceCadPart>();

		public Cad(SceneBuilder THIS)
		{
			this.THIS = THIS;
		}

		/// <summary>
		/// Identity when the project CAD has no matrix.
		/// </summary>
		public Matrix4x4 matrix { get { var t = matrix_d; return t is null ? Matrix4x4.identity : t.toUnity2(); } }
		vim.Transform_d matrix_d { get { return prj_cad.matrix_d; } }
		vim.Transform_d user_matrix_d { get { return prj_cad.user_matrix_d; } }
		internal vim.Transform_d CombinedMatrix { get => prj_cad.CombinedMatrix; }
		/// <summary>
		/// Combines the model matrix, the project's combined matrix and the north rotation;
		/// userTransform uses the user matrix in place of the combined one.
		/// </summary>
		public vim.Transform_d transform { get { return new vim.Transform_d(InstanceCadPart.makeMatrix(model_matrix_d, CombinedMatrix, vim.Transform_d.CreateIdentity(), north_rotation)); } }
		public vim.Transform_d userTransform { get { return new vim.Transform_d(InstanceCadPart.makeMatrix(model_matrix_d, user_matrix_d, vim.Transform_d.CreateIdentity(), north_rotation)); } }

		internal void UpdateUserAndCadMatrix(EntityID entity)
		{
			// Both the CAD and user matrices are updated from the same unit transform.
			vim.UnitTransform mt = SceneProps.Instance.GetUnitTransform(entity);
			this.prj_cad.UpdateCadMatrix(mt);
			this.prj_cad.UpdateUserMatrix(mt);
		}

		/// <summary>
		/// Scale is the length of the transformed x unit vector, so scaling only y or z is not
		/// seen; no user matrix gives 1.
		/// </summary>
		internal double GetUserScale()
		{
			if (user_matrix_d is null) return 1;
			var v = user_matrix_d.TransformVector(new vim.Vector3d(1, 0, 0));
			return v.Lengh();
		}

		public void CloseProps()
		{
			if (dbc != null)
			{
				dbc.Dispose();
				dbc = null;
			}
		}

		/// <summary>
		/// The name is the last path element. The CAD is skipped, returning false, without a link
		/// hierarchy or an opened property database; on success the database is tied back to this
		/// Cad.
		/// </summary>
		public bool OpenProps(ralveto.Project.Cad prj_cad)
		{
			this.prj_cad = prj_cad;
			Name = prj_cad.path[prj_cad.path.Count - 1];
			prj_cad.InitMatrices();

			if (prj_cad.link is null || !prj_cad.link.HasHierarchy)
			{
				Log.Write("Open cad '{0}': ignored without link hierarchy", Name);
				return false;
			}

			var r = DBConnection.Open(prj_cad, SQLiteIcu.ActionInit, false, out dbc);
			if (!r.IsOk || dbc is null)
			{
				Log.Write("Open cad '{0}': ignored without properties", Name);
				return false;
			}

			dbc.ownerObject = this;
			return true;
		}

		/// <summary>
		/// Guarded by instanceCadParts, which is set to null at the end, so a second call does
		/// nothing. The database is closed before parts are cleared.
		/// </summary>
		public void Clear()
		{
			if (instanceCadParts != null)
			{
				CloseProps();
				instanceCadParts.ForEach(inst => { inst.Clear(); });
				cadParts.ForEach(part => { part.Clear(); });
				instanceCadParts = null;
				cadParts = null;
				prj_cad = null;
				THIS = null;
			}
		}

		/// <summary>
		/// Parts are loaded first with this Cad's winding, so each instance Load finds its part
		/// already loaded.
		/// </summary>
		public void Load()
		{
			foreach (var cadPart in cadParts)
			{
				cadPart.Load(matrix.HasWrongWinding());
			}
			foreach (var instPart in instanceCadParts)
			{
				instPart.Load();
			}
		}
	}

	/// <summary>
	/// Key whose sides are ordered, so (A,B) and (B,A) compare equal. Example: (5,10,3,7) is stored
	/// as (3,7,5,10); with equal factories the smaller in-factory id goes first.
	/// </summary>
	[DebuggerDisplay("{ItemAFactoryId}.{ItemAInFactoryId} <=> {ItemBFactoryId}.{ItemBInFactoryId}")]
	public readonly struct ClashesSortedPairLite : IEquatable<ClashesSortedPairLite>
	{
		public readonly int ItemAFactoryId;
		public readonly int ItemAInFactoryId;
		public readonly int ItemBFactoryId;
		public readonly int ItemBInFactoryId;
		public ClashesSortedPairLite(int itemAFactoryId, int itemAInFactoryId, int itemBFactoryId, int itemBInFactoryId)
		{
			if (itemAFactoryId == itemBFactoryId)
			{
				ItemAFactoryId = ItemBFactoryId = itemAFactoryId;
				if (itemAInFactoryId < itemBInFactoryId)
				{
					ItemAInFactoryId = itemAInFactoryId;
					ItemBInFactoryId = itemBInFactoryId;
				}
				else
				{
					ItemAInFactoryId = itemBInFactoryId;
					ItemBInFactoryId = itemAInFactoryId;
				}
			}
			else if (itemAFactoryId < itemBFactoryId)
			{
				ItemAFactoryId = itemAFactoryId;
				ItemAInFactoryId = itemAInFactoryId;
				ItemBFactoryId = itemBFactoryId;
				ItemBInFactoryId = itemBInFactoryId;
			}
			else
			{
				ItemAFactoryId = itemBFactoryId;
				ItemAInFactoryId = itemBInFactoryId;
				ItemBFactoryId = itemAFactoryId;
				ItemBInFactoryId = itemAInFactoryId;
			}
		}

		public bool Equals(ClashesSortedPairLite other)
		{
			return other.ItemAFactoryId == ItemAFactoryId && other.ItemAInFactoryId == ItemAInFactoryId && other.ItemBFactoryId == ItemBFactoryId && other.ItemBInFactoryId == ItemBInFactoryId;
		}
		public override int GetHashCode()
		{
			unchecked // Overflow is fine, just wrap
			{
				// FNV-1 style mixing over the four ids; overflow wraps by design.
				int hash = ((int)2166136261 * 16777619) ^ ItemAFactoryId;
				hash = (hash * 16777619) ^ ItemAInFactoryId;
				hash = (hash * 16777619) ^ ItemBFactoryId;
				hash = (hash * 16777619) ^ ItemBInFactoryId;
				return hash;
			}
		}

	}

	[DebuggerDisplay("{ItemAFactoryId}.{ItemAInFactoryId} <=> {ItemBFactoryId}.{ItemBInFactoryId}, {flags}")]
	public partial struct ClashesSortedPair : IEquatable<ClashesSortedPair>
	{
		/// <summary>
		/// Equality and hash use only these four ids, so a set lookup matches a pair whatever its
		/// flags, clashed pair or object set hold.
		/// </summary>
		public int ItemAFactoryId;
		public int ItemAInFactoryId;
		public int ItemBFactoryId;
		public int ItemBInFactoryId;

		public int NonDublicatedObjectsRemains
		{
			get
			{
				// Zero when the set was never created.
				return nonDublicatedObjects?.Count ?? 0;
			}
		}
		ItemFlags _itemAFlag;
		ItemFlags _itemBFlag;
		public HashSet<int> nonDublicatedObjects;

		Flags flags;

		// enum Flags: declared once, in SceneBuilder.ClashesPairs.cs

		public bool IsSkipped
		{
			// Each flag property sets or clears its own bit and leaves the others unchanged.
			get
			{
				return flags.HasFlag(Flags.Skipped);
			}
			set
			{
				if (value)
					flags |= Flags.Skipped;
				else
					flags &= ~Flags.Skipped;
			}
		}

		public bool HasNonClashed
		{
			get
			{
				return flags.HasFlag(Flags.NoClashed);
			}
			set
			{
				if (value)
					flags |= Flags.NoClashed;
				else
					flags &= ~Flags.NoClashed;
			}
		}

		// special case - first processed object
		public ClashesPair? clashedPair;

		/// <summary>
		/// Marks the pair as finished in the same flags field as IsSkipped and HasNonClashed.
		/// </summary>
		public bool Completed
		{
			get
			{
				return flags.HasFlag(Flags.Completed);
			}
			set
			{
				if (value)
					flags |= Flags.Completed;
				else
					flags &= ~Flags.Completed;
			}
		}

		// only for point cloud
		double minMaxA;
		double minMaxB;

		public bool Equals(ClashesSortedPair other)
		{
			return other.ItemAFactoryId == ItemAFactoryId && other.ItemAInFactoryId == ItemAInFactoryId && other.ItemBFactoryId == ItemBFactoryId && other.ItemBInFactoryId == ItemBInFactoryId;
		}
		public override int GetHashCode()
		{
			unchecked // Overflow is fine, just wrap
			{
				int hash = ((int)2166136261 * 16777619) ^ ItemAFactoryId;
				hash = (hash * 16777619) ^ ItemAInFactoryId;
				hash = (hash * 16777619) ^ ItemBFactoryId;
				hash = (hash * 16777619) ^ ItemBInFactoryId;
				return hash;
			}
		}

	}
}
