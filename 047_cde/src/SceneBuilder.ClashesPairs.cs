/*
 * Defines the pair and rule types that SceneBuilder's clash search uses, and the entry point that
 * runs one search between two instances. ClashesSortedPair puts two items into a fixed order, by
 * factory id and then by id within the factory, and records a Swapped flag. Its accessors flip the
 * caller's A/B choice through that flag, so per-item flags and min/max values stay tied to the
 * caller's own orientation. ClashesPairEx copies that per-side data next to a ClashesPair.
 * ClashesPairRules.Validate normalizes the test type, tolerance and option bits, and CombinedOpts
 * packs type and options into one int for the narrow phase. ClashesData.FindPairs asks a subclass
 * for a FindPairsProcess, runs it, and adds its time and clash count to the progress stats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using UnityEngine;
using Matrix4x4d = ralveto.Matrix4x4d;
using RangeInt = UnityEngine.RangeInt;
using Stopwatch = System.Diagnostics.Stopwatch;
using static ralveto.Project.Props5.DBConnection;
using UnityEngine.SceneManagement;
using amazon.lib;
using ArrayStates = ralveto.Project.Props5.ArrayStates;
using System.Runtime.InteropServices;
using UnityEngine.UI;
using System.Collections.Concurrent;
using static ralveto.Project.Props5;
using Evvirel.Clashes;
using ralveto;
using static ralveto.Utils;
using Vector3 = UnityEngine.Vector3;
using Debug = UnityEngine.Debug;


// note: SceneBuilder using Roslyn compiler so it can use latest C# features
public sealed partial class SceneBuilder
{
    
    public partial struct ClashesSortedPair : IEquatable<ClashesSortedPair>
    {
		/// <summary>
		/// Bit flags for a sorted pair; Swapped is set only by the constructor when it had to
		/// reverse the inputs.
		/// </summary>
		[Flags]
		public enum Flags
		{
			Unknown		= 0,
			Skipped		= 1,
			NoClashed	= 1<<2,
			Completed	= 1<<3,
			Swapped		= 1<<4,	// order B, A
		}

		/// <summary>
		/// Orders the two items so the lower factory id comes first, or the lower in-factory id
		/// when factories match. Example (5,2,3,7): 5 &gt; 3, so A becomes (3,7), B becomes (5,2)
		/// and flags becomes Swapped. Example (4,9,4,1): same factory, 9 &gt; 1, so A is (4,1) and
		/// B is (4,9). Two identical items also take the else path and are marked Swapped.
		/// </summary>
		public ClashesSortedPair(int itemAFactoryId, int itemAInFactoryId, int itemBFactoryId,
                                                    int itemBInFactoryId)
        {
			// Every field is given a value before the ordering branches run; flags stays Unknown
			// unless a swap happens below.
			clashedPair = null;
			nonDublicatedObjects = null;
			minMaxA = minMaxB = 0;
			_itemAFlag = _itemBFlag = 0;
			flags = Flags.Unknown;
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
					// Plain assignment, not OR, so a swapped pair carries Swapped as its only flag
					// at this point.
					flags = Flags.Swapped;
					ItemAInFactoryId = itemBInFactoryId;
					ItemBInFactoryId = itemAInFactoryId;
				}
			}
			else 
			{
				if (itemAFactoryId < itemBFactoryId)
				{
					ItemAFactoryId = itemAFactoryId;
					ItemAInFactoryId = itemAInFactoryId;
					ItemBFactoryId = itemBFactoryId;
					ItemBInFactoryId = itemBInFactoryId;
				}
				else
				{
					flags = Flags.Swapped;
					ItemAFactoryId = itemBFactoryId;
					ItemAInFactoryId = itemBInFactoryId;
					ItemBFactoryId = itemAFactoryId;
					ItemBInFactoryId = itemAInFactoryId;
				}
			}
        }

		/// <summary>
		/// A refers to the caller's orientation. GetItemFlag already maps it to read the current
		/// value, and the flip below maps it again to choose which stored slot to write.
		/// </summary>
		public void SetComplex(bool A, bool complex)
		{
			var val = GetItemFlag(A);
			if (complex)
				val |= ItemFlags.CIF_Complex;
			else
				val &= ~ItemFlags.CIF_Complex;
			if (flags.HasFlag(Flags.Swapped))
				A = !A;
			if (A)
				_itemAFlag = val;
			else
				_itemBFlag = val;
		}
		/// <summary>
		/// Only the CIF_Complex and AboveBelowSkip bits are taken from newFlags; any other bits
		/// already stored for that side are kept. minMax goes to the same side as the flags.
		/// </summary>
		public void SetData(bool A, ItemFlags newFlags, double minMax)
		{
			var val = GetItemFlag(A);
			if (newFlags.HasFlag(ItemFlags.CIF_Complex))
				val |= ItemFlags.CIF_Complex;
			else
				val &= ~ItemFlags.CIF_Complex;
			if (newFlags.HasFlag(ItemFlags.AboveBelowSkip))
				val |= ItemFlags.AboveBelowSkip;
			else
				val &= ~(ItemFlags.AboveBelowSkip);
			if (flags.HasFlag(Flags.Swapped))
				A = !A;
			if (A)
			{
				_itemAFlag = val;
				minMaxA = minMax;

			}
			else
			{
				_itemBFlag = val;
				minMaxB = minMax;
			}
		}
		/// <summary>
		/// Returns the flags of the caller's A or B by undoing the swap done in the constructor.
		/// </summary>
		public ItemFlags GetItemFlag(bool A)
		{
			if (flags.HasFlag(Flags.Swapped))
				A = !A;
			return A ? _itemAFlag : _itemBFlag;
		}
		/// <summary>
		/// Same mapping as GetItemFlag, but returns the side's flags and min/max value together.
		/// </summary>
		public (ItemFlags, double) GetItemData(bool A)
		{
			if (flags.HasFlag(Flags.Swapped))
				A = !A;
			return A ? (_itemAFlag, minMaxA) : (_itemBFlag, minMaxB);
		}
    }

    /// <summary>
    /// A clash pair together with per-side item flags and min/max values, which Swap keeps aligned
    /// with the pair's sides.
    /// </summary>
    public struct ClashesPairEx
    {
        public ClashesPair		pair;
        public ItemFlags		ItemAFlag;
		public ItemFlags		ItemBFlag;
		public double			minMaxA;
		public double			minMaxB;
        /// <summary>
        /// True when either side has CIF_Complex; setting it sets or clears that bit on both sides
        /// at once.
        /// </summary>
        public bool				AboveBelowFound
        {
            get => ItemAFlag.HasFlag(ItemFlags.CIF_Complex) || ItemBFlag.HasFlag(ItemFlags.CIF_Complex);
            set
            {
                if (value)
                {
                    ItemAFlag |= ItemFlags.CIF_Complex;
                    ItemBFlag |= ItemFlags.CIF_Complex;
                }
                else
                {
                    ItemAFlag &= ~ItemFlags.CIF_Complex;
                    ItemBFlag &= ~ItemFlags.CIF_Complex;
                }
            }
        }

        /// <summary>
        /// A default sortedGeometry is not swapped, so both sides get zero flags and a min/max of
        /// 0. Otherwise GetItemData(true) supplies the data of the sorted pair's original A, which
        /// here becomes ItemAFlag.
        /// </summary>
        public ClashesPairEx(ObjID objA, int treeIndxA, ObjID objB, int treeIndxB, bool isPointCloud = false,
              int nodeIndexB = -1, ClashesSortedPair sortedGeometry = default)
        {
            pair = new ClashesPair(objA, treeIndxA, objB, treeIndxB, isPointCloud, nodeIndexB);
			(ItemAFlag, minMaxA) = sortedGeometry.GetItemData(true);
			(ItemBFlag, minMaxB) = sortedGeometry.GetItemData(false);
        }
        
        /// <summary>
        /// Swaps the flags and min/max values together with the pair, so side A data keeps
        /// following objA.
        /// </summary>
        public void Swap()
        {
            pair.Swap();
            (ItemAFlag, ItemBFlag) = (ItemBFlag, ItemAFlag);
            (minMaxA, minMaxB) = (minMaxB, minMaxA);
        }

        /// <summary>
        /// Returns true when the flags differ exactly or either min/max differs by 1e-9 or more.
        /// Example: 0.5 against 0.5 + 1e-10 counts as unchanged.
        /// </summary>
        public bool Changed(in ClashesPairEx other)
        {
            bool AlmostEqual(double a, double b) => Math.Abs(a - b) < 1e-9;
            return ItemAFlag != other.ItemAFlag
                || ItemBFlag != other.ItemBFlag
                || !(AlmostEqual(minMaxA, other.minMaxA) && AlmostEqual(minMaxB, other.minMaxB));
        }
    }


    /// <summary>
    /// Settings for one clash test. Validate normalizes them, and CombinedOpts packs them for the
    /// native narrow phase.
    /// </summary>
    public struct ClashesPairRules
    {
		public bool IsCollideInFirstObject;
		public bool IsCollideAsFirstObject;
		public Vector3	Tolerance;
		public int		TestType;	// cast of SClashesTestRule.TestType
		public bool		NotCollideInSameModel;
        public List<ClashesBothSearchSetIgnoreRule>  BothSearchSetIgnoreRules;
        public List<ClashesBothPropertyIgnoreRule>  BothPropertyIgnoreRules;
		public int		MaxCollectCloudContacts;
        public int      MaxPointCloudSubClashes;
		/// <summary>
		/// The low 16 bits of the packed value hold the test type, and the bits above them hold the
		/// option flags.
		/// </summary>
		private const int TestTypeMask = 0xFFFF;

		public TestTypeEnum TestTypeEnum => (TestTypeEnum)TestType;
		internal TestRuleFlags optTestTypeFlags;	// SClashesTestRule.Options
		internal int RequireNumObjects;

		/// <summary>
		/// Packs the type into the low 16 bits and the options above them. Example: type 3 with
		/// options 0x5 gives 0x50003. A type above 65535 is logged and cut to its low 16 bits.
		/// </summary>
		internal int CombinedOpts()
		{
			var	optType = TestType;
			var optFlag = (int)optTestTypeFlags;
			if (optType > TestTypeMask)
			{
				UnityEngine.Debug.LogError($"TestType value ({optType}) must be less than 65536");
				optType &= TestTypeMask;
			}
			return optType | (optFlag << 16);
		}

		/// <summary>
		/// Reverses CombinedOpts: 0x50003 gives type 3 and options 0x5.
		/// </summary>
		internal static (TestTypeEnum, TestRuleFlags) ExtractOptions(int opt)
		{
			var type = (TestTypeEnum)(opt & TestTypeMask);
			var flags = (TestRuleFlags)((opt >> 16) & TestTypeMask);
			return(type, flags);
		}

		/// <summary>
		/// These four below/above test types are the ones RequireAllPartsTest reports as true.
		/// </summary>
		internal static bool IsRequireAllPartsTest(TestTypeEnum type) => 
				type == TestTypeEnum.TP_FIND_BELOW
			 || type == TestTypeEnum.TP_HARD_BELOW
			 || type == TestTypeEnum.DirectAbove
			 || type == TestTypeEnum.DirectBelow;

		internal bool RequireAllPartsTest => IsRequireAllPartsTest(TestTypeEnum);
		/// <summary>
		/// The lowest three option bits, returned as a plain int; ToString prints them as
		/// TestRuleFlags.
		/// </summary>
		internal int DublicateOpt => (int)optTestTypeFlags & 7;
		internal bool CheckInside => !optTestTypeFlags.HasFlag(TestRuleFlags.NotCheckInside);

		/// <summary>
		/// Normalizes the rule in place. It returns true when any field differs from the snapshot
		/// taken on entry. An unknown type returns (false, UnknownTestType) before anything is
		/// modified; every other path reports OK.
		/// </summary>
		public (bool, TreeModelResult) Validate()
		{
			var old = this;
			bool notCollideInSameModel = true;	// IsCollide option can be triggered, but if we do not test it, it should be saved

			var errorType = TreeModelResult.OK;
			switch ((TestTypeEnum)TestType)
			{
				default:
					Debug.LogWarning($"UnknownTestType: {TestType}");
					return (false, TreeModelResult.UnknownTestType);
				// Hard has no tolerance, and same-model behaviour comes from the caller's option
				// bit.
				case TestTypeEnum.Hard:
					Tolerance = Vector3.zero;
					TestType = (int)TestTypeEnum.Hard;
					notCollideInSameModel = optTestTypeFlags.HasFlag(TestRuleFlags.NotCollideInSameModel);
					break;
				// Uses the absolute x tolerance on all three axes, and falls back to Hard when it
				// is zero. Example: x = -0.02 gives (0.02, 0.02, 0.02).
				case TestTypeEnum.TT_Tolerance:
				case TestTypeEnum.Clearance:
				{
					var t = Mathf.Abs(Tolerance.x);
					if (t == 0f)
					{
						Tolerance = Vector3.zero;
						TestType = (int)TestTypeEnum.Hard;
					}
					else
						Tolerance = new Vector3(t, t, t);
					break;
				}
				// x and y carry two tolerances. Both zero falls back to Hard, and equal values
				// fall back to the non-split type. Example: (0.01, -0.03) becomes (0.01, 0.03,
				// 0.01).
				case TestTypeEnum.ToleranceSplit:
				case TestTypeEnum.ClearanceSplit:
				{
					var t = Mathf.Abs(Tolerance.x);
					var t2 = Mathf.Abs(Tolerance.y);
					if (t == 0f && t2 == 0f)
					{
						Tolerance = Vector3.zero;
						TestType = (int)TestTypeEnum.Hard;
					}
					else if (t == t2)
					{
						Tolerance = new Vector3(t, t, t);
						if (TestType == (int)TestTypeEnum.ClearanceSplit)
							TestType = (int)TestTypeEnum.Clearance;
						else
							TestType = (int)TestTypeEnum.TT_Tolerance;
					}
					else
						Tolerance = new Vector3(t, t2, t);
					break;
				}
				// Direct above/below always skips the inside check and takes its tolerance from x
				// only.
				case TestTypeEnum.DirectAbove:
				case TestTypeEnum.DirectBelow:
				{
					optTestTypeFlags |= TestRuleFlags.NotCheckInside;	// previously it was below/above with check inside

					var t = Mathf.Abs(Tolerance.x);
					if (t == 0f)
						Tolerance = Vector3.zero;
					else
						Tolerance = new Vector3(t, t, t);
					notCollideInSameModel = optTestTypeFlags.HasFlag(TestRuleFlags.NotCollideInSameModel);
					// теперь можно проверить и для элеменов одной модели
					break;
				}			
				case TestTypeEnum.TP_FIND_BELOW:
				{
					Tolerance = Vector3.zero;
					break;
				}
				case TestTypeEnum.TP_HARD_BELOW:
				{
					// hardBelow is false here, so HardAbove is the bit that gets added.
					var hardBelow = false;
					optTestTypeFlags |= hardBelow ? TestRuleFlags.HardBelow : TestRuleFlags.HardAbove;
					optTestTypeFlags |= TestRuleFlags.NotCheckInside;	// can clash above and below the same
					Tolerance = Vector3.zero;
					break;
				}
				// Clash types always check inside. For the two IGNORE types the same-model option
				// is kept from the caller; the other three end with it forced on.
				case TestTypeEnum.TP_CLASH:
				case TestTypeEnum.TP_CLASH_RULESET:
				case TestTypeEnum.TP_CLASH_IGNORE:
				case TestTypeEnum.TP_CLASH_IGNORE_HARD_SOFT:
				case TestTypeEnum.TP_CLASH_RULESET_HARD_SOFT:
				{
					optTestTypeFlags &= ~TestRuleFlags.NotCheckInside;
					// This local shadows the TestType field with the enum view of it.
					var TestType = TestTypeEnum;
					if (TestType == TestTypeEnum.TP_CLASH_IGNORE || TestType == TestTypeEnum.TP_CLASH_IGNORE_HARD_SOFT)
						notCollideInSameModel = optTestTypeFlags.HasFlag(TestRuleFlags.NotCollideInSameModel);
					break;
				}
			}

            // Runs after the first switch, so it also sees a split type that was collapsed to
            // Clearance above.
            switch (TestTypeEnum)
            {
				// clearance test is not reversible and shall be performed on both sides
                case TestTypeEnum.Clearance:	
                case TestTypeEnum.ClearanceSplit:
                    if (optTestTypeFlags.HasFlag(TestRuleFlags.NotCheckInside))
						optTestTypeFlags &= ~TestRuleFlags.NotCheckInside;
					break;
				default:
					break;
			}

			if (notCollideInSameModel)
			{
				Log.Write($"turn on touch is not clash");
				optTestTypeFlags |= TestRuleFlags.NotCollideInSameModel;
			}

			// Types that do not require an object get 0; the others need at least 1.
			if (!SClashesTestRule.IsRequiredObject(TestType))
				RequireNumObjects = 0;
			else if (RequireNumObjects == 0)
				RequireNumObjects = 1;
			// Equals on the struct compares its fields, and the two rule lists are compared by
			// reference.
			return (!old.Equals(this) , errorType);
		}



		/// <summary>
		/// Masks the TopToTop and BottomToBottom bits and compares the result to val exactly, so a
		/// combined flag state is not treated as containing each of its parts.
		/// </summary>
		private bool IsTopBottom(TestRuleFlags val) => (((int)optTestTypeFlags) & (int)(TestRuleFlags.TopToTop | TestRuleFlags.BottomToBottom)) == (int)val;

		/// <summary>
		/// Static over a copy of the rule; it lists the options that are set, for ToString.
		/// NotCollideInSameModel is listed only when TestType is 0.
		/// </summary>
		internal static IEnumerable<TestRuleFlags> ActiveFlags(ClashesPairRules THIS)
		{
			if (THIS.TestType == (int)TestTypeEnum.DirectAbove || THIS.TestType == (int)TestTypeEnum.DirectBelow)
			{
				if (THIS.IsTopBottom(TestRuleFlags.TopToBottom))
					yield return TestRuleFlags.TopToBottom;
				if (THIS.IsTopBottom(TestRuleFlags.BottomToTop))
					yield return TestRuleFlags.BottomToTop;
				if (THIS.IsTopBottom(TestRuleFlags.TopToTop))
					yield return TestRuleFlags.TopToTop;
				if (THIS.IsTopBottom(TestRuleFlags.BottomToBottom) )
					yield return TestRuleFlags.BottomToBottom;
			}
			if (THIS.TestType == 0 && THIS.optTestTypeFlags.HasFlag(TestRuleFlags.NotCollideInSameModel))
				yield return TestRuleFlags.NotCollideInSameModel;
			if (THIS.optTestTypeFlags.HasFlag(TestRuleFlags.CollideInFirstObject))
				yield return TestRuleFlags.CollideInFirstObject;
			if (THIS.optTestTypeFlags.HasFlag(TestRuleFlags.CollideAsFirstObject))
				yield return TestRuleFlags.CollideAsFirstObject;
			if (THIS.optTestTypeFlags.HasFlag(TestRuleFlags.DublicateInA))
				yield return TestRuleFlags.DublicateInA;
			if (THIS.optTestTypeFlags.HasFlag(TestRuleFlags.DublicateInB))
				yield return TestRuleFlags.DublicateInB;
			if (THIS.optTestTypeFlags.HasFlag(TestRuleFlags.DublicateInBoth))
				yield return TestRuleFlags.DublicateInBoth;
			if (THIS.optTestTypeFlags.HasFlag(TestRuleFlags.NotCheckInside))
				yield return TestRuleFlags.NotCheckInside;
		}

        /// <summary>
        /// Output example shape: "type=Hard, flags=&lt;active flags&gt; (0x…)". The hex value is
        /// the option flags cut to 16 bits.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
			sb.Append($"type={((TestTypeEnum)TestType)}{(IsCollideAsFirstObject ? "(CollideAsFirstObject)" : "")}, flags=");
			if (DublicateOpt != 0)
				sb.Append((TestRuleFlags)DublicateOpt);
			sb.Append(String.Join("|", ActiveFlags(this)));
			sb.Append($" (0x{(short)optTestTypeFlags:X})");
			return sb.ToString();
        }
    }

	// for UI and current state
    public abstract partial class ClashesData
    {
		public abstract InstanceCadPart InstanceCadPart { get; }
		/// <summary>
		/// Has no message of its own.
		/// </summary>
		internal class CollectionFullException : Exception
		{
			public CollectionFullException() : base()
			{ }
		}
		internal abstract partial class FindPairsProcess
		{
			protected abstract InstanceCadPart InstA {get;}
			protected InstanceCadPartRegular instB;
			protected ArrayStates[] treeStatesB;
			protected ProcessedObjects processedObj;
			protected HashSet<ClashesSortedPair> processedGeometry;
			protected HashSet<ClashesSortedPair> processedFirstObject;
			protected ClashesPairRules rules;
			protected Func<ClashesPair, bool> accum;
			protected QuantizedBvh treeB;
			protected readonly bool isThis;
			protected Matrix4x4 mB2A;				// transform from B to A
			protected Matrix4x4 mB2A_ABS;			// no signs from mB2A
			protected Matrix4x4 mA_ABS, mB_ABS;		// transforms without signs
			protected Vector3 tolerance;
			protected ClashNarrowPhaseItem narrowPhaseItem;
			protected UserCancelState userCancelState;
			protected ClashesAPI.ProgressData progress;
			protected int maxContacts;
			protected int dbgNumClashes, dbgNumDuplicates, dbgTestNum;

			/// <summary>
			/// Has a private setter, so only this process can set it.
			/// </summary>
			internal bool MaxCollidedObjectsReached {get; private set;} = false;

			/// <summary>
			/// Prepares one search of instance B against A. It picks the accumulator, converts the
			/// tolerance into A's frame and builds the B-to-A transforms. isThis marks a search of
			/// an instance against itself.
			/// </summary>
			protected FindPairsProcess(InstanceCadPart instA,InstanceCadPart instB, ClashesPairRules rules,
				ClashesAPI.ProgressData progress, Func<ClashesPair, bool> accum)
			{
				dbgNumClashes = dbgNumDuplicates = dbgTestNum = 0;
				this.instB = (instB as InstanceCadPartRegular)!;    // can be PointCloud
				treeStatesB = this.instB.clashesData.treeStates;
				isThis = instA == instB;
				processedObj = new ProcessedObjects();
				processedGeometry = new HashSet<ClashesSortedPair>();
				processedFirstObject = new HashSet<ClashesSortedPair>();
				this.rules = rules;
				this.progress = progress;
				var isNotSolid = instA is InstanceCadPartPointCloud;
				// Below-search types never accumulate. Other types pass pairs to the caller's
				// accum only when A is a point cloud or the rule skips the inside check.
				switch ((TestTypeEnum)rules.TestType)
                {
					case TestTypeEnum.TP_FIND_BELOW:
                    case TestTypeEnum.TP_HARD_BELOW:
                        this.accum = _ => false;
						break;
                    default:
						if (isNotSolid || !rules.CheckInside)
							this.accum = accum;
						else
                            this.accum = _ => false;
						break;
                }
				treeB = this.instB.cadPart.tree;
				// Inverse of A's collision transform, mapping world coordinates into A's frame.
				var iMatrixA = instA.transform_collision.ToMatrix4(true).inverse();
				var mA = iMatrixA.toUnity2();
				switch ((TestTypeEnum)rules.TestType)
				{
					case TestTypeEnum.DirectAbove:
					case TestTypeEnum.DirectBelow:
					{
                        // Direct tests use only the vertical tolerance, and it is negated.
                        tolerance = new Vector3(0f, Math.Abs(rules.Tolerance.y), 0f);
						tolerance *= -1f;
						break;
					}
					default:
					{
						// Each axis tolerance becomes the sum over j of (|m_ij| + ZERO_TOLERANCE)
						// * t_j. Using absolute matrix terms keeps every component non-negative
						// before any sign change.
						tolerance = new Vector3(Math.Abs(rules.Tolerance.x), Math.Abs(rules.Tolerance.y), Math.Abs(rules.Tolerance.z));

						// compute tolerance in meters for A object
						// WC->ObjA, AxisA, tolerance
						for (var i = 0; i < 3; ++i)
							for (int j = 0; j < 3; ++j)
								mA[i, j] = ZERO_TOLERANCE + Mathf.Abs(mA[i, j]);
						tolerance = mA.MultiplyVector(tolerance);

						switch ((TestTypeEnum)rules.TestType)
						{
							case TestTypeEnum.Clearance:
							case TestTypeEnum.ClearanceSplit:
							case TestTypeEnum.TP_CLASH:
							case TestTypeEnum.TP_CLASH_RULESET:
							case TestTypeEnum.TP_CLASH_IGNORE:
							case TestTypeEnum.TP_CLASH_IGNORE_HARD_SOFT:
							case TestTypeEnum.TP_CLASH_RULESET_HARD_SOFT:
							{
								// For clearance and clash types the tolerance vector is negated.
								tolerance *= -1;
								break;
							}
						}
						break;
					}
				}
				// Against itself no transform is needed. mA_ABS and mB_ABS are assigned only in
				// the else branch.
				if (isThis)
				{
					mB2A = Matrix4x4.identity;
					mB2A_ABS = Matrix4x4.identity;
				}
				else
				{
					// переход координат в В: r[B] = mInstB2W[wc] x mStoreB2W[B] x r[wc], т.е. используем СК модели
					var mInstB2W = instB.transform_collision.ToMatrix4(true);
					var mInstA2W = instA.transform_collision.ToMatrix4(true);
					// inverse(A) * B maps B's local coordinates into A's local frame.
					ralveto.Matrix4 mB2A = iMatrixA * mInstB2W;
					this.mB2A = mB2A.toUnity2();

					// Absolute-value copies with ZERO_TOLERANCE added to each 3x3 term, so they
					// can carry box extents between frames without sign flips.
					this.mB2A_ABS = this.mB2A;
					for (var i = 0; i < 3; ++i)
						for (int j = 0; j < 3; ++j)
							mB2A_ABS[i, j] = ZERO_TOLERANCE + Mathf.Abs(mB2A_ABS[i, j]);
					mA_ABS = mInstA2W.toUnity2();
					for (var i = 0; i < 3; ++i)
						for (int j = 0; j < 3; ++j)
							mA_ABS[i, j] = ZERO_TOLERANCE + Mathf.Abs(mA_ABS[i, j]);
					mB_ABS = mInstB2W.toUnity2();
					for (var i = 0; i < 3; ++i)
						for (int j = 0; j < 3; ++j)
							mB_ABS[i, j] = ZERO_TOLERANCE + Mathf.Abs(mB_ABS[i, j]);
				}
                // The narrow-phase item is created lazily on the first test.
                narrowPhaseItem = null;
				userCancelState = null;
			}
			protected abstract (bool, ExecResult) NarrowPhaseItemExec(ClashNarrowPhaseItem narrowPhaseItem, int duplicatesOpt, ref ClashesPairEx pair);
			/// <summary>
			/// Only the first call opens the item and assigns parameters; later calls ignore their
			/// arguments.
			/// </summary>
			private void narrowPhaseInit(in Vector3 tolerance, int testType)
			{
				if (narrowPhaseItem == null)
				{
					narrowPhaseItem = new ClashNarrowPhaseItem();
					narrowPhaseItem.Open(maxContacts);
					narrowPhaseItem.nativeAssignParams(in tolerance, testType);
				}
			}

            /// <summary>
            /// Opens the narrow phase with the rule tolerance and packed options, runs the subclass
            /// test, then counts duplicates, clashes and tests for logging.
            /// </summary>
            protected (bool intersect, ExecResult result) narrowPhaseExec(ref ClashesPairEx pair)
			{
				narrowPhaseInit(rules.Tolerance, rules.CombinedOpts());
				var (ok, er) = NarrowPhaseItemExec(narrowPhaseItem, rules.CombinedOpts(), ref pair);
				if (er == ExecResult.Duplicate)
				{
					dbgNumDuplicates++;
					Log.Write(GlobalConfig.LogFlag.Collisions, $"  {dbgTestNum}: has duplicated, res={ok}: '{pair.pair.Name}' A={pair.pair.objA.IndxInstanceCadPart}.{pair.pair.objA.IndxObj}, B={pair.pair.objB.IndxInstanceCadPart}.{pair.pair.objB.IndxObj}");
				}
				if (ok)
					dbgNumClashes++;
				dbgTestNum++;
				return (ok, er);
			}
			/// <summary>
			/// Implemented by subclasses to walk one pair of tree indices; the int it returns is a
			/// count.
			/// </summary>
			protected abstract int findPairs(int idxA, int idxB, double progressStep);			
		}

		internal abstract FindPairsProcess CreateFindPairsProcess(InstanceCadPart instA, InstanceCadPartRegular instB, ClashesPairRules rules,
																ClashesAPI.ProgressData progress, Func<ClashesPair, bool> accum);

		/// <summary>
		/// Builds the process for this instance against instOther and runs it. It adds the elapsed
		/// milliseconds and the returned clash count to progress.stats, then returns that count
		/// along with the inside pairs.
		/// </summary>
		public (int, IEnumerable<ClashesPair>) FindPairs(InstanceCadPartRegular instOther, ClashesPairRules rules,
				UserCancelState userCancelState, Func<ClashesPair, bool> accum, ClashesAPI.ProgressData progress)
		{
			Stopwatch sw = Stopwatch.StartNew();
			var TestTypeInfo = CreateFindPairsProcess(InstanceCadPart, instOther, rules, progress, accum);
			var num = TestTypeInfo.Exec(userCancelState);
			sw.Stop();
			progress.stats.debugClashingElapsed += sw.ElapsedMilliseconds;
			progress.stats.ClashesFound += num;
			return (num, TestTypeInfo.GetInsidePairs());
		}
    }
}
