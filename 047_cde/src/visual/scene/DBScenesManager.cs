/*
 * Keeps a cached view of the scene levels, grids and rooms selected by the visual tab model's
 * linked descriptors, and raises OnWasChanged when that view changes. Subscribe hooks scene and
 * model events, and Unsubscribe removes the same three handlers. A model change rebuilds the cache
 * through ReloadLinkedModels, while alias or link changes first reload project data. One reload
 * can raise OnWasChanged several times: once for each cached value that gets a new reference, then
 * once more at the end.
 */
using project.settings;

namespace visual.scene
{
    public sealed class DBScenesManager
    {
        /// <summary>
        /// Derived only from _originalAppliedLevels by FormOrderedLevelsList: duplicates removed,
        /// highest elevation first.
        /// </summary>
        private System.Collections.ObjectModel.ReadOnlyCollection<SceneBuilder.LevelMem> _orderedAppliedLevels;
        private System.Collections.Generic.IReadOnlyList<SceneBuilder.LevelMem> _originalAppliedLevels;
        private System.Collections.Generic.IReadOnlyList<SceneBuilder.GridMem> _appliedGrids;
        private System.Collections.Generic.IReadOnlyList<SceneBuilder.RoomData> _rooms;
        
        public ralveto.Project.Props5.EntityIdNamed LevelsLinkedModelDescriptor
        {
            get => VisualTabModelImpl.Instance.Level.LinkIdNamed;
            set
            {
                if (LevelsLinkedModelDescriptor.Equals(value))
                {
                    return;
                }
                // Reads the level model, changes its link and assigns the whole model back to the
                // instance, so that assignment is what stores the new link.
                var levelModel = VisualTabModelImpl.Instance.Level;
                levelModel.LinkIdNamed = value;
                VisualTabModelImpl.Instance.Level = levelModel;
            }
        }
        
        public System.Collections.Generic.List<ralveto.Project.Props5.EntityIdNamed> GridsLinkedModelDescriptors
        {
            get => VisualTabModelImpl.Instance.Grids.LinkIdNameds;
            set
            {
                // Only reference equality is checked, so a different list with the same entries is
                // still written back.
                if(ReferenceEquals(GridsLinkedModelDescriptors, value))
                {
                    return;
                }
                var gridModels = VisualTabModelImpl.Instance.Grids;
                gridModels.LinkIdNameds = value;
                VisualTabModelImpl.Instance.Grids = gridModels;
            }
        }
        
        public event System.Action OnWasChanged;

        private void FireOnWasChanged()
        {
            OnWasChanged?.Invoke();
        }
        
        public void Subscribe()
        {
            SceneBuilder.OnChangedAliasEvvirelName += ReloadProjectData;
            Scene3DHelperShared.OnLoadedLinksChanged += ReloadProjectData;
            VisualTabModelImpl.Instance.OnModelWasChanged += ReloadLinkedModels;
        }
        
        public void Unsubscribe()
        {
            VisualTabModelImpl.Instance.OnModelWasChanged -= ReloadLinkedModels;
            Scene3DHelperShared.OnLoadedLinksChanged -= ReloadProjectData;
            SceneBuilder.OnChangedAliasEvvirelName -= ReloadProjectData;
        }

        public void Reset()
        {
            // Clears the caches without raising OnWasChanged; ReloadLinkedModels relies on this
            // and raises the event itself afterwards.
            _rooms = null;
            _appliedGrids = null;
            _originalAppliedLevels = null;
            _orderedAppliedLevels = null;
        }
        
        public void ResetEvents()
        {
            OnWasChanged = null;
        }
        
        public void ReloadLinkedModels()
        {
            Reset();
            // If this check fails, all caches stay null but listeners are still notified.
            if (aux.ProjectHelperShared.IsSceneDescriptionValid 
                && SceneBuilder.Instance != null)
            {
                UpdateLayersAndGrids();
                UpdateRooms();
            }
            FireOnWasChanged();
        }

        public void ReloadProjectData()
        {
            // The model is reloaded first so that the descriptors read during ReloadLinkedModels
            // come from the new project data.
            VisualTabModelImpl.Instance.ReloadProjectData();
            ReloadLinkedModels();
        }
        
        private void UpdateLayersAndGrids()
        {
            // Assigning through the property also rebuilds the ordered list and notifies
            // listeners. After Reset, any non-null result counts as a change.
            AppliedLevels = GetAppliedLevels(LevelsLinkedModelDescriptor);
            AppliedGrids = GetAppliedGrids(GridsLinkedModelDescriptors);
        }

        private void UpdateRooms()
        {
            Rooms = new System.Collections.Generic.List<SceneBuilder.RoomData>(SceneBuilder.Instance.Rooms);
        }
        
