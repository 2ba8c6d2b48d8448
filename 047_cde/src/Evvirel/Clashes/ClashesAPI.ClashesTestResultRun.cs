using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using UnityEngine;
using static ralveto.Project.Props5;
using ralveto.db;
using static ralveto.Utils;
using SQLite;
using static SceneBuilder;
using AttribValueType = ralveto.db.AttribBase.ValueType;
namespace Evvirel.Clashes {
    public partial class ClashesAPI
    {
        public sealed partial class ClashesTestResult : IClashesTestResult {
#if REPEAT_OF_RUN // repeat of ClashesTestResult.Run in ClashesTestResult.cs (the run ClashesAPI calls)
            /// <summary>
            /// Runs the clash test and matches each found pair against the existing clashes,
            /// updating or creating them. Existing clashes not matched in this run end up with
            /// IsClashing false. Returns early with the preparation or test result if either is not
            /// Ok.
            /// </summary>
            public async Task<ResultInfo> RunClashesTest(SQLiteConnection dbc, CancellationToken cancellationToken, bool isRunAndSyncOperation = false) {
                var progress = context.progress;
                var runStat = isRunAndSyncOperation ? new RunTestStat() : context.stat;
                (ResultInfo result, MetadataContext metadataContext, SClashesTestCustomization custom) = await prepareContextAndCustomForRunOrRegroup(cancellationToken, isRunAndSyncOperation: true);
                if (!result.IsOk)
                    return result;
                var new_clashes = new Dictionary<System.Guid, Clash>();
                var mapByEvvirelId = new Dictionary<ClashSorted, Clash>(clashes.Count);
                var token = new global::SceneBuilder.TreeModelCancelToken();
                cancellationToken.Register(() => { SceneBuilder.Instance?.TreeModel?.Cancel(token); });
                progress.state = ProgressState.CLASH_DETECTION;

                // One timestamp for the whole run, so every clash created by this test shares the
                // same FoundAt.
                var foundAt = System.DateTime.UtcNow;
                bool allowedMaxDist = SClashesTestRule.IsRequiredObject(custom.Rule.TestType);
                GlobalConfig.InitRestoreClashEntityAccuracy();

                TreeModelResult res = await SceneBuilder.Instance.TreeModel.RunClashesTestAsync(token, custom, progress, () => {
                    // Post process: Fix objectID
                    // NOTE: Object IDs may be changed after the sync operations, so CheckingAndRestoringObjectIDs will be performed, 
                    // even if the restoration of clashes is required. Ref QA-22049(#422677)
                    CheckingAndRestoringObjectIDs(mapByEvvirelId, in custom, progress, runStat);
                }, pair => {
                    // Side A must resolve to Evvirel IDs or the pair is skipped. Side B may fail
                    // to resolve only when the rule's test type uses a required object.
                    if (!pair.GetEvvirelIDs(false, out var sceneBindUniqueIdA, out var geometryEvvirelIdA, out var firstObjectEvvirelIdA))
                        return false;
                    if (!pair.GetEvvirelIDs(true, out var sceneBindUniqueIdB, out var geometryEvvirelIdB, out var firstObjectEvvirelIdB)
                        && !allowedMaxDist)
                        return false;
                    // A restore-required pair keys on side A alone, with B zeroed, so it can match
                    // a stored clash whatever its B was. The object half of each side is the
                    // first-object ID or the geometry ID, following IsCollideAsFirstObject.
                    var key = pair.IsRestoreRequiredClash
                        ? new ClashSorted((ulong)sceneBindUniqueIdA, (ulong)(custom.Rule.IsCollideAsFirstObject ? firstObjectEvvirelIdA : geometryEvvirelIdA), 0, 0)
                        : new ClashSorted((ulong)sceneBindUniqueIdA, (ulong)(custom.Rule.IsCollideAsFirstObject ? firstObjectEvvirelIdA : geometryEvvirelIdA), (ulong)sceneBindUniqueIdB, (ulong)(custom.Rule.IsCollideAsFirstObject ? firstObjectEvvirelIdB : geometryEvvirelIdB));
                    Clash clash = null;
                    // The pair callback shares mapByEvvirelId, new_clashes and the progress
                    // counters, and guards them all with a lock on dbc.
                    lock (dbc) {
                        // With a required object, an exact key miss falls back to the first stored
                        // key that matches on entity key. This scans the whole map for each such
                        // pair.
                        if (!mapByEvvirelId.TryGetValue(key, out clash) && allowedMaxDist) {
                            clash = mapByEvvirelId.FirstOrDefault(v => v.Key.IsMatchEntityKey(key)).Value;
                        }
                    }
                    Clash newclash = null;
                    var isFound = clash != null;
                    bool saved = false;
                    if (isFound) {
                        if (pair.IsPointCloudTest)
                            return pair.IsExistingPointInBox(clash);
                        // finded set means this clash was already matched earlier in this run.
                        // Point-cloud pairs add their contacts to it. Any other duplicate pair is
                        // dropped, so the clash is counted once.
                        if (clash.internal_body.finded) {
                            if (pair.IsPointCloud) {
                                AddClashContacts(clash, pair);
                                // saved stops the contact comparison further down from replacing
                                // the contacts just accumulated.
                                saved = true;
                                clash.internal_body.changed = true;
                            }
                            else {
                                return false;
                            }
                        }
                        // Restore-required pairs only refresh the sources and boxes of a stored
                        // clash and then stop. They do not set finded or add to the found
                        // counters, so a clash seen only this way is still resolved after the
                        // test.
                        if (pair.IsRestoreRequiredClash) {
                            // NOTE: Since clash names may change to synced data, they are not included in check conditions. Ref QA-24718
                            // Check old bindID or object ID of point copies. P169275
                            bool restoreA = key.IsMatchEntityKey(clash.internal_body, isB: false) || key.IsMatchEntityKey(clash.internal_body, isB: true);

                            // NOTE: The Evvirel IDs of the clash contacts are not always accurate. For example, 
                            // the clash result will remain the same even if you change it to the required object 
                            // after selecting only the Rhino as the Tested object and the Surface as the Required 
                            // object. Ref QA-24718
                            if (restoreA) {
                                (clash.SrcA, clash.SrcB)
                                    = (SceneProps.Instance.GetEvvirelName(pair.Head(false)),
                                       SceneProps.Instance.GetEvvirelName(pair.Head(true)));
                                clash.internal_body.aabbs = pair.GetAABBs();
                                clash.internal_body.changed = true;
                            }
                            return false;
                        }

                        // For a new or reopened required-object clash, the stored B side is
                        // cleared so it no longer depends on a B object.
                        if (pair.IsNewOrReopenRequiredClash) {
                            clash.internal_body.sceneBindUniqueIdB = 0;
                            clash.internal_body.firstObjectB_evvirel_id = 0;
                            clash.internal_body.geometryB_evvirel_id = 0;
                        }
                        clash.internal_body.finded = true;
                        clash.internal_body.aabbs = pair.GetAABBs();
                        clash.internal_body.changed = true;
                        newclash = clash;
                    }
                    else {
                        // A restore-required pair never creates a clash. A point-cloud test pair
                        // with no stored clash is accepted without creating one.
                        if (pair.IsRestoreRequiredClash) return false;
                        if (pair.IsPointCloudTest) return true;
                        newclash = new Clash(new SClash() {
                            finded = true,
                            sceneBindUniqueIdA = (ulong)sceneBindUniqueIdA,
                            geometryA_evvirel_id = (ulong)geometryEvvirelIdA,
                            firstObjectA_evvirel_id = (ulong)firstObjectEvvirelIdA,

                            sceneBindUniqueIdB = (ulong)sceneBindUniqueIdB,
                            geometryB_evvirel_id = (ulong)geometryEvvirelIdB,
                            firstObjectB_evvirel_id = (ulong)firstObjectEvvirelIdB,
                            aabbs = pair.GetAABBs(),
                        });
                        lock (dbc) {
                            if (mapByEvvirelId.ContainsKey(key))
                                return false;
                            mapByEvvirelId.Add(key, newclash);
                        }
                    }
                    lock (dbc) {
                        progress.progressClashesFound++;
                        if (!isFound)
                            progress.progressNewClashesFound++;
                    }

                    if (isFound) {
                        if (!newclash.IsClashing) newclash.IsClashing = true;
                        newclash.IsCollideAsFirstObject = custom.Rule.IsCollideAsFirstObject;
                        bool namecanchange = false;
                        // The name is recomputed only while the clash has no issue and neither
                        // does its group. A missing group counts as having no issue, so a clash
                        // tied to an issue keeps its name.
                        if (newclash.IssueGUID == Guid.Empty) {
                            if (newclash.GroupGUID == Guid.Empty) {
                                namecanchange = true;
                            } else if (groups.TryGetValue(newclash.GroupGUID, out var g)) {
                                if (g.IssueGUID == Guid.Empty)
                                    namecanchange = true;
                            } else {
                                namecanchange = true;
                            }
                        }
                        if (namecanchange) {
                            string newName = computeClashName(pair, ref custom);
                            if (!String.Equals(newclash.internal_body.Name, newName)) {
                                newclash.internal_body.Name = newName;
                                newclash.internal_body.changed = true;
                            }
                        }
                        if (!saved)
                            if (!isEqualsClashContacts(newclash, pair)) {
                                setClashContacts(newclash, pair);
                                newclash.internal_body.changed = true;
                            }
                    }
                    else {
                        // A new clash gets its own GUID and the single foundAt of this run.
                        newclash.internal_body.GUID = Guid.NewGuid();
                        newclash.internal_body.Name = computeClashName(pair, ref custom);
                        newclash.IsCollideAsFirstObject = custom.Rule.IsCollideAsFirstObject;
                        newclash.internal_body.FoundAt = foundAt;
                        setClashContacts(newclash, pair);
                        newclash.IsClashing = true;
                        newclash.IsNew = true;
                        // changed stays false because the clash is added through new_clashes
                        // below, not as an update.
                        newclash.internal_body.changed = false;
                        lock (dbc)
                            new_clashes.Add(newclash.internal_body.GUID, newclash);
                    }
                    computeClashMetadata(newclash, metadataContext, custom.ClashMetadata, runStat);

                    // Source names are refreshed on every accepted pair, whether the clash is new
                    // or existing.
                    newclash.SrcA = SceneProps.Instance.GetEvvirelName(pair.Head(false));
                    newclash.SrcB = SceneProps.Instance.GetEvvirelName(pair.Head(true));

                    return true; // next pair
                });
                if (res != TreeModelResult.Ok) {
                    return TreeModelResult2ResultInfo(res);
                }
                // Check IsClashing flag
                // It could have been true for certain clashes since the previous test,
                // but it needs to be reset to false for some reason. ex) evvirel clash id changed for a new export.
                foreach (var c in clashes) {
                    var cash = c.Value;
                    if (!cash.internal_body.finded)
                        if (cash.IsClashing) {
                            cash.IsClashing = false;
                            runStat.clashesResolved++;
                        }
                }
                // New clashes are merged only after the test has finished, so clashes is not
                // changed while the callback reads it. They are not part of the resolve pass above
                // because their finded is true.
                foreach (var c in new_clashes) {
                    clashes.Add(c.Key, c.Value);
                }
                new_clashes = null;
                mapByEvvirelId = null;
                var op = await Task.Run(async () => {
                    ResultInfo op = ResultInfo.Ok;
                    // ifc-reporter granular data settings
                    var igds = IFCGranularDataSettings.Instance;
                    var igdProjectList = new List<IFCGranularData>(igds.Props.Count);
                    var igdTypeList = new List<IFCGranularData>(igds.Props.Count);

                    IFCGranularDataSettings.Props igProp = null;
                    foreach (var attrib in context.types) {
                        IFCGranularData data = new IFCGranularData(EntityType.Empty, attrib.Info, true);
                        igProp = new IFCGranularDataSettings.Props();
                        igProp.Load(data, this);

                        // The prefix is added only when "Type_" appears nowhere in the name, so a
                        // name that already carries it is not prefixed twice.
                        if (igProp.propName.IndexOf("Type_") < 0) {
                            igProp.propName = "Type_" + igProp.propName;
                        }

                        data.reserved_long = igProp.reserved_long;
                        data.reserved_double = igProp.reserved_double;
                        data.reserved_string = igProp.reserved_string;

                        igdTypeList.Add(data);

                        data = new IFCGranularData(EntityType.Empty, attrib.Info, false);
                        igProp = new IFCGranularDataSettings.Props();
                        igProp.Load(data, this);

                        if (igProp.propName.IndexOf("Project_") < 0) {
                            igProp.propName = "Project_" + igProp.propName;
                        }

                        data.reserved_long = igProp.reserved_long;
                        data.reserved_double = igProp.reserved_double;
                        data.reserved_string = igProp.reserved_string;

                        igdProjectList.Add(data);
                    }

                    // The model table is loaded before the project values are resolved by model
                    // id.
                    MODELS.Load(dbc);

                    foreach (var igpt in igdProjectList) {
                        // A positive model id looks up the model's IFC attribute by model name.
                        // Otherwise the IfcProject attribute is used.
                        if (igpt.evvirel_long_val > 0) {
                            var model = MODELS.Get(dbc, new MODEL_PARAMS() { id = (int)igpt.evvirel_long_val });

                            if (model.Name != null) {
                                var ifc = ATTRIBUTES.IFC_Get(igoIfcIuidLastRegroup, igpt.attrib.UniqueIDStr(),
                                    model.Name + "=IFC");

                                if (ifc != null) {
                                    igpt.reserved_string = ifc.value;
                                }
                            }
                        }
                        else {
                            var ifc = ATTRIBUTES.IFC_Get(igoIfcIuidLastRegroup, igpt.attrib.UniqueIDStr(), "IfcProject");

                            if (ifc != null) {
                                igpt.reserved_string = ifc.value;
                            }
                        }
                        // Each lookup is given the iuid of the previous item in this loop. For the
                        // first item it gets the value left from before.
                        igoIfcIuidLastRegroup = igpt.attrib.iuid;
                    }

                    // Both settings lists are replaced as a whole with the values built in this
                    // run.
                    igds.ProjectProps.Clear();
                    igds.ProjectProps.AddRange(igdProjectList);

                    igds.TypeProps.Clear();
                    igds.TypeProps.AddRange(igdTypeList);

                    end_cancellationToken = cancellationToken;
                    return op;
                });
                return op;
            }

#endif
            /// <summary>
            /// Splits lst into groups by the value of attrib on the selected object of each clash
            /// and appends them to result. Clashes without a value are collected into one last
            /// group.
            /// </summary>
            private static async Task<ResultInfo> groupClashesByAttribValue(MetadataContext context, List<Clash> lst, SClashesTestGrouping.Item groupingItem, Attrib attrib, List<List<Clash>> result) {
                var values = new Dictionary<EntityID, Value>();
                // entities stays index-aligned with lst. A clash with no object gets
                // EntityID.Invalid so the indexes still line up.
                var entities = new List<EntityID>();
                var ids = new List<EntityID>();
                foreach (var clash in lst) {
                    ids.Clear();
                    switch (groupingItem.Property.Select) {
                        case (int)SGroupingByProperty.SelectionEnum.ElementB:
                            clash.FirstObject(true, ids);
                            break;
                        case (int)SGroupingByProperty.SelectionEnum.GeometryA:
                            clash.Geometry(false, ids);
                            break;
                        case (int)SGroupingByProperty.SelectionEnum.GeometryB:
                            clash.Geometry(true, ids);
                            break;
                        default:
                            clash.FirstObject(false, ids);
                            break;
                    }
                    if (ids.Count > 0) {
                        var id = ids[0];
                        entities.Add(id);
                        if (!values.ContainsKey(id))
                            values.Add(id, null);
                    }
                    else {
                        entities.Add(EntityID.Invalid);
                    }
                }
                var quick = await SceneProps.Instance.GetQuickAttribValuesAsync(new List<EntityID>(values.Keys), new List<AttribBase>() { attrib }, false, (AttribBase.FlagsEnum)groupingItem.Property.Condition.Flags, null, 0d, true);
                if (quick.Result != TreeModelResult.Ok) {
                    return TreeModelResult2ResultInfo(quick.Result);
                }
                // The value map is reused. Only entities that returned at least one property stay
                // in it, and any entity missing from it goes to the no-property group.
                values.Clear();
                foreach (var item in quick.Items) {
                    if (item.Props.Count > 0)
                        values.Add(item.EntityID, item.Props[0].Value);
                }
                int count = lst.Count;
                switch (attrib.value_type_enum) {
                    case AttribValueType.Integer:
                    case AttribValueType.Boolean:
                    case AttribValueType.Enum:
                        for (int i = 0; i < count; i++) {
                            if (values.TryGetValue(entities[i], out var v)) {
                                long key = v.Long;
                                if (context.groupsByLong.TryGetValue(key, out var group))
                                    group.Add(lst[i]);
                                else
                                    context.groupsByLong.Add(key, new List<Clash>() { lst[i] });
                            }
                            else {
                                context.groupNoProp.Add(lst[i]);
                            }
                        }
                        foreach (var group in context.groupsByLong.Values)
                            result.Add(group);
                        context.groupsByLong.Clear();
                        break;
                    case AttribValueType.String:
                    case AttribValueType.Text:
                        for (int i = 0; i < count; i++) {
                            if (values.TryGetValue(entities[i], out var v)) {
                                string key = v.String;
                                // A null string value is grouped together with the empty string.
                                if (key == null)
                                    key = string.Empty;
                                if (context.groupsByString.TryGetValue(key, out var group))
                                    group.Add(lst[i]);
                                else
                                    context.groupsByString.Add(key, new List<Clash>() { lst[i] });
                            }
                            else {
                                context.groupNoProp.Add(lst[i]);
                            }
                        }
                        foreach (var group in context.groupsByString.Values)
                            result.Add(group);
                        context.groupsByString.Clear();
                        break;
                    case AttribValueType.Double:
                    case AttribValueType.Length:
                    case AttribValueType.Area:
                    case AttribValueType.Volume:
                    case AttribValueType.Angle: {
                        // Real values are grouped by tolerance against the first clash of each
                        // group, not one by one in a chain. For example, with a seed of 2.0, the
                        // values 2.0000008 and 1.9999995 both join. A value of 2.0000015 starts
                        // its own group even though it is within 1e-6 of 2.0000008.
                        const double epsilon = 1e-06;
                        // free marks indexes not yet placed in a group. It starts all set, and
                        // NextSetBit returns a negative value once no set bit is left.
                        var free = new ArrayStates(count);
                        free.Invert();
                        int i = 0;
                        while (i >= 0) {
                            if (values.TryGetValue(entities[i], out var v)) {
                                double value = v.Double;
                                var group = new List<Clash>() { lst[i] };
                                free.Set(i, false);
                                int j = i + 1;
                                while (j >= 0 && j < count) {
                                    double other = 0d;
                                    // A candidate with no value is compared as 0, so it can join a
                                    // group whose seed is within 1e-6 of zero.
                                    if (values.TryGetValue(entities[j], out var ov))
                                        other = ov.Double;
                                    if (Math.Abs(value - other) <= epsilon) {
                                        group.Add(lst[j]);
                                        free.Set(j, false);
                                    }
                                    j = free.NextSetBit(j + 1);
                                }
                                result.Add(group);
                            }
                            i = free.NextSetBit(i + 1);
                        }
                        // Whatever is still free had no value and was never drawn into a group, so
                        // it goes to the no-property group.
                        i = free.NextSetBit(0);
                        while (i >= 0) {
                            context.groupNoProp.Add(lst[i]);
                            i = free.NextSetBit(i + 1);
                        }
                        break;
                    }
                    default:
                        // For other value types, the whole list stays as one group.
                        result.Add(lst);
                        break;
                }
                if (context.groupNoProp.Count > 0) {
                    result.Add(context.groupNoProp);
                    // result keeps a reference to the appended list, so a fresh list is needed for
                    // the next call.
                    context.groupNoProp = new List<Clash>();
                }
                return ResultInfo.Ok;
            }
        }
    }
}
