/*
 * Runs the narrow-phase clash test for a pair of scene objects through a native item held by
 * handle. Open creates the item. Each Exec or ExecPointCloud call assigns both objects'
 * transforms, then loads fragment pairs from mapped files and runs the native test. Close releases
 * the item. Native return codes and per-contact records are written into the ClashesPair and
 * ClashesPairEx passed by reference, including above/below state and minMax values that feed later
 * calls on the same pair. Coordinates reach the native side through an X/Z axis swap set up once
 * by InitToBulletCS, in float or double depending on useMatrix_d. TestExec is a self-contained run
 * that creates and deletes the native item itself and returns contact points with world-space
 * triangles.
 */
using Evvirel.Clashes;
using System;
using System.Runtime;
using System.Security;
using Log = amazon.lib.Log;
using UnityEngine;
using static ralveto.Utils;
using vim;
using System.Collections.Generic;
using Matrix4x4 = UnityEngine.Matrix4x4;
using Vector3 = UnityEngine.Vector3;
using Matrix4x4d = ralveto.Matrix4x4d;
using Vector4d = ralveto.Vector4d;
using System.Transactions;

public sealed partial class SceneBuilder
{
    // Класс для обработки пары элементов.
    // Инициализируется перед проверкой первой пары (Open).
    // После каждой пары не закрывается.
    public partial class ClashNarrowPhaseItem
    {
        /// <summary>
        /// Stores the contact cap on every call but allocates the native item only when none
        /// exists, so a repeated Open keeps the current item and only updates maxContacts. The
        /// vertex limit from settings is made non-negative first: -500 and 500 both pass 500.
        /// </summary>
        void nativeCreate(int maxContacts)
        {
            this.maxContacts = maxContacts;

            if (nativeItem == IntPtr.Zero)
            {
                // CD_MaxPCNodeVerts modulus value
                int maxPCNodeVerts = GlobalConfig.SettingsInstance.CD_MaxPCNodeVerts;
                if (maxPCNodeVerts < 0)
                    maxPCNodeVerts = -maxPCNodeVerts;

                nativeItem = ClashDetectNarrowPhaseItemNew(useQuat, (int)cdNarrowPhaseFlags, maxContacts, maxPCNodeVerts);
            }
        }
        /// <summary>
        /// Deletes the native item and zeroes the handle, so a second call, or a call before any
        /// Open, does nothing.
        /// </summary>
        void nativeClose()
        {
            if (nativeItem != IntPtr.Zero)
            {
                ClashDetectNarrowPhaseItemDelete(nativeItem);
                nativeItem = IntPtr.Zero;
            }
        }
        /// <summary>
        /// Runs the native test on the fragments assigned so far. Callers treat a positive value as
        /// a contact count, a negative value as the duplicate or above/below-intersect case, and
        /// zero as no contact.
        /// </summary>
        int nativeExec() =>
            ClashDetectNarrowPhaseItemExec(nativeItem);
        /// <summary>
        /// Maps a direction from the native coordinate system back to Unity's by the inverse of the
        /// axis-swap matrix. The swap exchanges X and Z and is its own inverse, so (1, 2, 3) comes
        /// back as (3, 2, 1). The float path uses MultiplyVector, which ignores translation, and
        /// narrows the inputs to float before multiplying.
        /// </summary>
        Vector3d FromBTtoUnityCS(double x, double y, double z)
        {
            if (useMatrix_d == true)
            {
                return GetMatToBulletCS_d().ToTransform().TransformVectorInv(new Vector3d(x, y, z));
            }

            var matrix = GetMatToBulletCS();
            var v = matrix.inverse.MultiplyVector(new Vector3((float)x, (float)y, (float)z));
            return new Vector3d(v.x, v.y, v.z);
        }
        /// <summary>
        /// Reads the native item's state bits. Exec tests bit 0 for object A and bit 1 for object B
        /// after its fragment loop.
        /// </summary>
        int nativeGetState() =>
            ClashDetectNarrowPhaseItemGetState(nativeItem);
        /// <summary>
        /// Guards the one-time setup of the two shared matrices below. They are static, so every
        /// item uses the same conversion.
        /// </summary>
        static bool toBulletCS_inited = false;
        static Matrix4x4 matToBulletCS;
        static Matrix4x4d matToBulletCS_d;
        /// <summary>
        /// Must run before any transform or direction conversion, since the getters return the
        /// static matrices as they stand. Both matrices hold the same permutation: rows (0,0,1),
        /// (0,1,0), (1,0,0), which swaps X and Z and reverses handedness. The implicit
        /// Vector3-to-Vector4 conversion leaves w at 0 in the float rows, and the fourth row stays
        /// from identity.
        /// </summary>
        public static void InitToBulletCS()
        {
            if (toBulletCS_inited == false)
            {
                toBulletCS_inited = true;

                matToBulletCS = Matrix4x4.identity;
                matToBulletCS.SetRow(0, new Vector3(0f, 0f, 1f));
                matToBulletCS.SetRow(1, new Vector3(0, 1, 0));
                matToBulletCS.SetRow(2, new Vector3(1, 0, 0));

                matToBulletCS_d = Matrix4x4d.identity;
                // The double matrix is filled by basis vectors instead of rows. Because the
                // permutation is symmetric, filling it either way gives the same matrix.
                matToBulletCS_d.SetBasisX(0, 0, 1);
                matToBulletCS_d.SetBasisY(0, 1, 0);
                matToBulletCS_d.SetBasisZ(1, 0, 0);
            }
        }
        Matrix4x4 GetMatToBulletCS() => matToBulletCS;
        Matrix4x4d GetMatToBulletCS_d() => matToBulletCS_d;

