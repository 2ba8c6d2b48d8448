/*
 * Manages selection, post-selection, hiding, required flags and color/transparency for a CAD
 * scene. The top-level state lives in cad.dbc, and each node may host a nested CAD part with its
 * own DBConnection. Most operations first change the root connection's bit sets, then walk the
 * nodes and repeat or propagate the result into every part whose instanceCadPart is non-null with
 * AccessibleProps set, asking THIS to refresh visuals unless isBatchMode is on. The paging methods
 * treat root bits and part bits as one ordered sequence, and they trust the cached counts, so
 * UpdateCountSelected or UpdateCountPostSelected must run before them. Revision numbers on the
 * state sets mark changes, so hierarchy caches and part visuals are rebuilt only when a revision
 * differs from the recorded one.
 */
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5;
using ArrayStates = ralveto.Project.Props5.ArrayStates;
using vim;
using Color = UnityEngine.Color;

public sealed partial class SceneBuilder
{
    private partial class EntitiesFactoryCad : ralveto.Project.Props5.IEntitiesFactory
    {
        /// <summary>
        /// Recomputes node transforms by walking the tree from the root entity (index 1) with an
        /// identity transform as the starting parent; the query proxy is optional so a caller can
        /// reuse an already prepared one.
        /// </summary>
        internal void UpdateNodesTransfrom(SQLite.SQLiteConnection sqlc, SQLite.QueryProxy<ralveto.db.ValueBlob> requestItemSceneData = null)
        {
            // With no proxy passed in, a fresh one is built from the same connection so
            // traverseNode always gets a usable query.
            requestItemSceneData = requestItemSceneData ?? GetSceneDataQueryProxy(sqlc);
            traverseNode(requestItemSceneData, new ralveto.Project.Props5.EntityID(EntitiesFactoryId, 1, 0), Transform_d.CreateIdentity());
        }
        /// <summary>
        /// Cached total of selected entities across the root connection and every accessible part;
        /// it is set only by UpdateCountSelected and read by the paging methods.
        /// </summary>
        public int CountSelected { get; private set; }
        /// <summary>
        /// Cached total of post-selected entities, set only by UpdateCountPostSelected and read by
        /// GetPostSelected.
        /// </summary>
        public int CountPostSelected { get; private set; }
        /// <summary>
        /// Index 1 of the root factory is the root entity, so this reports whether the whole scene
        /// root itself is selected.
        /// </summary>
        public bool IsSelected { get { return EntityGetIsSelected(new EntityID(cad.dbc.EntitiesFactoryId, 1, 0)); } }
        /// <summary>
        /// True when anything below the root is selected, either as a root bit or inside a hosted
        /// part; the hide, unhide and require operations use it as their gate.
        /// </summary>
        public bool IsAnyChildsSelected { get { return EntityIsAnyChildsSelected(new EntityID(cad.dbc.EntitiesFactoryId, 1, 0)); } }

