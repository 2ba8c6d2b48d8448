/*
 * Serves a scene tree of loaded CAD models. Each entity ID carries a factory index that routes
 * reads and writes to an EntitiesFactoryCad or a DBConnection. User-attribute writes are grouped
 * by factory and written to each factory's database. A unit-transform edit is rebased around its
 * rotation point, stored as a binary attribute, and then pushed into the CAD's matrices and node
 * transforms. Property lookups (all props, categories, attributes, attributes by name) run
 * parallel tasks over the project's user props and every CAD database. Those tasks merge into one
 * concurrent map, and each lookup is wrapped in request_start/request_end. The empty ID stands for
 * the root, whose children are the loaded CADs numbered from 1.
 */
using System;
using System.Collections.Generic;

using vim;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5;

using amazon.lib;
using aux;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Utils = ralveto.Utils;

public sealed partial class SceneBuilder
{
    private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
    {
        /// <summary>
        /// Keeps the owning SceneBuilder for project and factory access. It then opens the
        /// project's user props with ActionInit before UpdateViewerBranchChanges runs, so that call
        /// sees an opened user-props store.
        /// </summary>
        public TreeModelScene(SceneBuilder THIS)
        {
            this.THIS = THIS;
            this.smartSelection = new SceneBuilder.SmartSelectionRW();
            // Slot 0 is seeded with null. A group keyed by index 0 therefore finds no factory and
            // is skipped by InsertOrReplace and Delete, and root children are numbered from 1 in
            // Children.
            this.entitiesFactories = new List<IEntitiesFactory>() { null };

            this.Search.DoSectionBoxCondition = this.doSectionBoxtCondition;

            THIS.project.UserProps.Open(THIS.project, SQLiteIcu.ActionInit);
            THIS.project.UpdateViewerBranchChanges();
        }

        #region ITreeModel implmentation
        /// <summary>
        /// Splits the entities into groups by factory index and writes each group through that
        /// factory's DBConnection. The connection is the CAD's dbc or the factory itself. Factories
        /// of any other type, and null slots, are skipped.
        /// </summary>
        public ResultInfo InsertOrReplace(List<EntityID> entities, UserAttrib userAttrib, Value value)
        {
            var group = entitiesToFactoryMap(entities);
            foreach (int i in group.Keys)
            {
                var indexes = group[i];
                var fac = entitiesFactories[i];
                DBConnection dbc = null;
                if (fac != null)
                {
                    if (fac is EntitiesFactoryCad)
                    {
                        dbc = (fac as EntitiesFactoryCad).cad.dbc;
                    }
                    else if (fac is DBConnection)
                    {
                        dbc = (fac as DBConnection);
                    }
                    else
                    {
                        continue;
                    }
                    var ok = dbc.InsertOrReplace(indexes, userAttrib, value);
                    // The first failing group ends the call. Groups already written keep their
                    // changes, and the modify counter is not bumped.
                    if (!ok.IsOk) { return ok; }
                }
            }

            // Bumped once per successful call, even when every group was skipped, so readers
            // comparing this counter will refresh.
            this.UserPropValuesModifyCounter += 1;
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Mirrors InsertOrReplace: it groups by factory, resolves a DBConnection for each group,
        /// stops at the first failure, and bumps the counter only on success.
        /// </summary>
        public ResultInfo Delete(List<EntityID> entities, UserAttrib userAttrib)
        {
            var group = entitiesToFactoryMap(entities);
            foreach (int i in group.Keys)
            {
                var indexes = group[i];
                var fac = entitiesFactories[i];
                DBConnection dbc = null;
                if (fac != null)
                {
                    if (fac is EntitiesFactoryCad)
                    {
                        dbc = (fac as EntitiesFactoryCad).cad.dbc;
                    }
                    else if (fac is DBConnection)
                    {
                        dbc = (fac as DBConnection);
                    }
                    else
                    {
                        continue;
                    }
                    var ok = dbc.Delete(indexes, userAttrib);
                    if (!ok.IsOk) { return ok; }
                }
            }

            this.UserPropValuesModifyCounter += 1;
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Fills the source-CAD details for an entity's factory. Non-CAD factories get empty
        /// strings and HostApp.Id.Unknown.
        /// </summary>
        public void GetSourceFileInfo(EntityID entity, out string fullCadId, out vim.HostApp.Id hostAppId, out string sourceFilePath, out string externalUuid)
        {
            var fac = TryGetFactory(entity);
            if (fac is EntitiesFactoryCad cad_fac)
            {
                ralveto.Project.Cad prj_cad = cad_fac.cad.prj_cad;
                externalUuid = prj_cad.external_uuid;
                // The two modes differ on a missing import_local. The new path still answers,
                // using the CAD's own host app id and model name. The old path falls through to
                // the empty defaults below.
                if (Utils.UseNewScheduler())
                {
                    vim.ImportLocalLocation il = prj_cad.import_local;
                    hostAppId = prj_cad.GetHostAppId();
                    // With no import_local cad_id, the id falls back to the host app name, or to
                    // an empty string when the host app is Unknown.
                    fullCadId = il?.cad_id ?? ((hostAppId != vim.HostApp.Id.Unknown) ? hostAppId.ToString() : string.Empty);
                    sourceFilePath = il?.cad_file_path ?? prj_cad.GetModelName();
                    return;
                }
                else
                {
                    vim.ImportLocalLocation il = prj_cad.import_local;
                    if (il != null)
                    {
                        hostAppId = (vim.HostApp.Id)il.cad_host_app_id;
                        fullCadId = il.cad_id ?? ((hostAppId != vim.HostApp.Id.Unknown) ? hostAppId.ToString() : string.Empty);
                        sourceFilePath = il.cad_file_path;
                        return;
                    }
                }
            }
            // Reached by non-CAD factories and by the old path without import_local. In that last
            // case the externalUuid set above is overwritten with an empty string.
            hostAppId = vim.HostApp.Id.Unknown;
            fullCadId = string.Empty;
            sourceFilePath = string.Empty;
            externalUuid = string.Empty;
        }

        /// <summary>
        /// Reads the stored unit transform from the database behind the entity's factory. When no
        /// database can be resolved, it logs a warning and returns UnitTransform.DefaultValue.
        /// </summary>
        public vim.UnitTransform GetUnitTransform(EntityID entity)
        {
            DBConnection dbc = null;
            var fac = TryGetFactory(entity);
            if (fac != null)
            {
                if (fac is EntitiesFactoryCad)
                {
                    dbc = (fac as EntitiesFactoryCad).cad.dbc;
                }
                else if (fac is DBConnection)
                {
                    dbc = fac as DBConnection;
                }
            }

            vim.UnitTransform t = default;
            if (dbc != null)
            {
                Project.Cad.TryReadUnitTransform(dbc, entity, out t);
                return t;
            }

            Debug.LogWarning("GetUnitTransform : dbc is null");
            return vim.UnitTransform.DefaultValue;
        }

        /// <summary>
        /// Builds the matrix for rotating a point around ut.rotationPoint. It translates by the
        /// point's offset from Origin, rotates about rotationVector, and translates back. The angle
        /// is in degrees, so 90 becomes PI/2 radians. Identity is returned when no rotation point
        /// is in use.
        /// </summary>
        private static Matrix4 makeRotateAroundPointMatrix(in UnitTransform ut, float ut_rotationAngle)
        {
            if (!ut.useRotationPoint)
            {
                return Matrix4.CreateIdentity(true);
            }

            var mrot = vim.Transform_d.FromAxisAngle(ut.rotationVector.x, ut.rotationVector.y, ut.rotationVector.z, Math.PI * ut_rotationAngle / 180);

            var rotationOffset = ut.rotationPoint - ut.Origin;
            var (x, y, z) = (rotationOffset.x, rotationOffset.y, rotationOffset.z);
            vim.Transform_d mrt = vim.Transform_d.CreateTranslation(x, y, z);
            vim.Transform_d mbackrt = vim.Transform_d.CreateTranslation(-x, -y, -z);

            var MRT = mrt.ToMatrix4(true, true);
            var MBACKRT = mbackrt.ToMatrix4(true, true);
            var MRot = mrot.ToMatrix4(true, true);

            // row major + bottom-left handed: backrt * rot * rt
            // that is : rt * (rot * backrt) with column major
            return MBACKRT * MRot * MRT;
        }

        /// <summary>
        /// Rebases ut against the previous transform. The rotation point moves by the same amount
        /// Origin moved. Origin is then rotated around that point by only the change in angle.
        /// </summary>
        private static void RotateAroundPoint2(ref UnitTransform ut, in UnitTransform prev_ut)
        {
            if (!ut.useRotationPoint)
            {
                return;
            }
            var curr_origin = ut.Origin;
            ut.rotationPoint += (ut.Origin - prev_ut.Origin);

            // Only the angle delta is applied. For example, going from 30 to 90 degrees rotates
            // the origin by 60 degrees, not 90.
            float rotationAngle = ut.rotationAngle - prev_ut.rotationAngle;
            var ALL_MRT_ROT_BACKRT = makeRotateAroundPointMatrix(in ut, rotationAngle);

            var origMatrix = Matrix4.CreateIdentity(false);
            origMatrix.SetPosition(curr_origin, true);
            var updatedMatrix = ALL_MRT_ROT_BACKRT * origMatrix;
            ut.Origin = updatedMatrix.GetPosition();
        }

        /// <summary>
        /// Unless called from undo/redo, it first reconciles the rotation point with the previously
        /// stored transform. It then validates, serializes and stores the transform. On success it
        /// updates the CAD's user and cad matrices, and optionally all node transforms and the
        /// project offset.
        /// </summary>
        public ResultInfo SetUnitTransform(EntityID entity, ref vim.UnitTransform unitTransform, in Vector3? rotationPoint, bool fromUndoRedo, bool updateProjectOffset)
        {
            if (!fromUndoRedo)
            {
                var prev_unitTransform = SceneProps.Instance.GetUnitTransform(entity);
                if (rotationPoint != null)
                {
                    // from viz
                    var point_unity = rotationPoint.Value.ToVimVector3d();
                    // Falls back to the unconverted point when the builder, project or bind3D is
                    // not available.
                    var point_viewer = SceneBuilder.Instance?.project?.bind3D?.ConvertViewerToWorld(point_unity) ?? point_unity;

                    // convert viewer point to cad point
                    vim.Vector3d point_cad;
                    if (SceneProps.Instance.GetCadModelMatrix(entity, out var m))
                    {
                        // there is matrix between viz raw and viewer, and between cad and viewer
                        // and there is a matrix between viz raw and cad and it exactly the same
                        // so to optimize we use fact that we already build cad->viewer and we use it
                        // to invert the matrix to build viewer->cad one.
                        point_cad = m.TransformVector(point_viewer);
                    }
                    else
                    {
                        // there is no matrix builded cad->viewer, so just convert point without any matrix, just viz converts
                        point_cad = vim.Vector3d.ConvertToNavis(point_viewer);
                    }

                    // save point in cad format
                    unitTransform.useRotationPoint = true;
                    unitTransform.rotationPoint = point_cad;
                    RotateAroundPoint2(ref unitTransform, prev_unitTransform);
                }
                else
                {
                    // moved with use rotation point
                    unitTransform.rotationPoint += (unitTransform.Origin - prev_unitTransform.Origin);
                    unitTransform.useRotationPoint = false;
                }
            }
            // Undo/redo values skip the rebasing above and are stored as given after validation.
            unitTransform.Validate();

            var entities = new List<EntityID>() { entity };

            // The transform is stored as a Binary attribute value, and InsertOrReplace bumps the
            // user-prop modify counter.
            var updt = vim.UnitTransform.SerializeToBytes(unitTransform);
            var value = new Value(AttribBase.ValueType.Binary, updt);

            var ret_ok = InsertOrReplace(entities, EntityAttributes.EvvirelUnitsAndTrasformAttrib, value);
            if (ret_ok.IsOk)
            {
                if (TryGetFactory(entity) is EntitiesFactoryCad fac)
                {
                    // The user matrix is updated before the cad matrix, both from the same stored
                    // transform.
                    fac.cad.prj_cad.UpdateUserMatrix(unitTransform);
                    fac.cad.prj_cad.UpdateCadMatrix(unitTransform);
                }
                if (updateProjectOffset)
                {
                    UpdateNodesTransfromAndProjectOffset();
                }
            }
            else
            {
                Debug.LogWarning($"error at SetUnitTransform : {ret_ok}");
            }

            return ret_ok;
        }

        /// <summary>
        /// Recomputes node transforms for every CAD, each in its own database transaction. A
        /// failure is logged and the loop moves on to the next CAD. The project offset is
        /// recomputed once all CADs are processed.
        /// </summary>
        private void UpdateNodesTransfromAndProjectOffset()
        {
            foreach (var fac in this.items)
            {
                var dbc = fac.cad.dbc;
                var ret_ok = dbc.try_transaction(delegate (SQLite.SQLiteConnection sqlc)
                {
                    fac.UpdateNodesTransfrom(sqlc);
                    return ResultInfo.Ok;
                });

                if (!ret_ok.IsOk)
                {
                    Debug.LogWarning($"error at UpdateNodesTransfrom : {ret_ok}");
                }
            }
            Instance.UpdateProjectOffset();
        }

        /// <summary>
        /// Forwards the load/unload refresh to every CAD factory in items order.
        /// </summary>
        public void updateAfterLoadUnload()
        {
            foreach (var fac in this.items)
            {
                fac.updateAfterLoadUnload();
            }
        }

        #endregion // ITreeModel implmentation

        #region EntitiesFactory_processing
        /// <summary>
        /// The loaded CAD factories. Children numbers the root's children 1..items.Count.
        /// </summary>
        public List<EntitiesFactoryCad> items = new List<EntitiesFactoryCad>();

        /// <summary>
        /// AddCad does not add to items itself; it returns the result of the factory's Init, which
        /// receives both this model and the builder.
        /// </summary>
        public bool AddCad(Cad cad)
        {
            var fac = new EntitiesFactoryCad();
            return fac.Init(THIS, this, cad);
        }

        /// <summary>
        /// Builds each CAD's transform from its link coordinate system and shifts that CAD's nodes
        /// by the offset. The whole pass is timed through LogStopwatch.
        /// </summary>
        internal void OffsetScenes(Vector3d offset)
        {
            using (Utils.LogStopwatch.New($"TreeModel: apply offset: {offset}"))
            {
                foreach (var fac in this.items)
                {
                    var coord = vim.CoordinateSystem.BuildTransform(fac.cad.prj_cad.link.coordinate_system);
                    fac.OffsetNodes(coord, offset);
                }
            }
        }
        #endregion EntitiesFactory processing

        #region props_interface_override
        readonly SavedHeadsLoadedStorage savedHeadsLoadedStorage = new SavedHeadsLoadedStorage();

        public Dictionary<long, ralveto.Project.Props5.EntityID> mapSceneBindUniqueId2Head = new Dictionary<long, ralveto.Project.Props5.EntityID>();

        /// <summary>
        /// A single shared instance returned when an entity has no factory. Adding to a returned
        /// list would change later empty results.
        /// </summary>
        private List<EntityID> emptyListEntities = new List<EntityID>();

        public Search Search = new Search();
        public DBConnection.UserCancelState userCancelState = new DBConnection.UserCancelState();

        List<VisualOperation> visualOperations = new List<VisualOperation>();
        int visualOperations_linksLoadUnloadCounter = -1;
        Int32 clashesRevision = -1;
        MergeVO mergeVO = new MergeVO { equalsContext = new Search.ConditionEqualsContext() };


        /// <summary>
        /// Enumerated lazily, so it reads items.Count at iteration time. With 3 CADs it yields
        /// factory indexes 1, 2 and 3, each with CadIdInFactory.
        /// </summary>
        IEnumerable<EntityID> Children
        {
            get
            {
                for (int i = 1; i <= items.Count; i++)
                {
                    yield return new EntityID(i, EntitiesFactoryCad.CadIdInFactory);
                }
            }
        }

        /// <summary>
        /// The tree queries below treat the empty ID as the root. Any other ID is routed to its
        /// factory, with an empty, false, zero or Unknown answer when the factory cannot be found.
        /// </summary>
        public IEnumerable<EntityID> GetChildren(EntityID entityID)
        {
            if (entityID.IsEmpty)
            {
                return Children;
            }
            var fac = TryGetFactory(entityID);
            return fac?.EntityChildren(entityID) ?? emptyListEntities;
        }

        public bool HasChildren(EntityID entityID)
        {
            if (entityID.IsEmpty)
            {
                return items.Count > 0;
            }
            var fac = TryGetFactory(entityID);
            return fac?.EntityHasChildren(entityID) ?? false;
        }

        public bool IsParent(EntityID entityParent, EntityID entityChild)
        {
            if (entityParent.IsEmpty)
            {
                // The root counts as a parent of every entity, whatever the child is.
                return true;
            }
            var fac = TryGetFactory(entityParent);
            return fac?.EntityIsParent(entityParent, entityChild) ?? false;
        }

        public int GetCountChildren(EntityID entityID)
        {
            if (entityID.IsEmpty)
            {
                return items.Count;
            }
            var fac = TryGetFactory(entityID);
            return fac?.EntityCountChildren(entityID) ?? 0;
        }

        /// <summary>
        /// Returns "Root" for the empty ID and "Removed" for a valid ID whose factory is gone.
        /// Invalid IDs get unknownName.
        /// </summary>
        public string GetEvvirelName(EntityID entityID, string unknownName = "Unknown")
        {
            if (entityID.IsEmpty)
            {
                return "Root";
            }
            if (entityID.IsValid)
            {
                var fac = TryGetFactory(entityID);
                return fac?.EntityEvvirelName(entityID) ?? "Removed";
            }
            return unknownName;
        }

        /// <summary>
        /// Returns 0 for the root, for invalid IDs and for IDs whose factory cannot be found.
        /// </summary>
        public long GetEvvirelId(EntityID entityID)
        {
            if (!entityID.IsEmpty && entityID.IsValid)
            {
                var fac = TryGetFactory(entityID);
                if (fac != null)
                {
                    return fac.GetEvvirelIdByEntityId(entityID);
                }
            }
            return 0L;
        }

        // for tree nodes items
        public EntityIdNamed GetEntityIdNamed(EntityID entityId)
        {
            return new EntityIdNamed(entityId, GetEvvirelName(entityId));
        }

        public string GetATID(EntityID entityID)
        {
            if (entityID.IsEmpty)
            {
                return string.Empty;
            }
            var fac = TryGetFactory(entityID);
            return fac?.EntityATID(entityID) ?? string.Empty;
        }

        public bool ChildrenEvvirelNameTheSame(EntityID entityId, out string name)
        {
            name = string.Empty;
            if (entityId.IsEmpty)
            {
                return false;
            }
            var fac = TryGetFactory(entityId);
            return fac?.EntityChildrenEvvirelNameTheSame(entityId, out name) ?? false;
        }

        public HierarchyNodeType GetNodeType(EntityID entityID)
        {
            if (entityID.IsEmpty)
            {
                return HierarchyNodeType.Unknown;
            }
            var fac = TryGetFactory(entityID);
            return fac?.EntityNodeType(entityID) ?? HierarchyNodeType.Unknown;
        }

        public bool ChildrenNodeTypeTheSame(EntityID entityID, out HierarchyNodeType nodeType)
        {
            nodeType = HierarchyNodeType.Unknown;
            if (entityID.IsEmpty)
            {
                return false;
            }
            var fac = TryGetFactory(entityID);
            return fac?.EntityChildrenNodeTypeTheSame(entityID, out nodeType) ?? false;
        }

        public bool IsPCloud(EntityID entity)
        {
            var fac = TryGetFactory(entity) as EntitiesFactoryCad;
            if (fac == null) { return false; }
            return fac.IsPCloud(entity);
        }

        public EntityID GetParent(EntityID entityID)
        {
            if (entityID.IsEmpty)
            {
                return EntityID.Empty;
            }
            var fac = TryGetFactory(entityID);
            return fac?.EntityParent(entityID) ?? EntityID.Empty;
        }

        public List<EntityID> GetPath(EntityID entityID)
        {
            var list = new List<EntityID>();
            GetPathNonAlloc(entityID, list);
            return list;
        }

        /// <summary>
        /// The list is cleared first, so the root and entities without a factory yield an empty
        /// path.
        /// </summary>
        public void GetPathNonAlloc(EntityID entityID, List<EntityID> list)
        {
            list.Clear();
            if (!entityID.IsEmpty)
            {
                var fac = TryGetFactory(entityID);
                fac?.EntityPathNonAlloc(entityID, list);
            }
        }

        /// <summary>
        /// Runs a result callback. A null callback is ignored, and an exception from the callback
        /// is logged and swallowed instead of escaping the async void Request methods.
        /// </summary>
        void tryCatchAnswer<T>(Action<T> action, T param)
        {
            if (action == null)
            {
                return;
            }
            try
            {
                action(param);
            }
            catch (Exception e)
            {
                Log.WriteError("tryCatchAnswer", e);
            }
        }

        /// <summary>
        /// A factory may itself be a DBConnection, or a CAD factory whose cad holds the connection.
        /// The root and unknown factories give null.
        /// </summary>
        DBConnection get_dbc(EntityID entityID)
        {
            if (!entityID.IsEmpty)
            {
                var fac = TryGetFactory(entityID);
                if (fac is DBConnection)
                {
                    return fac as DBConnection;
                }
                else if (fac is EntitiesFactoryCad fac_cad)
                {
                    return fac_cad.cad.dbc;
                }
            }
            return null;
        }

        /// <summary>
        /// request_start runs on the calling thread, and the matching request_end runs on the
        /// worker in finally, even after an exception.
        /// </summary>
        public System.Threading.Tasks.Task<TreeModelResultAllProps> GetAllPropsAsync(EntityID entityID, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            request_start(token, timeout_sec);
            return System.Threading.Tasks.Task.Run(delegate ()
            {
                // Defaults to OK with no props. Entities without a database, and lookups that
                // throw, therefore still report OK with an empty list.
                var ret = new TreeModelResultAllProps { Result = TreeModelResult.OK, EntityID = entityID, Props = new List<AttribValue>() };
                try
                {
                    var dbc = get_dbc(entityID);
                    if (dbc != null)
                    {
                        ret.Props = dbc.GetAttribValues(entityID.IdInFactory);
                        // A cancel seen after the read marks the result INTERRUPTED, but the props
                        // already read are still returned.
                        ret.Result = userCancelState.request ? TreeModelResult.INTERRUPTED : TreeModelResult.OK;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteError("GetAllPropsAsync", e);
                }
                finally
                {
                    request_end();
                }
                return ret;
            });
        }

        /// <summary>
        /// Awaits the props lookup and then hands the result to the callback through
        /// tryCatchAnswer.
        /// </summary>
        public async void RequestAllProps(EntityID entityID, Action<TreeModelResultAllProps> answer, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            var ret = await GetAllPropsAsync(entityID, token, timeout_sec);
            tryCatchAnswer(answer, ret);
        }

        /// <summary>
        /// Collects categories from the project's user props and from each CAD database into one
        /// concurrent map. Duplicates are dropped, with the first entry for a key kept.
        /// </summary>
        public async System.Threading.Tasks.Task<TreeModelResultCategories> GetCategoriesAsync(TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            var res_map = new System.Collections.Concurrent.ConcurrentDictionary<long, Search.PropertyCondition.NameType>();

            Action<object> user_work = delegate (object state)
            {
                var proj = state as Project;
                if (proj.UserProps.GetCategories(out var list).IsOk)
                {
                    foreach (var item in list)
                    {
                        // User-prop categories are keyed by a hash of Internal and Value, so two
                        // entries with the same pair count once.
                        var state1 = Hash.Reset();
                        state1.Update(item.Internal);
                        state1.Update(item.Value);
                        var h = (long)state1.Get();
                        // If another task adds the key between ContainsKey and TryAdd, TryAdd
                        // returns false and the entry already in the map is kept.
                        if (!res_map.ContainsKey(h))
                        {
                            res_map.TryAdd(h, item);
                        }
                    }
                }
            };

            Action<object> work = delegate (object state)
            {
                // Each database task writes straight into the shared res_map.
                var dbc = state as DBConnection;
                dbc.GetCategories(res_map);
            };

            request_start(token, timeout_sec);
            return await System.Threading.Tasks.Task.Run(delegate ()
            {
                var ret = new TreeModelResultCategories { Result = TreeModelResult.OK, Categories = new List<Search.PropertyCondition.NameType>() };
                try
                {
                    var todo_list = new List<System.Threading.Tasks.Task>();
                    // One task runs for the project's user props, one for each CAD's main
                    // database, and one for each instance part that has AccessibleProps.
                    todo_list.Add(System.Threading.Tasks.Task.Factory.StartNew(user_work, THIS.project));
                    foreach (var item in this.items)
                    {
                        todo_list.Add(System.Threading.Tasks.Task.Factory.StartNew(work, item.cad.dbc));
                        foreach (var it2 in item.cad.instanceCadParts)
                        {
                            if (it2.AccessibleProps)
                            {
                                todo_list.Add(System.Threading.Tasks.Task.Factory.StartNew(work, it2.dbc));
                            }
                        }
                    }
                    // Any task exception arrives here as an aggregate. It is logged below, and the
                    // result keeps OK with the initial empty list.
                    System.Threading.Tasks.Task.WaitAll(todo_list.ToArray());

                    ret.Result = userCancelState.request ? TreeModelResult.INTERRUPTED : TreeModelResult.OK;
                    ret.Categories = res_map.Values;
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
                finally
                {
                    request_end();
                }
                return ret;
            });
        }

        public async void RequestCategories(Action<TreeModelResultCategories> answer, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            var ret = await GetCategoriesAsync(token, timeout_sec);
            tryCatchAnswer(answer, ret);
        }

        /// <summary>
        /// Works like GetCategoriesAsync but collects the attributes of one category. Entries are
        /// keyed by each attribute's Hash, so the first one seen wins.
        /// </summary>
        public async System.Threading.Tasks.Task<TreeModelResultAttribs> GetAttribsAsync(Search.PropertyCondition.NameType category, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            var res_map = new System.Collections.Concurrent.ConcurrentDictionary<long, AttribBase>();

            Action<object> user_work = delegate (object state)
            {
                var proj = state as Project;
                if (proj.UserProps.GetAttribs(category, out var list).IsOk)
                {
                    foreach (var item in list)
                    {
                        var Hash = item.Hash;
                        if (!res_map.ContainsKey(Hash))
                        {
                            res_map.TryAdd(Hash, item);
                        }
                    }
                }
            };

            Action<object> work = delegate (object state)
            {
                var dbc = state as DBConnection;
                dbc.GetAttribs(category, res_map);
            };

            request_start(token, timeout_sec);
            // Uses the same task fan-out as categories: user props, each CAD database, and
            // accessible instance parts, followed by WaitAll.
            return await System.Threading.Tasks.Task.Run(delegate ()
            {
                var ret = new TreeModelResultAttribs { Result = TreeModelResult.OK, Category = category, Attribs = new List<AttribBase>() };
                try
                {
                    var todo_list = new List<System.Threading.Tasks.Task>();
                    todo_list.Add(System.Threading.Tasks.Task.Factory.StartNew(user_work, THIS.project));
                    foreach (var item in this.items)
                    {
                        todo_list.Add(System.Threading.Tasks.Task.Factory.StartNew(work, item.cad.dbc));
                        foreach (var it2 in item.cad.instanceCadParts)
                        {
                            if (it2.AccessibleProps)
                            {
                                todo_list.Add(System.Threading.Tasks.Task.Factory.StartNew(work, it2.dbc));
                            }
                        }
                    }
                    System.Threading.Tasks.Task.WaitAll(todo_list.ToArray());

                    ret.Result = userCancelState.request ? TreeModelResult.INTERRUPTED : TreeModelResult.OK;
                    ret.Attribs = res_map.Values;
                }
                catch (Exception e)
                {
                    // On failure the result stays OK with the initial empty attribute list.
                    Log.Write(e.ToString());
                }
                finally
                {
                    request_end();
                }
                return ret;
            });
        }

        public async void RequestAttribs(Search.PropertyCondition.NameType category, Action<TreeModelResultAttribs> answer, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            var ret = await GetAttribsAsync(category, token, timeout_sec);
            tryCatchAnswer(answer, ret);
        }

        /// <summary>
        /// Collects attributes whose names contain the substring from user props and every CAD
        /// database. Results are merged by attribute Hash in the same parallel pattern as
        /// GetAttribsAsync.
        /// </summary>
        public async System.Threading.Tasks.Task<TreeModelResultAttribsByNameContains> GetAttribsByNameContainsAsync(string substring, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            var res_map = new System.Collections.Concurrent.ConcurrentDictionary<long, AttribBase>();

            Action<object> user_work = delegate (object state)
            {
                var proj = state as Project;
                if (proj.UserProps.GetAttribsByNameContains(substring, out var list).IsOk)
                {
                    foreach (var item in list)
                    {
                        var Hash = item.Hash;
                        if (!res_map.ContainsKey(Hash))
                        {
                            res_map.TryAdd(Hash, item);
                        }
                    }
                }
            };

            Action<object> work = delegate (object state)
            {
                var dbc = state as DBConnection;
                dbc.GetAttribsByNameContains(substring, res_map);
            };

            request_start(token, timeout_sec);
            return await System.Threading.Tasks.Task.Run(delegate ()
            {
                var ret = new TreeModelResultAttribsByNameContains { Result = TreeModelResult.OK, Substring = substring, Attribs = new List<AttribBase>() };
                try
                {
                    var todo_list = new List<System.Threading.Tasks.Task>();
                    todo_list.Add(System.Threading.Tasks.Task.Factory.StartNew(user_work, THIS.project));
                    foreach (var item in this.items)
                    {
                        todo_list.Add(System.Threading.Tasks.Task.Factory.StartNew(work, item.cad.dbc));
                        foreach (var it2 in item.cad.instanceCadParts)
                        {
                            if (it2.AccessibleProps)
                            {
                                todo_list.Add(System.Threading.Tasks.Task.Factory.StartNew(work, it2.dbc));
                            }
                        }
                    }
                    System.Threading.Tasks.Task.WaitAll(todo_list.ToArray());

                    // A cancel seen after all tasks finish marks the result INTERRUPTED, but
                    // whatever was collected is still returned.
                    ret.Result = userCancelState.request ? TreeModelResult.INTERRUPTED : TreeModelResult.OK;
                    ret.Attribs = res_map.Values;
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
                finally
                {
                    request_end();
                }
                return ret;
            });
        }

        /// <summary>
        /// Awaits the substring search and then passes the result to the callback through
        /// tryCatchAnswer.
        /// </summary>
        public async void RequestAttribsByNameContains(string substring, Action<TreeModelResultAttribsByNameContains> answer, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            var ret = await GetAttribsByNameContainsAsync(substring, token, timeout_sec);
            tryCatchAnswer(answer, ret);
        }
        #endregion // props_interface_override
    }
}
