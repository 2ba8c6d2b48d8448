/*
 * Finds clashing object pairs between two regular CAD part instances, or inside one instance, by
 * walking their quantized bounding volume hierarchies together. findPairs recurses over node pairs
 * and keeps only pairs whose tree-state bits put one node in each search set. It tests their boxes
 * with the overlap function picked in the constructor, and hands leaf pairs to tryAddPair.
 * tryAddPair runs the per-pair filters, the narrow phase and the ignore rules, and updates records
 * keyed by entity pair and by first-object pair in the processed sets, so later object pairs of
 * the same entities can be skipped or can change an earlier verdict. Accepted clashes go to the
 * accum callback, and the returned counts sum to the number accepted. A small accessor for point
 * cloud fragment colours and the point cloud instance's fields close the file.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using System.Runtime.CompilerServices;
using static ralveto.Utils;
using static SceneBuilder.CadPartPointCloud;
using Evvirel.Clashes;
using static ralveto.Project.Props5;
using fts;
using static SceneBuilder;
using static SceneBuilder.InstanceCadPart;
using static SceneBuilder.CadPartRegular;
using System.Linq;
using Unity.Mathematics;
using aux;
using System.Text.Json.Serialization;
using Vector3 = UnityEngine.Vector3;
using ArrayStates = ralveto.Project.Props5.ArrayStates;

public sealed partial class SceneBuilder
{
    public partial class InstanceCadPartRegular : InstanceCadPart
    {
        public sealed partial class ClashesDataReg: ClashesData
        {
            public ArrayStates[] selectedItemsForTest = new ArrayStates[2];
            /// <summary>
            /// findPairs reads index 0 and index 1 as the two search sets. A node pair is examined
            /// only when one node has its bit set in one array and the other node has its bit set
            /// in the other array.
            /// </summary>
            public ArrayStates[] treeStates = new ArrayStates[2]; //Bit array of nodes with include clashes

            public ClashesDataReg(InstanceCadPartRegular instanceCadPartRegular)
            {
                this.instanceCadPartRegular = instanceCadPartRegular;
            }

            private class FindPairsProcessReg : ClashesData.FindPairsProcess
            {
                /// <summary>
                /// Holds the object runs of the last entity pair met in a duplicate search, so
                /// consecutive leaf pairs from the same two entities share one Refresh.
                /// </summary>
                readonly SortedEntityObjects sortedEntityObjects = new();

                readonly InstanceCadPartRegular instA;
                readonly ArrayStates[] treeStatesA;
                QuantizedBvh treeA;
                /// <summary>
                /// Picked once in the constructor from rules.TestType and then called for every
                /// node pair that findPairs visits.
                /// </summary>
                readonly OverlapAabb OverlapAabbFunc;

                protected override InstanceCadPart InstA => instA;

                public FindPairsProcessReg(InstanceCadPartRegular instA, InstanceCadPartRegular instB, ClashesPairRules rules, 
                    ClashesAPI.ProgressData progress, Func<ClashesPair, bool> accum) :
                    base(instA, instB, rules, progress, accum)
                {
                    this.instA = instA;

                    // Cached so findPairs can read A's search-set bits for each node without going
                    // through the instance on every recursion step.
                    treeStatesA = instA.clashesData.treeStates;

                    treeA = instA.cadPart.tree;

                    maxContacts = 1;

                    // Test types 5 and 6 both use the world-space box test, which applies its own
                    // y-axis rule for each of the two types. Every other type uses the tolerance
                    // box test in A's space.
                    if (rules.TestType == 5)
                    {
                        OverlapAabbFunc = overlapAabbDirectAbove;
                    }
                    else if (rules.TestType == 6)
                    {
                        OverlapAabbFunc = overlapAabbDirectAbove;
                    }
                    else
                    {
                        OverlapAabbFunc = overlapAabb;
                    }
                }


                /// <summary>
                /// Returns the inclusive index range of the contiguous run of equal entity ids in
                /// objectToEntityMap that contains idA, assuming objectToEntityMap[idA] equals
                /// entity. For example, with map [3,5,5,5,7], idA 2 and entity 5, the backward scan
                /// stops at index 0 and the forward scan stops at index 4, giving (1,3). That is a
                /// run of three objects.
                /// </summary>
                internal static (int min, int max) CountEntityObjs(int idA, int entity, int[] objectToEntityMap)
                {
                    int index = idA;
                    int min = idA;
                    int count = 0;
                    while (--index >= 0)
                    {
                        int ei = objectToEntityMap[index];
 
                        if (ei != entity)
                        {
                            break;
                        }
                        count++;
                        min = index;
                    }
                    // After the backward scan, index sits on the first mismatch below the run, or
                    // on -1. The forward loop therefore starts again at the run's first entry and
                    // walks up to its last one.
                    int max = index;
                    while (++index < objectToEntityMap.Length)
                    {
                        int ei = objectToEntityMap[index];
                        if (ei != entity)
                        {
                            break;
                        }
                        max = index;
                    }
                    return (min, max);
                }

                /// <summary>
                /// Handles one leaf pair: idxA is a node in treeA and idxB is a node in treeB. It
                /// returns 1 only when the pair clashes, survives every filter and is accepted by
                /// accum; otherwise it returns 0. AB is true when A's node is in search set 0 and
                /// B's node is in set 1. When it is false, the pair is swapped so its A side always
                /// comes from set 0.
                /// </summary>
                int tryAddPair(int idxA, int idxB, bool AB)
                {
                    // Counts how many entries directly before idA belong to the same entity, which
                    // gives idA's zero-based position inside its entity run. With map [3,5,5,5,7]
                    // and idA 3, it counts indices 2 and 1 and then stops at 0, so count is 2.
                    void GetIndexInEntity(int idA, int geometryEntityA, int[] objectToEntityMap, out int count)
                    {
                        int index = idA;
                        int count_curr_obj = 0;
                        while (--index >= 0)
                        {
                            int ei = objectToEntityMap[index];

                            if (ei != geometryEntityA)
                            {
                                break;
                            }
                            count_curr_obj++;
                        }
                        count = count_curr_obj;
                    }

                    treeA.getNodeInfo(idxA, out var sceneIdA, out var offsetInSceneA, out var objIndexA);
                    // Packs the scene id above the low 16 bits and puts the offset in those bits.
                    // For example, scene 2 with offset 5 gives 2*65536+5 = 131077, which is the
                    // object index used for both the entity map and the pair keys.
                    var geometryObjIndA = sceneIdA << 16 | offsetInSceneA;

                    treeB.getNodeInfo(idxB, out var sceneIdB, out var offsetInSceneB, out var objIndexB);
                    var geometryObjIndB = sceneIdB << 16 | offsetInSceneB;

                    var geometryEntityA = instA.dbc.objectToEntityMap[geometryObjIndA];
                    var geometryEntityB = instB.dbc.objectToEntityMap[geometryObjIndB];

                    // PreviousSetBit on firstObjectStates gives each entity's first-object key.
                    // Entities that get the same result are treated as sharing a first object in
                    // the self-test filter and in the first-object records.
                    int indexAInObjects = instA.dbc.firstObjectStates.PreviousSetBit(geometryEntityA);
                    int indexBInObjects = instB.dbc.firstObjectStates.PreviousSetBit(geometryEntityB);

                    // In a self-test, an object never clashes with itself or with another object
                    // of the same entity. It also skips objects under the same first object unless
                    // IsCollideInFirstObject allows that.
                    if (isThis)
                    {
                        if (geometryObjIndA == geometryObjIndB) return 0;
                        if (geometryEntityA == geometryEntityB) return 0;
                        if (!rules.IsCollideInFirstObject && indexAInObjects == indexBInObjects) return 0;
                    }

                    var sortedPairLite = new ClashesSortedPairLite(instA.index, geometryObjIndA,
                                                                   instB.index, geometryObjIndB);

                    // Each object pair is processed at most once. If the key is already present,
                    // the pair is dropped before any narrow-phase work.
                    if (!processedObj.Add(sortedPairLite)) return 0;

                    bool skipNonClashed;
                    bool testGeometry;

                    // A duplicate needs two entities built alike. Under the old flag they only
                    // need the same object count; otherwise the two objects must also sit at the
                    // same position inside their entity runs.
                    if (rules.TestTypeEnum == TestTypeEnum.FindDublicates)
                    {
                        bool UseGeometryCount = GlobalConfig.SettingsInstance.CD_Flags.HasFlag(GlobalConfig.ConfigFile.ClashDetectFlags.UseGeometryCountOld);
                        if (UseGeometryCount)
                        {
                            if (!sortedEntityObjects.SameEntity(geometryEntityA, geometryEntityB))
                                sortedEntityObjects.Refresh(this, geometryEntityA, geometryEntityB, geometryObjIndA, geometryObjIndB);
                            // Entities with different object counts cannot duplicate each other,
                            // so no object pair between them is tested.
                            if (sortedEntityObjects.EntityObjsCountsDiffers) return 0;
                        }
                        else
                        {
                            // Refresh still runs on this path because the object list it builds is
                            // read when a duplicate clash is recorded further down.
                            if (!sortedEntityObjects.SameEntity(geometryEntityA, geometryEntityB))
                                sortedEntityObjects.Refresh(this, geometryEntityA, geometryEntityB, geometryObjIndA, geometryObjIndB);
                            GetIndexInEntity(geometryObjIndA, geometryEntityA, instA.dbc.objectToEntityMap, out var indexInEntityA);
                            GetIndexInEntity(geometryObjIndB, geometryEntityB, instB.dbc.objectToEntityMap, out var indexInEntityB);
                            // For example, the second object of entity A is compared only against
                            // the second object of entity B. Any other pairing returns here.
                            if (indexInEntityA != indexInEntityB) return 0;   
                        }
                    }

                    // With RequireAllPartsTest, the verdict for an entity pair depends on all of
                    // its object pairs, so non-clashing parts must be tracked. Otherwise
                    // testGeometry is set, and IsContinue then skips any entity pair that already
                    // has a record.
                    skipNonClashed = rules.RequireAllPartsTest;
                    if (rules.CheckInside)
                    {
                        testGeometry = false;
                    }
                    else
                    {
                        testGeometry = !skipNonClashed;
                    }

                    // Tolerance and clearance tests always keep checking further object pairs of
                    // an entity pair that already has a record.
                    if (rules.TestTypeEnum == TestTypeEnum.TT_Tolerance ||
                        rules.TestTypeEnum == TestTypeEnum.Clearance)
                    {
                        testGeometry = false;
                    }


                    // Record keyed by the two first objects. Only used when IsCollideAsFirstObject
                    // is set; it then carries the verdict shared by every entity under those first
                    // objects.
                    ClashesSortedPair sortedPairFirstObject = new(instA.dbc.EntitiesFactoryId, indexAInObjects,
                                                                  instB.dbc.EntitiesFactoryId, indexBInObjects);

                    if (rules.IsCollideAsFirstObject)
                    {
                        // An existing first-object record either ends the work for this pair
                        // through IsContinue, or replaces the fresh key so its flags carry over
                        // into the updates below.
                        if (processedFirstObject.TryGetValue(sortedPairFirstObject, out var clashesPairExisted))
                        {
                            if (IsContinue(clashesPairExisted)) return 0;
                            sortedPairFirstObject = clashesPairExisted;
                        }
                    }

                    var sortedPairGeometry = new ClashesSortedPair(instA.dbc.EntitiesFactoryId, geometryEntityA,
                                                                   instB.dbc.EntitiesFactoryId, geometryEntityB);

                    // The entity-pair record collects the verdict across all object pairs of the
                    // two entities. A stored record is reused so that its HasNonClashed,
                    // clashedPair and Completed values carry forward.
                    if (processedGeometry.TryGetValue(sortedPairGeometry, out var clashesPairExisted2))
                    {
                        if (IsContinue(clashesPairExisted2)) return 0;

                        sortedPairGeometry = clashesPairExisted2;

                        // In first-object mode, the entity record takes on the first-object
                        // verdict. A non-clashing part already found under the same first objects
                        // then counts for this entity pair too.
                        if (rules.IsCollideAsFirstObject)
                        {
                            sortedPairGeometry.HasNonClashed = sortedPairFirstObject.HasNonClashed;
                            sortedPairGeometry.clashedPair = sortedPairFirstObject.clashedPair;
                        }
                    }
                    else
                    {
                        // Only a new entity-pair record is marked complex. A side is complex when
                        // its entity owns more than one object; for example, a run of (1,3) gives
                        // a count of 3 and marks that side complex.
                        var rMinMax = CountEntityObjs(geometryObjIndA, geometryEntityA, instA.dbc.objectToEntityMap);
                        var countA = rMinMax.max - rMinMax.min + 1;
                        var rMinMax2 = CountEntityObjs(geometryObjIndB, geometryEntityB, instB.dbc.objectToEntityMap);
                        var countB = rMinMax2.max - rMinMax2.min + 1;

                        sortedPairGeometry.SetComplex(true, (countA > 1));
                        sortedPairGeometry.SetComplex(false, (countB > 1));

                    }

                    var pairInstA = instA; var pairInstB = instB;

                    var pair = new ClashesPairEx(new ObjID(instA.index, geometryObjIndA), idxA,
                                                 new ObjID(instB.index, geometryObjIndB), idxB,
                                                 false, -1,
                                                 sortedPairGeometry);

                    if (!AB)
                    {
                        // Swaps the pair and the per-side entity and first-object values together,
                        // so the ignore rules and the property lookup below see set 0 as side A.
                        // geometryObjIndA and geometryObjIndB are not swapped.
                        pair.Swap();

                        pairInstA = instB; pairInstB = instA;
                        (geometryEntityB, geometryEntityA) = (geometryEntityA, geometryEntityB);
                        (indexBInObjects, indexAInObjects) = (indexAInObjects, indexBInObjects);
                    }

                    // A pair is skipped when entity A is in the first rule list and entity B is in
                    // the second. The record is stored as skipped so that IsContinue drops later
                    // object pairs of the same entities.
                    if (rules.BothSearchSetIgnoreRules != null)
                    {
                        foreach (var csirule in rules.BothSearchSetIgnoreRules)
                        {
                            if (pairInstA.clashesData.bothIgnore[csirule.indxA].IsSet(geometryEntityA) &&
                                pairInstB.clashesData.bothIgnore[csirule.indxB].IsSet(geometryEntityB))
                            {
                                sortedPairGeometry.IsSkipped = true;
                                processedGeometry.Add(sortedPairGeometry);
                                return 0;
                            }
                        }
                    }

                    // pairOld is a copy taken before the narrow phase, so that Changed can detect
                    // whether the narrow phase wrote new flags or bounds into pair.
                    var pairOld = pair;
                    (bool clashed, ExecResult typeRes) = narrowPhaseExec(ref pair);

                    bool needUpdatePairs = pair.Changed(in pairOld);
                    if (needUpdatePairs)
                    {
                        // pair was swapped when AB is false, so its A data is stored on side AB.
                        // This keeps the record's sides in the unswapped order used by SetComplex.
                        var sideA = AB;

                        sortedPairGeometry.SetData(sideA, pair.ItemAFlag, pair.minMaxA);
                        sortedPairGeometry.SetData(!sideA, pair.ItemBFlag, pair.minMaxB);
                    }

                    ref ClashesPair clashesFound = ref pair.pair;

                    // This block runs only in modes that judge an entity pair from several object
                    // pairs. It decides whether this object pair records a clash, records a
                    // non-clashing part, or finishes the entity pair.
                    if (skipNonClashed || rules.CheckInside)
                    {
                        if (clashed)
                        {
                            // A contact type that does not need all parts tested settles the
                            // entity pair at once: the clash is stored and the record is marked
                            // Completed.
                            if (!ClashesPairRules.IsRequireAllPartsTest(clashesFound.contactType))
                            {
                                sortedPairGeometry.clashedPair = clashesFound;
                                sortedPairGeometry.Completed = true;
                                needUpdatePairs = true;
                            }

                            if (!sortedPairGeometry.clashedPair.HasValue)
                            {
                                // A clash is recorded only if no part of the entity pair has been
                                // found not clashing yet. Under CheckInside any contact other than
                                // Hard is recorded anyway.
                                if (!sortedPairGeometry.HasNonClashed ||
                                    (rules.CheckInside && clashesFound.contactType != TestTypeEnum.Hard))
                                {
                                    sortedPairGeometry.clashedPair = clashesFound;

                                    if (rules.TestTypeEnum == TestTypeEnum.FindDublicates)
                                    {
                                        // For duplicates, this stores the A-side object ids still
                                        // to be matched, minus this object. Later clashing pairs
                                        // remove their object, and the entity pair is duplicated
                                        // once the set is empty.
                                        sortedPairGeometry.nonDublicatedObjects = sortedEntityObjects.ToHashSet(true);
                                        sortedPairGeometry.nonDublicatedObjects.Remove(geometryObjIndA);
                                    }

                                    needUpdatePairs = true;
                                }
                            }
                            else if (rules.TestTypeEnum == TestTypeEnum.FindDublicates)
                            {
                                // needUpdatePairs is set only when the object was actually still
                                // in the set, so repeated matches do not cause a re-store.
                                needUpdatePairs |= sortedPairGeometry.nonDublicatedObjects?.Remove(geometryObjIndA) == true;
                            }
                        }
                        else
                        {
                            // A non-clashing part cancels any stored clash for the entity pair.
                            // For direct above and below tests, it counts only when the narrow
                            // phase reported AboveBelowIntersect; duplicate searches never record
                            // it.
                            if (rules.TestTypeEnum != TestTypeEnum.FindDublicates && 
                                !sortedPairGeometry.HasNonClashed && 
                                IsWithinFaceBounds())
                            {
                                sortedPairGeometry.HasNonClashed = true;
                                sortedPairGeometry.clashedPair = null;

                                // An above/below intersection without a clash ends the entity
                                // pair, and IsContinue then skips the rest of its object pairs.
                                if (typeRes == ExecResult.AboveBelowIntersect)
                                {
                                    sortedPairGeometry.Completed = true;
                                }

                                needUpdatePairs = true;
                            }
                        }
                    }

                    if (needUpdatePairs)
                    {
                        // Remove comes before Add so the set holds the updated record; adding an
                        // equal key on its own would leave the old values in place.
                        processedGeometry.Remove(sortedPairGeometry);
                        processedGeometry.Add(sortedPairGeometry);

                        // The first-object record is given the same verdict, so a later entity
                        // pair under the same first objects starts from it.
                        if (rules.IsCollideAsFirstObject)
                        {
                            sortedPairFirstObject.HasNonClashed = sortedPairGeometry.HasNonClashed;
                            sortedPairFirstObject.Completed = sortedPairGeometry.Completed;
                            sortedPairFirstObject.clashedPair = sortedPairGeometry.clashedPair;
                            sortedPairFirstObject.nonDublicatedObjects = sortedPairGeometry.nonDublicatedObjects;


                            processedFirstObject.Remove(sortedPairFirstObject);
                            processedFirstObject.Add(sortedPairFirstObject);
                        }
                    }

                    if (!clashed)
                    {
                        return 0;
                    }

                    // Stores the records for clashes that skipped the update block, such as when
                    // neither skipNonClashed nor CheckInside is set, so IsContinue finds them on
                    // later pairs.
                    if (rules.IsCollideAsFirstObject)
                    {
                        processedFirstObject.Add(sortedPairFirstObject);
                    }

                    processedGeometry.Add(sortedPairGeometry);

                    // If both sides have the same non-null value for a rule's attribute, the clash
                    // is withdrawn and both records are marked skipped. The entity pair then stays
                    // excluded from later object pairs as well.
                    if (rules.BothPropertyIgnoreRules != null)
                    {
                        foreach (var csirule in rules.BothPropertyIgnoreRules)
                        {
                            Value userAttributeA = getValue(csirule, pairInstA, geometryEntityA, indexAInObjects);
                            Value userAttributeB = getValue(csirule, pairInstB, geometryEntityB, indexBInObjects);

                            if (userAttributeA != null && userAttributeB != null && Value.IsEquals(userAttributeA, userAttributeB))
                            {
                                if (sortedPairGeometry.clashedPair != null)
                                {
                                    sortedPairGeometry.IsSkipped = true;
                                    sortedPairGeometry.clashedPair = null;

                                    processedGeometry.Remove(sortedPairGeometry);
                                    processedGeometry.Add(sortedPairGeometry);
                                }

                                if (rules.IsCollideAsFirstObject && sortedPairFirstObject.clashedPair != null)
                                {
                                    sortedPairFirstObject.IsSkipped = true;
                                    sortedPairFirstObject.clashedPair = null;
                                    processedFirstObject.Remove(sortedPairFirstObject);
                                    processedFirstObject.Add(sortedPairFirstObject);
                                }

                                return 0;
                            }
                        }
                    }

                    // accum may refuse the clash, in which case it is not counted in findPairs'
                    // total.
                    if (!accum(clashesFound))
                    {
                        return 0;
                    }

                    return 1;

                    #region Local Functions
                    // Looks up the value on the entity itself unless first-object mode is on, and
                    // falls back to the first object when the entity gives null. The value is read
                    // by attribute name from dbc, or from the precomputed table at rule.indx; a
                    // null table entry yields null, and the rule is then not applied.
                    Value getValue(ClashesBothPropertyIgnoreRule rule, InstanceCadPartRegular Inst, int geometry, int firstObject)
                    {
                        Value userAttribute = null;
                        if (rule.userAttrib != null)
                        {
                            if (!rules.IsCollideAsFirstObject)
                            {
                                userAttribute = Inst.dbc.GetValue(new EntityID(Inst.dbc.EntitiesFactoryId, geometry), rule.userAttrib);
                            }
                            if (userAttribute == null)
                            {
                                userAttribute = Inst.dbc.GetValue(new EntityID(Inst.dbc.EntitiesFactoryId, firstObject), rule.userAttrib);
                            }
                        }
                        else
                        {
                            if (!rules.IsCollideAsFirstObject)
                            {
                                userAttribute = Inst.clashesData.bothAttribIgnore[rule.indx]?.GetValue(geometry);
                            }
                            if (userAttribute == null)
                            {
                                userAttribute = Inst.clashesData.bothAttribIgnore[rule.indx]?.GetValue(firstObject);
                            }
                        }
                        return userAttribute;
                    }

                    // Returns true when an existing record means this object pair needs no test.
                    // That is the case if any record suffices (testGeometry), if the record is
                    // skipped or completed, if a non-clashing part already decides the pair under
                    // skipNonClashed, or if a stored clash has a contact type that does not need
                    // all parts tested.
                    bool IsContinue(in ClashesSortedPair existed)
                    {
                        if (testGeometry || existed.IsSkipped || existed.Completed)
                            return true;

                        if (skipNonClashed && existed.HasNonClashed)
                            return true;

                        return existed.clashedPair.HasValue &&
                               !ClashesPairRules.IsRequireAllPartsTest(existed.clashedPair.Value.contactType);
                    }

                    // Returns false only for direct above and below tests without an above/below
                    // intersection; every other case returns true.
                    bool IsWithinFaceBounds()
                    {
                        if (typeRes == ExecResult.AboveBelowIntersect)
                        {
                            return true;
                        }
                        if (rules.TestTypeEnum == TestTypeEnum.DirectAbove ||
                            rules.TestTypeEnum == TestTypeEnum.DirectBelow)
                        {
                            return false;
                        }
                        return true;
                    }
                    #endregion
                }

                /// <summary>
                /// Returns true when A, shrunk by tolerance on each side, lies strictly inside B.
                /// For example, on x with A [1,2], B [0,3] and tolerance 0.5, the checks 1.5 &gt; 0
                /// and 1.5 &lt; 3 both pass.
                /// </summary>
                bool BoxAInsideB(in Vector3 minA, in Vector3 maxA, in Vector3 minB, in Vector3 maxB, in Vector3 tolerance)
                {
                    return minA.x + tolerance.x > minB.x && maxA.x - tolerance.x < maxB.x &&
                           minA.y + tolerance.y > minB.y && maxA.y - tolerance.y < maxB.y &&
                           minA.z + tolerance.z > minB.z && maxA.z - tolerance.z < maxB.z;
                }

                /// <summary>
                /// swapAB is read only by overlapAabbDirectAbove, which uses it to put the set-0
                /// box on the A side.
                /// </summary>
                delegate OverlapResult OverlapAabb(int idxA, int idxB, bool swapAB);
                enum OverlapResult
                {
                    No = 0,
                    Yes = 1,
                    Inside = 2,
                    Equals = 3
                }

                /// <summary>
                /// Tests two tree nodes for box overlap in A's local space. It returns No when they
                /// are separated by more than the tolerance, and Equals only under the duplicate
                /// bounds comparison described below.
                /// </summary>
                OverlapResult overlapAabb(int idxA, int idxB, bool swapAB)
                {
                    // In a self-test a node always overlaps itself, so the box work is skipped.
                    if (isThis && idxA == idxB)
                    {
                        return OverlapResult.Yes;
                    }

                    var nodeA = treeA.m_quantizedContiguousNodes[idxA];
                    var nodeB = treeB.m_quantizedContiguousNodes[idxB];

                    Vector3 boxMinA = treeA.unQuantize(ref nodeA.aabbMin);
                    Vector3 boxMaxA = treeA.unQuantize(ref nodeA.aabbMax);
                    Vector3 boxMinB = treeB.unQuantize(ref nodeB.aabbMin);
                    Vector3 boxMaxB = treeB.unQuantize(ref nodeB.aabbMax);

                    // B's box is moved into A's space by transforming its center and sizing its
                    // extent with the absolute matrix. The result is an axis-aligned box that
                    // encloses the rotated one.
                    if (!isThis)
                    {
                        var centerB = (boxMinB + boxMaxB) * 0.5f;
                        var extentB = boxMaxB - centerB;
                        centerB = mB2A.MultiplyPoint3x4(centerB);
                        extentB = mB2A_ABS.MultiplyVector(extentB);
                        boxMinB = centerB - extentB;
                        boxMaxB = centerB + extentB;
                    }

                    // Tolerance shrinks A on each side, so boxes that meet by less than the
                    // tolerance count as apart. For example, with A x [0,1], B x [0.95,2] and
                    // tolerance.x 0.1, we get 0.9 < 0.95, so the result is No.
                    if (boxMinA.x + tolerance.x > boxMaxB.x) return OverlapResult.No;
                    if (boxMaxA.x - tolerance.x < boxMinB.x) return OverlapResult.No;
                    if (boxMinA.y + tolerance.y > boxMaxB.y) return OverlapResult.No;
                    if (boxMaxA.y - tolerance.y < boxMinB.y) return OverlapResult.No;
                    if (boxMinA.z + tolerance.z > boxMaxB.z) return OverlapResult.No;
                    if (boxMaxA.z - tolerance.z < boxMinB.z) return OverlapResult.No;


                    // With type 8 and the AABB comparison flag, boxes whose six bounds all agree
                    // within 1.05 times the sum of both trees' z quantization steps are reported
                    // as Equals. For example, steps of 0.01 and 0.02 give a limit of 0.0315. The z
                    // step is used for every axis.
                    if (rules.TestType == 8 &&
                        GlobalConfig.SettingsInstance.CD_Flags.HasFlag(GlobalConfig.ConfigFile.ClashDetectFlags.AABBComparison))
                    {
                        float stepSize = treeA.m_bvhQuantizationInv.z;
                        float stepSize2 = treeB.m_bvhQuantizationInv.z;
                        float e = 1.05f;
                        float stepSizeTol = e * (stepSize + stepSize2);
                        if (Mathf.Abs(boxMinA.x - boxMinB.x) < stepSizeTol &&
                            Mathf.Abs(boxMaxA.x - boxMaxB.x) < stepSizeTol &&
                            Mathf.Abs(boxMinA.y - boxMinB.y) < stepSizeTol &&
                            Mathf.Abs(boxMaxA.y - boxMaxB.y) < stepSizeTol &&
                            Mathf.Abs(boxMinA.z - boxMinB.z) < stepSizeTol &&
                            Mathf.Abs(boxMaxA.z - boxMaxB.z) < stepSizeTol)
                        {
                            return OverlapResult.Equals;
                        }
                    }

                    return OverlapResult.Yes;
                }

                /// <summary>
                /// Direct above/below box test done in world coordinates in double precision. x and
                /// z use the tolerance on both sides, while y follows the rule for type 5 or type
                /// 6.
                /// </summary>
                OverlapResult overlapAabbDirectAbove(int idxA, int idxB, bool swapAB)
                {
                    if (isThis && idxA == idxB)
                    {
                        return OverlapResult.Yes;
                    }

                    var nodeA = treeA.m_quantizedContiguousNodes[idxA];
                    var nodeB = treeB.m_quantizedContiguousNodes[idxB];

                    Vector3 boxMinA = treeA.unQuantize(ref nodeA.aabbMin);
                    Vector3 boxMaxA = treeA.unQuantize(ref nodeA.aabbMax);
                    Vector3 boxMinB = treeB.unQuantize(ref nodeB.aabbMin);
                    Vector3 boxMaxB = treeB.unQuantize(ref nodeB.aabbMax);

                    vim.Vector3d Amin, Amax, Bmin, Bmax;

                    // For two instances, each box is moved to world space through its own
                    // collision transform. The extents are sized with that instance's absolute
                    // matrix, so each result encloses the rotated box.
                    if (!isThis)
                    {
                        var centerA = (boxMinA + boxMaxA) * 0.5f;
                        var extentA = boxMaxA - centerA;

                        var centerB = (boxMinB + boxMaxB) * 0.5f;
                        var extentB = boxMaxB - centerB;

                        var centerA_d = instA.transform_collision.TransformPoint(centerA.ToVimVector3d());
                        var centerB_d = instB.transform_collision.TransformPoint(centerB.ToVimVector3d());
                        extentA = mA_ABS.MultiplyVector(extentA);
                        extentB = mB_ABS.MultiplyVector(extentB);

                        Amin = centerA_d - extentA.ToVimVector3d();
                        Amax = centerA_d + extentA.ToVimVector3d();
                        Bmin = centerB_d - extentB.ToVimVector3d();
                        Bmax = centerB_d + extentB.ToVimVector3d();

                    }
                    else
                    {
                        Amin = boxMinA.ToVimVector3d();
                        Amax = boxMaxA.ToVimVector3d();
                        Bmin = boxMinB.ToVimVector3d();
                        Bmax = boxMaxB.ToVimVector3d();
                    }


                    // findPairs passes true when A's node is in set 1, so after this swap A is
                    // always the set-0 box that the y rules refer to.
                    if (swapAB)
                    {
                        (Amin, Bmin) = (Bmin, Amin);
                        (Amax, Bmax) = (Bmax, Amax);
                    }



                    if (Amin.x + tolerance.x > Bmax.x) return OverlapResult.No;  //A min x > B max x
                    if (Amax.x - tolerance.x < Bmin.x) return OverlapResult.No;  //A max x < B min x

                    if (Amin.z + tolerance.z > Bmax.z) return OverlapResult.No;  //A min z > B max z
                    if (Amax.z - tolerance.z < Bmin.z) return OverlapResult.No;  //A max z < B min z


                    // Type 5 drops the tolerance on the test where A lies wholly above B in y, and
                    // type 6 drops it on the test where A lies wholly below B. The remaining y
                    // test, and every other type, keep the tolerance on both sides.
                    if (rules.TestType == 5)
                    {
                        if (Amin.y > Bmax.y) return OverlapResult.No;  //A min y > B max y
                        if (Amax.y - tolerance.y < Bmin.y) return OverlapResult.No;  //A max y < B min y
                    }
                    else if (rules.TestType == 6)
                    {
                        if (Amin.y + tolerance.y > Bmax.y) return OverlapResult.No;  //A min y > B max y
                        if (Amax.y < Bmin.y) return OverlapResult.No;  //A max y < B min y
                    }
                    else
                    {
                        if (Amin.y + tolerance.y > Bmax.y) return OverlapResult.No;  //A min y > B max y
                        if (Amax.y - tolerance.y < Bmin.y) return OverlapResult.No;  //A max y < B min y
                    }

                    return OverlapResult.Yes;
                }

                /// <summary>
                /// Recursive dual-tree walk that returns the number of pairs accepted below these
                /// two nodes. A node pair is pruned when its search-set bits do not match or its
                /// boxes do not overlap. Pruning a bit test on an inner node drops its whole
                /// subtree, so inner-node bits must be set whenever any leaf below can pair.
                /// </summary>
                protected override int findPairs(int idxA, int idxB, double progressStep)
                {
                    if (userCancelState.request)
                        return 0;

                    // swapAB is true when A's node is in set 0 and B's node is in set 1. The
                    // opposite orientation is accepted too and is marked by swapAB being false.
                    bool swapAB = treeStatesA[0].IsSet(idxA) && treeStatesB[1].IsSet(idxB);

                    if (!swapAB && !(treeStatesA[1].IsSet(idxA) && treeStatesB[0].IsSet(idxB)))
                    {
                        // A pruned subtree pair still advances progress by its whole share, so the
                        // total reaches the full amount.
                        progress.clashing.step(progressStep);
                        return 0;
                    }

                    OverlapResult overlapResult;

                    // !swapAB tells the direct-above test to swap when A's node is in set 1.
                    if ((overlapResult = OverlapAabbFunc(idxA, idxB, !swapAB)) == OverlapResult.No)
                    {
                        progress.clashing.step(progressStep);
                        return 0;
                    }

                    int numResults = 0;

                    if (treeA.isLeafNode(idxA))
                    {
                        if (treeB.isLeafNode(idxB))
                        {
                            // Under the duplicate search with the AABB flag, only leaf pairs whose
                            // bounds compare as Equals reach tryAddPair.
                            if (rules.TestTypeEnum == TestTypeEnum.FindDublicates &&
                                GlobalConfig.SettingsInstance.CD_Flags.HasFlag(GlobalConfig.ConfigFile.ClashDetectFlags.AABBComparison) &&
                                overlapResult != OverlapResult.Equals)
                            {
                                progress.clashing.step(progressStep);
                                return 0;
                            }

                            numResults += tryAddPair(idxA, idxB, swapAB);
                            progress.clashing.step(progressStep);

                        }
                        else
                        {
                            // The step is split between the calls so a subtree's progress adds up
                            // to its share. For example, a step of 0.4 becomes 0.2 for each child.
                            progressStep *= 0.5;
                            numResults += findPairs(idxA, treeB.getLeftNode(idxB), progressStep);
                            numResults += findPairs(idxA, treeB.getRightNode(idxB), progressStep);
                        }
                    }
                    else
                    {
                        if (treeB.isLeafNode(idxB))
                        {
                            progressStep *= 0.5;
                            numResults += findPairs(treeA.getLeftNode(idxA), idxB, progressStep);
                            numResults += findPairs(treeA.getRightNode(idxA), idxB, progressStep);
                        }
                        else
                        {
                            // With both nodes split there are four child pairs. For example, a
                            // step of 0.4 gives each child pair 0.1.
                            progressStep *= 0.25;
                            numResults += findPairs(treeA.getLeftNode(idxA), treeB.getLeftNode(idxB), progressStep);
                            numResults += findPairs(treeA.getLeftNode(idxA), treeB.getRightNode(idxB), progressStep);
                            numResults += findPairs(treeA.getRightNode(idxA), treeB.getLeftNode(idxB), progressStep);
                            numResults += findPairs(treeA.getRightNode(idxA), treeB.getRightNode(idxB), progressStep);
                        }
                    }

                    return numResults;
                }

                protected override (bool, ExecResult) NarrowPhaseItemExec(ClashNarrowPhaseItem narrowPhaseItem, int duplicatesOpt, ref ClashesPairEx pair)
                {
                    return narrowPhaseItem.Exec(duplicatesOpt, ref pair);
                }

                /// <summary>
                /// Caches the object id runs of one entity pair for the duplicate search.
                /// SameEntity tells tryAddPair whether Refresh is needed.
                /// </summary>
                private class SortedEntityObjects
                {
                    int entityA;
                    int entityB;
                    bool countDiffers;
                    bool oneObject;

                    readonly List<int> objAIds = new();
                    readonly List<int> objBIds = new();
                    readonly List<ObjWithId> lstCache = new();

                    /// <summary>
                    /// Reports 1 for single-object entities, and otherwise A's object count.
                    /// </summary>
                    public int NumObjects => oneObject ? 1 : objAIds.Count;

                    public bool EntityObjsCountsDiffers => countDiffers;

                    public HashSet<int> ToHashSet(bool A)
                    {
                        return (A ? objAIds : objBIds).ToHashSet();
                    }

                    public bool SameEntity(int entityA, int entityB)
                    {
                        return this.entityA == entityA && this.entityB == entityB;
                    }

                    /// <summary>
                    /// The lists hold consecutive ids, so IndexOf gives each id's offset from its
                    /// run start. The result is true when both objects hold the same position.
                    /// </summary>
                    public bool IndexInEntityEqual(int idA, int idB)
                    {
                        if (oneObject)
                        {
                            return true;
                        }
                        // Positions come from the id lists filled by Refresh.
                        return objAIds.IndexOf(idA) == objBIds.IndexOf(idB);
                    }

                    /// <summary>
                    /// Rebuilds the cache for a new entity pair from the runs that CountEntityObjs
                    /// finds around idA and idB. The flags are reset first so a previous pair's
                    /// result cannot leak through.
                    /// </summary>
                    public void Refresh(FindPairsProcessReg THIS, int entityA, int entityB, int idA, int idB)
                    {
                        this.entityA = entityA;
                        this.entityB = entityB;

                        countDiffers = false;
                        oneObject = false;

                        var rangeA = CountEntityObjs(idA, entityA, THIS.instA.dbc.objectToEntityMap);
                        var rangeB = CountEntityObjs(idB, entityB, THIS.instB.dbc.objectToEntityMap);

                        objAIds.Clear();
                        objBIds.Clear();
                        for (int i = rangeA.min; i <= rangeA.max; i++) objAIds.Add(i);
                        for (int i = rangeB.min; i <= rangeB.max; i++) objBIds.Add(i);

                        var countA = rangeA.max - rangeA.min + 1;
                        var countB = rangeB.max - rangeB.min + 1;

                        // When the counts differ, Refresh stops before oneObject is evaluated, so
                        // oneObject stays false.
                        if (countA != countB)
                        {
                            countDiffers = true;
                            return;
                        }

                        if (countA == 1)
                        {
                            oneObject = true;
                        }
                    }

                    private struct ObjWithId
                    {
                        public int id;
                        public int fragment_count;
                        public int hash;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gives indexed access to one fragment's colour in a point cloud instance.
    /// </summary>
    private struct ObjPointCloudAccess
    {
        public InstanceCadPartPointCloud instanceCadPart;
        public int indxFragment;

        /// <summary>
        /// False when the instance passed in was null or not a point cloud, since the as cast then
        /// leaves the field null.
        /// </summary>
        public bool IsValid => instanceCadPart != null;

        /// <summary>
        /// Reads and writes visible_colors at indxFragment; calling it when IsValid is false throws
        /// a null reference.
        /// </summary>
        public int visible_color { 
            get => instanceCadPart.visible_colors[indxFragment];
            set => instanceCadPart.visible_colors[indxFragment] = value;
        }

        public ObjPointCloudAccess(InstanceCadPart instanceCadPart, int indxFragment)
        {
            this.instanceCadPart = instanceCadPart as InstanceCadPartPointCloud;
            this.indxFragment = indxFragment;
        }
    }

    public partial class InstanceCadPartPointCloud : InstanceCadPart
    {
        public CadPartPointCloud cadPart;
        /// <summary>
        /// Colour per fragment, indexed by the fragment index that ObjPointCloudAccess holds.
        /// </summary>
        public int[] visible_colors;

        public ClashesDataPC clashesData;
    }
}