        /// <summary>
        /// Clears every selection bit in the root connection and in all accessible parts, and
        /// resets each part's inherited-parent flag.
        /// </summary>
        public void unSelectAll()
        {
            DBConnection dbc = cad.dbc;
            dbc.IsSelectedStates.Reset();
            // Bumping the revision after the reset marks the selection as changed, so code that
            // compares revisions (such as updateVisualSelected) notices the clear.
            dbc.IsSelectedStates.IncRevision();
            dbc.IsSelectedStatesInHierarchy.Reset();
            // The hierarchy cache was just reset to match the empty selection, so its revision is
            // synced here; otherwise MakeSelectedStatesInInHierarchy would see a mismatch and
            // rebuild needlessly.
            dbc.IsSelectedStatesInHierarchy.Revision = cad.dbc.IsSelectedStates.Revision;

            // Part loops start at index 2 because index 1 is the root entity, whose state is
            // handled through cad.dbc above.
            for(int i = 2; i < nodes.Length; i++)
            {
                var objectInstance = nodes[i];
                if (objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    DBConnection dbca = objectInstance.instanceCadPart.dbc;
                    // With nothing selected at the root, no part can inherit selection from a
                    // parent node.
                    dbca.IsAnyParentSelected = false;
                    dbca.IsSelectedStates.Reset();
                    dbca.IsSelectedStates.IncRevision();
                    dbca.IsSelectedStatesInHierarchy.Reset();
                    dbca.IsSelectedStatesInHierarchy.Revision = dbca.IsSelectedStates.Revision;
                }
            }
        }
        /// <summary>
        /// Clears post-selection in the root connection and in every accessible part, bumping each
        /// revision so observers see the change; selection itself is left as is.
        /// </summary>
        public void unPostSelectAll()
        {
            var state = cad.dbc.IsPostSelectedStates;
            {
                state.Reset();
                state.IncRevision();
            }

            for (int i = 2; i < nodes.Length; i++)
            {
                var objectInstance = nodes[i];
                if (objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    var state2 = objectInstance.instanceCadPart.dbc.IsPostSelectedStates;
                    {
                        state2.Reset();
                        state2.IncRevision();
                    }
                }
            }
        }
        /// <summary>
        /// Sums the cached selected-bit counts of the root and every accessible part into
        /// CountSelected, which the paging methods rely on for their early exits.
        /// </summary>
        public void UpdateCountSelected()
        {
            // CachedCountSetted avoids rescanning the bits, which keeps this cheap enough to call
            // before every page request.
            int count = cad.dbc.IsSelectedStates.CachedCountSetted;

            for (int i = 2; i < nodes.Length; i++)
            {
                var objectInstance = nodes[i];
                if (objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    var dbc = objectInstance.instanceCadPart.dbc;
                    count += dbc.IsSelectedStates.CachedCountSetted;
                }
            }
            CountSelected = count;
        }
        /// <summary>
        /// Same summation as UpdateCountSelected, applied to the post-selected sets and stored in
        /// CountPostSelected.
        /// </summary>
        public void UpdateCountPostSelected()
        {
            int count = cad.dbc.IsPostSelectedStates.CachedCountSetted;

            for (int i = 2; i < nodes.Length; i++)
            {
                var objectInstance = nodes[i];
                if (objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    var dbc = objectInstance.instanceCadPart.dbc;
                    count += dbc.IsPostSelectedStates.CachedCountSetted;
                }
            }
            CountPostSelected = count;
        }
        /// <summary>
        /// Copies up to count selected entities into post-selection, starting at position indx of
        /// the global selected sequence, and returns how many were copied. currentOffset is the
        /// sequence position where this factory's entities begin, so the local skip is indx -
        /// currentOffset. Example: currentOffset 10, indx 12, count 2 skips the first two selected
        /// entries here and post-selects the next two.
        /// </summary>
        public int SetPostSelectedFromSelected(int currentOffset, int indx, int count)
        {
            // Requires UpdateCountSelected to have run; with a stale zero count nothing is copied.
            if (CountSelected == 0) return 0;
            // A start position past this factory's range yields nothing, so the caller can move on
            // to the next factory.
            if (indx > currentOffset + CountSelected) return 0;

            // j counts how many selected entries remain to be skipped before copying starts.
            int j = indx - currentOffset;
            int result = 0;
            {
                var state = cad.dbc.IsSelectedStates;
                var state2 = cad.dbc.IsPostSelectedStates;
                int count2 = nodes.Length;
                // Each step handles root bit i first, then the selected entities of the part
                // hosted at node i; this fixes the order the pages walk through.
                for (int i = 1; i < count2; i++)
                {
                    if (state.IsSet(i))
                    {
                        if (j > 0)
                        {
                            j--;
                        }
                        else
                        {
                            state2.Set(i, true);
                            // The revision is bumped on every single set, so observers see the
                            // post-selection as changed even when only part of a page is copied.
                            state2.IncRevision();
                            result++;
                            // Returns as soon as the requested page size is reached, leaving later
                            // entries untouched.
                            if (result == count)
                                return result;
                        }
                    }

                    var objectInstance = nodes[i];
                    if (objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                    {
                        var dbc = objectInstance.instanceCadPart.dbc;
                        var state3 = dbc.IsSelectedStates;
                        var state4 = dbc.IsPostSelectedStates;

                        // A part's cached count lets a whole part be skipped in one step when all
                        // its selected entries fall inside the skip window.
                        int countObjectSelected = state3.CachedCountSetted;
                        if (countObjectSelected > 0)
                        {
                            // Example: j = 5 with 3 selected in this part leaves j = 2 and skips
                            // the part without walking its bits.
                            if (countObjectSelected <= j)
                                j -= countObjectSelected;
                            else
                            {
                                // The part's bits are walked from index 1 with NextSetBit, which
                                // returns a negative value when no further set bit exists and so
                                // ends the loop.
                                for (int i2 = state3.NextSetBit(1); i2 >= 0; i2 = state3.NextSetBit(i2 + 1))
                                {
                                    if (j > 0)
                                    {
                                        j--;
                                    }
                                    else
                                    {
                                        state4.Set(i2, true);
                                        state4.IncRevision();
                                        result++;
                                        if (result == count)
                                            return result;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Intersects post-selection with selection in the root and every accessible part, so
        /// anything deselected since it was post-selected is dropped and post-selection stays a
        /// subset of selection.
        /// </summary>
        public void CorrectPostSelectedFromSelected()
        {
            {
                var state = cad.dbc.IsPostSelectedStates;
                state.AND(cad.dbc.IsSelectedStates);
                state.IncRevision();
            }

            int count = nodes.Length;
            for (int i = 2; i < count; i++)
            {
                var objectInstance = nodes[i];
                if (objectInstance != null && objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    var dbc = objectInstance.instanceCadPart.dbc;
                    var state = dbc.IsPostSelectedStates;

                    state.AND(dbc.IsSelectedStates);
                    state.IncRevision();
                }
            }
        }
        /// <summary>
        /// Appends to buffer the entity IDs for one page of the global selected sequence, using the
        /// same offset and skip scheme as SetPostSelectedFromSelected, and returns how many were
        /// added. Root entries carry the root factory id; part entries carry the part's own factory
        /// id with the bit index as IdInFactory.
        /// </summary>
        public int GetSelected(int currentOffset, List<EntityID> buffer, int indx, int count)
        {
            // Depends on UpdateCountSelected having been called first.
            if (CountSelected == 0) return 0;
            if (indx > currentOffset + CountSelected) return 0;

            int j = indx - currentOffset;
            int result = 0;
            var state = cad.dbc.IsSelectedStates;
            int entitiesFactoryId = cad.dbc.EntitiesFactoryId;
            int count2 = nodes.Length;
            for (int i = 1; i < count2; i++)
            {
                if (state.IsSet(i))
                {
                    if (j > 0)
                    {
                        j--;
                    }
                    else
                    {
                        // The third EntityID component is always 0 in the IDs built here.
                        buffer.Add(new EntityID(entitiesFactoryId, i, 0));
                        result++;
                        if (result == count)
                            return result;
                    }
                }

                var objectInstance = nodes[i];
                if (objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    var dbc = objectInstance.instanceCadPart.dbc;
                    var pstate = dbc.IsSelectedStates;
                    int countObjectSelected = pstate.CachedCountSetted;
                    if (countObjectSelected > 0)
                    {
                        // Whole parts inside the skip window are consumed by their cached count
                        // without walking their bits.
                        if (countObjectSelected <= j)
                            j -= countObjectSelected;
                        else
                        {
                            int entitiesFactoryId2 = dbc.EntitiesFactoryId;
                            for (int i2 = pstate.NextSetBit(1); i2 >= 0; i2 = pstate.NextSetBit(i2 + 1))
                            {
                                if (j > 0)
                                {
                                    j--;
                                }
                                else
                                {
                                    buffer.Add(new EntityID(entitiesFactoryId2, i2, 0));
                                    result++;
                                    if (result == count)
                                        return result;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Mirror of GetSelected over the post-selected sets, gated by CountPostSelected, so
        /// UpdateCountPostSelected must run first.
        /// </summary>
        public int GetPostSelected(int currentOffset, List<EntityID> buffer, int indx, int count)
        {
            if (CountPostSelected == 0) return 0;
            if (indx > currentOffset + CountPostSelected) return 0;

            int j = indx - currentOffset;
            int result = 0;
            var state = cad.dbc.IsPostSelectedStates;
            int entitiesFactoryId = cad.dbc.EntitiesFactoryId;
            int count2 = nodes.Length;
            for (int i = 1; i < count2; i++)
            {
                if (state.IsSet(i))
                {
                    if (j > 0)
                    {
                        j--;
                    }
                    else
                    {
                        buffer.Add(new EntityID(entitiesFactoryId, i, 0));
                        result++;
                        if (result == count)
                            return result;
                    }
                }

                var objectInstance = nodes[i];
                if (objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    var dbc = objectInstance.instanceCadPart.dbc;
                    var pstate = dbc.IsPostSelectedStates;
                    int countObjectSelected = pstate.CachedCountSetted;
                    if (countObjectSelected > 0)
                    {
                        if (countObjectSelected <= j)
                            j -= countObjectSelected;
                        else
                        {
                            int entitiesFactoryId2 = dbc.EntitiesFactoryId;
                            for (int i2 = pstate.NextSetBit(1); i2 >= 0; i2 = pstate.NextSetBit(i2 + 1))
                            {
                                if (j > 0)
                                {
                                    j--;
                                }
                                else
                                {
                                    buffer.Add(new EntityID(entitiesFactoryId2, i2, 0));
                                    result++;
                                    if (result == count)
                                        return result;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Appends every entity that is selected but not post-selected, across the root and all
        /// accessible parts, and returns the number added; it does not page and does not clear
        /// buffer.
        /// </summary>
        public int GetAllSelectedAndNotPostSelected(List<EntityID> buffer)
        {
            // Only CountSelected is checked, so a stale zero count returns nothing even when bits
            // are set.
            if (CountSelected == 0) return 0;

            int result = 0;
            int entitiesFactoryId = cad.dbc.EntitiesFactoryId;
            int count = nodes.Length;
            for (int i = 1; i < count; i++)
            {
                if (cad.dbc.IsSelectedStates.IsSet(i) && !cad.dbc.IsPostSelectedStates.IsSet(i))
                {
                    buffer.Add(new EntityID(entitiesFactoryId, i, 0));
                    result++;
                }

                var objectInstance = nodes[i];
                if (objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    var dbc = objectInstance.instanceCadPart.dbc;
                    // A scratch bit set borrowed from the part's pool holds the difference, so the
                    // part's live state sets are never modified.
                    ArrayStates asf = dbc.poolArrayStates.Get();

                    asf.Set(dbc.IsPostSelectedStates);
                    // After the copy and invert, set bits mean not post-selected; the AND with the
                    // selected set then leaves selected-and-not-post-selected.
                    asf.Invert();
                    asf.AND(dbc.IsSelectedStates);
                    if (asf.CountSetted > 0)
                    {
                        int entitiesFactoryId2 = dbc.EntitiesFactoryId;
                        for (int i2 = asf.NextSetBit(1); i2 >= 0; i2 = asf.NextSetBit(i2 + 1))
                        {
                            buffer.Add(new EntityID(entitiesFactoryId2, i2, 0));
                            result++;
                        }
                    }
                    // The scratch set goes back to the pool on every path through this block,
                    // including when it turned out empty.
                    dbc.poolArrayStates.Put(asf);
                }
            }
            return result;
        }
        /// <summary>
        /// Pages through the selected sequence like GetSelected, but appends each entry's full
        /// entity path to buffer and records in index the buffer position where each path starts.
        /// Example: paths of length 3 and 2 give index entries 0 and 3 over a buffer of 5 IDs.
        /// </summary>
        public int GetPathSelected(int currentOffset, List<int> index, List<EntityID> buffer, int indx, int count)
        {
            if (CountSelected == 0) return 0;
            if (indx > currentOffset + CountSelected) return 0;

            int j = indx - currentOffset;
            int result = 0;
            var state = cad.dbc.IsSelectedStates;
            int entitiesFactoryId = cad.dbc.EntitiesFactoryId;
            int count2 = nodes.Length;
            for (int i = 1; i < count2; i++)
            {
                if (state.IsSet(i))
                {
                    if (j > 0)
                    {
                        j--;
                    }
                    else
                    {
                        // EntityPath resolves the chain of IDs for a root entity inside the root
                        // connection.
                        List<EntityID> entityPatch = cad.dbc.EntityPath(new EntityID(entitiesFactoryId, i, 0));
                        index.Add(buffer.Count);
                        buffer.AddRange(entityPatch);
                        result++;
                        if (result == count)
                            return result;
                    }
                }

                var objectInstance = nodes[i];
                if (objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    var dbc = objectInstance.instanceCadPart.dbc;
                    var pstate = dbc.IsSelectedStates;
                    int countObjectSelected = pstate.CachedCountSetted;
                    if (countObjectSelected > 0)
                    {
                        if (countObjectSelected <= j)
                            j -= countObjectSelected;
                        else
                        {
                            // For a part entry, the path of the hosting node in the root
                            // connection is built first and passed as the prefix for paths inside
                            // the part.
                            var entityPatch = cad.dbc.EntityPath(new EntityID(entitiesFactoryId, i, 0));
                            // The part's connection continues the paging itself, consuming j and
                            // advancing result by reference, so its skips and additions carry on
                            // in the shared sequence.
                            dbc.GetPathSelected(entityPatch, index, buffer, ref j, ref result, count);
                        }
                        // The part may have filled the page, so the count is checked again after
                        // the delegated call.
                        if (result == count)
                            return result;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Bumps the selection revision of the root and every accessible part without changing any
        /// bits, forcing the next MakeSelectedStatesInInHierarchy and updateVisualSelected to treat
        /// all selections as changed.
        /// </summary>
        public void InvalidSelectedStatesInInHierarchy()
        {
            cad.dbc.IsSelectedStates.IncRevision();

            int count = nodes.Length;
            for (int i = 2; i < count; i++)
            {
                var objectInstance = nodes[i];
                if(objectInstance!=null && objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                { 
                    objectInstance.instanceCadPart.dbc.IsSelectedStates.IncRevision();
                }
            }
        }
        /// <summary>
        /// Brings the inherited (hierarchy) selection caches up to date. The root cache is rebuilt
        /// only when its revision differs from the selection revision, and in that case each part's
        /// inherited-parent flag is refreshed from the root cache.
        /// </summary>
        public void MakeSelectedStatesInInHierarchy()
        {
            DBConnection srcDBC = cad.dbc;

            if (srcDBC.IsSelectedStatesInHierarchy.Revision != srcDBC.IsSelectedStates.Revision)
            {
                srcDBC.MakeSelectedStatesInHierarchy();

                int count = nodes.Length;
                for (int i = 2; i < count; i++)
                {
                    var objectInstance = nodes[i];
                    if (objectInstance != null && objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                    {
                        // A part inherits selection when the root hierarchy cache marks its
                        // hosting node, that is when the node or one of its ancestors is selected.
                        bool isAnyParentSelected = srcDBC.IsSelectedStatesInHierarchy.IsSet(objectInstance.id);
                        // Parts whose inherited flag did not change are skipped in this pass,
                        // which saves a rebuild.
                        if (objectInstance.instanceCadPart.dbc.IsAnyParentSelected != isAnyParentSelected)
                        {
                            objectInstance.instanceCadPart.dbc.IsAnyParentSelected = isAnyParentSelected;
                            objectInstance.instanceCadPart.dbc.MakeSelectedStatesInHierarchy();
                            // The part's revision is bumped so updateVisualSelected redraws its
                            // objects with the new inherited state.
                            objectInstance.instanceCadPart.dbc.IsSelectedStates.IncRevision();
                        }
                    }
                }
            }

            // This second pass calls MakeSelectedStatesInHierarchy on every accessible part
            // whether or not the root changed, so changes made inside a part alone are also picked
            // up.
            for (int i2 = 2; i2 < nodes.Length; i2++)
            {
                var objectInstance = nodes[i2];
                if (objectInstance != null && objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    objectInstance.instanceCadPart.dbc.MakeSelectedStatesInHierarchy();
                }
            }
        }
        /// <summary>
        /// Reports whether every selected entity in the root and in each accessible part is also
        /// marked hidden; with nothing selected anywhere the result is true.
        /// </summary>
        public bool IsAllSelectedAreHidden()
        {
            var dbc = cad.dbc;
            // The cached count check skips the bit comparison entirely for an empty selection.
            if (dbc.IsSelectedStates.CachedCountSetted > 0 && !dbc.IsSelectedStates.IsAllSettedAreOther(dbc.IsHiddenStates, 1, nodes.Length))
                return false;

            int count = nodes.Length;
            for (int i = 2; i < count; i++)
            {
                var objectInstance = nodes[i];
                if (objectInstance != null && objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    var dbc2 = objectInstance.instanceCadPart.dbc;
                    // Parts are checked over their own selected-set length, while the root is
                    // checked over the node count.
                    if (dbc2.IsSelectedStates.CachedCountSetted > 0 && !dbc2.IsSelectedStates.IsAllSettedAreOther(dbc2.IsHiddenStates, 1, dbc2.IsSelectedStates.Count))
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Refreshes selection visuals for every hosted part. A part whose node is selected in the
        /// root hierarchy is drawn fully selected; otherwise its selection is updated individually.
        /// </summary>
        public void updateVisualSelected()
        {
            var dbc = cad.dbc;

            int count = nodes.Length;
            for (int i = 2; i < count; i++)
            {
                var objectInstance = nodes[i];
                // Part-level visuals are refreshed even when AccessibleProps is false; only the
                // object-level step below requires it.
                if (objectInstance != null && objectInstance.instanceCadPart != null)
                {
                    if (dbc.IsSelectedStatesInHierarchy.IsSet(i))
                        THIS.setPartAllSelected(objectInstance.instanceCadPart);
                    else
                        THIS.updatePartSelected(objectInstance.instanceCadPart, false);

                    // Object-level visuals are redrawn only when the part's selection revision
                    // differs from the one this node last recorded, which avoids redrawing
                    // unchanged parts.
                    if (objectInstance.instanceCadPart.AccessibleProps && objectInstance.IsSelectedStatesRevizion != objectInstance.instanceCadPart.dbc.IsSelectedStates.Revision)
                    {
                        // The revision is recorded before redrawing, so the next call skips this
                        // part unless its selection changes again.
                        objectInstance.IsSelectedStatesRevizion = objectInstance.instanceCadPart.dbc.IsSelectedStates.Revision;
                        if (dbc.IsSelectedStatesInHierarchy.IsSet(i))
                            THIS.setObjectsAllSelected(objectInstance.instanceCadPart);
                        else
                            THIS.updateObjectsSelected(objectInstance.instanceCadPart);
                    }
                }
            }
        }
        /// <summary>
        /// Unconditionally refreshes hide, required and selection visuals for every hosted part,
        /// passing the root hierarchy flags for its node.
        /// </summary>
        public void updateObjectsAllHideRequireSelect()
        {
            var dbc = cad.dbc;

            int count = nodes.Length;
            for (int i = 2; i < count; i++)
            {
                var objectInstance = nodes[i];
                if (objectInstance != null && objectInstance.instanceCadPart != null)
                {
                    THIS.updatePartAllHideRequireSelect(objectInstance.instanceCadPart, dbc.IsSelectedStatesInHierarchy.IsSet(i), dbc.IsHiddenStatesInHierarchy.IsSet(i));
                    if (objectInstance.instanceCadPart.AccessibleProps)
                    {
                        // Recording the current revision here keeps updateVisualSelected from
                        // redrawing these parts again right after this full refresh.
                        objectInstance.IsSelectedStatesRevizion = objectInstance.instanceCadPart.dbc.IsSelectedStates.Revision;
                        THIS.updateObjectsAllHideRequireSelect(objectInstance.instanceCadPart);
                    }
                }
            }
        }
        /// <summary>
        /// The single-entity accessors below delegate to the root connection only and do not touch
        /// hosted parts.
        /// </summary>
        public void EntitySetIsSelected(EntityID entity, bool value)
        {
            cad.dbc.EntitySetIsSelected(entity, value);
        }
        public bool EntityGetIsSelected(EntityID entity)
        {
            return cad.dbc.EntityGetIsSelected(entity);
        }
        public bool EntityGetIsSelectedInHierarchy(EntityID entity)
        {
            return cad.dbc.EntityGetIsSelectedInHierarchy(entity);
        }
        public void EntitySetIsPostSelected(EntityID entity, bool value)
        {
            cad.dbc.EntitySetIsPostSelected(entity, value);
        }
        public bool EntityGetIsPostSelected(EntityID entity)
        {
            return cad.dbc.EntityGetIsPostSelected(entity);
        }
        /// <summary>
        /// Reports whether anything below the given node is selected, checking root bits over the
        /// node's subtree interval and then any accessible part hosted within that interval. Nodes
        /// are laid out so that a subtree occupies the indices from node.id to node.right_id.
        /// </summary>
        public bool EntityIsAnyChildsSelected(EntityID entity)
        {
            EntitiesFactoryCad.NodeModel node = nodes[entity.IdInFactory];
            if (cad.dbc.IsSelectedStates.CachedCountSetted > 0)
            {
                // The range starts at node.id + 1, so the node's own bit is excluded; only
                // descendants count.
                if (cad.dbc.IsSelectedStates.IsAnySet(node.id + 1, node.right_id + 1))
                    return true;
            }

            // This interval includes node.id itself, so a part hosted directly on the queried node
            // counts as a selected child.
            for (int i2 = node.id; i2 <= node.right_id; i2++)
            {
                var objectInstance = nodes[i2];
                if (objectInstance != null && objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    var dbc = objectInstance.instanceCadPart.dbc;
                    if (dbc.IsSelectedStates.CachedCountSetted > 0)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Adds the root connection's count of selected descendants to the count inside every
        /// accessible part hosted in the node's subtree, where each part root counts once if
        /// selected plus its own selected descendants.
        /// </summary>
        public int EntityGetAllSelectedChildrenCount(EntityID entity)
        {
            var dbc = cad.dbc;
            int result = dbc.EntityGetAllSelectedChildrenCount(entity);

            EntitiesFactoryCad.NodeModel node = nodes[entity.IdInFactory];
            for (int i = node.id; i <= node.right_id; i++)
            {
                var objectInstance = nodes[i];
                if (objectInstance != null && objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    DBConnection dbcc = objectInstance.instanceCadPart.dbc;
                    foreach (var entity2 in objectInstance.roots)
                    {
                        if (dbcc.EntityGetIsSelected(entity2))
                            result++;

                        result += dbcc.EntityGetAllSelectedChildrenCount(entity2);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Lazily yields IDs that are relevant to a selection under the given node: direct children
        /// marked in the root hierarchy cache, then the node itself if any descendant bit is set,
        /// then entries for hosted parts whose roots are selected or have selected children.
        /// Because it uses yield return, the checks run only while the caller enumerates.
        /// </summary>
        public IEnumerable<EntityID> EntityChildrenIsSelectedOrIsAnyChildsSelected(EntityID entity)
        {
            DBConnection dbc = cad.dbc;
            EntitiesFactoryCad.NodeModel node = nodes[entity.IdInFactory];

            int entitiesFactoryId = dbc.EntitiesFactoryId;
            ArrayStates mask = dbc.IsSelectedStatesInHierarchy;
            int id = node.id;
            // Only direct children are visited: after each child the step jumps over that child's
            // whole subtree. Example: node id 5 with a child at 6 whose right_id is 8 moves i from
            // 1 to 4, landing on index 9, the next sibling.
            for (int i = 1; i < node.count;)
            {
                // The hierarchy mask also marks a child whose ancestor is selected, so children of
                // a selected node are yielded too.
                if (mask.IsSet(id + i)) yield return new EntityID(entitiesFactoryId, id + i, 0);
                i += nodes[id + i].right_id - (id + i) + 1;
            }

            if (dbc.IsSelectedStates.CachedCountSetted > 0)
            {
                if (dbc.IsSelectedStates.IsAnySet(node.id + 1, node.right_id + 1))
                    yield return new EntityID(entitiesFactoryId, node.id, 0);
            }

            for (int i2 = node.id; i2 <= node.right_id; i2++)
            {
                var objectInstance = nodes[i2];
                if (objectInstance != null && objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    var dbcc = objectInstance.instanceCadPart.dbc;
                    var entitiesFactoryId2 = dbcc.EntitiesFactoryId;

                    for (int j = 0; j < objectInstance.roots.Count; j++)
                    {
                        EntityID entity2 = objectInstance.roots[j];
                        if (dbcc.EntityGetIsSelected(entity2)|| dbcc.EntityIsAnyChildsSelected(entity2))
                            yield return new EntityID(entitiesFactoryId2, node.id + j, 0);

                    }
                }
            }
        }
        /// <summary>
        /// Recomputes hiding in the root connection, then pushes each node's inherited hidden flag
        /// into its hosted part. The parameter is not used, and the root call always receives
        /// false.
        /// </summary>
        public void EntitiesHiden(bool a)
        {
            cad.dbc.EntitiesHiden(false);

            // This foreach covers every slot of nodes, including indices 0 and 1, so the null
            // checks guard the empty slots.
            foreach (var objectInstance in nodes)
            {
                if (objectInstance != null && objectInstance.instanceCadPart != null)
                {
                    bool toHide = cad.dbc.IsHiddenStatesInHierarchy.IsSet(objectInstance.id);
                    // In batch mode only the state changes, and visual updates are skipped.
                    if (!isBatchMode)
                        THIS.updatePartHide(objectInstance.instanceCadPart, toHide);
                    if (objectInstance.instanceCadPart.AccessibleProps)
                    {
                        // The part receives the node's inherited hidden flag, so a part under a
                        // hidden node can treat all of its content as hidden.
                        objectInstance.instanceCadPart.dbc.EntitiesHiden(toHide);
                        if (!isBatchMode)
                            THIS.updateObjectsHide(objectInstance.instanceCadPart);
                    }
                }
            }
        }
        /// <summary>
        /// Hides the selected entities, but only when the root or something below it is selected;
        /// it then propagates the resulting inherited hidden flags to parts as EntitiesHiden does.
        /// </summary>
        public void EntitiesSelectedHide(bool a)
        {
            if (IsSelected || IsAnyChildsSelected)
            {
                cad.dbc.EntitiesSelectedHide(false);

                foreach (var objectInstance in nodes)
                {
                    if (objectInstance != null && objectInstance.instanceCadPart != null)
                    {
                        bool toHide = cad.dbc.IsHiddenStatesInHierarchy.IsSet(objectInstance.id);
                        if (!isBatchMode)
                            THIS.updatePartHide(objectInstance.instanceCadPart, toHide);
                        if (objectInstance.instanceCadPart.AccessibleProps)
                        {
                            objectInstance.instanceCadPart.dbc.EntitiesSelectedHide(toHide);
                            if (!isBatchMode)
                                THIS.updateObjectsHide(objectInstance.instanceCadPart);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reverse of EntitiesSelectedHide, with the same selection gate and the same propagation
        /// of inherited hidden flags into parts.
        /// </summary>
        public void EntitiesSelectedUnhide(bool a)
        {
            if (IsSelected || IsAnyChildsSelected)
            {
                cad.dbc.EntitiesSelectedUnhide(false);

                foreach (var objectInstance in nodes)
                {
                    if (objectInstance != null && objectInstance.instanceCadPart != null)
                    {
                        bool toHide = cad.dbc.IsHiddenStatesInHierarchy.IsSet(objectInstance.id);
                        if (!isBatchMode)
                            THIS.updatePartHide(objectInstance.instanceCadPart, toHide);
                        if (objectInstance.instanceCadPart.AccessibleProps)
                        {
                            objectInstance.instanceCadPart.dbc.EntitiesSelectedUnhide(toHide);
                            if (!isBatchMode)
                                THIS.updateObjectsHide(objectInstance.instanceCadPart);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Hides everything that is neither selected (directly or through an ancestor) nor an
        /// ancestor of a selection, then rebuilds the hidden hierarchy and pushes it into the
        /// parts. The existing hidden bits are cleared first, so earlier hides are discarded.
        /// </summary>
        public void EntitiesSelectedIsolate(bool a)
        {
            DBConnection dbc = cad.dbc;
            dbc.IsHiddenStates.Reset();
            int count = dbc.IsHiddenStates.Count;
            int i = 1;
            while (i < count)
            {
                EntitiesFactoryCad.NodeModel node = nodes[i];
                if (node == null)
                {
                    i++;
                    continue;
                }

                // A node selected in the hierarchy stays visible; stepping by one lets its
                // children be visited as well.
                if (dbc.IsSelectedStatesInHierarchy.IsSet(i))
                {
                    i++;
                    continue;
                }
                // An ancestor of a selection stays visible, and the walk descends into it so that
                // unselected siblings deeper down can still be hidden.
                if (EntityIsAnyChildsSelected(new EntityID(dbc.EntitiesFactoryId, i, 0)))
                {
                    i++;
                    continue;
                }

                dbc.IsHiddenStates.Set(i, true);
                // Hiding one node covers its whole subtree through the hierarchy cache, so the
                // walk jumps past the subtree instead of marking each descendant.
                i = node.right_id + 1;
            }
            // The hierarchy cache must be rebuilt before the loop below reads the inherited hidden
            // flags from it.
            dbc.MakeHiddenStatesInHierarchy();

            foreach (var objectInstance in nodes)
            {
                if (objectInstance != null && objectInstance.instanceCadPart != null)
                {
                    bool toHide = dbc.IsHiddenStatesInHierarchy.IsSet(objectInstance.id);
                    // Unlike the other hide operations, these visual updates run even in batch
                    // mode and also adjust transparency.
                    THIS.updatePartHideAndTransparency(objectInstance.instanceCadPart, toHide);
                    if (objectInstance.instanceCadPart.AccessibleProps)
                    {
                        objectInstance.instanceCadPart.dbc.EntitiesSelectedIsolate(toHide);
                        THIS.updateObjectsHideAndTransparency(objectInstance.instanceCadPart);
                    }
                }
            }
        }
        /// <summary>
        /// Clears hiding in the root and in every accessible part and shows all hosted parts;
        /// visual updates are skipped in batch mode.
        /// </summary>
        public void EntitiesUnhideAll()
        {
            cad.dbc.EntitiesUnhideAll();

            foreach (var objectInstance in nodes)
            {
                if (objectInstance != null && objectInstance.instanceCadPart != null)
                {
                    if (!isBatchMode)
                        THIS.updatePartHide(objectInstance.instanceCadPart, false);
                    if (objectInstance.instanceCadPart.AccessibleProps)
                    {
                        objectInstance.instanceCadPart.dbc.EntitiesUnhideAll();
                        if (!isBatchMode)
                            THIS.updateObjectsHide(objectInstance.instanceCadPart);
                    }
                }
            }
        }
        public void EntitySetIsHidden(EntityID entity, bool value)
        {
            cad.dbc.EntitySetIsHidden(entity, value);
        }
        public bool EntityGetIsHidden(EntityID entity)
        {
            return cad.dbc.EntityGetIsHidden(entity);
        }
        public bool EntityGetIsHiddenInHierarchy(EntityID entity)
        {
            return cad.dbc.EntityGetIsHiddenInHierarchy(entity);
        }
        /// <summary>
        /// Marks the selected entities as required when something is selected, then passes each
        /// part the inherited required flag of its node; parts without AccessibleProps are skipped
        /// entirely here.
        /// </summary>
        public void EntitiesSelectedRequire(bool a)
        {
            if (IsSelected || IsAnyChildsSelected)
            {
                cad.dbc.EntitiesSelectedRequire(false);

                foreach (var objectInstance in nodes)
                {
                    if (objectInstance != null && objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                    {
                        var required = cad.dbc.IsRequiredStatesInHierarchy.IsSet(objectInstance.id);
                        objectInstance.instanceCadPart.dbc.EntitiesSelectedRequire(required);
                        if (!isBatchMode)
                            THIS.updateObjectsRequire(objectInstance.instanceCadPart);
                    }
                }
            }
        }
        /// <summary>
        /// Reverse of EntitiesSelectedRequire, with the same selection gate and propagation of
        /// inherited required flags.
        /// </summary>
        public void EntitiesSelectedUnrequire(bool a)
        {
            if (IsSelected || IsAnyChildsSelected)
            {
                cad.dbc.EntitiesSelectedUnrequire(false);

                foreach (var objectInstance in nodes)
                {
                    if (objectInstance != null && objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                    {
                        var required = cad.dbc.IsRequiredStatesInHierarchy.IsSet(objectInstance.id);
                        objectInstance.instanceCadPart.dbc.EntitiesSelectedUnrequire(required);
                        if (!isBatchMode)
                            THIS.updateObjectsRequire(objectInstance.instanceCadPart);
                    }
                }
            }
        }
        /// <summary>
        /// Clears required flags in the root and in every accessible part, with no selection check.
        /// </summary>
        public void EntitiesUnrequireAll()
        {
            cad.dbc.EntitiesUnrequireAll();

            foreach (var objectInstance in nodes)
            {
                if (objectInstance != null && objectInstance.instanceCadPart != null && objectInstance.instanceCadPart.AccessibleProps)
                {
                    objectInstance.instanceCadPart.dbc.EntitiesUnrequireAll();
                    if (!isBatchMode)
                        THIS.updateObjectsRequire(objectInstance.instanceCadPart);
                }
            }
        }
        public bool EntityGetIsRequired(EntityID entity)
        {
            return cad.dbc.EntityGetIsRequired(entity);
        }
        public bool EntityGetIsRequiredInHierarchy(EntityID entity)
        {
            return cad.dbc.EntityGetIsRequiredInHierarchy(entity);
        }
        /// <summary>
        /// Both mapping lookups use the root connection only, so IDs inside hosted parts are not
        /// resolved here.
        /// </summary>
        public long GetEvvirelIdByEntityId(EntityID entity)
        {
            return cad.dbc.GetEvvirelIdByEntityId(entity);
        }
        public int GetEntityIDsByEvvirelId(long evvirelId, List<EntityID> buffer)
        {
            return cad.dbc.GetEntityIDsByEvvirelId(evvirelId, buffer);
        }
        /// <summary>
        /// Applies the color to selected content. The part-level call gets the node's inherited
        /// selection flag, and the object-level call lets each accessible part color its own
        /// selected objects.
        /// </summary>
        public void EntitiesSelectedColor(Color32 color)
        {
            foreach (var objectInstance in nodes)
            {
                if (objectInstance != null && objectInstance.instanceCadPart != null)
                {
                    THIS.updatePartSelectedColor(objectInstance.instanceCadPart, color, cad.dbc.IsSelectedStatesInHierarchy.IsSet(objectInstance.id));
                    if (objectInstance.instanceCadPart.AccessibleProps)
                    {
                        THIS.updateObjectsSelectedColor(objectInstance.instanceCadPart, color);
                    }
                }
            }
        }
        /// <summary>
        /// Same pattern as EntitiesSelectedColor, applying the color value as a transparency
        /// setting.
        /// </summary>
        public void EntitiesSelectedTransparent(Color32 color)
        {
            foreach (var objectInstance in nodes)
            {
                if (objectInstance != null && objectInstance.instanceCadPart != null)
                {
                    THIS.updatePartSelectedTransparent(objectInstance.instanceCadPart, color, cad.dbc.IsSelectedStatesInHierarchy.IsSet(objectInstance.id));
                    if (objectInstance.instanceCadPart.AccessibleProps)
                    {
                        THIS.updateObjectsSelectedTransparent(objectInstance.instanceCadPart, color);
                    }
                }
            }
        }
        /// <summary>
        /// Unhides everything, then leaves selected parts opaque while the others get the given
        /// color through the isolate-in-transparency update. Selection is read from the root
        /// hierarchy cache, so that cache should be current before this call.
        /// </summary>
        public void EntitiesSelectedIsolateInTransparency(Color color)
        {
            DBConnection dbc = cad.dbc;
            dbc.EntitiesUnhideAll();

            foreach (var objectInstance in nodes)
            {
                if (objectInstance != null && objectInstance.instanceCadPart != null)
                {
                    bool isSelected = dbc.IsSelectedStatesInHierarchy.IsSet(objectInstance.id);
                    if (!isBatchMode)
                        THIS.updatePartHide(objectInstance.instanceCadPart, false);
                    // A part whose node is inherited-selected becomes fully opaque at both part
                    // and object level; otherwise its objects are updated individually with the
                    // color.
                    if (isSelected)
                        THIS.setPartAllUntransparent(objectInstance.instanceCadPart);
                    else
                        THIS.updatePartSelectedIsolateInTransparency(objectInstance.instanceCadPart, color, isSelected);
                    if (objectInstance.instanceCadPart.AccessibleProps)
                    {
                        objectInstance.instanceCadPart.dbc.EntitiesUnhideAll();
                        if (!isBatchMode)
                            THIS.updateObjectsHide(objectInstance.instanceCadPart);
                        if (isSelected)
                            THIS.setObjectsAllUntransparent(objectInstance.instanceCadPart);
                        else
                            THIS.updateObjectsSelectedIsolateInTransparency(objectInstance.instanceCadPart, color);
                    }
                }
            }
        }
        /// <summary>
        /// Resets color at part level using the node's inherited selection flag, and at object
        /// level inside each accessible part.
        /// </summary>
        public void EntitiesSelectedResetColor()
        {
            foreach (var objectInstance in nodes)
            {
                if (objectInstance != null && objectInstance.instanceCadPart != null)
                {
                    THIS.updatePartSelectedResetColor(objectInstance.instanceCadPart, cad.dbc.IsSelectedStatesInHierarchy.IsSet(objectInstance.id));
                    if (objectInstance.instanceCadPart.AccessibleProps)
                    {
                        THIS.updateObjectsSelectedResetColor(objectInstance.instanceCadPart);
                    }
                }
            }
        }
        /// <summary>
        /// Resets transparency at part level using the node's inherited selection flag, and at
        /// object level inside each accessible part.
        /// </summary>
        public void EntitiesSelectedResetTransparency()
        {
            foreach (var objectInstance in nodes)
            {
                if (objectInstance != null && objectInstance.instanceCadPart != null)
                {
                    THIS.updatePartSelectedResetTransparency(objectInstance.instanceCadPart, cad.dbc.IsSelectedStatesInHierarchy.IsSet(objectInstance.id));
                    if (objectInstance.instanceCadPart.AccessibleProps)
                    {
                        THIS.updateObjectsSelectedResetTransparency(objectInstance.instanceCadPart);
                    }
                }
            }
        }
        /// <summary>
        /// Resets color on every hosted part and its objects whatever the selection state.
        /// </summary>
        public void EntitiesResetColor()
        {
            foreach (var objectInstance in nodes)
            {
                if (objectInstance != null && objectInstance.instanceCadPart != null)
                {
                    THIS.updatePartResetColor(objectInstance.instanceCadPart);
                    if (objectInstance.instanceCadPart.AccessibleProps)
                    {
                        THIS.updateObjectsResetColor(objectInstance.instanceCadPart);
                    }
                }
            }
        }
        /// <summary>
        /// Resets transparency on every hosted part and its objects whatever the selection state.
        /// </summary>
        public void EntitiesResetTransparency()
        {
            foreach (var objectInstance in nodes)
            {
                if (objectInstance != null && objectInstance.instanceCadPart != null)
                {
                    THIS.updatePartResetTransparency(objectInstance.instanceCadPart);
                    if (objectInstance.instanceCadPart.AccessibleProps)
                    {
                        THIS.updateObjectsResetTransparency(objectInstance.instanceCadPart);
                    }
                }
            }
        }
    }
}