        private System.Collections.ObjectModel.ReadOnlyCollection<SceneBuilder.LevelMem> GetAppliedLevels(ralveto.Project.Props5.EntityIdNamed descriptor)
        {
            System.Collections.ObjectModel.ReadOnlyCollection<SceneBuilder.LevelMem> result = null;
            
            // An empty id, or an id missing from LinkToLevelsMap, leaves result null rather than
            // an empty collection.
            var guid = descriptor.EntityId;
            if(!guid.IsEmpty)
            {
                SceneBuilder.Instance.LinkToLevelsMap.TryGetValue(guid, out result);
            }
            
            return result;
        }

        private System.Collections.Generic.List<SceneBuilder.GridMem> GetAppliedGrids(System.Collections.Generic.List<ralveto.Project.Props5.EntityIdNamed> descriptors)
        {
            System.Collections.Generic.List<SceneBuilder.GridMem> result = null;
            // A null or empty descriptor list gives null, as does a list where no id is in
            // LinkToGridsMap. A descriptor listed twice adds its grids twice. For example, two ids
            // mapping to 3 and 2 grids give a list of 5 that starts with capacity 3.
            if(descriptors?.Count > 0)
            {
                foreach(var descriptor in descriptors)
                {
                    if(SceneBuilder.Instance.LinkToGridsMap.TryGetValue(descriptor.EntityId, out var gridMems))
                    {
                        if(result == null)
                        {
                            result = new System.Collections.Generic.List<SceneBuilder.GridMem>(gridMems.Count);
                        }
                        
                        result.AddRange(gridMems);
                    }
                }
            }
            return result;
        }
        
        private sealed class LevelComparer : System.Collections.Generic.IEqualityComparer<SceneBuilder.LevelMem>
        {
            public bool Equals(SceneBuilder.LevelMem x, SceneBuilder.LevelMem y)
            {
                // A null x is never equal to anything, even to another null.
                return x != null && x.SameAs(y);
            }

            public int GetHashCode(SceneBuilder.LevelMem obj)
            {
                // The hash uses only name, so the HashSet can merge two levels only when their
                // names hash alike, even if SameAs would match them.
                return obj.name.GetHashCode();
            }
        }

        public const int InvalidLevelIndex = -1;
        public const int CurrentLevelIndex = -2;

        public System.Collections.ObjectModel.ReadOnlyCollection<SceneBuilder.LevelMem> OrderedAppliedLevels => _orderedAppliedLevels;
        
        public System.Collections.Generic.IReadOnlyList<SceneBuilder.LevelMem> AppliedLevels
        {
            get => _originalAppliedLevels;
            private set
            {
                if (_originalAppliedLevels == value)
                {
                    return;
                }

                _originalAppliedLevels = value;
                // Recomputed only when a new reference arrives, so the ordered list always matches
                // the current original list.
                _orderedAppliedLevels = FormOrderedLevelsList(_originalAppliedLevels);
                FireOnWasChanged();
            }
        }

        public System.Collections.Generic.IReadOnlyList<SceneBuilder.GridMem> AppliedGrids
        {
            get => _appliedGrids;
            private set
            {
                if (_appliedGrids == value)
                {
                    return;
                }

                _appliedGrids = value;
                FireOnWasChanged();
            }
        }

        public System.Collections.Generic.IReadOnlyList<SceneBuilder.RoomData> Rooms
        {
            get => _rooms;
            // Unlike the other cached values, this setter is public, so callers outside the class
            // can replace the rooms and trigger OnWasChanged.
            set
            {
                if (_rooms == value)
                {
                    return;
                }

                _rooms = value;
                FireOnWasChanged();
            }
        }
        
        public static System.Collections.ObjectModel.ReadOnlyCollection<SceneBuilder.LevelMem> FormOrderedLevelsList(System.Collections.Generic.IEnumerable<SceneBuilder.LevelMem> collection)
        {
            if (collection == null)
            {
               return null; 
            }
            
            // The set keeps the first of each group of equal levels and discards the input order.
            var noDuplicates = new System.Collections.Generic.HashSet<SceneBuilder.LevelMem>(collection, new LevelComparer());
            var orderedList = new SceneBuilder.LevelMem[noDuplicates.Count];
            noDuplicates.CopyTo(orderedList);
            // Compares l2 to l1 to sort descending. For example, elevations 0, 3.5 and -2 become
            // 3.5, 0, -2. Array.Sort is not stable, so levels with equal elevation may come out in
            // any order.
            System.Array.Sort(orderedList, (l1, l2) => l2.elevation.CompareTo(l1.elevation));
            // The returned collection wraps the array and does not copy it; only the local array
            // backs it.
            var readOnlyCollection = System.Array.AsReadOnly(orderedList);
            return readOnlyCollection;
        }
    }
}