        /// <summary>
        /// Copies only the upper-left 3x3 block of a double matrix into a float identity matrix, so
        /// translation is dropped. assignTransform passes the position separately.
        /// </summary>
        static Matrix4x4 ToUnityRotate(Matrix4x4d m)
        {
            Vector3 toV3(Vector4d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
            var res = Matrix4x4.identity;
            res.SetColumn(0, toV3(m.GetColumn(0)));
            res.SetColumn(1, toV3(m.GetColumn(1)));
            res.SetColumn(2, toV3(m.GetColumn(2)));
            return res;
        }

        /// <summary>
        /// Computes the native-space transform of one object from its instance link transform and
        /// object matrix. It then hands rotation, position components and the minMax value to the
        /// native item under the given packed index. matrixScale receives the scale reported by the
        /// compute step, and callers pass it on with that object's fragment data.
        /// </summary>
        void assignTransform(int combined_indx, Transform_d linkTransform, Matrix4x4 objMatrix, double minMax, out Vector3d matrixScale)
        {
            {
                var bjtObj = new TransformArgs()
                {
                    linkTransform = linkTransform,
                    objMatrix = objMatrix,
                    owner = this,
                };

                // In the double path the rotation is narrowed to a float matrix by ToUnityRotate.
                // The position is read from the double matrix and passed as separate components.
                if (useMatrix_d == true)
                {
                    ComputeBulletTransformD(out matrixScale, out Matrix4x4d matrix, ref bjtObj);

                    var rotationMatrixUnity = ToUnityRotate(matrix);
                    var position = matrix.Position;
                    nativeAssignTransform(combined_indx, rotationMatrixUnity,
                        position.x, position.y, position.z, minMax);
                    // Returning here keeps the float path below from assigning a second transform
                    // to the same index.
                    return;
                }

                // Float path: the full Unity matrix, translation included, is passed together with
                // its position components.
                ComputeBulletTransform(out matrixScale, out Matrix4x4 matrixUnity, ref bjtObj);

                var posUnity = matrixUnity.GetPosition();
                nativeAssignTransform(combined_indx, matrixUnity,
                    posUnity.x, posUnity.y, posUnity.z, minMax);
            }
        }

       
        /// <summary>
        /// Reported by FindPairsProcess.Exec after a run; only this class can set it.
        /// </summary>
        public int NumIgnoredLinesFragments { get; private set; }

        /// <summary>
        /// Handle to the native narrow-phase item. Zero means not created, which both nativeCreate
        /// and nativeClose check.
        /// </summary>
        nint nativeItem = IntPtr.Zero;

        /// <summary>
        /// Upper bound for item flags packed by ObjectState. Flags occupy bits 1 to 3, so values 0
        /// to 7 fit without reaching the fragment count at bit 4.
        /// </summary>
        const int FLAGS_MAX_SIZE = 8;
        /// <summary>
        /// Must be called before Exec or ExecPointCloud. The item stays open across pairs until
        /// Close.
        /// </summary>
        public void Open(int maxContacts)
        {
            nativeCreate(maxContacts);
        }
        /// <summary>
        /// Packs the object slot in bit 0 and the fragment index above it. Shift binds tighter than
        /// OR, so object 1, fragment 2 gives 1 | 4 = 5.
        /// </summary>
        static int FragmentAddress(int idx, int frag) => idx | frag << 1;
        /// <summary>
        /// Packs the object slot (bit 0), item flags (bits 1 to 3) and fragment count (bit 4
        /// upward) into one int for assignTransform. Slot 1 with flags 3 and 2 fragments gives 1 |
        /// 6 | 32 = 39. A slot above 1, or flags of 8 or more, throws, since either would spill
        /// into the neighbouring field.
        /// </summary>
        static int ObjectState(int idx, int numFrags, ItemFlags flags)
        {
            if (idx > 1 || (int)flags >= FLAGS_MAX_SIZE)
                throw new ArgumentOutOfRangeException($"ObjectState: idx({idx}) > 1 || flags({flags}) >= {FLAGS_MAX_SIZE} ");

            return idx | (int)flags << 1 | numFrags << 4;
        }
        /// <summary>
        /// Tests a regular-regular pair fragment by fragment and reports whether it counts as
        /// found, plus the kind of result; the native item must already be open. On the first
        /// fragment pair with a readable contact, it writes center, contact type, above/below state
        /// and both minMax values, then returns at once. In rule-flag or hard tests, a negative
        /// native result marks the pair Duplicate. In tolerance and above/below tests, native state
        /// is copied back even without contact.
        /// </summary>
        public (bool found, ExecResult result) Exec(int opt, ref ClashesPairEx pairEx)
        {
            ref var pair = ref pairEx.pair;
            var objId0 = pair.objA;
            var objId1 = pair.objB;
            // The center is cleared first so that a pair ending without contact does not keep a
            // center from an earlier call, unless a branch below sets one.
            pair.center = default;

            if (objId0.IsValid == false || objId1.IsValid == false)
            {
                Log.Write("ClashNarrowPhaseItem.Exec: invalid objects - skip");
                return (false, ExecResult.None);
            }

            if (THIS.GetObjRegularAccess(pair.objA, out var oa0) == false)
            {
                Log.Write("ClashNarrowPhaseItem.Exec: obj0 not regular - skip");
                return (false, ExecResult.None);
            }
            if (THIS.GetObjRegularAccess(pair.objB, out var oa1) == false)
            {
                Log.Write("ClashNarrowPhaseItem.Exec: obj1 not regular - skip");
                return (false, ExecResult.None);
            }

            (TestTypeEnum testType, TestRuleFlags rulesFlags) = ClashesPairRules.ExtractOptions(opt);

            // These test types have native state worth copying back when no contact is reported;
            // see the no-flags branch in the loop.
            bool testMayProcessed = testType == TestTypeEnum.TT_Tolerance ||
                                    testType == TestTypeEnum.DirectBelow ||
                                    testType == TestTypeEnum.ToleranceSplit ||
                                    testType == TestTypeEnum.DirectAbove;

            // Only the low three bits of the rule flags count here. If any of them is set, zero or
            // negative results go through the duplicate-handling branch.
            bool hasTestFlags = ((int)rulesFlags & 0x7) != 0;

            bool dublicateDataTest = testType == TestTypeEnum.FindDublicates;
            bool testDuplicate = dublicateDataTest;
            // With rule flags present, a duplicate found in a non-duplicate test ends it as not
            // found.
            bool thenIgnoreIfHasDuplicate = hasTestFlags;

            // A hard test with no rule flags still uses the duplicate branch, but a duplicate then
            // returns found instead of being ignored.
            if (hasTestFlags == false && testType == TestTypeEnum.Hard)
            {
                hasTestFlags = true;
                thenIgnoreIfHasDuplicate = false;
            }

            bool furtherInspection = false;
            var execResult = ExecResult.None;

            var obj0 = oa0.instanceCadPart.cadPart.getObject(pair.objA.IndxObj);
            var obj1 = oa1.instanceCadPart.cadPart.getObject(pair.objB.IndxObj);

            // A duplicate needs equal fragment counts, and fragments are compared only index to
            // index below: fragment 2 of A against fragment 2 of B.
            if (dublicateDataTest)
                if (obj0.fragment_count != obj1.fragment_count)
                    return (false, execResult);

            // An above/below result from an earlier pass is sent to the native side along with
            // each object's own flags.
            ItemFlags pairflags = pairEx.AboveBelowFound ? ItemFlags.CIF_AboveBelowFound : 0;

            assignTransform(ObjectState(0, obj0.fragment_count, pairEx.ItemAFlag | pairflags), oa0.instanceCadPart.transform_collision, obj0.matrix, pairEx.minMaxA, out vim.Vector3d matrixScale0);
            assignTransform(ObjectState(1, obj1.fragment_count, pairEx.ItemBFlag | pairflags), oa1.instanceCadPart.transform_collision, obj1.matrix, pairEx.minMaxB, out vim.Vector3d matrixScale1);

            // Object A's fragment is assigned once per outer step, and the inner loop assigns only
            // object B's fragments before each native run. A fragment whose file or data cannot be
            // loaded is skipped rather than failing the pair.
            for (int idxFrag0 = 0; idxFrag0 < obj0.fragment_count && !furtherInspection; idxFrag0++)
            {
                var frag0 = oa0.instanceCadPart.cadPart.fragments[obj0.fragment_index + idxFrag0] as FragmentMem;
                // The using block releases this mapping only when the outer step ends, after every
                // inner run against this fragment.
                using (var fileMap0 = THIS.fileMapManager.Use(oa0.instanceCadPart.cadPart.getEntryFullFileName(frag0.def.storage.blob_index), null))
                {
                    if (fileMap0 == null || 
                        nativeAssignData(FragmentAddress(0, idxFrag0), fileMap0, frag0.def, in matrixScale0) == false)
                        continue;

                    for (int idxFrag1 = 0; idxFrag1 < obj1.fragment_count && !furtherInspection; idxFrag1++)
                    {
                        if (dublicateDataTest == true && idxFrag0 != idxFrag1)
                            continue;

                        var frag1 = oa1.instanceCadPart.cadPart.fragments[obj1.fragment_index + idxFrag1] as FragmentMem;
                        using (var fileMap1 = THIS.fileMapManager.Use(oa1.instanceCadPart.cadPart.getEntryFullFileName(frag1.def.storage.blob_index), null))
                        {
                            if (fileMap1 == null)
                                continue;

                            if (nativeAssignData(FragmentAddress(1, idxFrag1), fileMap1, frag1.def, in matrixScale1) == false)
                                continue;

                            var rv = nativeExec();

                            // A positive result is a contact. Only result 0 is read, and its data
                            // is copied out before returning found. If that read fails, the loop
                            // moves on to the next fragment pair.
                            if (rv > 0)
                            {
                                if (nativeGetResult(0, out var point))
                                {
                                    pair.center = point.worldPos0;
                                    pair.contactType = point.contactType;

                                    // These minMax values and the above/below flag go back into
                                    // assignTransform the next time Exec runs with this pairEx.
                                    pairEx.AboveBelowFound = point.aboveBelowFound;
                                    pairEx.minMaxA = point.minMaxA;
                                    pairEx.minMaxB = point.minMaxB;
                                    return (true, execResult);
                                }
                                furtherInspection = false;
                            }
                            else
                            {
                                // A zero or negative result in a rule-flag or hard test. In a
                                // duplicate test, a zero result on any fragment pair returns not
                                // found at once.
                                if (hasTestFlags == true)
                                {
                                    // Negative means duplicate. The center becomes object A's box
                                    // center taken to world space by A's instance transform, and
                                    // the contact type records the test type. A non-duplicate test
                                    // returns now, found only for a hard test without rule flags.
                                    // A duplicate test keeps going so that every matching fragment
                                    // pair is checked.
                                    if (rv < 0)
                                    {
                                        pair.center = oa0.instanceCadPart.transform.TransformPoint(pair.GetAABBs().A.center);
                                        pair.contactType = testType;

                                        execResult = ExecResult.Duplicate;

                                        if (testDuplicate == false)
                                            return (!thenIgnoreIfHasDuplicate, execResult);
                                    }
                                    else if (testDuplicate)
                                        return (false, execResult);
                                }
                                else if (testMayProcessed)
                                {
                                    // Result index -1 is read here rather than 0, and only its
                                    // above/below flag and minMax values are used, so they are
                                    // saved even without contact.
                                    if (nativeGetResult(-1, out var point))
                                    {
                                        pairEx.AboveBelowFound = point.aboveBelowFound;
                                        pairEx.minMaxA = point.minMaxA;
                                        pairEx.minMaxB = point.minMaxB;
                                    }

                                    // A negative result here ends the pair as not found, with
                                    // AboveBelowIntersect.
                                    if (rv < 0)
                                        return (false, ExecResult.AboveBelowIntersect);
                                }
                            }
                        }
                    }
                }
            }

            // A duplicate test reaches this point only if no fragment pair returned zero or a
            // contact. It is found exactly when at least one negative result was seen; fragments
            // that failed to load count neither way.
            if (testDuplicate == true)
                return (execResult == ExecResult.Duplicate, execResult);

            // State bits 0 and 1 set AboveBelowSkip on objects A and B. ObjectState packs those
            // flags on the next Exec with this pairEx.
            int state = nativeGetState();

            if ((state & 1) != 0)
                pairEx.ItemAFlag |= ItemFlags.AboveBelowSkip;
            if ((state & 2) != 0)
                pairEx.ItemBFlag |= ItemFlags.AboveBelowSkip;

            // Reaching this point means no contact was taken, so the pair is returned as not found
            // with the result gathered so far.
            return (furtherInspection, execResult);
        }

        /// <summary>
        /// Tests a point-cloud node (object A) against a regular object (object B), collecting up
        /// to maxContacts contact points. The node's detail level, bounds, point stride and
        /// scale-corrected point size are passed with each cloud fragment. The first fragment pair
        /// that yields a readable contact supplies the center and any extra contacts, then ends
        /// both loops. In a duplicate test, a negative result sets dup and returns false at once.
        /// </summary>
        public bool ExecPointCloud(int duplicatesOpt, ref ClashesPairEx pairEx, out bool dup)
        {
            ref var pair = ref pairEx.pair;
            var objIdPC = pair.objA;
            var objIdR = pair.objB;
            pair.center = default;

            dup = false;
            
            if (objIdPC.IsValid == false || objIdR.IsValid == false)
            {
                Log.Write("ClashNarrowPhaseItem.Exec: invalid objects - skip");
                return false;
            }

            if (THIS.GetObjPointCloudAccess(pair.objA, out var oaPC) == false)
            {
                Log.Write("ClashNarrowPhaseItem.Exec: objIdPC not point cloud - skip");
                return false;
            }
            if (THIS.GetObjRegularAccess(pair.objB, out var oaR) == false)
            {
                Log.Write("ClashNarrowPhaseItem.Exec: objIdRegular not regular - skip");
                return false;
            }

            // Any positive option enables the duplicate check; zero or negative disables it.
            bool testDuplicate =  duplicatesOpt > 0;

            bool furtherInspection = false;

            var pcNode = oaPC.instanceCadPart.cadPart.tree.nodes[objIdPC.IndxObj];

            // Deeper nodes lower the detail level: the instance highlight level minus (node level
            // + 1), clamped at 0, with the root left alone. Highlight 5 on a level-2 node gives 5
            // - 3 = 2; on the root it stays 5.
            var decimateHighlight = pcNode.IsRoot ? 0 : pcNode.Level + 1;
            var pcHighlightLevel = oaPC.instanceCadPart.GetHighlightLevel() - decimateHighlight;
            if (pcHighlightLevel < 0)
                pcHighlightLevel = 0;

            var pointCloudLevel = pcHighlightLevel;

            // The node's own bounds are handed to the native side with each cloud fragment.
            oaPC.instanceCadPart.cadPart.tree.getNodeAABB(pcNode, out Vector3 min, out Vector3 max);

            // The cloud uses an identity object matrix, so only the instance link transform
            // applies. Neither object gets item flags in this test.
            Matrix4x4 mComplex_transform = Matrix4x4.identity;
            assignTransform(ObjectState(0, (int)pcNode.FragmentCount, 0), oaPC.instanceCadPart.transform_collision, mComplex_transform, pairEx.minMaxA, out vim.Vector3d matrixScale0);

            var obj1 = oaR.instanceCadPart.cadPart.getObject(objIdR.IndxObj);
            assignTransform(ObjectState(1, obj1.fragment_count, 0), oaR.instanceCadPart.transform_collision, obj1.matrix, pairEx.minMaxB, out vim.Vector3d matrixScale1);

            var pointAttributes = oaPC.instanceCadPart.cadPart.sceneDef.point_cloud_js.pointAttributes;
            // Bytes per point are summed from the attribute list: position 12, packed color 4,
            // intensity 2, so all three give 18. Any other attribute throws, since its size is
            // unknown here.
            int pointAttribStride = 0;
            foreach (var attribute in pointAttributes)
            {
                if (attribute == PointCloudJS.PointAttribute.POSITION_CARTESIAN)
                    pointAttribStride += 12;
                else if (attribute == PointCloudJS.PointAttribute.COLOR_PACKED)
                    pointAttribStride += 4;
                else if (attribute == PointCloudJS.PointAttribute.INTENSITY)
                    pointAttribStride += 2;
                else
                    throw new Exception($"Unknown fragment PointAttribute {attribute}");
            }

            // The point size is divided by the value MaxAbs gives for the instance's lossy scale;
            // 0.02 with a value of 2 becomes 0.01. A value of zero or below leaves the size
            // unchanged and avoids dividing by zero.
            float pointSize = SettingsServiceBase.Instance.CurrentSettings.PointCloudSizeAdoptedForGraphicAPI;
            var lossyScale = oaPC.instanceCadPart.matrix.lossyScale;
            float instanceScale = Extension.MaxAbs(in lossyScale);
            if (instanceScale > 0f)
                pointSize /= instanceScale;

            // The stopwatch is created on the first contact, and only with development logging on.
            // The finally block disposes it on every exit, including early returns.
            bool firstContact = true;
            LogStopwatch stopwatch = null;
            try
            {
                for (int idxFragPC = 0; idxFragPC < (int)pcNode.FragmentCount && !furtherInspection; idxFragPC++)
                {
                    var fragPointCloud = oaPC.instanceCadPart.cadPart.fragments[pcNode.FragmentIndex + idxFragPC] as FragmentPointCloud;
                    using (var fileMapPC = THIS.fileMapManager.Use(oaPC.instanceCadPart.cadPart.getEntryFullFileName(fragPointCloud.def.storage.blob_index), null))
                    {
                        // A cloud fragment whose file cannot be mapped ends the whole pair as not
                        // found, whereas an unmapped regular fragment is just skipped.
                        if (fileMapPC == null)
                            return furtherInspection;

                        // Cloud data for this fragment is assigned once and tested against every
                        // fragment of object B. If assignment fails, the fragment is skipped.
                        if (nativeAssignPCData(FragmentAddress(0, idxFragPC), fileMapPC, fragPointCloud, in min, in max,
                                               pointAttribStride, pointSize, oaPC.instanceCadPart.cadPart.tree.scale, in matrixScale0, pointCloudLevel))
                        {
                            for (int idxFragR = 0; idxFragR < obj1.fragment_count && !furtherInspection; idxFragR++)
                            {
                                var fragR = oaR.instanceCadPart.cadPart.fragments[obj1.fragment_index + idxFragR] as FragmentMem;
                                using (var fileMapR = THIS.fileMapManager.Use(oaR.instanceCadPart.cadPart.getEntryFullFileName(fragR.def.storage.blob_index), null))
                                {
                                    if (fileMapR == null)
                                        continue;

                                    if (nativeAssignData(FragmentAddress(1, idxFragR), fileMapR, fragR.def, in matrixScale1) == false)
                                        continue;

                                    var rv = nativeExec();

                                    if (rv > 0)
                                    {
                                        if (firstContact)
                                        {
                                            if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.ClashesDevelopment))
                                            {
                                                stopwatch = new LogStopwatch(
                                                    GlobalConfig.LogFlags.HasFlag(GlobalConfig.LogFlag.ClashesStopwatches_SampleMode)
                                                        ? $"pair: {pair}"
                                                        : $"pair: {pair} pc_node lev:{pcNode.AbsLevel} idx:{objIdPC.IndxObj}",
                                                    null, true, false, 10);
                                            }
                                            firstContact = false;
                                        }
                                        // Each of the rv results is read. Index 0 becomes the
                                        // center, and later ones go to the contact list, created
                                        // on first use. Any readable result sets
                                        // furtherInspection, which stops both loops after this
                                        // fragment pair.
                                        for (int idx = 0; idx < rv; idx++)
                                            if (nativeGetResult(idx, out var point))
                                            {
                                                furtherInspection = true;
                                                if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.ClashesDevelopment))
                                                {
                                                    Log.Write($"{idx}: point.worldPos0={point.worldPos0}");
                                                }
                                                if (idx == 0)
                                                    pair.center = point.worldPos0;
                                                else
                                                {
                                                    pair.contacts ??= new List<vim.Vector3d>();
                                                    pair.contacts.Add(point.worldPos0);
                                                }
                                            }
                                        // Once the pair holds maxContacts or more points, testing
                                        // stops and returns the found flag as it stands.
                                        if (pair.NumContacts >= maxContacts)
                                        {
                                            if (stopwatch != null)
                                                stopwatch.ExtInfo = $"exceeded maxContacts for pair({maxContacts})";
                                            return furtherInspection;
                                        }
                                    }
                                    else if (rv < 0 && testDuplicate)
                                    {
                                        // A negative result counts as a duplicate only when the
                                        // duplicate option is on; otherwise it is passed over like
                                        // zero.
                                        dup = true;
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                stopwatch?.Dispose();
            }
            return furtherInspection;
        }
        /// <summary>
        /// Releases the native item; a second call does nothing.
        /// </summary>
        public void Close()
        {
            nativeClose();
        }

        /// <summary>
        /// Runs a standalone test for one pair with the given tolerance and test type, returning
        /// every contact with both triangles in world space. It initialises clash detection,
        /// creates the native item with a contact cap of -1 and deletes it at the end. An item
        /// opened with Open therefore does not survive this call: nativeCreate reuses it and
        /// nativeClose deletes it. Only the first fragment of each object is tested, and the result
        /// is true whenever both fragments were assigned, even with zero contacts.
        /// </summary>
        public bool TestExec(in Vector3 tolerance, int testType, ObjID objId0, ObjID objId1, out List<ContactPoint> contactPoints)
        {
            contactPoints = new List<ContactPoint>();
            if (objId0.IsValid == false || objId1.IsValid == false)
            {
                Log.Write("ClashNarrowPhaseItem.Exec: invalid objects - skip");
                return false;
            }

            if (THIS.GetObjRegularAccess(objId0, out var oa0) == false)
            {
                Log.Write("ClashNarrowPhaseItem.Exec: obj0 not regular - skip");
                return false;
            }
            if (THIS.GetObjRegularAccess(objId1, out var oa1) == false)
            {
                Log.Write("ClashNarrowPhaseItem.Exec: obj1 not regular - skip");
                return false;
            }
            bool furtherInspection = false;

            THIS.clashDetectInit();
            nativeCreate(-1);
            nativeAssignParams(in tolerance, testType);

            var obj0 = oa0.instanceCadPart.cadPart.getObject(objId0.IndxObj);
            // Raw slot indices 0 and 1 are passed instead of ObjectState values, with minMax 0.
            assignTransform(0, oa0.instanceCadPart.transform_collision, obj0.matrix, 0, out vim.Vector3d matrixScale0);
            Log.Write(obj0.matrix.ToString("f6"));

            var obj1 = oa1.instanceCadPart.cadPart.getObject(objId1.IndxObj);
            assignTransform(1, oa1.instanceCadPart.transform_collision, obj1.matrix, 0, out vim.Vector3d matrixScale1);
            Log.Write(obj1.matrix.ToString("f6"));

            var frag0 = oa0.instanceCadPart.cadPart.fragments[obj0.fragment_index] as FragmentMem;
            // These mappings are released by hand with UnUse rather than by a using block, so each
            // UnUse must stay on the path that follows its successful Use.
            var fileMap0 = THIS.fileMapManager.Use(oa0.instanceCadPart.cadPart.getEntryFullFileName(frag0.def.storage.blob_index), null);
            if (fileMap0 != null)
            {
                if (nativeAssignData(0, fileMap0, frag0.def, in matrixScale0))
                {
                    var frag1 = oa1.instanceCadPart.cadPart.fragments[obj1.fragment_index] as FragmentMem;
                    var fileMap1 = THIS.fileMapManager.Use(oa1.instanceCadPart.cadPart.getEntryFullFileName(frag1.def.storage.blob_index), null);
                    if (fileMap1 != null)
                    {
                        if (nativeAssignData(1, fileMap1, frag1.def, in matrixScale1))
                        {
                            var rv = nativeExec();

                            for (int i = 0; i < rv; i++)
                            {
                                if (nativeGetResult(i, out var point))
                                {
                                    IntersectData triInfo = default;
                                    // The triangle vertices go from object space through the
                                    // object matrix, then to world space through the collision
                                    // transform. triInfo is reused for object B's triangle.
                                    if (frag0.GetTriangle(point.triIndex0, fileMap0, ref triInfo))
                                    {
                                        var meshMatrix = obj0.matrix;
                                        var transformMatrix = oa0.instanceCadPart.transform_collision.toUnity2();
                                        point.tri0 = new Vector3[]
                                        {
                                            meshMatrix.MultiplyPoint(triInfo.vert0),
                                            meshMatrix.MultiplyPoint(triInfo.vert1),
                                            meshMatrix.MultiplyPoint(triInfo.vert2)
                                        };
                                        point.tri0[0] = transformMatrix.MultiplyPoint(point.tri0[0]);
                                        point.tri0[1] = transformMatrix.MultiplyPoint(point.tri0[1]);
                                        point.tri0[2] = transformMatrix.MultiplyPoint(point.tri0[2]);
                                    }

                                    if (frag1.GetTriangle(point.triIndex1, fileMap1, ref triInfo))
                                    {
                                        var meshMatrix = obj1.matrix;
                                        var transformMatrix = oa1.instanceCadPart.transform_collision.toUnity2();
                                        point.tri1 = new Vector3[]
                                        {
                                            meshMatrix.MultiplyPoint(triInfo.vert0),
                                            meshMatrix.MultiplyPoint(triInfo.vert1),
                                            meshMatrix.MultiplyPoint(triInfo.vert2)
                                        };

                                        point.tri1[0] = transformMatrix.MultiplyPoint(point.tri1[0]);
                                        point.tri1[1] = transformMatrix.MultiplyPoint(point.tri1[1]);
                                        point.tri1[2] = transformMatrix.MultiplyPoint(point.tri1[2]);
                                    }

                                    // The contact is added even when a triangle lookup fails; its
                                    // tri arrays are then not set by this code.
                                    contactPoints.Add(point);
                                }
                            }
                            furtherInspection = true;
                        }
                        fileMap1.UnUse(false);
                    }
                }
                fileMap0.UnUse(false);
            }

            nativeClose();
            return furtherInspection;
        }
    }
}
