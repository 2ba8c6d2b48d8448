using System;
using System.Collections;
using System.Collections.Generic;
using ralveto;
using static ralveto.Project.Props5;
using System.Linq;

using amazon.lib;
using UnityEngine;
using System.Threading.Tasks;
using FTS.Core;
using System.Collections.Immutable;

public sealed partial class SceneBuilder
{


    partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
    {

        /// <summary>
        /// Runs a box selection over every drawable, readable CAD part instance and applies it as
        /// Set, Add or Sub. Any cancellation or error restores the selection captured at the start
        /// of the worker task.
        /// </summary>
        public async Task<TreeModelResult> setSelectionAsyncInternal(
            SelectionTypeEnum selectionType, 
            SelectionResolver.SelectionResolutionType selectionResolutionType,
            bool includeTransparent, bool partialSelection, 
            SelectBox.SelectBoxContours selectBox,
            TreeModelCancelToken token,
            double timeoutInSec)
        {
            if (selectBox.BoxPlanes.Length == 0)
            {
                Log.Write("SetSelectionAsync break: planes is empty");
                return TreeModelResult.UnexpectedError;
            }

            // A null Instance also fails this check, because null != 0, so selection is refused
            // when no builder instance exists.
            if (SceneBuilder.Instance?.ChangedVisualStateCacheLockCounter != 0)
            {
                Log.Write("SetSelectionAsync break: ChangedVisualStateCacheLockCounter != 0");
                return TreeModelResult.UnexpectedError;
            }
            

            // request_end is called in the worker's finally, so each started request is always
            // closed, even on cancel or error.
            request_start(token, timeoutInSec);
            using var batchModeGuard = new BatchModeGuard(this, false);
            List<SceneBuilderTool.SelectBoxObjectSelector> selectors = new();
            var result = await Task.Run(() =>
            {
                // The snapshot is taken inside the worker before anything changes, and it is freed
                // in the finally whether or not it was used for a restore.
                var selectedState = GetSelectedStates();
                try
                {
                    foreach (var instanceCadPartRegular in GetInstancesCadPartRegular())
                    {
                        // Parts that cannot be drawn or whose properties cannot be read get no
                        // selector, so they are never touched by any selection mode.
                        if (instanceCadPartRegular.AccessibleDraw && instanceCadPartRegular.AccessibleProps)
                        {
                            var objectSelector = new SceneBuilderTool.SelectBoxObjectSelector(
                                THIS,
                                instanceCadPartRegular,
                                selectionType,
                                selectionResolutionType,
                                includeTransparent,
                                partialSelection);
                            selectors.Add(objectSelector);
                        }
                    }
                    
                    // Each selector observes the cancel token of its own part's connection. A
                    // cancellation thrown here comes out wrapped in an AggregateException, which
                    // the first catch unwraps.
                    Parallel.ForEach(selectors, objectSelector =>
                    {
                        var token = objectSelector.InstanceCadPartRegular.dbc.userCancelState.Token;
                        objectSelector.SelectObjects(selectBox, token);
                    });

                    // Yields the head entities that the box hit, part by part in selector order.
                    // It is lazy, so it only reads SelectedHeads after Parallel.ForEach has
                    // finished.
                    IEnumerable<EntityID> IterateOverSelected()
                    {
                        foreach (var instCad in selectors)
                        {
                            if (instCad.SelectedHeads.Count > 0)
                            {
                                foreach (var entityId in instCad.SelectedHeads)
                                {
                                    yield return entityId;
                                }
                            }
                        }
                    }

                    // Reads the hierarchy selection bitset of each part rather than the box hits.
                    // Bit 0 is skipped because the scan starts at 1. Ids are built with a zero
                    // third component.
                    IEnumerable<EntityID> IterateOverSelected1()
                    {
                        foreach (var instCad in selectors)
                        {
                            int factoryID = instCad.InstanceCadPartRegular.dbc.EntitiesFactoryId;
                            var selector = instCad.InstanceCadPartRegular.dbc.IsSelectedStatesInHierarchy;
                            if (selector.CountSetted > 0)
                            {
                                // NextSetBit returns a negative value when no bits are left, which
                                // ends the loop.
                                for (int i = selector.NextSetBit(1); i >= 0; i = selector.NextSetBit(i + 1))
                                {
                                    EntityID headEntityID = new EntityID(factoryID, i, 0);
                                    yield return headEntityID;
                                }
                            }
                        }
                    }
                    
                    #region SetSelection
                    
                    switch (selectionType)
                    {
                        case SelectionTypeEnum.Set:
                            // Only Set clears smartSelection first. Add keeps it. Per-entity flags
                            // are not cleared here, so earlier head selections outside the box
                            // stay selected.
                            smartSelection.Reset();

                            foreach (var headEntityID in IterateOverSelected())
                            {
                                if (!getIsSelected(headEntityID, true))
                                {
                                    setIsSelected(headEntityID, true, skipWaitingMainThread: true);
                                }
                            }
                           
                            // Ids are passed in lists of at most 10000. For example, 25000 set
                            // bits become three SelectRange calls with 10000, 10000 and 5000 ids.
                            foreach (var w in IterateOverSelected1().Batch(10000))
                            {
                                smartSelection.SelectRange(w.ToList());
                            }
                                                            
                            break;

                        case SelectionTypeEnum.Add:
                            foreach (var headEntityID in IterateOverSelected())
                            {
                                if (!getIsSelected(headEntityID, true))
                                {
                                   setIsSelected(headEntityID, true, skipWaitingMainThread: true);
                                }
                            }

                            foreach (var w in IterateOverSelected1().Batch(10000))
                            {
                                smartSelection.SelectRange(w.ToList());
                            }

                            break;

                        case SelectionTypeEnum.Sub:
                            foreach (var instCad in selectors)
                            {
                                foreach (var entityId in instCad.SelectedHeads)
                                {
                                    // Only entities that are currently selected are unselected, so
                                    // no notification goes out for heads that were already clear.
                                    if (getIsSelected(entityId, true))
                                        setIsSelected(entityId, false, skipWaitingMainThread: true);
                                }
                                
                            }

                            // This reads the hierarchy bitset again after the flags above were
                            // changed, so the ids it produces reflect the state after unselection.
                            foreach (var w in IterateOverSelected1().Batch(10000))
                            {
                                smartSelection.UnselectRange(w.ToList());
                            }
                            
                            break;
                    }

                    #endregion
                                
                    // This flag is set only on success. The failure paths return before reaching
                    // it.
                    smartSelectionChanged = true;
                    return TreeModelResult.OK;
                }
                catch (AggregateException ae) when (ae.InnerExceptions.FirstOrDefault() is OperationCanceledException)
                {
                    RestoreSelectedStates(selectedState);
                    return TreeModelResult.UserCancel;
                }
                catch (OperationCanceledException)
                {
                    RestoreSelectedStates(selectedState);
                    return TreeModelResult.UserCancel;
                }
                catch (Exception e)
                {
                    RestoreSelectedStates(selectedState);
                    Log.Write(e.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally
                {
                    FreeSelectedStates(selectedState);
                    request_end();
                }
            });
            
            // This runs after the worker finishes on every outcome, including cancel and error, so
            // listeners always refresh the selection.
            THIS.sendChangedVisualState(new ChangedVisualState{ Selection = true});
            return result;
        }

        /// <summary>
        /// An empty id means the root. In that case the top-level children that are selected, or
        /// that have a selected descendant, are returned. An unknown factory yields nothing.
        /// </summary>
        public IEnumerable<EntityID> EntityHeadChildren(EntityID entityID)
        {
            // Because this is an iterator, the wait happens on the first MoveNext and not when the
            // method is called.
            WaitUnBusyMainThread();

            if (entityID.IsEmpty)
            {
                foreach (var headEntityID in Children)
                {
                    if (GetIsSelected(headEntityID) || GetIsAnyChildsSelected(headEntityID))
                    {
                        yield return headEntityID;
                    }
                }
            }
            else
            {
                if (TryGetFactory(entityID) is not { } f)
                {
                    yield break;
                }

                foreach (var entityId in f.EntityChildrenIsSelectedOrIsAnyChildsSelected(entityID))
                {
                    yield return entityId;
                }
            }
        }
        
        /// <summary>
        /// Yields only the outermost entities of each factory. An entity whose id is at or below
        /// the current RightId lies inside the range of an entity already yielded and is skipped.
        /// This relies on ids within a factory arriving in ascending order.
        /// </summary>
        public IEnumerable<EntityID> LeafOrderedSelectedEntitiesCached(IEnumerable<EntityID> entities)
        {
            int lastFactoryId = -1;
            int rightId = -1;
            DBConnection dbc = null;
            // Only the factory key is sorted. OrderBy is stable, so ids within a factory keep
            // their input order.
            foreach (var entityId in entities.OrderBy(ior => ior.FactoryId))
            {
                if (lastFactoryId != entityId.FactoryId)
                {
                    lastFactoryId = entityId.FactoryId;
                    if (TryGetFactory(entityId) is not DBConnection db)
                    {
                        dbc = null;
                        rightId = -1;
                        continue;
                    }
                    dbc = db;
                    // For example, if the first entity is 5 and RightId(5) is 20, then later
                    // entities 6 to 20 are dropped and 21 is yielded next.
                    rightId = db.RightId(entityId.IdInFactory);
                    yield return entityId;
                }
                else
                {
                    // All entities of a factory that could not be resolved are skipped.
                    if (dbc == null)
                        continue;
                    if (entityId.IdInFactory > rightId)
                    {
                        rightId = dbc.RightId(entityId.IdInFactory);
                        yield return entityId;
                    }
                }
            }
        }
        
#if SCENEBUILDER19_SELECTED_STATE // nothing calls it; written for factory and render-state types the tree does not hold
        /// <summary>
        /// Fills the given state per factory as a side effect. It yields nothing, so the caller
        /// must enumerate it for any of this work to run.
        /// </summary>
        public IEnumerable<KeyValuePair<int, ArrayStates>> GetSelectedState(ArrayStates state)
        {
            var factories = states.Factories.ToList(); // Снимок списка
            foreach (var factory in factories)
            {
                var arrayState = state.GetOrCreate(factory.EntitiesFactoryId);
                // For model CAD factories, each instance counts as selected through its head
                // entity when its render state reports a nonzero selected value. Other factories
                // are checked header by header.
                if (factory is EntitiesFactoryCad { ObjectType: VsaViewerObjectType.Model } cad)
                {
                    if (cad.InstancesCadPart.GetState() is { } states)
                    {
                        foreach (var stateItem in states.Values)
                        {
                            if (cad.GetInstanceByID(stateItem.instanceID) is { } instanceCadPart)
                            {
                                if (instanceCadPart.dbc.renderState is not { } renderState)
                                {
                                    continue;
                                }
                                var renderStateIsSelectedState = renderState.IsSelectedState; // !он будет меняться
                                // Zero values are skipped, so the bit is only ever set, never
                                // cleared, here.
                                if (renderStateIsSelectedState == 0)
                                {
                                    continue;
                                }
                                arrayState.SetSetted(instanceCadPart.dbc.headEntityID.IdInFactory,
                                    renderStateIsSelectedState != 0);
                            }
                        }
                    }
                }
                else
                    for (var eid = factory.NextEntityHeader(0); eid.IsValid; eid = factory.NextEntityHeader(eid.IdInFactory + 1))
                    {
                        if (factory.getIsSelected(eid))
                        {
                            arrayState.SetSetted(eid.IdInFactory, true);
                        }
                    }
            }
            yield break;
        }
#endif
    }
}
