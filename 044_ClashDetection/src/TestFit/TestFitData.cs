/*
 * Tracks the per-entity delta transforms of a test-fit edit session and feeds them to rendering
 * and annotations. Selecting entities creates or reuses MovedEntity records, links each to its
 * nearest tracked ancestor and marks it and its descendants active. SplitGroupsBySelection then
 * splits or creates Groups so that exactly the selected entities are in the moving set. Move and
 * rotate calls apply a world-space delta to every member of each moving group, and children follow
 * through the parent chain. RefreshRender recomputes cached matrices and annotations only after
 * some call has flagged a change, so callers must call PrepareSelected, then
 * SplitGroupsBySelection, before moving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using aux;
using static SceneBuilder;
using UnityEngine;
using UnityEngine.Pool;
using Unity.Profiling;
using vim;
using static ralveto.Project.Props5;
using EntityID = ralveto.Project.Props5.EntityID;
using Vector3 = UnityEngine.Vector3;

namespace TestFit
{
    /// <summary>
    /// Holds one MovedEntity per entity ID for the whole session; entities stay tracked after
    /// deselection until removed, reset does not remove them.
    /// </summary>
    public sealed class TestFitData : ITestFitData
    {
        private readonly TestFitAnnotations annotations;


        /// <summary>
        /// Owns every MovedEntity; its keys are the only IDs that GetMatrix, GetTestFitRenderData
        /// and IsExist recognise.
        /// </summary>
        private readonly Dictionary<EntityID, MovedEntity> allEntities = new Dictionary<EntityID, MovedEntity>();

        /// <summary>
        /// Uses default reference equality, which still matches by ID because allEntities hands out
        /// a single MovedEntity per ID.
        /// </summary>
        private readonly HashSet<MovedEntity> selectedEntities = new HashSet<MovedEntity>();

        /// <summary>
        /// Reused result buffer of RemoveEntitiesWithoutTransformation; each call clears and
        /// refills it, so earlier returned lists change.
        /// </summary>
        private readonly List<ResetTestFitArg> removedEntities = new List<ResetTestFitArg>();

        /// <summary>
        /// movingGroups receive Move/Rotate calls and are filled only by SplitGroupsBySelection;
        /// activeGroups are drawn as selected and also include groups of descendants of the
        /// selection.
        /// </summary>
        private readonly HashSet<Group> movingGroups = new HashSet<Group>(), activeGroups = new HashSet<Group>();
        /// <summary>
        /// Every group ever created for annotations and center invalidation; disposed groups linger
        /// here until CleanDisposedGroups prunes them.
        /// </summary>
        private readonly List<Group> allGroups = new List<Group>();
        private bool hasRenderChanges;
        private bool showAnnotations;
        private bool showGroupColors;

        private bool isEnabled;

        public bool HasSelected => selectedEntities.Count > 0;
        public bool HasPreparedEntities => allEntities.Count > 0;
        /// <summary>
        /// Set at the end of SplitGroupsBySelection when exactly one group is active; it drives
        /// gizmo-aligned labels.
        /// </summary>
        Group onlyOneActiveGroup;
        public IReadOnlyCollection<EntityID> MovedEntityIds => allEntities.Keys;

        public TestFitData(TestFitAnnotations annotations)
        {
            this.annotations = annotations;
            hasRenderChanges = false;
        }

        /// <summary>
        /// ClearSelection first empties movingGroups, so nothing moves until SplitGroupsBySelection
        /// runs again.
        /// </summary>
        public void PrepareSelected(IReadOnlyList<EntityID> entities)
        {
            ClearSelection();
            var entitiesCount = entities.Count;
            // Don't resize if not necessary
            if (selectedEntities.Count < entitiesCount) selectedEntities.EnsureCapacity(entitiesCount);
            if (allEntities.Count < entitiesCount) allEntities.EnsureCapacity(entitiesCount);

            for (var i = 0; i < entitiesCount; i++)
            {
                var entityID = entities[i];
                // Reuses the existing record so deltas accumulated in earlier selections are kept
                // when an entity is selected again.
                if (!allEntities.TryGetValue(entityID, out var movedEntity))
                {
                    movedEntity = new MovedEntity(entityID);
                    allEntities.Add(entityID, movedEntity);
                }

                selectedEntities.Add(movedEntity);
                // An entity that already belongs to a group makes that whole group show as
                // selected straight away, before any split.
                if (movedEntity.Group != null)
                {
                    activeGroups.Add(movedEntity.Group);
                }
            }

            // Parent links are recomputed for all tracked entities because the new entities can
            // become ancestors of older ones and change which are active.
            RebuildParents();
            RequestRefreshRender();
        }
        public void MoveSelected(Vector3 delta)
        {
            // A zero delta returns early and leaves hasRenderChanges untouched, avoiding a
            // needless refresh.
            if (delta.sqrMagnitude <= 0) return;
            
            // Move only groups to make it faster
            foreach (var group in movingGroups)
            {
                // Selected entities that are children of selected entities are not in moving
                // groups themselves but still follow, since their total delta multiplies in the
                // parent's.
                group.Move(delta);
            }

            RequestRefreshRender();
        }

        public void RotateSelected(Vector3 delta, in Vector3 pivot)
        {
            if (delta.sqrMagnitude <= 0) return;
            
            // Move only groups to make it faster
            foreach (var group in movingGroups)
            {
                group.Rotate(delta, pivot);
            }

            RequestRefreshRender();
        }

        public void ShowAnnotations(bool show)
        {
            showAnnotations = show;
            RequestRefreshRender();
        }

        public void ShowGroupColors(bool show)
        {
            showGroupColors = show;
            RequestRefreshRender();
        }

        /// <summary>
        /// Heavy work runs once per change batch: many Move calls between two frames cost one
        /// matrix and annotation refresh.
        /// </summary>
        public void RefreshRender(Camera cam)
        {
            if(hasRenderChanges)
            {
                RefreshRenderData();
                RefreshAnnotationsForAllGroups();
                // The flag is cleared only after the refresh, so changes requested during it are
                // dropped with this batch.
                DisableScreenshot.Call();

                hasRenderChanges = false;
            }

            // Annotations are redrawn every call when 3D rendering is on, even with no data
            // change, so they track the camera.
            if(UnityHelpersShared.IsRendering3D)
                annotations.RefreshRender(cam);
        }

        public DeltaEnumerator GetDeltaEnumeratorForSelected()
        {
            return new DeltaEnumerator(this);
        }

        /// <summary>
        /// Only active entities get a fresh cached matrix; inactive ones keep whatever was cached
        /// last, which is what GetTestFitRenderData returns for them.
        /// </summary>
        void RefreshRenderData()
        {
            foreach (var entity in allEntities.Values)
            {
                if (entity.IsActive)
                    entity.RefreshCachedMatrix();
            }
        }

        void RefreshAnnotationsForAllGroups()
        {
            // With group colors off, annotations fall back to axis colors.
            annotations.AlwaysUseAxisColor = !showGroupColors;
            annotations.MoveActiveLabelToGizmo = onlyOneActiveGroup != null;

            foreach (var group in allGroups)
            {
                if (group.IsDisposed) continue;

                if (isEnabled && showAnnotations)
                {
                    // A group also counts as selected when all of its members are active through a
                    // selected ancestor, even if it is not in activeGroups.
                    var isSelected = activeGroups.Contains(group) || group.HasEveryEntityIsActive();
                    group.ShowAnnotation(isSelected);
                }
                else
                {
                    group.HideAnnotation();
                }
            }
        }

        /// <summary>
        /// For each tracked entity the tree path is walked from its end backwards, skipping the
        /// entity itself; the first ID that is also tracked becomes closestParent, so untracked
        /// ancestors in between are skipped. Activity is then selection or a selected ancestor.
        /// </summary>
        void RebuildParents()
        {
            using (new ProfilerMarker("TestFitData.RebuildParents").Auto())
            {
                // Pooled list is refilled for every entity and returned to the pool when the using
                // scope ends.
                using var pooled = CollectionPool<List<EntityID>, EntityID>.Get(out var foundEntities);
                var treeModel = SceneBuilder.Instance.TreeModel;
                
                foreach (var movedEntity in allEntities.Values)
                {
                    treeModel.GetPathNonAlloc(movedEntity.EntityID, foundEntities);
                    MovedEntity closestParent = null;

                    for (var i = foundEntities.Count - 1; i >= 0; i--)
                    {
                        var parent = foundEntities[i];
                        if (movedEntity.EntityID.Equals(parent)) continue;
                        
                        if (allEntities.TryGetValue(parent, out var parentMovedEntity))
                        {
                            closestParent = parentMovedEntity;
                            break;
                        }
                    }
                    movedEntity.SetParent(closestParent);
                    // Depends on parents set earlier in this loop or in a previous rebuild; links
                    // can lag by one entity within this pass when the chain is visited child
                    // first.
                    movedEntity.IsActive = selectedEntities.Contains(movedEntity) || movedEntity.HasAnyParentIn(selectedEntities);
                }
                
                RequestRefreshRender();
            }
        }

        /// <summary>
        /// Rebuilds movingGroups so they hold exactly the selected entities: ungrouped selected
        /// entities form one new group, and partly selected groups give up their selected members
        /// to a new group. Then groups of descendants of the selection are split by parent and
        /// marked active.
        /// </summary>
        public void SplitGroupsBySelection()
        {
            using (new ProfilerMarker("TestFitData.SplitGroups").Auto())
            {
                movingGroups.Clear();
                // Pooled set using the ID comparer; it becomes the new group's member set or goes
                // back to the pool.
                var newEntitiesSet = Group.GetEntitySet();

                foreach (var selectedEntity in selectedEntities)
                {
                    if (selectedEntity.Group != null)
                    {
                        movingGroups.Add(selectedEntity.Group);
                    }
                    else
                    {
                        newEntitiesSet.Add(selectedEntity);
                    }
                }

                using var _ = CollectionPool<List<Group>, Group>.Get(out var newGroups);
                if (newEntitiesSet.Count > 0)
                {
                    // Group.Create attaches each entity, which detaches it from any earlier group.
                    newGroups.Add(Group.Create(newEntitiesSet, this.annotations));
                }
                else
                {
                    Group.ReleaseEntitySet(newEntitiesSet);
                }

                using var groupsToRemove = CollectionPool<List<Group>, Group>.Get(out var forRemove);
                foreach (var group in movingGroups)
                {
                    // A fully selected group stays as is; a partly selected one keeps its
                    // unselected members while the selected ones move to newGroup, so the old
                    // group must leave movingGroups.
                    if (group.TryCreateGroupIfPartIsSelected(this.selectedEntities, this.annotations, out var newGroup))
                    {
                        newGroups.Add(newGroup);
                        forRemove.Add(group);
                    }
                }
                // Union before except keeps the order correct; the old partial groups are dropped
                // and the split-off groups take their place.
                movingGroups.UnionWith(newGroups);
                movingGroups.ExceptWith(forRemove);

                activeGroups.Clear();
                activeGroups.UnionWith(movingGroups);
                foreach (var entity in allEntities.Values)
                {
                    var hasActiveGroup = activeGroups.Contains(entity.Group);
                    var hasActiveParent = entity.HasAnyParentIn(selectedEntities);
                    // Only descendants of the selection whose group is not already moving are
                    // handled, so their group is shown as active without being moved directly.
                    if(hasActiveGroup == false && hasActiveParent && entity.Group != null)
                    {
                        // Members sharing this entity's parent are split off; for example a group
                        // of three where two share the parent leaves one in the old group and two
                        // in a new active group.
                        if (entity.Group.TryCreateGroupIfDifferentParent(entity, annotations, out var newEntityGroup))
                        {
                            newGroups.Add(newEntityGroup);
                            activeGroups.Add(newEntityGroup);
                        }
                        else
                        {
                            activeGroups.Add(entity.Group);
                        }
                    }
                }
                
                CleanDisposedGroups();
                // Disposed groups are pruned first, then new ones appended, so allGroups holds
                // only live groups after this call.
                allGroups.AddRange(newGroups);
                onlyOneActiveGroup = activeGroups.Count == 1 ? activeGroups.First() : null;
                RequestRefreshRender();
            }
        }


        /// <summary>
        /// Only sets a flag; actual work happens in the next RefreshRender. recalculateGroups also
        /// makes every group recompute its original center lazily on next use.
        /// </summary>
        public void RequestRefreshRender(bool recalculateGroups = false)
        {
            if (recalculateGroups)
            {
                foreach (var group in allGroups)
                {
                    group.MarkCenterDirty();
                }
            }
            
            hasRenderChanges = true;
        }

        /// <summary>
        /// Each listed ID found in allEntities goes back to identity and leaves its group; it stays
        /// tracked. An ID listed twice is reset and counted twice.
        /// </summary>
        public void ResetEntities(IReadOnlyList<EntityID> entities, out bool everyMovedEntitiesAreReset)
        {
            var nonPreparedEntitiesCount = 0;
            for (int i = 0, l = entities.Count; i < l; i++)
            {
                var entity = entities[i];
                if(allEntities.TryGetValue(entity, out var movedEntity))
                {
                    movedEntity.Reset();
                    nonPreparedEntitiesCount++;
                }
                else
                {
                    // Unknown IDs are logged and skipped, they do not stop the loop.
                    Debug.LogError($"Cannot reset Entity {entity} due it's not moved");
                }
            }

            // True when the number of successful resets equals the number of tracked entities.
            everyMovedEntitiesAreReset = nonPreparedEntitiesCount == allEntities.Count;
            CleanDisposedGroups();
            RequestRefreshRender();
        }

        /// <summary>
        /// Untracks every entity whose local delta is within 0.0001 of identity, for example one
        /// moved and moved back, and returns for each its ID and, if it had a tracked parent, that
        /// parent's ID.
        /// </summary>
        public IReadOnlyList<ResetTestFitArg> RemoveEntitiesWithoutTransformation()
        {
            var entitiesToRemove = Group.GetEntitySet();

            foreach (var entity in allEntities.Values)
            {
                if (entity.HasNoTransformations)
                {
                    entitiesToRemove.Add(entity);
                }
            }

            removedEntities.Clear();
            // Reserves room before the loop so the reused list grows at most once.
            TypeHelperShared.EnsureCapacity(removedEntities, entitiesToRemove.Count);
            foreach (var entity in entitiesToRemove)
            {
                var arg = new ResetTestFitArg()
                {
                    exist = entity.EntityID
                };
                if (entity.TryGetParent(out var parent))
                {
                    arg.target = parent.EntityID;
                }
                removedEntities.Add(arg);
                allEntities.Remove(entity.EntityID);
                selectedEntities.Remove(entity);
                // Dispose resets the entity, which removes it from its group and may dispose that
                // group; CleanDisposedGroups then drops such groups.
                entity.Dispose();
            }

            Group.ReleaseEntitySet(entitiesToRemove);
            CleanDisposedGroups();
            return removedEntities;
        }

        public void SetEnabled(bool isEnabled)
        {
            this.isEnabled = isEnabled;
            RequestRefreshRender();
        }

        /// <summary>
        /// Deactivates every tracked entity but keeps their deltas and groups; only the selection
        /// and the group sets are emptied.
        /// </summary>
        public void ClearSelection()
        {
            foreach (var entity in allEntities.Values)
            {
                entity.IsActive = false;
            }

            selectedEntities.Clear();
            movingGroups.Clear();
            activeGroups.Clear();
            CleanDisposedGroups();
            RequestRefreshRender();
        }

        /// <summary>
        /// Disposing every entity detaches it from its group, so groups empty and dispose
        /// themselves before annotations are cleared; Group.Clear restarts the color sequence.
        /// </summary>
        public void ClearAll()
        {
            foreach (var mover in allEntities.Values)
            {
                mover.Dispose();
            }

            annotations.Clear();
            allEntities.Clear();
            ClearSelection();
            Group.Clear();
        }

        /// <summary>
        /// Computes the total delta fresh through the parent chain instead of using the cached one.
        /// </summary>
        public bool GetMatrix(EntityID entity, out Matrix4x4 matrix)
        {
            if (allEntities.TryGetValue(entity, out var movedEntity))
            {
                matrix = movedEntity.GetTotalDeltaMatrix();
                return true;
            }

            matrix = default;
            return false;
        }

        // ReSharper disable InconsistentNaming
        public bool GetTestFitRenderData(EntityID entity, int visible_color, out Matrix4x4 matrix, out int transformed_visible_color)
        {
            // Untracked entities return false with the input color unchanged and a default matrix.
            transformed_visible_color = visible_color;
            matrix = default;

            if (allEntities.TryGetValue(entity, out var movedEntity) == false)
            {
                return false;
            }

            if (movedEntity.IsActive)
            {
                // Active entities keep a clash color and otherwise get a fixed color value,
                // overriding group colors.
                transformed_visible_color = VisibleColor.Clash(visible_color) ? visible_color : 144;
            }
            else if (showGroupColors && VisibleColor.Selected(visible_color) == false)
            {
                if(movedEntity.GroupColor is { } groupColor)
                    VisibleColor.ReplaceColor(ref transformed_visible_color, ref groupColor);
            }

            // Sets the 64 bit on every color returned for a tracked entity, whichever branch ran.
            transformed_visible_color = transformed_visible_color | 64;

            // Cached matrix is only as fresh as the last RefreshRender for active entities.
            matrix = movedEntity.CachedTotalDeltaMatrix;
            return true;
        }

        public bool IsExist(ralveto.Project.Props5.EntityID entity)
        {
            return allEntities.ContainsKey(entity);
        }

        public void AlignAnnotationToGizmo(in Vector3 position)
        {
            // Does nothing unless exactly one group was active after the last
            // SplitGroupsBySelection.
            onlyOneActiveGroup?.AlignAnnotationToGizmo(in position);
        }

        /// <summary>
        /// Succeeds only for an entity that is tracked, currently selected, and has a moved AABB in
        /// the tree model.
        /// </summary>
        public bool TryGetCenterAndDeltaFromSelected(EntityID entityID, out Vector3 center, out Matrix4x4 totalDelta)
        {
            if (allEntities.TryGetValue(entityID, out var movedEntity) && selectedEntities.Contains(movedEntity)
                && TryGetAABBCenterFor(movedEntity, true, out center))
            {
                totalDelta = movedEntity.GetTotalDeltaMatrix();
                return true;
            }

            center = default;
            totalDelta = default;
            return false;
        }

        /// <summary>
        /// Center of the combined moved AABB of all selected entities, or null when the tree model
        /// cannot give one.
        /// </summary>
        public Vector3? GetCenterOfSelected()
        {
            if (TryGetAABBCenterFor(selectedEntities, true, out var result))
                return result;
            
            return null;
        }

        void CleanDisposedGroups()
        {
            allGroups.RemoveAll(x => x.IsDisposed);
        }
        
        /// <summary>
        /// One tracked entity: its delta relative to its nearest tracked ancestor, its group, and
        /// whether it is shown as active.
        /// </summary>
        private sealed class MovedEntity : IDisposable
        {
            public readonly EntityID EntityID;
            
            public bool IsActive;
            /// <summary>
            /// Delta relative to the parent's total delta; with no parent it is the world-space
            /// delta itself.
            /// </summary>
            public Matrix4x4 LocalDeltaMatrix;
            /// <summary>
            /// Snapshot of GetTotalDeltaMatrix, refreshed by RefreshCachedMatrix; render code reads
            /// this instead of walking the chain.
            /// </summary>
            public Matrix4x4 CachedTotalDeltaMatrix;
            public bool HasNoTransformations => IsCloseToIdentity(ref LocalDeltaMatrix);

            public Group Group { get; private set; }

            public Color32? GroupColor => Group?.Color;
            
            MovedEntity closestParent;

            public MovedEntity(EntityID entityID)
            {
                EntityID = entityID;
                // A new entity starts at identity with no group.
                Reset();
            }
            
            public void Reset()
            {
                LocalDeltaMatrix = Matrix4x4.identity;
                AttachToGroup(null);
            }

            /// <summary>
            /// Leaving the old group first keeps each entity in at most one group's member set; the
            /// old group may dispose itself if it becomes empty.
            /// </summary>
            public void AttachToGroup(Group group)
            {
                Group?.Remove(this);
                Group = group;
            }

            public void SetParent(MovedEntity parent)
            {
                // Self-parenting is refused, which keeps the parent-walks below from looping on
                // itself.
                if (MovedEntityComparer.Instance.Equals(this, parent))
                {
                    Debug.LogError($"Entity {SceneBuilder.Instance.TreeModel.GetEvvirelName(EntityID, "Unknown")} cannot be self parent");
                    return;
                }

                closestParent = parent;
            }

            public bool TryGetParent(out MovedEntity parent)
            {
                if (closestParent != null)
                {
                    parent = closestParent;
                    return true;
                }

                parent = null;
                return false;
            }

            public bool HasSameParent(MovedEntity other)
            {
                // Compares parents by ID; two entities without a parent also count as having the
                // same parent.
                return MovedEntityComparer.Instance.Equals(closestParent, other.closestParent);
            }
            
            /// <summary>
            /// Walks up closestParent links and stops at the first ancestor found in the set, or at
            /// the root.
            /// </summary>
            public bool HasAnyParentIn(HashSet<MovedEntity> set)
            {
                var cachedEntity = this;
                while (cachedEntity.TryGetParent(out var parent))
                {
                    if (set.Contains(parent))
                    {
                        return true;
                    }

                    cachedEntity = parent;
                }

                return false;
            }

            /// <summary>
            /// A world-space delta M is turned into local space as P⁻¹·M·P with P the parent's
            /// total delta; the new total P·(P⁻¹·M·P·L) equals M·P·L, so the entity moves by M in
            /// world space after its old total transform.
            /// </summary>
            public void UpdateLocalDeltaMatrix(in Matrix4x4 newMatrix)
            {
                if (TryGetParent(out var parent))
                {
                    var parentDeltaMatrix = parent.GetTotalDeltaMatrix();
                    var result = parentDeltaMatrix.inverse * newMatrix * parentDeltaMatrix;
                
                    LocalDeltaMatrix = result * LocalDeltaMatrix;
                }
                else
                {
                    LocalDeltaMatrix = newMatrix * LocalDeltaMatrix;
                }
            }

            /// <summary>
            /// Recursively multiplies parent totals on the left; for parent T(1,0,0) and local
            /// T(0,2,0) the total is T(1,2,0).
            /// </summary>
            public Matrix4x4 GetTotalDeltaMatrix()
            {
                if (TryGetParent(out var parent))
                    return parent.GetTotalDeltaMatrix() * LocalDeltaMatrix;
                
                return LocalDeltaMatrix;
            }

            public void RefreshCachedMatrix()
            {
                CachedTotalDeltaMatrix = GetTotalDeltaMatrix();
            }

            public void Dispose()
            {
                Reset();
            }
        }

        /// <summary>
        /// A set of entities moved together with one annotation and color; it counts as disposed
        /// once its set is empty and released back to the pool.
        /// </summary>
        private sealed class Group
        {
            private static int lastColorIndex;
            /// <summary>
            /// Pooled sets compare entities by ID and are cleared on release, so a set from
            /// GetEntitySet starts empty.
            /// </summary>
            private static readonly UnityEngine.Pool.ObjectPool<HashSet<MovedEntity>> SetPool = new UnityEngine.Pool.ObjectPool<HashSet<MovedEntity>>(
                () => new HashSet<MovedEntity>(MovedEntityComparer.Instance), null, set => set.Clear());
            
            /// <summary>
            /// Returns whichever member the set enumerates first; its total delta stands for the
            /// whole group in annotations.
            /// </summary>
            public MovedEntity FirstEntity
            {
                get
                {
                    foreach (var firstEntity in entities)
                        return firstEntity;

                    return null;
                }
            }

            public readonly Color32 Color;
            
            HashSet<MovedEntity> entities;

            TestFitAnnotations.Annotation annotation;
            Vector3 annotationOffset;
            
            bool needRecalculateCenter = false;
            Vector3 originalCenter;

            /// <summary>
            /// Lazy: recomputed from the unmoved AABB of the members only after MarkCenterDirty,
            /// otherwise the stored value is returned.
            /// </summary>
            public Vector3 OriginalCenter
            {
                get
                {
                    if (needRecalculateCenter)
                    {
                        originalCenter = CalculateOriginalCenter();
                        needRecalculateCenter = false;
                    }

                    return originalCenter;
                }
            }

            public bool IsDisposed => entities == null;

            static readonly Color32[] PredefinedColors =
            {
                ColorsDef.ConvertToColor(ColorTypeEnum.Red),
                ColorsDef.ConvertToColor(ColorTypeEnum.Orange),
                ColorsDef.ConvertToColor(ColorTypeEnum.Green),
                ColorsDef.ConvertToColor(ColorTypeEnum.Blue),
                ColorsDef.warningYellow,
                ColorsDef.ConvertToColor(ColorTypeEnum.Yellow),
                ColorsDef.ConvertToColor(ColorTypeEnum.Purple),
                ColorsDef.ConvertToColor(ColorTypeEnum.Pink),
                ColorsDef.ConvertToColor(ColorTypeEnum.LightBlue)
            };

            private Group(HashSet<MovedEntity> entities, Color32 color, TestFitAnnotations.Annotation annotation)
            {
                this.entities = entities;
                this.annotation = annotation;
                Color = color;
                MarkCenterDirty();
            }
            
            /// <summary>
            /// Stores the gap between the gizmo and the moved center in the group's untransformed
            /// space; with a pure translation the gap is unchanged, since MultiplyVector ignores
            /// translation.
            /// </summary>
            public void AlignAnnotationToGizmo(in Vector3 gizmoPosition)
            {
                if (IsDisposed) return;
                
                var matrix = FirstEntity.GetTotalDeltaMatrix();
                var difference = gizmoPosition - matrix.MultiplyPoint(OriginalCenter);
                
                annotationOffset = matrix.inverse.MultiplyVector(difference);
            }
            
            public void ShowAnnotation(bool isSelected)
            {
                // Groups whose representative entity has not moved hide their label.
                if (IsDisposed || FirstEntity.HasNoTransformations)
                {
                    annotation.IsVisible = false;
                    return;
                }

                var totalDeltaMatrix = FirstEntity.GetTotalDeltaMatrix();
                annotation.IsVisible = true;
                // The stored offset is mapped back through the current delta so the label keeps
                // its place next to the gizmo after further rotation.
                annotation.Show(OriginalCenter, totalDeltaMatrix.MultiplyVector(annotationOffset),
                    totalDeltaMatrix, Color, isSelected);
            }
            
            public void HideAnnotation()
            {
                annotation.IsVisible = false;
            }

            /// <summary>
            /// Any alignment offset is dropped, and the cached center is invalidated because the
            /// member set changed.
            /// </summary>
            public void Remove(MovedEntity entity)
            {
                annotationOffset = Vector3.zero;
                entities.Remove(entity);
                DisposeIfEmpty();
                MarkCenterDirty();
            }

            public bool TryCreateGroupIfPartIsSelected(HashSet<MovedEntity> selected, TestFitAnnotations annotations,
                out Group group)
            {
                // If all entities inside current group are selected it's mean that no need to create a new group
                if (entities.IsSubsetOf(selected))
                {
                    group = default;
                    return false;
                }

                // Selected members are copied into a new pooled set before this group's own set is
                // reduced.
                var entitiesInFuture = GetEntitySet();
                entitiesInFuture.UnionWith(entities);
                entitiesInFuture.IntersectWith(selected);

                if (entitiesInFuture.Count < 1)
                {
                    group = default;
                    return false;
                }

                // This group keeps only unselected members; the non-subset check above guarantees
                // at least one remains.
                entities.ExceptWith(selected);
                DisposeIfEmpty();

                group = Create(entitiesInFuture, annotations);
                return true;
            }

            /// <summary>
            /// Splits off the members that share referenceEntity's parent when they are only part
            /// of the group; Create reattaches them, which removes them from this group.
            /// </summary>
            public bool TryCreateGroupIfDifferentParent(MovedEntity referenceEntity, TestFitAnnotations annotations, out Group newGroup)
            {
                var entitiesInFuture = GetEntitySet();
                // Capacity matches the whole group because at most every member can be copied.
                entitiesInFuture.EnsureCapacity(entities.Count);
                foreach (var entity in entities)
                {
                    if (referenceEntity.HasSameParent(entity))
                    {
                        entitiesInFuture.Add(entity);
                    }
                }

                if (entitiesInFuture.Count < entities.Count)
                {
                    newGroup = Create(entitiesInFuture, annotations);
                    return true;
                }

                // Everyone shares the parent, so no split is needed and the unused set returns to
                // the pool.
                ReleaseEntitySet(entitiesInFuture);
                newGroup = default;
                return false;
            }
            
            public void Move(in Vector3 delta)
            {
                // The same world-space translation goes to every member; UpdateLocalDeltaMatrix
                // converts it per parent.
                var deltaMatrix = Matrix4x4.Translate(delta);
                foreach (var entity in entities)
                {
                    entity.UpdateLocalDeltaMatrix(deltaMatrix);
                }
            }

            public void Rotate(in Vector3 delta, in Vector3 pivot)
            {
                var deltaMatrix = Matrix4x4.Rotate(Quaternion.Euler(delta));
                var pivotMatrix = Matrix4x4.Translate(pivot);
                // Moving the pivot to the origin, rotating, and moving back rotates about the
                // pivot; a point at the pivot stays fixed.
                var totalDeltaMatrix = pivotMatrix * deltaMatrix * pivotMatrix.inverse;
                foreach (var entity in entities)
                {
                    entity.UpdateLocalDeltaMatrix(totalDeltaMatrix);
                }
            }

            public bool HasEveryEntityIsActive()
            {
                foreach (var entity in entities)
                {
                    if (entity.IsActive == false) return false;
                }

                return true;
            }

            public void MarkCenterDirty()
            {
                needRecalculateCenter = true;
            }
            
            Vector3 CalculateOriginalCenter()
            {
                if (IsDisposed || TryGetAABBCenterFor(entities, false, out var originalCenter) == false)
                {
                    return Vector3.zero;
                }

                return originalCenter;
            }

            /// <summary>
            /// Releases the set, hands the annotation back, and nulls both, which is what
            /// IsDisposed checks.
            /// </summary>
            void DisposeIfEmpty()
            {
                if (entities.Count > 0) return;
                
                ReleaseEntitySet(entities);
                
                annotation.ReturnToParent();

                annotation = null;
                entities = null;
            }

            [System.Diagnostics.Conditional("DEBUG")]
            void CheckNotDisposed()
            {
                if (IsDisposed)
                {
                    Debug.LogError("You're trying to work with disposed Group");
                }
            }

            /// <summary>
            /// The group takes ownership of the given set; each entity leaves its previous group
            /// and joins this one.
            /// </summary>
            public static Group Create(HashSet<MovedEntity> entities, TestFitAnnotations annotations)
            {
                var color = GetNewColor();
                var result = new Group(entities, color, annotations.GetAnnotation());

                foreach (var entity in result.entities)
                {
                    entity.AttachToGroup(result);
                }

                return result;
            }

            public static void Clear()
            {
                lastColorIndex = 0;
            }

            /// <summary>
            /// The first nine groups use the predefined palette in order; later indexes, or a
            /// negative index after the counter wraps, use a generated color.
            /// </summary>
            static Color32 GetNewColor()
            {
                var colorIndex = lastColorIndex++;
                if (colorIndex >= 0 && colorIndex < PredefinedColors.Length)
                    return PredefinedColors[colorIndex];

                return ClashHelperShared.GenerateRandomNotGreyColor(colorIndex);
            }

            public static HashSet<MovedEntity> GetEntitySet()
            {
                return SetPool.Get();
            }
            
            public static void ReleaseEntitySet(HashSet<MovedEntity> set)
            {
                if (set != null) SetPool.Release(set);
            }
        }

        /// <summary>
        /// Struct enumerator over the selected entities; call MoveNext before reading any current
        /// value, and do not change the selection while it is in use.
        /// </summary>
        public struct DeltaEnumerator : IDisposable
        {
            HashSet<MovedEntity>.Enumerator internalEnumerator;
            MovedEntity InternalCurrent => internalEnumerator.Current;

            /// <summary>
            /// Entities without a group report the zero vector as their center.
            /// </summary>
            public Vector3 CurrentEntityGroupCenter => InternalCurrent.Group?.OriginalCenter ?? Vector3.zero;
            public Matrix4x4 CurrentEntityLocalDelta => InternalCurrent.LocalDeltaMatrix;
            public Matrix4x4 CurrentEntityTotalDelta => InternalCurrent.GetTotalDeltaMatrix();
            
            public DeltaEnumerator(TestFitData data)
            {
                internalEnumerator = data.selectedEntities.GetEnumerator();
            }

            public void UpdateLocalDeltaForCurrentEntity(in Matrix4x4 matrix)
            {
                InternalCurrent.UpdateLocalDeltaMatrix(matrix);
            }

            public bool MoveNext()
            {
                return internalEnumerator.MoveNext();
            }

            public void Dispose()
            {
                internalEnumerator.Dispose();
            }
        }

        /// <summary>
        /// Equality and hashing by EntityID, so pooled group sets treat two records with the same
        /// ID as one.
        /// </summary>
        sealed class MovedEntityComparer : IEqualityComparer<MovedEntity>
        {
            public static readonly MovedEntityComparer Instance = new MovedEntityComparer();

            public bool Equals(MovedEntity x, MovedEntity y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;

                return x.EntityID.Equals(y.EntityID);
            }

            public int GetHashCode(MovedEntity obj)
            {
                return obj.EntityID.GetHashCode();
            }
        }
            
        /// <summary>
        /// Checks each column's length against 1, then every element against identity within
        /// epsilon; for a translation of (0.5,0,0) column 3 has length about 1.118 and fails at the
        /// first check.
        /// </summary>
        public static bool IsCloseToIdentity(ref Matrix4x4 matrix, float epsilon = 0.0001f)
        {
            // Identity columns have unit magnitude; compare current columns.
            var I = Matrix4x4.identity;
            for (int c = 0; c < 4; ++c)
            {
                float mag = I.GetColumn(c).magnitude; // should be 1
                if (Mathf.Abs(matrix.GetColumn(c).magnitude - mag) > epsilon) // just check equal magnitude
                    return false;
            }

            // Then verify componentwise deltas
            for (int r = 0; r < 4; ++r)
            for (int c = 0; c < 4; ++c)
            {
                if (Mathf.Abs(matrix[r, c] - I[r, c]) > epsilon)
                    return false;
            }

            return true;
        }
        
        /// <summary>
        /// Center is the midpoint of the tree model's AABB for all given IDs; min (0,0,0) and max
        /// (2,4,6) give (1,2,3). The moved flag is passed through to choose the transformed or
        /// original bounds.
        /// </summary>
        static bool TryGetAABBCenterFor(HashSet<MovedEntity> entities, bool moved, out Vector3 center)
        {
            using var _ = CollectionPool<List<EntityID>, EntityID>.Get(out var entityIDs);
            Vector3 min = default, max = default;
            TypeHelperShared.EnsureCapacity(entityIDs, entities.Count);
            foreach (var entity in entities)
                entityIDs.Add(entity.EntityID);

            if (SceneBuilder.Instance.TreeModel.GetAABB(entityIDs, out min, out max, moved))
            {
                center = Vector3.Lerp(min, max, 0.5f);
                return true;
            }
                
            
            center = default;
            return false;
        }
        
        static bool TryGetAABBCenterFor(MovedEntity entity, bool moved, out Vector3 center)
        {
            return TryGetAABBCenterFor(entity.EntityID, moved, out center);
        }
        
        /// <summary>
        /// Same midpoint rule for a single entity's AABB.
        /// </summary>
        static bool TryGetAABBCenterFor(EntityID entityID, bool moved, out Vector3 center)
        {
            Vector3 min = default, max = default;
            if (SceneBuilder.Instance.TreeModel.GetAABB(entityID, out min, out max, moved))
            {
                center = Vector3.Lerp(min, max, 0.5f);
                return true;
            }

            center = default;
            return false;
        }
    }
}
