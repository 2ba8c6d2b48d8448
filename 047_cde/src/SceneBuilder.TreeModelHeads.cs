/*
 * Works on the scene's heads, meaning entities whose factory is an EntitiesFactoryCad, and on the
 * data tied to them. Selection and BCF component data are gathered from every DBConnection in
 * parallel, one task per connection, all writing into one shared, locked or concurrent collection.
 * Most head queries resolve the factory with TryGetFactory and return a neutral default when it is
 * not a CAD factory. Link presets keep serialized head-loaded bytes, plus a cached
 * SavedHeadsLoadedStorage that is rebuilt when the bytes' hash changes. UpdateLevelsAndGrids
 * rebuilds the shared levels and grids on THIS from loaded links, then calls
 * UpdateBindLevelsAndGrids so the factories and the DB scenes manager pick them up.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using amazon.lib;
using vim;
using vim.SearchProto;
using bcf30;
using bcf21;
using ralveto.db;
using Project = ralveto.Project;
using static ralveto.Project.Props5;


public sealed partial class SceneBuilder
{
    private partial class TreeModelScene : SceneBuilder.ITreeModel, SceneBuilder.ISceneProps, SceneBuilder.IHeads, SceneBuilder.ITreeModelSwitchback
    {
        /// <summary>
        /// Fills componetsMap from the selection of every connection that has at least one selected
        /// state, with one task per connection. All tasks write into the same ConcurrentDictionary
        /// at once.
        /// </summary>
        private TreeModelResult FillBCFComponetsBySelection(ConcurrentDictionary<string, bcf30.Component> componetsMap)
        {
            // Each task gets its DBConnection through the state argument of StartNew rather than a
            // captured loop variable.
            Action<object> syncAction = (obj) => {
                var vdb = obj as DBConnection;
                vdb.FillBCFComponetsBySelection(componetsMap);
            };

            List<Task> taskList = new List<Task>();

            // Cancellation is checked before each task is started, so a cancel stops new tasks but
            // does not stop tasks already running.
            foreach (Project.Props5.IEntitiesFactory item in entitiesFactories)
            {
                if (userCancelState.request) {
                    break;
                }

                DBConnection vdb = null ;
                
                // A CAD factory is reached through its cad.dbc connection, and a DBConnection is
                // used as it is. Any other factory type leaves vdb null and is skipped.
                if (item is EntitiesFactoryCad) {
                    vdb = (item as EntitiesFactoryCad).cad.dbc;
                }
                else if (item is DBConnection) {
                    vdb = item as DBConnection;
                }
                // Connections whose cached selected count is zero have nothing to add, so no task
                // is started for them.
                if (vdb != null && vdb.IsSelectedStates.CachedCountSetted > 0)
                {
                    taskList.Add(Task.Factory.StartNew(syncAction, vdb));
                }
            }

            // On cancel the method returns without waiting, so started tasks are not awaited here.
            if (!userCancelState.request) {
                Task.WaitAll(taskList.ToArray());
            }

            // Cancellation is checked again after the wait, so a cancel that arrives while waiting
            // still returns UserCancel even if every task finished.
            if (!userCancelState.request)
            {
                return SceneBuilder.TreeModelResult.OK;
            }

            return SceneBuilder.TreeModelResult.UserCancel;
        }

        /// <summary>
        /// Does the same as FillBCFComponetsBySelection, but for bcf21 components and the
        /// connection's FillBCF21ComponetsBySelection.
        /// </summary>
        private TreeModelResult FillBCF21ComponetsBySelection(ConcurrentDictionary<string, bcf21.Component> componetsMap)
        {
            Action<object> syncAction = (obj) => {
                var vdb = obj as DBConnection;
                vdb.FillBCF21ComponetsBySelection(componetsMap);
            };

            List<Task> taskList = new List<Task>();

            foreach (Project.Props5.IEntitiesFactory item in entitiesFactories)
            {
                if (userCancelState.request) {
                    break;
                }

                DBConnection vdb = null;
                if (item is EntitiesFactoryCad)
                {
                    vdb = (item as EntitiesFactoryCad).cad.dbc;
                }
				else if (item is DBConnection)
				{
					vdb = item as DBConnection;
				}
                                
				if (vdb != null && vdb.IsSelectedStates.CachedCountSetted > 0)
                {
                    taskList.Add(Task.Factory.StartNew(syncAction, vdb));
                }
            }

            if (!userCancelState.request)
            {
                Task.WaitAll(taskList.ToArray());
            }

            if (!userCancelState.request)
            {
                return SceneBuilder.TreeModelResult.OK;
            }

            return SceneBuilder.TreeModelResult.UserCancel;
        }

        /// <summary>
        /// Turns BCF components into a selection by asking every connection for matching entities.
        /// It returns null when the input is too large or nothing matches.
        /// </summary>
        private SceneBuilder.SmartSelection SelectionByBCFComponets(bcf30.Component[] componets, int MAX_IMPORT, string title, string info)
        {
            // For example, 1500 components with MAX_IMPORT 1000 are logged and skipped, while
            // exactly 1000 go through.
            if (componets.Length > MAX_IMPORT)
            {
                amazon.lib.Log.Write(string.Format("ImportVisual BCF to marker:'{0}' {1} big: {2}, skiped", title, info, componets.Length));
                return null;
            }

            var list_entities = new List<ralveto.Project.Props5.EntityID>();

            // Each task appends its matches under a lock, because List is not thread-safe and
            // several connections may finish at the same time.
            Action<object> syncAction = (obj) => {
                var vdb = obj as DBConnection;
                var list = vdb.EntitiesByBCFComponets(componets);
                if (list != null && list.Count > 0)
                {
                    lock (list_entities) {
                        list_entities.AddRange(list);
                    }
                }
            };

            List<Task> taskList = new List<Task>();

            foreach (Project.Props5.IEntitiesFactory item in entitiesFactories)
            {
                if (userCancelState.request) {
                    break;
                }
                
                DBConnection vdb = null;
                if (item is EntitiesFactoryCad)
                {
                    vdb = (item as EntitiesFactoryCad).cad.dbc;
                }
				else if(item is DBConnection)
				{
					vdb = item as DBConnection;
				}

				// Unlike the fill methods, every resolved connection is queried, whatever its
				// selected count.
				if (vdb != null)
				{
					taskList.Add(Task.Factory.StartNew(syncAction, vdb));
				}
			}

            // The wait here does not depend on cancellation. A cancel only stops tasks that have
            // not yet been started.
            Task.WaitAll(taskList.ToArray());

            if (list_entities.Count == 0) {
                return null;
            }

            // Each found id is passed to Select in turn, including any id returned by more than
            // one connection.
            var mSelection = new SceneBuilder.SmartSelectionRW();
            foreach (var id in list_entities)
            {
                mSelection.Select(id);
            }

            return mSelection;
        }

        /// <summary>
        /// Lists renderable objects whose entities are selected in the hierarchy. Only factories
        /// that are themselves DBConnection are scanned here, and CAD factories are not unwrapped.
        /// </summary>
        private List<SceneBuilder.Obj> ObjectsBySelected()
        {
            var lst = new List<SceneBuilder.Obj>();

            Action<object> syncAction = (obj) => {
                var vdb = obj as DBConnection;

                if (userCancelState.request) {
                    return;
                }

                if (vdb.IsSelectedStates.CachedCountSetted == 0) {
                    return;
                }
                // IsAnyParentSelected is set to false only while the hierarchy states are built,
                // then restored. The caller's flag therefore survives the call.
                var IsAnyParentSelected = vdb.IsAnyParentSelected;
                vdb.IsAnyParentSelected = false;
                vdb.MakeSelectedStatesInHierarchy();
                vdb.IsAnyParentSelected = IsAnyParentSelected;

                var states = vdb.IsSelectedStatesInHierarchy;

                var instance = vdb.ownerObject as InstanceCadPartRegular;

                // objectToEntityMap maps an object index i to an entity id. For example, if map[4]
                // is 12 and entity 12 is set, ObjID(instance.index, 4) is added.
                int i = 0;
                int count = vdb.objectToEntityMap.Length;
                while (i < count)
                {
                    int id = vdb.objectToEntityMap[i];
                    if (states.IsSet(id))
                    {
                        var item = new ObjRender(new ObjID(instance.index, i));
                        // Several connections add to lst at once, so adding is locked. The order
                        // of the result follows task timing.
                        lock (lst)
                        {
                            lst.Add(item);
                        }
                    }
                    ++i;
                }
            };

            List<Task> taskList = new List<Task>();

            foreach (Project.Props5.IEntitiesFactory item in entitiesFactories)
            {
                if (userCancelState.request) {
                    break;
                }

                DBConnection vdb = item as DBConnection;
                if (vdb != null)
                {
                    taskList.Add(Task.Factory.StartNew(syncAction, vdb));
                }
            }

            Task.WaitAll(taskList.ToArray());

            return lst;
        }

        /// <summary>
        /// Finds the entities for an element id, trying the head bound to headEvvirelId first and
        /// then every factory.
        /// </summary>
        public List<EntityID> HeadEntityIdByEvvirelId(long headEvvirelId, long elementEvvirelId)
        {
            var results = new List<EntityID>();
            
            // An element id of 0 means nothing to look up and gives an empty list.
            if (elementEvvirelId == 0L) {
                return results;
            }

            var item = new SelectionStorageItemLIIL();
            item.entity_id = elementEvvirelId;

            EntityID headEntityID;

            // The targeted lookup is used only when a head id is given and is bound to a head
            // entity.
            if (headEvvirelId != 0L && mapSceneBindUniqueId2Head.TryGetValue(headEvvirelId, out headEntityID))
            {
                var factory = this.TryGetFactory(headEntityID) as EntitiesFactoryCad;

                item.sceneBindUniqueId = headEvvirelId;
                // This returns early only if the CAD factory reports success and found at least
                // one entity.
                if (factory != null && factory.restoreByUniqueId(item, headEntityID.IdInFactory, results) && results.Count > 0) {
                    return results;
                }
                // The bind id is cleared so the fallback restore over all items is not limited to
                // the head that failed.
                item.sceneBindUniqueId = 0L;
            }

            items.ForEach(t => t.restore(item, results));

            return results;
        }
        
        /// <summary>
        /// Sets a head's alias through its CAD factory. It returns FailItemNotFound for non-head
        /// entities and sends the change notice only when the factory reports success.
        /// </summary>
        public amazon.lib.ResultInfo HeadSetAliasEvvirelName(EntityID entity, string alias)
        {
            var factory = this.TryGetFactory(entity) as EntitiesFactoryCad;
            if (factory == null) {
               return new amazon.lib.ResultInfo(amazon.lib.Result.FailItemNotFound);
            }
          
            var retval = factory.HeadSetAliasEvvirelName(entity, alias);
            if (retval.IsOk)
			{
				SendChangedAliasEvvirelName();
			}

            return retval;
        }

        /// <summary>
        /// Returns the head's origin name, or an empty string when the entity has no CAD factory.
        /// </summary>
        public string HeadOriginEvvirelName(EntityID entity)
        {
            var factory = this.TryGetFactory(entity) as EntitiesFactoryCad;
            if (factory == null) { 
                return string.Empty;
            }
            return factory.HeadOriginEvvirelName(entity);
        }

        /// <summary>
        /// Returns DateTime.MinValue when the entity is not a head, so callers can treat MinValue
        /// as no export date.
        /// </summary>
        public DateTime HeadLastExpotred(EntityID entity)
        {
            var factory = this.TryGetFactory(entity) as EntitiesFactoryCad;
            if (factory == null) {
                return DateTime.MinValue;
            }
            return factory.HeadLastExpotred(entity);
        }
        public string HeadLastExpotredBy(EntityID entity)
        {
            var factory = this.TryGetFactory(entity) as EntitiesFactoryCad;
            if (factory == null) {
				return string.Empty;
			}
            return factory.HeadLastExpotredBy(entity);
        }

        /// <summary>
        /// Returns MinValue and an empty string together when there is no CAD factory.
        /// </summary>
        public (DateTime,string) HeadLastSynced(EntityID entity)
        {
            var factory = this.TryGetFactory(entity) as EntitiesFactoryCad;
            if (factory == null)
            {
                return (DateTime.MinValue, string.Empty);
            }
            return factory.HeadLastSynced(entity);
        }

        /// <summary>
        /// Returns 0 for non-head entities.
        /// </summary>
        public long HeadFilesSize(EntityID entity)
        {
            var factory = this.TryGetFactory(entity) as EntitiesFactoryCad;
            if (factory == null) {
                return 0L;
            }
            return factory.HeadFilesSize(entity);
        }

        /// <summary>
        /// An entity counts as a head exactly when its factory is an EntitiesFactoryCad.
        /// </summary>
        public bool IsHead(EntityID entityId)
        {
            return this.TryGetFactory(entityId) is EntitiesFactoryCad;
        }

        public bool IsTopHead(EntityID entityId)
        {
            var factory = this.TryGetFactory(entityId) as EntitiesFactoryCad;
            return factory != null && factory.IsTopHead(entityId);
        }

        public bool IsLowestHead(EntityID entityId)
        {
            var factory = this.TryGetFactory(entityId) as EntitiesFactoryCad;
            return factory != null && factory.IsLowestHead(entityId);
        }
        
        public bool IsHeadLoaded(EntityID entityId)
        {
            var factory = this.TryGetFactory(entityId) as EntitiesFactoryCad;
            return factory != null && factory.IsHeadLoaded(entityId);
        }
        /// <summary>
        /// Does nothing when the entity has no CAD factory.
        /// </summary>
        public void SetHeadLoaded(EntityID entityId, bool value)
        {
            (this.TryGetFactory(entityId) as EntitiesFactoryCad)?.SetHeadLoaded(entityId, value);
        }

        public bool IsHeadVisible(EntityID entityId)
        {
            var factory = this.TryGetFactory(entityId) as EntitiesFactoryCad;
            return factory != null && factory.IsHeadVisible(entityId);
        }


        /// <summary>
        /// The Saved_ methods read and update savedHeadsLoadedStorage, which holds the stored
        /// head-loaded state, rather than asking the factories for the live state.
        /// </summary>
        public bool Saved_IsAllHeadsLoaded()
		{
			return savedHeadsLoadedStorage.IsAllHeadsLoaded();
		}

		public bool Saved_IsAllChildrenHeadsLoaded(EntityID entityId)
		{
			return savedHeadsLoadedStorage.IsAllChildrenHeadsLoaded(entityId);
		}

		public bool Saved_IsHeadLoaded(EntityID entityId)
		{
			return savedHeadsLoadedStorage.IsHeadLoaded(entityId);
		}

		/// <summary>
		/// Rebuilds the saved state from the heads currently marked selected. The flag is passed on
		/// to control whether it is also written to the project.
		/// </summary>
		public void Saved_UpdateHeadsLoadedFromHeadsIsSelected(bool save_to_project = true)
		{
			savedHeadsLoadedStorage.UpdateHeadsLoadedFromHeadsIsSelected(save_to_project);
		}


		/// <summary>
		/// Delegates to every factory in items.
		/// </summary>
		public void ClearSelectedHeads()
        {
            foreach (var f in this.items)
            {
                f.ClearSelectedHeads();
            }
        }

        public void SetSelectedHeads()
        {
            foreach (var f in this.items)
            {
                f.SetSelectedHeads();
            }
        }

        public void SetIsSelectedHead(EntityID entityId, bool value)
        {
            (this.TryGetFactory(entityId) as EntitiesFactoryCad)?.SetIsSelectedHead(entityId, value);
        }   
        
        public bool GetIsSelectedHead(EntityID entityId)
        {
            var factory = this.TryGetFactory(entityId) as EntitiesFactoryCad;
            return factory != null && factory.GetIsSelectedHead(entityId);
        }

        /// <summary>
        /// Returns true when every factory reports all heads selected, which includes the case
        /// where items is empty.
        /// </summary>
        private bool IsAllHeadsIsSelected()
        {
            foreach (var f in items)
            {
                if (!f.IsAllHeadsIsSelected())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates fresh lists and lets each factory append to them, so entries follow the order of
        /// items.
        /// </summary>
        public void GetUnloadLoadHeads(out List<EntityID> unload, out List<EntityID> load, out List<EntityID> all)
        {
            unload = new List<EntityID>();
            load = new List<EntityID>();
            all = new List<EntityID>();

            foreach (var f in items)
            {
                f.GetUnloadLoadHeads(unload, load, all);
            }
        }

        public bool IsEnableHeadRemove(EntityID entity)
        {
            return (this.TryGetFactory(entity) as EntitiesFactoryCad)?.IsEnableHeadRemove(entity) ?? false;
        }

        /// <summary>
        /// Removal is all-or-nothing. If any entity fails IsEnableHeadRemove, nothing is removed.
        /// entities is enumerated twice, so it must yield the same sequence both times.
        /// </summary>
        public void RemoveHeads(IEnumerable<EntityID> entities)
        {
            foreach (var entity in entities)
            {
                if (!IsEnableHeadRemove(entity))
                {
                    return;
                }
            }
            foreach (var entity in entities)
            {
                var factory = this.TryGetFactory(entity);
                (factory as EntitiesFactoryCad)?.RemoveHead(entity);
            }
        }

        /// <summary>
        /// Builds a preset from the stored head-loaded state. When that state is null the preset
        /// gets no storage bytes. No Cache is set here, and LinkPreset_CheckCache builds it later
        /// from the bytes.
        /// </summary>
        public vim.LinkPreset LinkPreset_CreateFromCurrent(string name)
        {
			var storage = savedHeadsLoadedStorage;
			var linkPreset = new vim.LinkPreset(name);

			if (storage.SavedHeadsLoaded != null)
			{
				linkPreset.storage = SavedHeadsLoaded.SerializeToBytes(storage.SavedHeadsLoaded);
			}

			return linkPreset;
        }

        public vim.LinkPreset LinkPreset_Create(string name)
        {
            var linkPreset = new vim.LinkPreset(name);
            LinkPreset_Update(linkPreset);
            return linkPreset;
        }

        /// <summary>
        /// Builds a new storage from the current head selection without writing to the project,
        /// then stores its bytes and hash. Attaching it as Cache with the matching hash lets
        /// LinkPreset_CheckCache skip deserializing.
        /// </summary>
        public void LinkPreset_Update(vim.LinkPreset linkPreset)
        {
            var storage = new SavedHeadsLoadedStorage();
            storage.UpdateHeadsLoadedFromHeadsIsSelected(false);
            linkPreset.storage = SavedHeadsLoaded.SerializeToBytes(storage.SavedHeadsLoaded);
            storage.storage_hash = vim.Hash.Long(linkPreset.storage);
            linkPreset.Cache = storage;
        }

        /// <summary>
        /// Keeps linkPreset.Cache consistent with linkPreset.storage. No bytes means no cache, and
        /// a hash mismatch means the bytes were replaced, so the cache is rebuilt from them.
        /// </summary>
        private void LinkPreset_CheckCache(vim.LinkPreset linkPreset)
        {
            if (linkPreset.storage == null)
            {
                linkPreset.Cache = null;
                return;
			}

			var storage_hash = vim.Hash.Long(linkPreset.storage);
			if (linkPreset.Cache != null && (linkPreset.Cache as SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage).storage_hash != storage_hash)
			{
				linkPreset.Cache = null;
			}

			if (linkPreset.Cache == null)
            {
                var storage = new SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage();
                storage.Init(SavedHeadsLoaded.Deserialize(linkPreset.storage));
                storage.storage_hash = storage_hash;
                linkPreset.Cache = storage;                
			}
        }

        /// <summary>
        /// Each LinkPreset_ query first refreshes the cache and returns false when there is none,
        /// for example for a preset with no storage.
        /// </summary>
        public bool LinkPreset_IsAllHeadsLoaded(vim.LinkPreset linkPreset)
        {
            LinkPreset_CheckCache(linkPreset);
			return (linkPreset.Cache as SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage)?.IsAllHeadsLoaded() ?? false;
        }

		public bool LinkPreset_IsAllChildrenHeadsLoaded(vim.LinkPreset linkPreset, EntityID entityId)
		{
            LinkPreset_CheckCache(linkPreset);
			return (linkPreset.Cache as SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage)?.IsAllChildrenHeadsLoaded(entityId) ?? false;
		}

		public bool LinkPreset_IsHeadLoaded(vim.LinkPreset linkPreset, EntityID entityId)
		{
			LinkPreset_CheckCache(linkPreset);
			return (linkPreset.Cache as SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage)?.IsHeadLoaded(entityId) ?? false;
		}

        /// <summary>
        /// Returns an empty list rather than null when the preset has no cache.
        /// </summary>
        public List<EntityID> LinkPreset_GetHeadLoaded(vim.LinkPreset linkPreset)
        {
			LinkPreset_CheckCache(linkPreset);
			return (linkPreset.Cache as SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage)?.GetHeadsLoaded() ?? new List<EntityID>();
		}

		/// <summary>
		/// A null preset clears the project's saved head-loaded state. Otherwise the preset's
		/// cached state, which may be null, is set.
		/// </summary>
		public void LinkPreset_SetAsSavedHeadsLoaded(vim.LinkPreset linkPreset)
        {
            if (linkPreset != null) {
                LinkPreset_CheckCache(linkPreset);
                THIS.project.SetSavedHeadsLoaded((linkPreset.Cache as SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage)?.SavedHeadsLoaded);
            }
            else {
                THIS.project.SetSavedHeadsLoaded(null);
            }
        }

        /// <summary>
        /// An empty entity id is rejected before any factory lookup.
        /// </summary>
        internal bool IsLevelGridCollectionPresented(EntityID entityId)
        {
            if (entityId.IsEmpty) {
                return false;
            }

            var factory = this.TryGetFactory(entityId) as EntitiesFactoryCad;
            return factory != null && factory.IsLevelGridCollectionPresented(entityId);
        }

        /// <summary>
        /// Rebuilds THIS levels and grids from scratch, so each collection and its per-link map is
        /// cleared before refilling. Only loaded links that report a level/grid collection
        /// contribute.
        /// </summary>
        internal bool UpdateLevelsAndGrids()
        {
            THIS.levels.Clear();
            THIS.linkToLevelsMap.Clear();

            THIS.grids.Clear();
            THIS.linkToGridsMap.Clear();

            foreach (var linkId in GetAllLinks(true))
            {
                if (IsLevelGridCollectionPresented(linkId))
                {
                    (TryGetFactory(linkId) as EntitiesFactoryCad).FillLevelsAndGrids(linkId, out List<vim.LevelDef> tmplevels, out List<vim.GridDef> tmpgrids);

                    if (tmplevels != null)
                    {
                        // Every level is kept, and the per-link map holds a read-only view of the
                        // same list added to THIS.levels.
                        List<LevelMem> t = new List<SceneBuilder.LevelMem>(tmplevels.Count);
                        foreach (var d in tmplevels)
                        {
                            t.Add(new SceneBuilder.LevelMem(linkId, d));
                        }
                        THIS.levels.AddRange(t);
                        THIS.linkToLevelsMap.Add(linkId, t.AsReadOnly());
                    }
                    if (tmpgrids != null)
                    {
                        List<GridMem> t = new List<SceneBuilder.GridMem>(tmpgrids.Count);
                        foreach (var d in tmpgrids)
                        {
                            // Grids without a name are dropped. For example, grids A, an empty
                            // name and B give two GridMem entries for that link.
                            if (String.IsNullOrEmpty(d.name)) continue;

                            t.Add(new SceneBuilder.GridMem(linkId, d));
                        }
                        THIS.grids.AddRange(t);
                        THIS.linkToGridsMap.Add(linkId, t.AsReadOnly());
                    }

                    // The grid intersection cache is cleared whenever a link contributes, since
                    // the grids it was built from may have changed.
                    THIS.projectGridsIntersectionCache = null;
                }
            }

            // Rebinding runs after the loop so the factories see the complete new levels and
            // grids. The method always returns true.
            UpdateBindLevelsAndGrids();
         
            return true;
        }

        /// <summary>
        /// With no levels and no grids there is nothing to bind, so neither the factories nor the
        /// DB scenes manager are touched.
        /// </summary>
        public void UpdateBindLevelsAndGrids()
        {
            if (THIS.levels.Count == 0 && THIS.grids.Count == 0) {
                return;
            }

            // The foreach casts each item to EntitiesFactoryCad, so an item of another type would
            // throw InvalidCastException.
            foreach (EntitiesFactoryCad factory in items)
            {
                factory.UpdateBindLevelsAndGrids();
            }

            var item = Scene.vimRoot?.DBScenesManager;
            // The manager is reloaded only when the scene root and its manager exist.
            if (item != null)
            {
                item.ReloadProjectData();
            }
        }

        public bool IsLink(EntityID id)
        {
            var factory = this.TryGetFactory(id) as EntitiesFactoryCad;
            return factory != null && factory.IsLink(id);
        }

        public bool IsLinkLoaded(EntityID id)
        {
            var factory = this.TryGetFactory(id) as EntitiesFactoryCad;
            return factory != null && factory.IsLinkLoaded(id);
        }

        /// <summary>
        /// Collects the links of every factory, in items order. The loaded filter is passed on as
        /// it is.
        /// </summary>
        public List<EntityID> GetAllLinks(bool? loaded)
        {
            return items.SelectMany(x => x.GetAllLinks(loaded)).ToList();
        }

        public InstanceCadPart GetInstanceCadPart(EntityID entityId)
        {
            var factory = this.TryGetFactory(entityId) as EntitiesFactoryCad;
            return factory?.GetInstanceCadPart(entityId.IdInFactory);
        }

		/// <summary>
		/// Reads one attribute for each entity, with one query task per entity, and maps each
		/// entity to the text chosen by elementSelector.
		/// </summary>
		private async Task<(ResultInfo retval, Dictionary<EntityID, string> map)> GetAttribMapAsync(string component, List<EntityID> entityIds, AttribBase attrib, bool cached, AttribBase.FlagsEnum flags, Func<TreeModelResultQuickAttribValues.Item, string> elementSelector, bool Internal = false)
		{
            var input_list = new List<Task<TreeModelResultQuickAttribValues>>();

            foreach (var entityId in entityIds)
            {
                input_list.Add(Task.Run(()=> GetQuickAttribValuesAsync(new List<EntityID> { entityId }, new List<AttribBase> { attrib }, cached, flags, Internal: Internal)));
            }


            // WhenAll keeps the input order, so results[i] belongs to entityIds[i].
            var results = await Task.WhenAll<TreeModelResultQuickAttribValues>(input_list);

            Dictionary<EntityID, string> map = new Dictionary<EntityID, string>();
            for (var i = 0; i < entityIds.Count; ++i)
			{
                var r = results[i];
                // Failed queries, empty results and empty selected values are left out. For three
                // ids where the second gives an empty string, the map holds two entries. The outer
                // result is always Ok.
                if (r.Result == TreeModelResult.OK && r.Items != null && r.Items.Count > 0)
				{
                    var item = r.Items[0];
                    var value = elementSelector(item);
					if (!String.IsNullOrEmpty(value))
					{
						map.Add(entityIds[i], value);
					}
				}
            }
            return (ResultInfo.Ok, map);
        }

		/// <summary>
		/// Picks the THIS collections for the spatial type and passes them to
		/// FillRoomOrAreaDataWithImpl. Any type other than Areas or Spaces uses the room
		/// collections.
		/// </summary>
		private Task<ResultInfo> FillRoomOrAreaDataWith(SceneBuilder.TreeModelScene.SpatialType type, List<EntityID> entityIds)
		{
			switch (type)
			{
				case SpatialType.Areas:
					return FillRoomOrAreaDataWithImpl(type, entityIds, THIS.areas, THIS.linkToAreasMap, THIS.levelToAreasMap, THIS.objToEntityAreaMap, THIS.entityToAreaMap);
				case SpatialType.Spaces:
					return FillRoomOrAreaDataWithImpl(type, entityIds, THIS.spaces, THIS.linkToSpacesMap, THIS.levelToSpacesMap, THIS.objToEntitySpaceMap, THIS.entityToSpaceMap);
				case SpatialType.Rooms:
				default:
					return FillRoomOrAreaDataWithImpl(type, entityIds, THIS.rooms, THIS.linkToRoomsMap, THIS.levelToRoomsMap, THIS.objToEntityRoomMap, THIS.entityToRoomMap);
			}			
		}
    }
}
