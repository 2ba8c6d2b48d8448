/*
 * Applies clash highlighting to the scene, converts clashes for sharing with other clients, builds
 * zones from a search set, compares visual operations for merging, and converts colors for BCF.
 * The clash methods share one pattern: a new clash revision is started, matching entities are
 * flagged in each DBConnection's IsSelectedStatesInHierarchy bit set, and then every entry of
 * items applies color and opacity for that revision. Each async clash method first resets existing
 * clashes, does its marking inside Task.Run, and always calls request_end there. After the task
 * ends it refreshes rendering and disposes the batch guard. Zone updates rebuild three shared maps
 * and record which search set last failed, so a failing set is not searched again until search
 * sets change.
 */
using System;
using System.IO;
using ralveto;
using System.Linq;
using vim;
using aux;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using amazon.lib;
using UnityEngine;
using static ralveto.Project.Props5;
using static SceneBuilder;
using static ralveto.Utils;
using System.Threading;
using static ralveto.Project;
using static Notifier.protocol.ShareClashes;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder
{

    partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback

    {
        #region Clashes
        
        /// <summary>
        /// Builds the network form of the given UI clashes, one shared clash per input clash,
        /// dropping items whose part cannot be found or is neither regular nor point cloud.
        /// </summary>
        private List<Notifier.protocol.ShareClashes.ClashV70> prepareForShare(List<ClashV70> itemsV70)
        {
            // The capacity is only a hint, because clashes left with no items are not added to
            // this list.
            List<Notifier.protocol.ShareClashes.ClashV70> lst_share = new List<Notifier.protocol.ShareClashes.ClashV70>(itemsV70.Count);
            foreach (var clash in itemsV70)
            {
                ClashV70 ui_clash = clash;
                Notifier.protocol.ShareClashes.ClashV70 share_clash = new Notifier.protocol.ShareClashes.ClashV70();
                // Packs the RGBA bytes into one int, red in the top byte and alpha in the low
                // byte; for example (255, 128, 0, 255) gives 0xFF8000FF, which
                // ApplyShareClashesAsync unpacks with the same shifts.
                share_clash.color = ui_clash.color.r << 24 | ui_clash.color.g << 16 | ui_clash.color.b << 8 | ui_clash.color.a;
                share_clash.isOpaque = ui_clash.IsOpaque;
                share_clash.items = new List<Notifier.protocol.ShareClashes.ClashV70Item>(ui_clash.Items.Count);

                // Both trackers start at zero, so a first item whose two ids are both zero counts
                // as a repeat and is not sent.
                ulong last_sceneBindUniqueId = 0;
                ulong last_evvirelId = 0;
                foreach (ClashV70Item clash_item in ui_clash.Items)
                {
                    ClashV70Item ui_clash_item = clash_item;

                    // Consecutive items with the same sceneBindUniqueId and evvirelId are sent
                    // once. Only adjacent repeats are dropped; the same pair appearing again later
                    // after a different pair is sent again.
                    if (last_sceneBindUniqueId != ui_clash_item.sceneBindUniqueId || last_evvirelId != ui_clash_item.evvirelId)
                    {
                        last_sceneBindUniqueId = ui_clash_item.sceneBindUniqueId;
                        last_evvirelId = ui_clash_item.evvirelId;

                        // The part is looked up by sceneBindUniqueId alone; if Find fails, the
                        // item is dropped from the shared clash.
                        ralveto.Project.PermanentInstanceCadPartId instanceCadPartID = new PermanentInstanceCadPartId();
                        instanceCadPartID.sceneBindUniqueId = (long)ui_clash_item.sceneBindUniqueId;

                        EntityID entity;
                        if (Find(instanceCadPartID, out entity))
                        {
                            Notifier.protocol.ShareClashes.ClashV70Item share_item = new Notifier.protocol.ShareClashes.ClashV70Item();
                            share_item.sceneBindUniqueId = ui_clash_item.sceneBindUniqueId;
                            InstanceCadPart part = GetInstanceCadPart(entity);

                            // Regular parts are identified by evvirelId alone. Point-cloud parts
                            // carry geometry instead, because the receiver rebuilds the clash from
                            // coordinates. A part of any other type is not added to the shared
                            // list.
                            if (part is InstanceCadPartRegular)
                            {
                                share_item.evvirelId = ui_clash_item.evvirelId;
                                share_clash.items.Add(share_item);
                            }
                            else if (part is InstanceCadPartPointCloud)
                            {
                                // The center list is flat: the first three floats are the center,
                                // then three per contact; a center with two contacts gives nine
                                // floats, the layout ApplyShareClashesAsync decodes.
                                share_item.center = new List<float>() { ui_clash_item.Center.x, ui_clash_item.Center.y, ui_clash_item.Center.z };

                                if (ui_clash_item.Contacts?.Count > 0)
                                {
                                    foreach (var item in ui_clash_item.Contacts)
                                    {
                                        share_item.center.Add(item.x);
                                        share_item.center.Add(item.y);
                                        share_item.center.Add(item.z);
                                    }
                                }
                                share_clash.items.Add(share_item);
                            }
                        }
                    }
                }

                // A clash whose items were all dropped is left out, so the receiver never gets an
                // empty clash.
                if (share_clash.items.Count > 0)
                {
                    lst_share.Add(share_clash);
                }
            }
            return lst_share;
        }

        /// <summary>
        /// Flags the entities of every single clash whose red side matches IsRed, then has each
        /// item apply the given color and opacity for revizion. A side is chosen by IsRedFirst for
        /// cache0 and by IsRedSecond for cache1, both taken from clash_group.Items at the single's
        /// index.
        /// </summary>
        void applayClashStep(vim.Marker.Clash clash_group, List<ClashSingleV50> lst, bool IsRed, bool IsOpaque, Color32 color, int revizion)
        {
            foreach (var single in lst)
            {
                List<EntityID> list = null;
                if (single.IsRedFirst == IsRed) list = clash_group.Items[single.index].cache0;
                // If both sides match IsRed, both cache0 and cache1 are marked for that single
                // clash.
                if (single.IsRedSecond == IsRed) list = list == null ? clash_group.Items[single.index].cache1 : list.Concat(clash_group.Items[single.index].cache1 ?? new List<EntityID>()).ToList();

                if(list != null)
                {
                    foreach (var item in list)
                    {
                        var factory = TryGetFactory(item);
                        if (factory is ralveto.Project.Props5.DBConnection)
                        {
                            var all_bits = (factory as ralveto.Project.Props5.DBConnection).IsSelectedStatesInHierarchy;
                            // A bit set is cleared only the first time it is touched in a
                            // revision, so flags from earlier entities in the same pass accumulate
                            // while flags left from an older pass are dropped.
                            if (all_bits.Revision != revizion)
                            {
                                all_bits.Reset();
                                all_bits.Revision = revizion;
                            }

                            all_bits.Set(item.IdInFactory, true);
                        }
                    }
                }
            }

            // Items apply only after all singles are marked, so each one sees the full bit sets
            // for this revision.
            foreach (var item in items)
            {
                item.applayClashStep(IsOpaque, color, revizion);
            }
        }

         /// <summary>
         /// Runs two passes with separate revisions: red sides drawn with redIsOpaque, then green
         /// sides with the opposite opacity, so with redIsOpaque true the red parts are opaque and
         /// the green ones are not.
         /// </summary>
         void applayClash(vim.Marker.Clash clash_group, bool redIsOpaque, List<ClashSingleV50> lst)
        {
            incClashesRevision();
            applayClashStep(clash_group, lst, true, redIsOpaque, SceneBuilder.Color_Red, clashesRevision);

            incClashesRevision();
            applayClashStep(clash_group, lst, false, !redIsOpaque, SceneBuilder.Color_Green, clashesRevision);
        }

        /// <summary>
        /// Highlights one clash of the marker and, on success, posts it to the master client with
        /// the same opacity choice.
        /// </summary>
        public async Task<TreeModelResult> ApplyClashOneAsync(vim.Marker marker, ClashSingleV50 ui_clash, bool redIsOpaque, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            vim.Marker.Clash clash_group = marker.clash;
            // An empty or missing clash group fails before request_start, so no request is opened
            // that would need ending.
            if (clash_group == null || clash_group.Items == null || clash_group.Items.Count == 0)
                return TreeModelResult.UnexpectedError;

            request_start(token, timeout_sec);
            
            var batch_mode_guard = new BatchModeGuard(this, false);

            // Old highlighting is cleared before any new marking, so a failure inside the task
            // leaves the scene with no clashes shown.
            resetClashes();

            List<ClashSingleV50> lst = null;
            TreeModelResult res = await Task.Run(() =>
            {
                try
                {
                    // Group entities are restored before marking, because applayClashStep reads
                    // cache0 and cache1 from the group items.
                    var res_restore_clash_group = restoreClashGroupEntities(clash_group);
                    if (res_restore_clash_group != TreeModelResult.OK)
                        return res_restore_clash_group;

                    lst = new List<ClashSingleV50>() { ui_clash };
                    applayClash(clash_group, redIsOpaque, lst);

                    // Cancellation is checked only once the marking has finished; the marks
                    // already made stay in place.
                    return userCancelState.request ? TreeModelResult.UserCanceled : 0;
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally
                {
                    request_end();
                }
            });
            // Rendering refresh and guard disposal run on every result, including errors and
            // cancellation.
            RefreshRender(false);
            batch_mode_guard.Dispose();

            // lst stays null when restoring the group fails, so nothing is posted in that case
            // even though the task returned.
            if(res == TreeModelResult.OK && lst != null)
            {
                aux.Singleton<NetworkControl>.Instance.Client?.TryMasterPostClashes(marker, lst, redIsOpaque);
            }

            return res;
        }
        
        /// <summary>
        /// Highlights every clash of the marker, matching ui_clashes to clash_group.Items by
        /// position.
        /// </summary>
        public async Task<TreeModelResult> ApplyClashAllAsync(vim.Marker marker, List<ClashV50> ui_clashes, bool redIsOpaque, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            vim.Marker.Clash clash_group = marker.clash;
            if (clash_group == null || clash_group.Items == null || clash_group.Items.Count == 0)
                return TreeModelResult.UnexpectedError;

            request_start(token, timeout_sec);
            
            var batch_mode_guard = new BatchModeGuard(this, false);

            resetClashes();

            List<ClashSingleV50> lst = null;
            TreeModelResult res = await Task.Run(() =>
            {
                try
                {
                    var res_restore_clash_group = restoreClashGroupEntities(clash_group);
                    if (res_restore_clash_group != TreeModelResult.OK)
                        return res_restore_clash_group;

                    // The capacity is the smaller of the two counts, but the loop still adds one
                    // entry for each UI clash.
                    int capacity = clash_group.Items.Count;
                    if (capacity > ui_clashes.Count) capacity = ui_clashes.Count;
                    lst = new List<ClashSingleV50>(capacity);
                    int index = 0;
                    foreach (var item in ui_clashes)
                    {
                        // index is the position in ui_clashes and is used later as the index into
                        // clash_group.Items, so the two lists must line up; an indexing exception
                        // inside the task would be returned as UnexpectedError.
                        lst.Add(new ClashSingleV50() { index = index++, IsRedFirst = item.IsRedFirst, IsRedSecond = item.IsRedSecond });
                    }
                    applayClash(clash_group, redIsOpaque, lst);

                    return userCancelState.request ? TreeModelResult.UserCanceled : 0;
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally
                {
                    request_end();
                }
            });
            RefreshRender(false);
            batch_mode_guard.Dispose();

            if (res == TreeModelResult.OK && lst != null)
            {
                aux.Singleton<NetworkControl>.Instance.Client?.TryMasterPostClashes(marker, lst, redIsOpaque);
            }

            return res;
        }

        /// <summary>
        /// Highlights clashes that already carry their entity lists, each with its own color and
        /// opacity; unlike the marker methods it posts nothing to the network.
        /// </summary>
        public async Task<TreeModelResult> ApplyClashesAsync(List<ClashV60> itemsV60, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            if (itemsV60 == null || itemsV60.Count == 0)
                return TreeModelResult.UnexpectedError;

            request_start(token, timeout_sec);

            var batch_mode_guard = new BatchModeGuard(this, false);

            resetClashes();
            TreeModelResult res = await Task.Run(() =>
            {
                try
                {
                    foreach (var item in itemsV60)
                    {
                        List<EntityID> entities = item.Entities;
                        if (entities != null)
                        {
                            // Each clash gets its own revision, so bits flagged for one clash are
                            // cleared when the next clash touches the same bit set.
                            incClashesRevision();
                            int revizion = clashesRevision;
                            foreach (var it_for_link in entities)
                            {
                                var factory = TryGetFactory(it_for_link);
                                if (factory is ralveto.Project.Props5.DBConnection)
                                {
                                    var all_bits = (factory as ralveto.Project.Props5.DBConnection).IsSelectedStatesInHierarchy;
                                    if (all_bits.Revision != revizion)
                                    {
                                        all_bits.Reset();
                                        all_bits.Revision = revizion;
                                    }

                                    all_bits.Set(it_for_link.IdInFactory, true);
                                }
                            }

                            foreach (var it in items)
                            {
                                it.applayClashStep(item.IsOpaque, item.color, revizion);
                            }
                        }
                    }

                    return userCancelState.request ? TreeModelResult.UserCanceled : 0;
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally
                {
                    request_end();
                }
            });
            RefreshRender(false);
            batch_mode_guard.Dispose();

            return res;
        }

        /// <summary>
        /// Receiving side of prepareForShare: rebuilds highlighting from shared clashes, resolving
        /// regular parts by evvirelId and point-cloud parts from coordinates.
        /// </summary>
        public async Task<TreeModelResult> ApplyShareClashesAsync(List<Notifier.protocol.ShareClashes.ClashV70> sclashesV70, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            if (sclashesV70 == null || sclashesV70.Count == 0)
                return TreeModelResult.UnexpectedError;

            request_start(token, timeout_sec);

            var batch_mode_guard = new BatchModeGuard(this, false);

            resetClashes();
            TreeModelResult res = await Task.Run(() =>
            {
                try
                {
                    // One result list is reused for every item and cleared before each lookup.
                    List<EntityID> results = new List<EntityID>();
                    foreach (var sclashV70 in sclashesV70)
                    {
                        List<Notifier.protocol.ShareClashes.ClashV70Item> entities = sclashV70.items;
                        if (entities != null)
                        {
                            incClashesRevision();
                            int revizion = clashesRevision;
                            int c = sclashV70.color;

                            // Unpacks the int produced by prepareForShare; masking with 255 keeps
                            // each byte correct even when red is 128 or more and the int is
                            // negative.
                            Color32 _color = new Color32((byte)(c >> 24 & 255), (byte)(c >> 16 & 255), (byte)(c >> 8 & 255), (byte)(c & 255));

                            foreach (var item in entities)
                            {
                                // Leaves only the item loop; the check after the loop then stops
                                // the clash loop before items apply this revision.
                                if (userCancelState.request) break;

                                ralveto.Project.PermanentInstanceCadPartId instanceCadPartID = new ralveto.Project.PermanentInstanceCadPartId();
                                instanceCadPartID.sceneBindUniqueId = (long)item.sceneBindUniqueId;

                                EntityID entity;
                                if (Find(instanceCadPartID, out entity))
                                {
                                    InstanceCadPart part = GetInstanceCadPart(entity);
                                    if (part is InstanceCadPartRegular)
                                    {
                                        // Parts whose props or drawing are not accessible are
                                        // skipped, since their entity ids cannot be resolved or
                                        // drawn.
                                        if (!((InstanceCadPartRegular)part).AccessibleProps || !((InstanceCadPartRegular)part).AccessibleDraw) continue;
                                        results.Clear();
                                        // The evvirelId can map to several entity ids, and all of
                                        // them are flagged; when none is found, the bit set is
                                        // left untouched.
                                        if (part.dbc.GetEntityIDsByEvvirelId((long)item.evvirelId, results) > 0)
                                        {
                                            var all_bits = part.dbc.IsSelectedStatesInHierarchy;
                                            if (all_bits.Revision != revizion)
                                            {
                                                all_bits.Reset();
                                                all_bits.Revision = revizion;
                                            }
                                            foreach (var entityID in results)
                                            {
                                                all_bits.Set(entityID.IdInFactory, true);
                                            }
                                        }
                                    }
                                    else if (part is InstanceCadPartPointCloud)
                                    {
                                        // Point-cloud clashes are applied directly to the cloud's
                                        // factory with their geometry instead of being flagged in
                                        // a bit set.
                                        ClashV70Item pointcloud_item = new ClashV70Item()
                                        {
                                            Center = new Vector3(item.center[0], item.center[1], item.center[2]),
                                            Entity = ((InstanceCadPartPointCloud)part).entityID
                                        };

                                        if (item.center.Count > 3)
                                        {
                                            // Decodes the flat list written by prepareForShare;
                                            // nine floats give count 2, with the contacts read
                                            // from positions 3 and 6.
                                            int count = (item.center.Count / 3) - 1;
                                            pointcloud_item.Contacts = new List<Vector3>(count);
                                            for (int i = 0; i < count; i++)
                                            {
                                                int index = (1 + i) * 3;
                                                Vector3 cont = new Vector3(item.center[index], item.center[index + 1], item.center[index + 2]);
                                                pointcloud_item.Contacts.Add(cont);
                                            }
                                        }


                                        (TryGetFactory(((InstanceCadPartPointCloud)part).entityID) as EntitiesFactoryCad)?.applayClashStep(sclashV70.isOpaque, _color, pointcloud_item);
                                    }
                                }
                            }

                            if (userCancelState.request) break;

                            // Regular-part flags for this clash are applied by every item in one
                            // step after the item loop.
                            foreach (var it in items)
                            {
                                it.applayClashStep(sclashV70.isOpaque, _color, revizion);
                            }
                        }
                    }

                    return userCancelState.request ? TreeModelResult.UserCanceled : 0;
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally
                {
                    request_end();
                }
            });
            RefreshRender(false);
            batch_mode_guard.Dispose();

            return res;
        }

        /// <summary>
        /// Starting a new revision and passing it to each item's reset gives later marking a
        /// revision that no earlier flags carry.
        /// </summary>
        void resetClashes()
        {
            incClashesRevision();
            foreach (var it in items)
                it.applayClashReset(clashesRevision);
        }

        /// <summary>
        /// Public reset that also redraws and tells the master client, unlike resetClashes, which
        /// the apply methods call internally.
        /// </summary>
        public void ResetClashes()
        {
            resetClashes();
            RefreshRender(false);
            aux.Singleton<NetworkControl>.Instance.Client?.TryMasterPostResetClashes();
        }

        #endregion Clashes

        #region Zones

        /// <summary>
        /// Returns whether an update ran; true does not mean that it succeeded.
        /// </summary>
        private async Task<bool> tryUpdateZonesAsync()
        {
            if (!THIS.IsRequiresUpdateZones) return false;

            // Skips an update when the last failure was for the same search set GUID and search
            // sets have not changed since, so a failing set is not searched again on every call.
            if (THIS.zonesSearchSetRefEror != null && 
                THIS.zonesSearchSetRef?.GUID == THIS.zonesSearchSetRefEror.GUID &&
                THIS.zonesCacheSearchSetsApiChangesCounter == vim.Marker.api.SearchSets.ChangesCounter)
            {
                return false;
            }

            await UpdateZonesAsync(System.Threading.CancellationToken.None, true);
            return true;
        }
        /// <summary>
        /// Public entry for zone updates; the result decides what is remembered for
        /// tryUpdateZonesAsync.
        /// </summary>
        internal async Task<amazon.lib.ResultInfo> UpdateZonesAsync(CancellationToken cancellationToken, bool Internal = false)
        {
            using (var sw = new LogStopwatch("UpdateZonesAsync"))
            {
                // External callers reset the zones debounce in SceneLoader if their token is
                // cancelled; internal calls skip this.
                if (!Internal)
                    cancellationToken.Register(() => SceneLoader.Instance.ResetZonesDebouce());

                var setRef = global::project.settings.VisualTabModelImpl.Instance.Zones.SearchSetRef;

                var ri = await updateZonesAsync(setRef, Internal);
                if (ri.IsOk)
                {
                    // On success the error marker is cleared, and the set and the search-set
                    // change counter are stored.
                    THIS.zonesSearchSetRefEror = null;
                    THIS.zonesSearchSetRef = setRef;
                    THIS.zonesCacheSearchSetsApiChangesCounter = vim.Marker.api.SearchSets.ChangesCounter;
                }
                else if (ri.res == Result.SearchSetNotSelected)
                {
                    // With no set selected there is nothing to retry, so only the error marker is
                    // cleared.
                    THIS.zonesSearchSetRefEror = null;
                }
                else
                {
                    // Any other failure stores the set and counter, which is exactly what the
                    // guard in tryUpdateZonesAsync compares.
                    THIS.zonesSearchSetRefEror = setRef;
                    THIS.zonesCacheSearchSetsApiChangesCounter = vim.Marker.api.SearchSets.ChangesCounter;
                }
                return ri;
            }
        }

        /// <summary>
        /// Rebuilds zones from the search set: each found entity becomes a zone named by its
        /// evvirel name attribute and holding its render objects.
        /// </summary>
        private async Task<amazon.lib.ResultInfo> updateZonesAsync(Search.SetRef setRef, bool Internal = false)
        {
            // All three maps are cleared first, so on any error return zones stay empty, and
            // FireOnZonesUpdated is not raised on those paths.
            THIS.zones.Clear();
            THIS.entityToZoneMap.Clear();
            THIS.objToEntityZoneMap.Clear();

            if (setRef != null)
            {

                var set_condition = new Search.SetCondition(setRef, null);

                var task = await SafeSearchAsync(set_condition, Internal, true);
                var res = task.Item1;
                var entityes = task.Item2;
                if (res != TreeModelResult.OK)
                {
                    Log.Write(string.Format("Zones search set '{0}' : '{1}' error: {2}", setRef.GUID, setRef.Path[setRef.Path.Count - 1], res));
                    return TreeModelResult2ResultInfo(res);
                }

                var task_props = await GetAttribMapAsync("Zones", entityes,
                    ralveto.db.EntityAttributes.EvvirelNameAttrib, true, ralveto.db.AttribBase.FlagsEnum.None,
                    (item) =>
                    {
                        // An entity with no props is named "name not found"; a null first prop
                        // gives a null name.
                        return item.Props != null && item.Props.Count > 0 ? item.Props[0]?.Value.String : "name not found";
                    }, Internal);

                var res_ri = task_props.Item1;
                if (!res_ri.IsOk)
                    return res_ri;

                var map_names = task_props.Item2;

                int errorCount = 0;
                int errorCount2 = 0;
                int errorCount3 = 0;
                foreach (var entityID in entityes)
                {
                    var factory = TryGetFactory(entityID) as ralveto.Project.Props5.DBConnection;
                    if (factory == null)
                    {
                        errorCount++;
                        continue;
                    }
                    // Only regular parts that can be drawn give zones, since zone objects are
                    // render objects of the part.
                    var entityFactory = factory.ownerObject as InstanceCadPartRegular;
                    if (entityFactory == null || !entityFactory.AccessibleDraw)
                    {
                        errorCount2++;
                        continue;
                    }
                    var ids = factory.GetAllObjectsEntityId(entityID);
                    if (ids == null || ids.Count == 0)
                    {
                        errorCount3++;
                        continue;
                    }
                    var objIDs = new List<ObjID>(ids.Count);
                    foreach (var id in ids)
                        objIDs.Add(new ObjID(entityFactory.index, id));

                    var zone = new ZoneData(entityID, map_names[entityID], objIDs);

                    THIS.zones.Add(zone);
                    THIS.entityToZoneMap.Add(entityID, zone);
                    foreach (var objID in objIDs)
                    {
                        // An object that falls in several zones keeps the first zone it was added
                        // to.
                        if (!THIS.objToEntityZoneMap.ContainsKey(objID))
                            THIS.objToEntityZoneMap.Add(objID, entityID);
                    }
                }
                // Skipped entities are not errors; they are only counted per reason and logged
                // once each.
                if (errorCount != 0) Log.Write(string.Format("Zones: {0} not objects", errorCount));
                if (errorCount2 != 0) Log.Write(string.Format("Zones: {0} objects in link not loaded", errorCount2));
                if (errorCount3 != 0) Log.Write(string.Format("Zones: {0} objects not found render objects", errorCount3));
            }
            // Raised also when setRef is null, which leaves the zones empty.
            SceneLoader.Instance.FireOnZonesUpdated();

            return ResultInfo.Ok;
        }


        #endregion Zones

        /// <summary>
        /// Explicit interface member that forwards all arguments unchanged to SetUnitTransform.
        /// </summary>
        ResultInfo ISceneProps.SetUnitTransform(EntityID entity, ref vim.UnitTransform unitTransform, in Vector3? rotationPoint, bool fromUndoRedo, bool updateProjectOffset)
            => SetUnitTransform(entity, ref unitTransform, in rotationPoint, fromUndoRedo, updateProjectOffset);

        /// <summary>
        /// VisualOperations merge
        /// </summary>
        /// <param name="VOs">VisualOperations list for merge</param>
        /// <param name="checkColor">Check color params for ColorizeByGroup VO</param>
        /// <param name="context">TreeModelScene instance context</param>
        bool CompareVisualOperations(HashSet<VisualOperationEnum> VOs, bool checkColor, ref MergeContext context)
        {
            // Walks the two cursors in step and returns true only if every pair matches and both
            // cursors end on the same step.
            var res = true;

            mergeVO.prev.Reset(VOs);
            mergeVO.prev.Next();
            mergeVO.cur.Reset(VOs);
            mergeVO.cur.Next();

            // сравниваем подряд идущие VO
            while (true)
            {
                // тестируем на конец перебора
                if (mergeVO.cur.Cur == null)
                {
                    // When cur ends first, the lists match only if prev has ended too.
                    res = mergeVO.prev.Cur == null;
                    break;
                }
                if (mergeVO.prev.Cur == null)
                {
                    res = false;
                    break;
                }

                // сравниваем тип VO
                if (mergeVO.prev.Cur.Op != mergeVO.cur.Cur.Op)
                {
                    res = false;
                    break;
                }

                // сравниваем цвет
                if (checkColor)
                {
                    if (!mergeVO.prev.Cur.Color.Equals(mergeVO.cur.Cur.Color))
                    {
                        res = false;
                        break;
                    }
                }

                // сравниваем объекты по которым идет срабатывание VO
                mergeVO.equalsContext.Reset(mergeVO.cur.Cur.Selection.IsLink);
                // Reference equality skips the deep comparison, but the branch below still checks
                // that no state the selection depends on has changed.
                if (mergeVO.cur.Cur.Selection != mergeVO.prev.Cur.Selection)
                {
                    if (!mergeVO.cur.Cur.Selection.Equals(mergeVO.prev.Cur.Selection, mergeVO.equalsContext))
                    {
                        res = false;
                        break;
                    }
                    // A selection tied to marker search sets is only reusable while the stored
                    // search-set state revision is still current.
                    if (mergeVO.equalsContext.existMarkerSearchSet)
                    {
                        if (cur_markerSearchSetStateRevision != vim.Marker.api.SearchSets.StateRevision)
                        {
                            res = false;
                            break;
                        }
                    }
                    if (mergeVO.equalsContext.existPropertyCondition)
                    {
                        if (cur_UserPropsModifyCounter != THIS.project.UserProps.ModifyCounter ||
                            cur_UserPropValuesModifyCounter != UserPropValuesModifyCounter)
                        {
                            res = false;
                            break;
                        }
                    }
                    if (mergeVO.equalsContext.existMarkerSearchSet || mergeVO.equalsContext.existSectionBox)
                    {
                        if (cur_revision_combined != THIS.env.revision_combined)
                        {
                            res = false;
                            break;
                        }
                    }

                    // Once the selections are found equal, cur's selection takes prev's state, so
                    // the merged operation keeps a selection already evaluated.
                    mergeVO.cur.Cur.Selection.internalSet(mergeVO.prev.Cur.Selection, false);
                }
                else
                {

                    mergeVO.cur.Cur.Selection.FillEqualsContext(mergeVO.equalsContext);
                    if (mergeVO.equalsContext.existMarkerSearchSet)
                    {
                        if (cur_markerSearchSetStateRevision != vim.Marker.api.SearchSets.StateRevision)
                        {
                            res = false;
                            break;
                        }
                    }
                    // In this branch user property counters are checked both for marker search
                    // sets and for property conditions.
                    if (mergeVO.equalsContext.existMarkerSearchSet || mergeVO.equalsContext.existPropertyCondition)
                    {
                        if (cur_UserPropsModifyCounter != THIS.project.UserProps.ModifyCounter ||
                            cur_UserPropValuesModifyCounter != UserPropValuesModifyCounter)
                        {
                            res = false;
                            break;
                        }
                    }
                    if (mergeVO.equalsContext.existMarkerSearchSet || mergeVO.equalsContext.existSectionBox)
                    {
                        if (cur_revision_combined != THIS.env.revision_combined)
                        {
                            res = false;
                            break;
                        }
                    }
                }
                
                mergeVO.prev.Next();
                mergeVO.cur.Next();
            }
            return res;
        }
        /// <summary>
        /// обозначение VO которые могут участвовать в слиянии
        /// </summary>
        /// <param name="VOs">VisualOperations list for merge</param>
        /// <param name="context">TreeModelScene instance context</param>
        void MarkMergeableOperations(HashSet<VisualOperationEnum> VOs, ref TreeModelScene.MergeContext context)
        {
            int vo_count = context.vops.Count;
            for (int i = 0; i < vo_count; i++)
            {
                if (VOs.Contains(context.vops[i].Op))
                {
                    mergeVO.cur.ignore_list[i] = true;
                }
            }
        }
        /// <summary>
        /// Копирование VO для дальнейшей обработки
        /// </summary>
        /// <param name="count">Count ORIGINAL VO</param>
        /// <param name="context">TreeModelScene instance context</param>
        void CopyOriginalOperations(int count, ref TreeModelScene.MergeContext context)
        {
            if (context.res == null)
            {
                context.res = new List<VisualOperation>();
                for (int i = 0; i < count; i++)
                {
                    context.res.Add(context.vops[i]);
                }
            }
        }
        /// <summary>
        /// Сравнение селекшионов
        /// </summary>
        /// <param name="s0">Selection 0</param>
        /// <param name="s1">Selection 1</param>
        /// <param name="context">TreeModelScene instance context</param>
        bool SelectionsEqual(SmartSelection s0, SmartSelection s1, ref TreeModelScene.MergeContext context)
        {
            if (s0 == s1)
                return true;
            
            mergeVO.equalsContext.Reset(s0.IsLink);
            return s0.Equals(s1, mergeVO.equalsContext);
        }
        
        
        partial class EnvBCFImpl : IEnvBCFImpl, vim.MarkerAPI.IEnvBCF
        {
            const int MAX_IMPORT_EXPORT_ELEMENTS = 1000;

            TreeModelScene model;
            TreeModelCancelToken treeModelCancelToken;
            vim.AppOp.Context ctx;
            CancellationTokenRegistration cancellationTokenRegistration;

            public bool AllowRClashExport { get; private set; }

            #region COLOR CONVERTERS

            /// <summary>
            /// Alpha is always written as FF and the color's own alpha is dropped; (255, 128, 0)
            /// gives "FFFF8000".
            /// </summary>
            private string Color2BCFColor(Color32 color) 
                => $"FF{color.r:X2}{color.g:X2}{color.b:X2}";

            /// <summary>
            /// Accepts RRGGBB or AARRGGBB hex, where the alpha pair must be FF in either case;
            /// "FF8000" gives r 255, g 128, b 0.
            /// </summary>
            private bool TryBCFColor2Color(string colorString, out Color32 color)
            {
                // The output starts as default, so a parsed color always has alpha 0, and a failed
                // parse may return some channels already filled.
                color = default;

                if (colorString == null) 
                    return false;

                int startIndex = 0;
                if (colorString.Length == 8)
                {
                    startIndex = 2;
                    var alphaStr = colorString.Substring(0, 2);
                    // Any alpha other than FF is rejected, so for example "80FF8000" fails.
                    if (alphaStr.ToUpperInvariant() != "FF")
                        return false;
                }
                else if (colorString.Length != 6)
                {
                    return false;
                }

                if (!byte.TryParse(colorString.Substring(startIndex, 2), NumberStyles.HexNumber, null, out var redValue))
                    return false;

                color.r = redValue;

                if (!byte.TryParse(colorString.Substring(startIndex + 2, 2), NumberStyles.HexNumber, null, out var greenValue))
                    return false;

                color.g = greenValue;

                if (!byte.TryParse(colorString.Substring(startIndex + 4, 2), NumberStyles.HexNumber, null, out var blueValue))
                    return false;

                color.b = blueValue;

                return true;
            }
            #endregion COLOR CONVERTERS
        }
    }
}
