/*
 * Answers tree-model requests for attribute values and for selection storage by spreading the work
 * over the database connections of loaded entity factories and merging what they return. Each Task
 * method calls request_start on the caller's thread before Task.Run and calls request_end in a
 * finally block, so the cancel flag read through userCancelState.request covers the background
 * work. Each Request method awaits the matching Task method and hands the result to a callback
 * through tryCatchAnswer. The selection-storage methods turn EntityIDs into fixed-size LIIL items,
 * pack those items into byte slots before a save, and map stored items back to EntityIDs.
 * Exceptions in the background work are logged and not rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using ralveto.db;
using static ralveto.Project.Props5;

public sealed partial class SceneBuilder
{
    #region TreeModel

    private partial class TreeModelScene : SceneBuilder.ITreeModel, SceneBuilder.ISceneProps, SceneBuilder.IHeads,
        SceneBuilder.ITreeModelSwitchback
    {
        #region GetAttribValues

        /// <summary>
        /// Gathers the values of one attribute from every connection. The worker tasks all share
        /// check_map and res_map, and the DBConnection calls fill them. The result is the key set
        /// of res_map, so the values come back in the sort order of Value. No value is ever
        /// removed, so a single value found by several connections appears once.
        /// </summary>
        public Task<TreeModelResultAttribValues> GetAttribValuesAsync(AttribBase attrib, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            ConcurrentDictionary<long, long> check_map = new ConcurrentDictionary<long, long>();
            SortedList<Value, long> res_map = new SortedList<Value, long>();
            List<UserAttrib> user_attribs = null;

            // Task.Factory.StartNew passes the connection in as the state object. User attribute
            // values go into the maps first, then the values of the regular attribute.
            Action<object> work = (state) =>
            {
                DBConnection dbConnection = state as DBConnection;

                if (user_attribs != null)
                    dbConnection.GetUserAttribValues(user_attribs, check_map, res_map);
                dbConnection.GetAttribValues(attrib, check_map, res_map);
            };

            // The request opened here is closed by request_end in the finally block, which runs
            // whether the work succeeds, throws or is cancelled.
            request_start(token, timeout_sec);
            return Task.Run(() =>
            {
                TreeModelResultAttribValues res = new TreeModelResultAttribValues {Result = TreeModelResult.OK, Attrib = attrib};
                try
                {
                    List<Task> tasks = new List<Task>();
                    user_attribs = THIS.project.UserProps.getAttribs(attrib, 0, true);
                    // An empty list becomes null so that the workers skip the GetUserAttribValues
                    // call entirely.
                    if (user_attribs != null && user_attribs.Count == 0)
                        user_attribs = null;
                    // One task is started for each item's main connection and one for each
                    // instance part whose AccessibleProps is true. Parts without accessible props
                    // add no values.
                    foreach (EntitiesFactoryCad entitiesFactoryCad1 in items)
                    {
                        tasks.Add(Task.Factory.StartNew(work, entitiesFactoryCad1.cad.dbc));
                        foreach (InstanceCadPart entitiesFactoryCad in entitiesFactoryCad1.cad.instanceCadParts)
                        {
                            if (entitiesFactoryCad.AccessibleProps)
                                tasks.Add(Task.Factory.StartNew(work, entitiesFactoryCad.dbc));
                        }
                    }

                    // This blocks the pool thread until every worker is done. A failing worker
                    // raises an AggregateException here, which the catch below logs, and in that
                    // case res.Set is skipped.
                    Task.WaitAll(tasks.ToArray());

                    // Cancellation is checked only once all workers have finished. Whatever values
                    // were collected are still set when the result is UserCancel.
                    res.Result = userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
                    res.Set(res_map.Keys);
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
                finally
                {
                    request_end();
                }

                return res;
            });
        }

        /// <summary>
        /// This is async void, so the caller gets the result only through answer, which receives
        /// res through tryCatchAnswer after the task completes.
        /// </summary>
        public async void RequestAttribValues(AttribBase attrib, Action<TreeModelResultAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            TreeModelResultAttribValues res = await GetAttribValuesAsync(attrib, token, timeout_sec);
            tryCatchAnswer(answer, res);
        }

        #endregion

        #region GetAttribValuesContains

        /// <summary>
        /// Works the same way as GetAttribValuesAsync, with the same shared maps and the same set
        /// of connections. It passes substring and format to the Contains variants, where format
        /// turns a value type and a raw DoubleLongUnion into the text used for the match.
        /// </summary>
        public Task<TreeModelResultAttribValues> GetAttribValuesContainsAsync(
            AttribBase attrib, string substring, Func<AttribBase.ValueType, DoubleLongUnion, string> format,
            TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            ConcurrentDictionary<long, long> check_map = new ConcurrentDictionary<long, long>();
            SortedList<Value, long> res_map = new SortedList<Value, long>();
            List<UserAttrib> user_attribs = null;

            Action<object> work = (state) =>
            {
                DBConnection dbConnection = state as DBConnection;

                if (user_attribs != null)
                    dbConnection.GetUserAttribValuesContains(user_attribs, substring, format, check_map, res_map);
                dbConnection.GetAttribValuesContains(attrib, substring, format, check_map, res_map);
            };

            request_start(token, timeout_sec);
            return Task.Run(() =>
            {
                TreeModelResultAttribValues res = new TreeModelResultAttribValues {Result = TreeModelResult.OK, Attrib = attrib };
                try
                {
                    List<Task> tasks = new List<Task>();
                    // As in GetAttribValuesAsync, an empty user-attribute list is turned into null
                    // so that workers skip the user-attribute call.
                    user_attribs = THIS.project.UserProps.getAttribs(attrib, 0, true);
                    if (user_attribs != null && user_attribs.Count == 0)
                        user_attribs = null;
                    foreach (EntitiesFactoryCad entitiesFactoryCad1 in items)
                    {
                        tasks.Add(Task.Factory.StartNew(work, entitiesFactoryCad1.cad.dbc));
                        foreach (InstanceCadPart entitiesFactoryCad in entitiesFactoryCad1.cad.instanceCadParts)
                        {
                            if (entitiesFactoryCad.AccessibleProps)
                                tasks.Add(Task.Factory.StartNew(work, entitiesFactoryCad.dbc));
                        }
                    }

                    Task.WaitAll(tasks.ToArray());

                    // The result is set even when the request was cancelled, so a UserCancel
                    // answer can still carry partial values.
                    res.Result = userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
                    res.Set(res_map.Keys);
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
                finally
                {
                    request_end();
                }

                return res;
            });
        }

        public async void RequestAttribValuesContains(
            AttribBase attrib, string substring, Func<AttribBase.ValueType, DoubleLongUnion, string> format,
            Action<TreeModelResultAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            TreeModelResultAttribValues res = await GetAttribValuesContainsAsync(attrib, substring, format, token, timeout_sec);
            tryCatchAnswer(answer, res);
        }

        #endregion

        #region GetQuickAttribValues

        /// <summary>
        /// Reads the requested attributes for specific entities. Items is built in order from
        /// entities whose factory TryGetFactory can find, so unknown entities are dropped and
        /// duplicates are kept. One worker runs per distinct FactoryId. Each worker picks out the
        /// Items of its own factory, fetches their values in one call, then writes Props back by
        /// index. Every Item belongs to exactly one factory, so the workers write to disjoint slots
        /// of Items.
        /// </summary>
        public Task<TreeModelResultQuickAttribValues> GetQuickAttribValuesAsync(
            List<EntityID> entities,
            List<AttribBase> attribs,
            bool cached, AttribBase.FlagsEnum flags,
            TreeModelCancelToken token = null, double timeout_sec = 0,
            bool Internal = false)
        {
            TreeModelResultQuickAttribValues res = new TreeModelResultQuickAttribValues {Result = TreeModelResult.OK};

            // Workers read this new list instead of the caller's attribs, so later changes to the
            // caller's list do not reach them.
            res.AttribsCopy = new List<AttribBase>(attribs);
            res.Items = new List<TreeModelResultQuickAttribValues.Item>(entities.Count);

            // userAttribs comes out of GetQuickAttribs here, and every worker then captures it
            // along with the other values.
            THIS.project.UserProps.GetQuickAttribs(attribs, flags, out var userAttribs);

            foreach (var entity in entities)
            {
                var factory = this.TryGetFactory(entity);
                if (factory == null)
                    continue;

                res.Items.Add(new TreeModelResultQuickAttribValues.Item {EntityID = entity});
            }

            Action<object> work = (state) =>
            {
                DBConnection dbc;
                // The state is either an EntitiesFactoryCad, whose cad.dbc is used, or a
                // DBConnection. Any other factory type ends the worker without filling any Props.
                if (state is EntitiesFactoryCad entitiesFactoryCad)
                    dbc = entitiesFactoryCad.cad.dbc;
                else if (state is DBConnection dbc_)
                    dbc = dbc_;
                else
                    return;

                // For example, Items (3,10), (5,7), (3,12) with dbc.EntitiesFactoryId 3 give ids
                // [10, 12].
                int count = res.Items.Count;
                List<int> ids = new List<int>();
                for (int i = 0; i < count; i++)
                {
                    if (res.Items[i].EntityID.FactoryId == dbc.EntitiesFactoryId)
                        ids.Add(res.Items[i].EntityID.IdInFactory);
                }

                var dict = dbc.GetQuickAttribValues(ids, res.AttribsCopy, userAttribs, cached, flags);
                    
                for (int i = 0; i < count; i++)
                {
                    // Cancellation is checked for each item during write-back, and items after the
                    // cancel keep their Props unassigned.
                    if (userCancelState.request)
                        break;
                        
                    if (res.Items[i].EntityID.FactoryId != dbc.EntitiesFactoryId)
                        continue;

                    int eid = res.Items[i].EntityID.IdInFactory;
                    // Ids the connection did not return keep their Props unassigned rather than
                    // failing.
                    if (!dict.ContainsKey(eid))
                        continue;

                    res.Items[i].Props = dict[eid];
                }
            };

            // When Internal is true, neither request_start nor request_end is called, so this call
            // does not open or close a request of its own.
            if (!Internal)
                request_start(token, timeout_sec);
            return Task.Run(() =>
            {
                try
                {
                    // cads_added makes sure that entities sharing a FactoryId start one worker,
                    // not one per entity. The factory is looked up by indexing entitiesFactories
                    // with the FactoryId.
                    HashSet<int> cads_added = new HashSet<int>();
                    List<Task> tasks = new List<Task>();
                    foreach (EntityID entityId in entities)
                    {
                        if (cads_added.Contains(entityId.FactoryId))
                            continue;
                        cads_added.Add(entityId.FactoryId);
                        tasks.Add(Task.Factory.StartNew(work, entitiesFactories[entityId.FactoryId]));
                    }

                    Task.WaitAll(tasks.ToArray());

                    res.Result = userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
                finally
                {
                    if (!Internal)
                        request_end();
                }

                return res;
            });
        }

        /// <summary>
        /// This overload fixes cached to true and flags to 0.
        /// </summary>
        public Task<TreeModelResultQuickAttribValues> GetQuickAttribValuesAsync(
            List<EntityID> entities, List<AttribBase> attribs,
            TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            return GetQuickAttribValuesAsync(entities, attribs, true, 0, token, timeout_sec);
        }

        public async void RequestQuickAttribValues(
            List<EntityID> entities, List<AttribBase> attribs,
            Action<TreeModelResultQuickAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            TreeModelResultQuickAttribValues res = await GetQuickAttribValuesAsync(entities, attribs, token, timeout_sec);
            tryCatchAnswer(answer, res);
        }

        public async void RequestQuickAttribValues(
            List<EntityID> entities, List<AttribBase> attribs,
            bool cached, AttribBase.FlagsEnum flags,
            Action<TreeModelResultQuickAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            TreeModelResultQuickAttribValues res = await GetQuickAttribValuesAsync(entities, attribs, cached, flags, token, timeout_sec);
            tryCatchAnswer(answer, res);
        }

        #endregion

        #region GetCommonAttribValues

        /// <summary>
        /// Finds the attribute values that all the given entities share. The full value list of the
        /// first entity seeds common. Then one worker per distinct factory among the remaining
        /// entities calls AndCommonAttribValues, passing the shared array and the whole entity
        /// list. Entries whose Value is null afterwards are left out of Props.
        /// </summary>
        public Task<TreeModelResultCommonAttribValues> GetCommonAttribValuesAsync(
            List<EntityID> entities, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            AttribValue[] common = null;
            Action<object> work = (state) =>
            {
                DBConnection dbConnection = null;
                if (state is EntitiesFactoryCad entitiesFactoryCad)
                    dbConnection = entitiesFactoryCad.cad.dbc;
                else if (state is DBConnection dbc)
                    dbConnection = dbc;

                // When state is neither an EntitiesFactoryCad nor a DBConnection, dbConnection
                // stays null and the worker does nothing.
                dbConnection?.AndCommonAttribValues(common, entities);
            };

            request_start(token, timeout_sec);
            return Task.Run(() =>
            {
                TreeModelResultCommonAttribValues res = new TreeModelResultCommonAttribValues {Result = TreeModelResult.OK, Entities = entities};
                try
                {
                    // With an empty list, or an empty first entity, no lookup happens. Props then
                    // stays unset and Result is OK unless a cancel was requested.
                    if (entities.Count > 0 && !entities[0].IsEmpty)
                    {
                        DBConnection dbc = this.get_dbc(entities[0]);
                        if (dbc != null)
                        {
                            List<AttribValue> list = dbc.GetAttribValues(entities[0].IdInFactory);
                            // Cancellation is checked after the seed list is loaded, so a
                            // cancelled request starts no workers.
                            if (!userCancelState.request)
                            {
                                common = list.ToArray();
                                HashSet<int> cads_added = new HashSet<int>();
                                List<Task> tasks = new List<Task>();
                                // The loop starts at index 1. The first entity's factory still
                                // gets a worker whenever a later entity shares its FactoryId.
                                for (int i = 1; i < entities.Count; i++)
                                {
                                    EntityID entityId = entities[i];
                                    if (cads_added.Contains(entityId.FactoryId))
                                        continue;
                                    cads_added.Add(entityId.FactoryId);
                                    tasks.Add(Task.Factory.StartNew(work, entitiesFactories[entityId.FactoryId]));
                                }
                                    
                                Task.WaitAll(tasks.ToArray());

                                if (!userCancelState.request)
                                {
                                    res.Props = new List<AttribValue>();
                                    foreach (AttribValue p in common)
                                    {
                                        // ReferenceEquals tests for a null reference directly and
                                        // bypasses any == overload on the type of Value.
                                        if (!ReferenceEquals(p.Value, null))
                                            res.Props.Add(p);
                                    }
                                }
                            }
                        }
                    }

                    res.Result = userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
                finally
                {
                    request_end();
                }

                return res;
            });
        }

        /// <summary>
        /// Seeds common by joining the GetCommonAttribValuesForSelected results of every factory
        /// that is a DBConnection. It then starts one worker per item's cad connection, and each
        /// worker applies AndCommonAttribValuesForSelected to that shared array. Entries whose
        /// Value is null are dropped from Props.
        /// </summary>
        public Task<TreeModelResultCommonAttribValues> GetCommonAttribValuesForSelectedAsync(
            TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            AttribValue[] common = null;

            Action<object> work = (state) =>
            {
                DBConnection dbc;
                if (state is EntitiesFactoryCad entitiesFactoryCad)
                    dbc = entitiesFactoryCad.cad.dbc;
                else if (state is DBConnection dbConnection)
                    dbc = dbConnection;
                else
                    return;

                dbc.AndCommonAttribValuesForSelected(common);
            };

            request_start(token, timeout_sec);
            return Task.Run(() =>
            {
                TreeModelResultCommonAttribValues res = new TreeModelResultCommonAttribValues {Result = TreeModelResult.OK};
                try
                {
                    List<AttribValue> all_commons = new List<AttribValue>();
                    
                    // Factories that are not DBConnection instances are skipped here, and null
                    // results add nothing to the seed.
                    foreach (var factory in entitiesFactories)
                    {
                        if (factory is not DBConnection dbConnection)
                            continue;
                            
                        var commons = dbConnection.GetCommonAttribValuesForSelected();
                        if (commons is not null)
                            all_commons.AddRange(commons);
                    }
                    
                    common = all_commons.ToArray();

                    List<Task> tasks = new List<Task>();
                    foreach (EntitiesFactoryCad entitiesFactoryCad in items)
                    {
                        tasks.Add(Task.Factory.StartNew(work, entitiesFactoryCad.cad.dbc));
                    }
                        
                    Task.WaitAll(tasks.ToArray());

                    // Props is filled only when no cancel was requested, so a UserCancel result
                    // leaves Props unset.
                    if (!userCancelState.request)
                    {
                        res.Props = new List<AttribValue>();
                        foreach (AttribValue p in common)
                        {
                            if (!ReferenceEquals(p.Value, null))
                                res.Props.Add(p);
                        }
                    }

                    res.Result = userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
                finally
                {
                    request_end();
                }

                return res;
            });
        }

        public async void RequestCommonAttribValues(
            List<EntityID> entities, Action<TreeModelResultCommonAttribValues> answer,
            TreeModelCancelToken token = null, double timeoutSec = 0)
        {
            TreeModelResultCommonAttribValues res = await GetCommonAttribValuesAsync(entities, token, timeoutSec);
            tryCatchAnswer(answer, res);
        }

        public async void RequestCommonAttribValuesSelected(
            Action<TreeModelResultCommonAttribValues> answer, TreeModelCancelToken token = null, double timeoutSec = 0)
        {
            TreeModelResultCommonAttribValues res = await GetCommonAttribValuesForSelectedAsync(token, timeoutSec);
            tryCatchAnswer(answer, res);
        }

        #endregion

        #region SelectionStorage

        /// <summary>
        /// Runs synchronously. For each factory and each stored item, it first tries a LIIL restore
        /// through the cad factory and goes to the next item if that reports success. Otherwise it
        /// looks the item up by authoring tool id on the factory's connection. Results are merged
        /// into a HashSet, so duplicates collapse, and the order of the returned list follows
        /// HashSet enumeration, not the input.
        /// </summary>
        public List<EntityID> TEST_GetEntityIDs(IEnumerable<vim.SearchProto.SelectionStorageItemLIILS> data)
        {
            HashSet<EntityID> entityIDs = new HashSet<EntityID>();

            bool GetEntityIDsFromAuthoringToolID(DBConnection dbConnection, string authoringToolID)
            {
                List<EntityID> items = dbConnection.GetEntityIDsByAuthoringToolID(authoringToolID);
                if (ReferenceEquals(items, null))
                    return false;
                lock (entityIDs)
                {
                    entityIDs.UnionWith(items);
                }

                return true;
            }

            bool GetEntitiesFromLIIL(SceneBuilder.EntitiesFactoryCad entitiesFactoryCad, vim.SearchProto.SelectionStorageItemLIIL liil)
            {
                List<EntityID> items = new List<EntityID>();
                entitiesFactoryCad.restore(liil, items);
                if (ReferenceEquals(items, null))
                    return false;
                lock (entityIDs)
                {
                    entityIDs.UnionWith(items);
                }

                return true;
            }

            foreach (var entitiesFactory in entitiesFactories)
            {
                DBConnection dbConnection = null;
                SceneBuilder.EntitiesFactoryCad entitiesFactoryCad = null;

                // A cad factory supplies both paths through its own cad.dbc. A plain DBConnection
                // supplies only the authoring-tool-id path.
                if (entitiesFactory is SceneBuilder.EntitiesFactoryCad f) 
                {
                    entitiesFactoryCad = f;
                    dbConnection = entitiesFactoryCad.cad.dbc;
                } 
                else if (entitiesFactory is DBConnection d)
                {
                    dbConnection = d;
                }
                    
                foreach (var licl in data)
                {
                    if (entitiesFactoryCad != null && GetEntitiesFromLIIL(entitiesFactoryCad, licl.ToLIIL()))
                        continue;
                        
                    if (dbConnection is null)
                        continue;
                        
                    GetEntityIDsFromAuthoringToolID(dbConnection, licl.authoring_tool_id);
                }
            }

            return entityIDs.ToList();
        }

        /// <summary>
        /// Waits until the main thread is not busy, then delegates. Code that already runs inside a
        /// request calls getSelectionStorageItemLIIL directly.
        /// </summary>
        public bool GetSelectionStorageItemLIIL(EntityID entityId, out vim.SearchProto.SelectionStorageItemLIIL item)
        {
            this.WaitUnBusyMainThread();
            return getSelectionStorageItemLIIL(entityId, out item);
        }

        /// <summary>
        /// A cad factory builds the item from the entity itself. For a DBConnection factory,
        /// entityFactoryParent gives the owning cad entity, and that cad factory builds the item
        /// from both ids. When both paths fail, item is a default instance and false is returned.
        /// </summary>
        public bool getSelectionStorageItemLIIL(EntityID entityId, out vim.SearchProto.SelectionStorageItemLIIL item)
        {
            IEntitiesFactory entitiesFactory = TryGetFactory(entityId);
            if (entitiesFactory != null)
            {
                if (entitiesFactory is EntitiesFactoryCad)
                {
                    if ((entitiesFactory as EntitiesFactoryCad).getSelectionStorageItemLIIL(entityId, out item))
                        return true;
                }
                else if (entitiesFactory is DBConnection)
                {
                    EntityID cadEntityId = (entitiesFactory as DBConnection).entityFactoryParent;
                    if (TryGetFactory(cadEntityId) is EntitiesFactoryCad p)
                    {
                        if (p.getSelectionStorageItemLIIL(cadEntityId, entityId, out item))
                            return true;
                    }
                }
            }

            item = new vim.SearchProto.SelectionStorageItemLIIL();
            return false;
        }

        /// <summary>
        /// Copies each item's in-memory bytes into an array of count times sizeof(item), so the
        /// stored layout is the struct's layout. For example, 3 items of size S give 3*S bytes. The
        /// fixed block pins the array so the pointer stays valid while copying.
        /// </summary>
        private unsafe vim.SearchProto.SelectionStorageSlot makeSelectionStorageSlot(
            List<vim.SearchProto.SelectionStorageItemLIIL> items)
        {
            vim.SearchProto.SelectionStorageSlot storageSlot = new vim.SearchProto.SelectionStorageSlot();
            
            storageSlot.count = items.Count;
            if (storageSlot.count > 0)
            {
                storageSlot.storage = new byte[storageSlot.count * sizeof(vim.SearchProto.SelectionStorageItemLIIL)];
                fixed (byte* storage = storageSlot.storage)
                {
                    for (int i = 0; i < storageSlot.count; i++)
                        ((vim.SearchProto.SelectionStorageItemLIIL*) storage)[i] = items[i];
                }
                // The hash and storage_format 1 are set only for a non-empty slot. An empty slot
                // gets a zero-length array and keeps the default hash and format.
                storageSlot.storage_hash = (long) vim.Hash.Long(storageSlot.storage);
                storageSlot.storage_format = 1;
            }
            else
            {
                storageSlot.storage = new byte[0];
            }

            return storageSlot;
        }

        /// <summary>
        /// Conditions that already have a storage_slot are left alone. On cancel it returns before
        /// setStorage, so storage_slot stays null and a later save builds it again. Entities with
        /// no storage item are skipped, so the slot can hold fewer items than Count.
        /// </summary>
        private void prepareForSave(ralveto.Project.Props5.Search.SelectionCondition selectionCondition)
        {
            if (selectionCondition.storage_slot != null)
                return;

            if (selectionCondition.Count > 0)
            {
                List<vim.SearchProto.SelectionStorageItemLIIL> items = new List<vim.SearchProto.SelectionStorageItemLIIL>(selectionCondition.Count);
                foreach (EntityID entityId in selectionCondition.Items)
                {
                    if (userCancelState.request)
                        return;
                    if (getSelectionStorageItemLIIL(entityId, out var item))
                        items.Add(item);
                }

                selectionCondition.setStorage(makeSelectionStorageSlot(items));
            }
            else
            {
                selectionCondition.setStorage(new vim.SearchProto.SelectionStorageSlot {storage = new byte[0]});
            }
        }

        /// <summary>
        /// TraverseStorages applies prepareForSave to each selection condition of the set.
        /// Cancellation is checked only after the whole traversal, and proto_set is created only
        /// when not cancelled.
        /// </summary>
        private TreeModelResult _prepareForSave(vim.MarkerSearchSet mss, ralveto.Project.Props5.Search.Set set)
        {
            set.TraverseStorages(prepareForSave);
            if (userCancelState.request)
                return TreeModelResult.UserCancel;
            mss.proto_set = set.create(true);
            return TreeModelResult.OK;
        }

        /// <summary>
        /// Cancellation is checked before each operation and once more at the end, so a cancel
        /// during the last traversal still yields UserCancel. asAppearSet is passed through to
        /// TraverseStorages.
        /// </summary>
        private TreeModelResult _prepareForSave(List<VisualOperation> vops, bool asAppearSet)
        {
            foreach (var vop in vops)
            {
                if (userCancelState.request)
                    return TreeModelResult.UserCancel;
                vop.Selection.TraverseStorages(prepareForSave, asAppearSet);
            }

            if (userCancelState.request)
                return TreeModelResult.UserCancel;
            return TreeModelResult.OK;
        }

        /// <summary>
        /// Any exception becomes UnexpectedError, and request_end runs in every case.
        /// </summary>
        public async Task<TreeModelResult> PrepareForSaveAsync(
            vim.MarkerSearchSet mss, ralveto.Project.Props5.Search.Set set,
            TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            request_start(token, timeout_sec);

            return await Task.Run(() =>
            {
                try
                {
                    return _prepareForSave(mss, set);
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
        }

        public async void RequestPrepareForSave(
            vim.MarkerSearchSet mss, ralveto.Project.Props5.Search.Set set,
            Action<TreeModelResult> answer, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            TreeModelResult res = await PrepareForSaveAsync(mss, set, token, timeout_sec);
            tryCatchAnswer(answer, res);
        }

        /// <summary>
        /// Same wrapping as the set overload: the work runs on the pool, exceptions map to
        /// UnexpectedError and the request is always closed.
        /// </summary>
        public async Task<TreeModelResult> PrepareForSaveAsync(
            List<VisualOperation> vops, bool asAppearSet = false,
            TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            request_start(token, timeout_sec);

            return await Task.Run(() =>
            {
                try
                {
                    return _prepareForSave(vops, asAppearSet);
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
        }

        /// <summary>
        /// A null selectionNames returns OK without opening a request. Only the first entity of
        /// each name is stored, and names with null or empty Entities keep their old storage.
        /// Setting cacheRevision to loadUnloadCounter lets RestoreEntitiesAsync skip restoring
        /// until that counter changes.
        /// </summary>
        public async Task<TreeModelResult> PrepareForSaveAsync(vim.Marker.SelectionNames selectionNames, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            if (ReferenceEquals(selectionNames, null))
                return TreeModelResult.OK;
            request_start(token, timeout_sec);

            return await Task.Run(() =>
            {
                try
                {
                    foreach (var selectionName in selectionNames.Items)
                    {
                        if (userCancelState.request)
                            return TreeModelResult.UserCancel;
                        if (!ReferenceEquals(selectionName.Entities, null) && selectionName.Entities.Count > 0)
                        {
                            if (getSelectionStorageItemLIIL(selectionName.Entities[0], out var item))
                                selectionName.UpdateStorage(item);
                        }
                    }

                    selectionNames.cacheRevision = loadUnloadCounter;
                    return TreeModelResult.OK;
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
        }

        /// <summary>
        /// Returns at once when cacheRevision already equals loadUnloadCounter, because the
        /// entities already match the current load count. Otherwise every name's entities are
        /// rebuilt from its StorageItem.
        /// </summary>
        public async Task<TreeModelResult> RestoreEntitiesAsync(vim.Marker.SelectionNames selectionNames, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            if (ReferenceEquals(selectionNames, null))
                return TreeModelResult.OK;
            if (selectionNames.cacheRevision == loadUnloadCounter)
                return TreeModelResult.OK;
            request_start(token, timeout_sec);

            return await Task.Run(() =>
            {
                try
                {
                    foreach (var selectionName in selectionNames.Items)
                    {
                        if (userCancelState.request)
                            return TreeModelResult.UserCancel;

                        List<EntityID> entities = new List<EntityID>();
                        restore(selectionName.StorageItem, entities);
                        // An empty restore result is stored as null rather than as an empty list.
                        if (ReferenceEquals(entities, null) || entities.Count == 0)
                            entities = null;
                        selectionName.UpdateEntities(entities);
                    }

                    // The revision is recorded only after every name has been restored. A cancel
                    // returns early and leaves the old revision, so the next call restores again.
                    selectionNames.cacheRevision = loadUnloadCounter;
                    return TreeModelResult.OK;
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
        }

        /// <summary>
        /// Waits for the main thread to be free, then delegates. Results are appended to
        /// entity_items.
        /// </summary>
        public void Restore(vim.SearchProto.SelectionStorageItemLIIL itemLIIL, List<EntityID> entity_items)
        {
            WaitUnBusyMainThread();
            restore(itemLIIL, entity_items);
        }

        /// <summary>
        /// Tries in order: an empty item adds nothing. A non-zero sceneBindUniqueId is looked up in
        /// mapSceneBindUniqueId2Head, and a successful restoreByUniqueId on that cad factory ends
        /// the search. A non-zero cad_id restores through the first item whose cad_hash_uuid
        /// matches. Otherwise every item tries.
        /// </summary>
        private void restore(vim.SearchProto.SelectionStorageItemLIIL itemLIIL, List<EntityID> entity_items)
        {
            if (itemLIIL.IsEmpty)
                return;

            if (itemLIIL.sceneBindUniqueId != 0)
            {
                if (mapSceneBindUniqueId2Head.TryGetValue(itemLIIL.sceneBindUniqueId, out var entity))
                {
                    if (TryGetFactory(entity) is EntitiesFactoryCad f &&
                        f.restoreByUniqueId(itemLIIL, entity.IdInFactory, entity_items))
                    {
                        return;
                    }
                }
            }

            EntitiesFactoryCad entitiesFactoryCad = null;
            if (itemLIIL.cad_id != 0)
            {
                entitiesFactoryCad =
                    items.FirstOrDefault(t => t.cad_hash_uuid == itemLIIL.cad_id);
            }

            if (entitiesFactoryCad != null)
            {
                entitiesFactoryCad.restore(itemLIIL, entity_items);
                return;
            }

            // For example, with cad_id 0 or no matching hash, each item's restore is called on the
            // same list, so several items can append results.
            items.ForEach(t => t.restore(itemLIIL, entity_items));
        }

        /// <summary>
        /// With a non-zero entity_id it tries the LIIL path first, and if nothing is found and an
        /// authoring tool id is present, every item searches by that id. With entity_id 0 only the
        /// authoring tool id is used.
        /// </summary>
        private void restore(vim.SearchProto.SelectionStorageItemLIILS itemLIILS, List<EntityID> entity_items)
        {
            List<EntityID> foundItems = new List<EntityID>();
            if (itemLIILS.entity_id != 0)
            {
                restore(itemLIILS.ToLIIL(), foundItems);
                if (!foundItems.Any() && !string.IsNullOrEmpty(itemLIILS.authoring_tool_id))
                {
                    items.ForEach(t => t.restore(itemLIILS.authoring_tool_id, foundItems));
                }
            }
            else if (!string.IsNullOrEmpty(itemLIILS.authoring_tool_id))
            {
                items.ForEach(t => t.restore(itemLIILS.authoring_tool_id, foundItems));
            }

            // Matches are appended, so entries already in entity_items are kept ahead of them.
            entity_items.AddRange(foundItems);
        }

        #endregion
    }

    #endregion
}
