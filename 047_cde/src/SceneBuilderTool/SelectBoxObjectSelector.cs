/*
 * Box selection over the objects of one CAD instance: SelectObjects walks the instance's BVH with
 * the select-box planes, maps each reported object to its entity, and tests that entity once under
 * one of three strategies (fully inside, fully inside after clipping, or touching). Entities that
 * pass are resolved to a parent. The parent is either marked in the scratch bit set
 * IsSelectedStatesInHierarchy or, if it belongs to another factory, added to SelectedHeads. After
 * the walk the scratch set is merged into IsSelectedStates according to the selection type. Mesh
 * tests share a pool of per-vertex state arrays, and every overlap result must go through
 * FreeOverlap once its readers are finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using ralveto;
using static ralveto.Project.Props5;
using Code = SceneBuilder.Code;

namespace SceneBuilderTool
{
    /// <summary>
    /// One instance is tied to one CAD instance and one set of selection options. SelectObjects can
    /// be called repeatedly, and the same scratch bit sets in the connection are reused on each
    /// call.
    /// </summary>
    public class SelectBoxObjectSelector
    {
        private readonly SceneBuilder _sceneBuilder;
        private readonly DBConnection _dbc;
        /// <summary>
        /// Pool of per-vertex side arrays, shared by GetObjectOverlapResult (which takes them) and
        /// FreeOverlap (which gives back the ones kept in partial overlaps).
        /// </summary>
        private readonly PoolArrayStatesZeroIndexed _poolStates = new PoolArrayStatesZeroIndexed();
        private readonly SceneBuilder.InstanceCadPartRegular _instanceCadPartRegular;
        private readonly SceneBuilder.SelectionTypeEnum _selectionType;
        private readonly SelectionResolver.SelectionResolutionType _selectionResolutionType;
        private readonly bool _includeTransparent;
        private readonly bool _partialSelection;
        /// <summary>
        /// Parents resolved outside the entities factory. Entries build up across SelectObjects
        /// calls on the same instance, because this class never clears the set.
        /// </summary>
        private readonly HashSet<EntityID> _selectedHeads = new HashSet<EntityID>();

        public SelectBoxObjectSelector(
            SceneBuilder sceneBuilder,
            SceneBuilder.InstanceCadPartRegular instanceCadPartRegular,
            SceneBuilder.SelectionTypeEnum selectionType,
            SelectionResolver.SelectionResolutionType selectionResolutionType,
            bool includeTransparent,
            bool partialSelection)
        {
            _sceneBuilder = sceneBuilder;
            _instanceCadPartRegular = instanceCadPartRegular;
            // The database connection comes from the instance, so every bit set and map used below
            // belongs to that instance.
            _dbc = instanceCadPartRegular.dbc;
            _selectionType = selectionType;
            _selectionResolutionType = selectionResolutionType;
            _includeTransparent = includeTransparent;
            _partialSelection = partialSelection;
        }

        public SceneBuilder.InstanceCadPartRegular InstanceCadPartRegular => _instanceCadPartRegular;

        public HashSet<EntityID> SelectedHeads => _selectedHeads;

        /// <summary>
        /// The token is checked on every BVH callback and inside each per-object loop, so a cancel
        /// surfaces as OperationCanceledException part-way through. The scratch set is then only
        /// partly filled, and IsSelectedStates has already had its revision bumped.
        /// </summary>
        public void SelectObjects(SelectBox.SelectBoxContours selectBox, CancellationToken token = default)
        {
            _dbc.IsSelectedStates.IncRevision();
            // IsSelectedStatesInHierarchy serves as the scratch set of this pass's hits, so it
            // must start empty before the walk.
            _dbc.IsSelectedStatesInHierarchy.Reset();
            HashSet<int> alreadyCheckedEntities = new HashSet<int>();
            // ToArray gives a private copy, so transforming it in place by the instance matrix
            // leaves selectBox.AllPlanes as it was for the per-entity checks.
            Plane[] boxPlanes = selectBox.AllPlanes.ToArray();
            SceneBuilder.TransformPlanes(_instanceCadPartRegular.matrix, boxPlanes, boxPlanes);

            _instanceCadPartRegular.BvhTree.reportPlanesOverlappingNodex(
                (subPart, triangleIndex, aabbOverlapType) =>
                {
                    token.ThrowIfCancellationRequested();
                    // The BVH reports a sub-part and a triangle index, and these are packed into
                    // one object id with the sub-part in the high bits, e.g. subPart 2 and
                    // triangleIndex 5 give (2 << 16) | 5 = 131077.
                    int objId = (subPart << 16) | triangleIndex;

                    // Ids past the map, or negative after the shift, are ignored rather than
                    // indexed.
                    if (objId < 0 || objId >= _dbc.objectToEntityMap.Length)
                        return;

                    int entityId = _dbc.objectToEntityMap[objId];

                    // An entity can own many objects and triangles; only the first visible hit
                    // decides it, later hits of the same entity are skipped.
                    if (alreadyCheckedEntities.Contains(entityId))
                        return;

                    var objRegularVisualProps = new SceneBuilder.ObjRegularVisualProps(_instanceCadPartRegular, objId);

                    // Hidden objects, and transparent ones when these are excluded, return before
                    // the entity is added to alreadyCheckedEntities. A later visible object of the
                    // same entity can therefore still decide it.
                    if (SceneBuilder.VisibleColor.Hide(objRegularVisualProps.VisibleColor))
                        return;

                    if (!_includeTransparent && SceneBuilder.VisibleColor.Transparent(objRegularVisualProps.VisibleColor))
                        return;

                    alreadyCheckedEntities.Add(entityId);

                    var selectedEntity = new EntityID(_dbc.EntitiesFactoryId, entityId);
                    var selectedObjId = new SceneBuilder.ObjID(_instanceCadPartRegular.index, objId);

                    // The strategy depends only on the options and the box, so every hit in one
                    // call gets the same strategy.
                    var selectionStrategy = GetSelectionStrategy(selectBox);
                    bool entityIsSelected;

                    switch (selectionStrategy)
                    {
                        case EntitySelectionStrategy.InsideSelectedPlanes:
                            entityIsSelected = IsEntityInsidePlanes(selectedEntity, selectedObjId, aabbOverlapType, selectBox, token);
                            break;
                        case EntitySelectionStrategy.InsideSelectedAndClippingPlanes:
                            entityIsSelected = IsEntityInsidePlanesWithClipping(selectedEntity, selectedObjId, aabbOverlapType, selectBox, token);
                            break;
                        case EntitySelectionStrategy.IntersectSelectedPlanes:
                            entityIsSelected = IsEntityIntersectPlanes(selectedEntity, selectedObjId, aabbOverlapType, selectBox, token);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(selectionStrategy), selectionStrategy, $"Unknown selection strategy {selectionStrategy}");
                    }

                    // Passing entities are lifted to the item the resolution type asks for. Only
                    // items in this connection's entities factory can be stored as bits, and all
                    // others go to SelectedHeads.
                    if (entityIsSelected)
                    {
                        var itemToSelect = SelectionResolver.ResolveParentOfSelectedEntity(_selectionResolutionType, selectedEntity, _dbc);
                        if (itemToSelect.FactoryId == _dbc.EntitiesFactoryId)
                        {
                            _dbc.IsSelectedStatesInHierarchy.Set(itemToSelect.IdInFactory, true);
                        }
                        else
                        {
                            _selectedHeads.Add(itemToSelect);
                        }
                    }
                }, boxPlanes, token);

            // Merges the hits into the current selection. Set replaces it. Add applies AND_XOR
            // with the current selection to the hits, then ORs them in. Sub keeps only hits that
            // are currently selected, then XORs those out. Any other selection type leaves
            // IsSelectedStates unchanged.
            switch (_selectionType)
            {
                case SceneBuilder.SelectionTypeEnum.Set:
                    _dbc.IsSelectedStates.Set(_dbc.IsSelectedStatesInHierarchy);
                    break;
                case SceneBuilder.SelectionTypeEnum.Add:
                    _dbc.IsSelectedStatesInHierarchy.AND_XOR(_dbc.IsSelectedStates);
                    _dbc.IsSelectedStates.OR(_dbc.IsSelectedStatesInHierarchy);
                    break;
                case SceneBuilder.SelectionTypeEnum.Sub:
                    _dbc.IsSelectedStatesInHierarchy.AND(_dbc.IsSelectedStates);
                    _dbc.IsSelectedStates.XOR(_dbc.IsSelectedStatesInHierarchy);
                    break;
            }
        }

        private enum EntitySelectionStrategy
        {
            InsideSelectedPlanes,
            InsideSelectedAndClippingPlanes,
            IntersectSelectedPlanes
        }

        /// <summary>
        /// Partial selection takes precedence over clipping, so with both set the clipping planes
        /// play no separate role and the touch test uses AllPlanes.
        /// </summary>
        private EntitySelectionStrategy GetSelectionStrategy(SelectBox.SelectBoxContours selectBox)
        {
            if (_partialSelection)
                return EntitySelectionStrategy.IntersectSelectedPlanes;

            if (selectBox.ClippingPlanes.Any())
                return EntitySelectionStrategy.InsideSelectedAndClippingPlanes;

            return EntitySelectionStrategy.InsideSelectedPlanes;
        }

        /// <summary>
        /// Returns true when no visible part of the entity lies outside the box once clipped away
        /// parts are set aside. countHided counts objects that are invisible, excluded as
        /// transparent, or outside. If every object is counted, the entity is rejected. An object
        /// whose mesh cannot be fetched is neither counted nor rejected, so it still lets the
        /// entity pass.
        /// </summary>
        private bool IsEntityInsidePlanesWithClipping(EntityID entityId, 
            SceneBuilder.ObjID objId,
            Code aabbOverlapType,
            SelectBox.SelectBoxContours selectBoxContours, CancellationToken token)
        {
            var objectToCheck = new SceneBuilder.ObjRender(objId);
            var allObjsOfSameEntity = _sceneBuilder.TreeModel.GetAllObjsOfSameEntity(objectToCheck);
  
            
            // Materialised once so the final comparison uses the same object count as the loop.
            var arrOfObjsOfSameEntity = allObjsOfSameEntity.OfType<SceneBuilder.ObjRender>().ToArray();
            var countHided = 0;
        

            foreach (var obj in arrOfObjsOfSameEntity)
            {
                token.ThrowIfCancellationRequested();
    
                var objRegularVisualProps = new SceneBuilder.ObjRegularVisualProps(_instanceCadPartRegular, obj.ObjId.IndxObj);


                if (SceneBuilder.VisibleColor.Hide(objRegularVisualProps.VisibleColor))
                {
                    ++countHided;
                    continue;
                }

                if (!_includeTransparent && SceneBuilder.VisibleColor.Transparent(objRegularVisualProps.VisibleColor))
                {
                    ++countHided;
                    continue;
                }

                // The BVH result already classifies the hit object. INSIDE accepts it and OUTSIDE
                // counts it, while PARTIAL drops through to the mesh test.
                if (obj.ObjId.IndxObj == objId.IndxObj)
                {
                    if (aabbOverlapType == Code.INSIDE)
                    {
                        continue;
                    }
                    else if (aabbOverlapType == Code.OUTSIDE)
                    {
                        ++countHided;
                        continue;
                    }
                }
                else
                {
                    // Other objects are first tested by bounding box against AllPlanes. A failed
                    // lookup or a PARTIAL result falls through to the mesh test.
                    var obbCheckResult = _sceneBuilder.TryGetObjAABB(obj, out var min, out var max);
                    
                    if (obbCheckResult)
                    {
                        var objAABBOverlapType = SceneBuilder.PointCloudTree.PotreeWalker.TestPlanesCodeSide(ref min, ref max, selectBoxContours.AllPlanes);

                        if (objAABBOverlapType == Code.INSIDE)
                        {
                            continue;
                        }
                        else if (objAABBOverlapType == Code.OUTSIDE)
                        {
                            ++countHided;
                            continue;
                        }
                    }
                }

                var mesh_check_result = _sceneBuilder.TryGetObjMeshTriangles(obj, out var triangles, out var indices);
                
                if (mesh_check_result)
                {
                    // First pass: the vertices are tested against the clipping planes only,
                    // without stopping early, so that per-plane side arrays are kept for PARTIAL.
                    var hitClippingInfo = GetObjectOverlapResult(triangles, selectBoxContours.ClippingPlanes, false, token);
                    try
                    {
                        switch (hitClippingInfo.OverlapType)
                        {
                            case Code.OUTSIDE:
                                ++countHided;
                                // This continue leaves the switch and moves to the next object,
                                // and the finally still returns the pooled arrays.
                                continue;
                            case Code.PARTIAL:
                                {
                                    // For PARTIAL, the vertex list is replaced by the vertices
                                    // inside every clipping plane plus the points where triangle
                                    // edges cross the clipping planes, with duplicates removed.
                                    // The box test below then sees only the part that survives
                                    // clipping.
                                    var trianglesVertices = TrianglesHelper.GetTriangleVertices(triangles, indices);
                                    var clippedPlanesByTrianglePoints = GetPlanesWithEdgesIntersections(trianglesVertices, selectBoxContours.ClippingPlanes, hitClippingInfo);
                                    // ToArray runs the lazy edge-intersection iterator here,
                                    // before the finally releases the side arrays that it reads.
                                    triangles = triangles.Where(v => SceneBuilder.ArePlanesContainPoint(selectBoxContours.ClippingPlanes, v)).Concat(clippedPlanesByTrianglePoints).Distinct().ToArray();
                                    break;
                                }
                        }
                    }
                    finally
                    {
                        FreeOverlap(hitClippingInfo);
                    }
              
                    // Second pass with early stop: a single clipped vertex behind any box plane
                    // returns OUTSIDE, and that rejects the entity.
                    var hitInfo = GetObjectOverlapResult(triangles, selectBoxContours.BoxPlanes, true, token);

                    try
                    {
                        if (hitInfo.OverlapType == Code.OUTSIDE)
                        {
                            return false;
                        }
                        else if (hitInfo.OverlapType == Code.PARTIAL)
                        {
                            return false;
                        }
                    }
                    finally
                    {
                        FreeOverlap(hitInfo);
                    }
                }
            }
        
            // Example: three objects, one hidden and two inside, give countHided 1, and 1 != 3
            // selects the entity. If all three are hidden or outside, 3 == 3 rejects it.
            return countHided != arrOfObjsOfSameEntity.Length;
        }

        /// <summary>
        /// Gives back every side array that GetObjectOverlapResult handed to the result. Call it
        /// once per result, after any lazy reader of PartialOverlaps has finished.
        /// </summary>
        private void FreeOverlap(ObjectOverlapResult overlap)
        {
            foreach (var overlapPlane in overlap.PartialOverlaps)
            {
                _poolStates.Release(overlapPlane.VerticesSides);
            }
        }

        /// <summary>
        /// Strict containment. A BVH result other than INSIDE or PARTIAL rejects at once. Otherwise
        /// every visible object of the entity must pass, and any object found outside by bounding
        /// box or mesh rejects the entity. Objects with no mesh data and an inconclusive box are
        /// accepted.
        /// </summary>
        private bool IsEntityInsidePlanes(EntityID entityId, SceneBuilder.ObjID selectedObjId, Code aabbOverlapType,
            SelectBox.SelectBoxContours selectBoxContours, CancellationToken token)
        {
            switch (aabbOverlapType)
            {
                case Code.INSIDE:
                case Code.PARTIAL:
                    var objectToCheck = new SceneBuilder.ObjRender(selectedObjId);
                    var allObjsOfSameEntity = _sceneBuilder.TreeModel.GetAllObjsOfSameEntity(objectToCheck);
                    foreach (var obj in allObjsOfSameEntity.OfType<SceneBuilder.ObjRender>().ToArray())
                    {
                        token.ThrowIfCancellationRequested();
                        var objRegularVisualProps = new SceneBuilder.ObjRegularVisualProps(_instanceCadPartRegular, obj.ObjId.IndxObj);
                        if (SceneBuilder.VisibleColor.Hide(objRegularVisualProps.VisibleColor))
                            continue;

                        if (!_includeTransparent && SceneBuilder.VisibleColor.Transparent(objRegularVisualProps.VisibleColor))
                            continue;

                        // The hit object counts as inside when the BVH said INSIDE. When it said
                        // PARTIAL, it still has to pass the mesh test below.
                        if (obj.ObjId.IndxObj == selectedObjId.IndxObj)
                        {
                            if (aabbOverlapType == Code.INSIDE)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            var obbCheckResult = _sceneBuilder.TryGetObjAABB(obj, out var min, out var max);

                            if (obbCheckResult)
                            {
                                // Bounding box against AllPlanes: OUTSIDE rejects the entity and
                                // INSIDE accepts this object. PARTIAL, or a failed lookup, needs
                                // the mesh test.
                                var objAABBOverlapType = SceneBuilder.PointCloudTree.PotreeWalker.TestPlanesCodeSide(ref min, ref max, selectBoxContours.AllPlanes);
                                if (objAABBOverlapType == Code.OUTSIDE)
                                {
                                    return false;
                                }

                                if (objAABBOverlapType == Code.INSIDE)
                                {
                                    continue;
                                }
                            }
                        }

                        var mesh_check_result = _sceneBuilder.TryGetObjMeshTriangles(obj, out var triangles, out var indices);
                        
                        if (mesh_check_result)
                        {
                            // With early stop, any vertex behind any box plane yields OUTSIDE, so
                            // only meshes with all vertices accepted by every box plane get
                            // through.
                            var hitInfo = GetObjectOverlapResult(triangles, selectBoxContours.BoxPlanes, true, token);
                            try
                            {
                                if (hitInfo.OverlapType == Code.OUTSIDE)
                                {
                                    return false;
                                }
                                else if (hitInfo.OverlapType == Code.PARTIAL)
                                {
                                    return false;
                                }
                            }
                            finally
                            {
                                FreeOverlap(hitInfo);
                            }
                        }
                    }

                    // Reached when no visible object was found outside.
                    return true;

            }

            // BVH result OUTSIDE, or any other code, rejects the entity without looking at its
            // objects.
            return false;
        }

        /// <summary>
        /// Touch test: the entity is selected as soon as one visible object is found inside or
        /// crossing the box. Objects found outside are skipped, and false comes back only when no
        /// object touches.
        /// </summary>
        private bool IsEntityIntersectPlanes(EntityID entityId,
            SceneBuilder.ObjID selectedObjId,
            Code aabbOverlapType,
            SelectBox.SelectBoxContours selectBoxContours, CancellationToken token)
        {
            // A hit fully inside the box already touches it, so no per-object work is needed.
            if (aabbOverlapType == Code.INSIDE) 
                return true;

            var objectToCheck = new SceneBuilder.ObjRender(selectedObjId);
            var allObjsOfSameEntity = _sceneBuilder.TreeModel.GetAllObjsOfSameEntity(objectToCheck);

            foreach (var obj in allObjsOfSameEntity.OfType<SceneBuilder.ObjRender>().ToArray())
            {
                token.ThrowIfCancellationRequested();
                var objRegularVisualProps = new SceneBuilder.ObjRegularVisualProps(_instanceCadPartRegular, obj.ObjId.IndxObj);
                if (SceneBuilder.VisibleColor.Hide(objRegularVisualProps.VisibleColor))
                    continue;

                if (!_includeTransparent && SceneBuilder.VisibleColor.Transparent(objRegularVisualProps.VisibleColor))
                    continue;

                // A hit object the BVH reported as OUTSIDE is skipped. INSIDE and PARTIAL both
                // continue to the bounding box and mesh tests.
                if (obj.ObjId.IndxObj == selectedObjId.IndxObj)
                {
                    if (aabbOverlapType == Code.OUTSIDE)
                    {
                        continue;
                    }
                }
                else
                {
                    var obbCheckResult = _sceneBuilder.TryGetObjAABB(obj, out var min, out var max);

                    if (obbCheckResult)
                    {
                        // Here the results flip compared with the strict test: OUTSIDE skips the
                        // object and INSIDE selects the entity.
                        var objAABBOverlapType = SceneBuilder.PointCloudTree.PotreeWalker.TestPlanesCodeSide(ref min, ref max, selectBoxContours.AllPlanes);
                        if (objAABBOverlapType == Code.OUTSIDE)
                        {
                            continue;
                        }

                        if (objAABBOverlapType == Code.INSIDE)
                        {
                            return true;
                        }
                    }
                }

                var mesh_check_result = _sceneBuilder.TryGetObjMeshTriangles(obj, out var triangles, out var indices);
                
                if (mesh_check_result)
                {
                    // Without early stop, the side arrays of the planes that split the mesh are
                    // kept, and the PARTIAL checks below read them.
                    var hitInfo = GetObjectOverlapResult(triangles, selectBoxContours.AllPlanes, false, token);
                    try
                    {
                        if (hitInfo.OverlapType == Code.INSIDE)
                        {
                            return true;
                        }
                        else if (hitInfo.OverlapType == Code.PARTIAL)
                        {
                            // Three tests, cheapest first: a vertex inside every plane, then a
                            // triangle edge crossing a plane at a point inside all planes, then a
                            // box edge ray piercing a triangle. The last one catches a large
                            // triangle that covers the box with all its vertices outside.
                            if (IsAnyVertexInside(triangles, selectBoxContours.AllPlanes, hitInfo))
                            {
                                return true;
                            }


                            var trianglesVertices = TrianglesHelper.GetTriangleVertices(triangles, indices);

                            // Any and the calls beside it consume the lazy iterators inside the
                            // try, before FreeOverlap in the finally returns their side arrays.
                            if (GetPlanesWithEdgesIntersections(trianglesVertices, selectBoxContours.AllPlanes, hitInfo).Any()) return true;

                            if (GetRaysWithTrianglesIntersections(trianglesVertices, selectBoxContours.BoxRays, hitInfo).Any()) return true;
                        }
                    }
                    finally
                    {
                        FreeOverlap(hitInfo);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Bit i in a side array refers to vertexes[i], so this must get the same vertex array that
        /// produced objectOverlapResult. Only one partial plane's positive vertices are scanned,
        /// because a vertex inside every plane is necessarily on the accepted side of that plane.
        /// </summary>
        private bool IsAnyVertexInside(Vector3[] vertexes, Plane[] planes, ObjectOverlapResult objectOverlapResult)
        {
            // Partial overlaps are only stored with at least one set bit, so this picks the first
            // partial plane, and null means there are none.
            var objectOverlapPlaneWithVertices = objectOverlapResult.PartialOverlaps.FirstOrDefault(x => x.VerticesSides.CountSetted > 0);
            if (objectOverlapPlaneWithVertices == null)
            {
                return false;
            }

            var stateArray = objectOverlapPlaneWithVertices.VerticesSides;
            {
                // Walks the set bits in order. NextSetBit gives a negative value when none are
                // left.
                int index = stateArray.NextSetBit(0);
                while (index >= 0)
                {
                    Vector3 v = vertexes[index];

                    if (SceneBuilder.ArePlanesContainPoint(planes.ToArray(), v))
                    {
                        return true;
                    }

                    index = stateArray.NextSetBit(index + 1);
                }
            }
            return false;
        }

        /// <summary>
        /// Yields the points where any box ray hits any triangle. It yields nothing unless at least
        /// one plane splits the vertices, i.e. has both set and unset bits.
        /// </summary>
        private IEnumerable<Vector3> GetRaysWithTrianglesIntersections(TriangleVertices[] trianglesVertices,
            Ray[] boxRays,
            ObjectOverlapResult objectOverlapResult)
        {
            var objectOverlapPlaneWithVertices = objectOverlapResult.PartialOverlaps.Where(pv => pv.VerticesSides.CountSetted > 0 && pv.VerticesSides.Count > pv.VerticesSides.CountSetted).ToArray();
            if (objectOverlapPlaneWithVertices.Length == 0) yield break;


            foreach (var triangle in trianglesVertices)
            {
                var trianglePlane = new Plane(triangle.v0, triangle.v1, triangle.v2);
                foreach (var ray in boxRays)
                {
                    // Unity's Plane.Raycast returns false for a ray parallel to the triangle's
                    // plane or pointing away from it, so only hits ahead of the ray's origin are
                    // tested against the triangle.
                    if (trianglePlane.Raycast(ray, out var d))
                    {
                        var point = ray.GetPoint(d);
                        if (SceneBuilder.IsTriangleContainsPoint(triangle, point))
                        {
                            yield return point;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields the points where triangle edges cross each plane that splits the vertices,
        /// keeping only points inside all planes. The sequence is lazy and reads
        /// objectOverlapResult's pooled arrays, so it must be consumed before FreeOverlap.
        /// </summary>
        private IEnumerable<Vector3> GetPlanesWithEdgesIntersections(TriangleVertices[] triangleVertices,
            Plane[] planes,
            ObjectOverlapResult objectOverlapResult)
        {
            var objectOverlapPlaneWithVertices = objectOverlapResult.PartialOverlaps.Where(pv => pv.VerticesSides.CountSetted > 0 && pv.VerticesSides.Count > pv.VerticesSides.CountSetted).ToArray();
            if (objectOverlapPlaneWithVertices.Length == 0) yield break;

            foreach (var objectOverlapPlane in objectOverlapPlaneWithVertices)
            {
                var plane = objectOverlapPlane.Plane;

                foreach (var triangle in triangleVertices)
                {
                    // Bit k is set when vertex vk is on the plane's positive side. 0b000 and 0b111
                    // mean the triangle lies wholly on one side and has no crossing edge.
                    int sideBitmask = 0;

                    if (plane.GetSide(triangle.v0)) sideBitmask |= 0b001;
                    if (plane.GetSide(triangle.v1)) sideBitmask |= 0b010;
                    if (plane.GetSide(triangle.v2)) sideBitmask |= 0b100;

                    if (sideBitmask == 0b000 || sideBitmask == 0b111)
                    {
                        continue;
                    }

                    var triangleRays = new Ray[2];

                    // The lone vertex is the one whose side differs from the other two, e.g. 0b110
                    // means v1 and v2 are positive and v0 is not. The two edges touching the lone
                    // vertex are the ones that cross the plane.
                    if (sideBitmask == 0b001 || sideBitmask == 0b110) //v0 is alone
                    {
                        //v0 to v1
                        triangleRays[0] = new Ray(triangle.v0, triangle.v1 - triangle.v0);
                        //v2 to v0
                        triangleRays[1] = new Ray(triangle.v2, triangle.v0 - triangle.v2);
                    }
                    else if (sideBitmask == 0b010 || sideBitmask == 0b101) //v1 is alone
                    {
                        //v1 to v2
                        triangleRays[0] = new Ray(triangle.v1, triangle.v2 - triangle.v1);
                        //v0 to v1
                        triangleRays[1] = new Ray(triangle.v0, triangle.v1 - triangle.v0);
                    }
                    else //v2 is alone
                    {
                        //v2 to v0
                        triangleRays[0] = new Ray(triangle.v2, triangle.v0 - triangle.v2);
                        //v1 to v2
                        triangleRays[1] = new Ray(triangle.v1, triangle.v2 - triangle.v1);
                    }

                    // Each edge ray starts on one side and points at the other endpoint on the
                    // opposite side, so the crossing lies at a positive distance within the edge.
                    foreach (var edgeRay in triangleRays)
                    {
                        if (plane.Raycast(edgeRay, out var d))
                        {
                            var point = edgeRay.GetPoint(d);
                            // planes.ToArray() passes a copy of the planes, and a crossing counts
                            // only if it lies inside every plane, not just on the one being cut.
                            if (SceneBuilder.ArePlanesContainPoint(planes.ToArray(), point))
                            {
                                yield return point;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Classifies the vertices against all planes. OUTSIDE means some plane has every vertex on
        /// its rejected side, or with interruptIfObjectOutside any single rejected vertex. PARTIAL
        /// means at least one plane splits the vertices, and each such plane is returned with its
        /// side array. INSIDE covers everything else, including an empty vertex array or an empty
        /// plane list.
        /// </summary>
        private ObjectOverlapResult GetObjectOverlapResult(Vector3[] vertices, Plane[] planes,
            bool interruptIfObjectOutside, CancellationToken token = default)
        {
            var partialOverlaps = new List<PlaneWithVerticesOverlap>();

            // One pooled array sized to the vertex count is reused from plane to plane until a
            // partial plane claims it.
            var corners = _poolStates.Get(vertices.Length);

            try
            {
                foreach (var plane in planes)
                {
                    token.ThrowIfCancellationRequested();
                    corners.Reset();

                    for (int i = 0; i < vertices.Length; ++i)
                    {
                       var vertex = vertices[i];
                        if (SceneBuilder.IsOnPositiveSideOrIntersect(plane, vertex))
                        {
                            corners.Set(i, true);
                        }
                        else
                        {
                            // With early stop, any vertex rejected by any plane ends the test, so
                            // this mode can only return INSIDE or OUTSIDE.
                            if (interruptIfObjectOutside)
                            {
                                return ObjectOverlapResult.Create(Code.OUTSIDE);
                            }

                            corners.Set(i, false);
                        }
                    }

                    // Despite its name, this is true when at least one vertex was accepted. With
                    // vertices on the negative side too, the plane splits the object; with none
                    // accepted, all lie behind this plane.
                    var allVerticesIsPositive = corners.CountSetted > 0;
                    var anyVerticesOnNegativeSide = corners.Count > corners.CountSetted;

                    if (anyVerticesOnNegativeSide && !allVerticesIsPositive)
                    {
                        return ObjectOverlapResult.Create(Code.OUTSIDE);
                    }

                    // Example: 4 vertices with 3 accepted give CountSetted 3 and Count 4, so this
                    // plane is kept as a partial overlap.
                    if (anyVerticesOnNegativeSide && allVerticesIsPositive)
                    {
                        partialOverlaps.Add(new PlaneWithVerticesOverlap()
                        {
                            Plane = plane,
                            VerticesSides = corners
                        });
                        // The stored array now belongs to the result and is released by
                        // FreeOverlap, so a fresh one is taken for the next plane.
                        corners = _poolStates.Get(vertices.Length);
                    }
                }

                return partialOverlaps.Count > 0 ? ObjectOverlapResult.Create(Code.PARTIAL, partialOverlaps) : ObjectOverlapResult.Create(Code.INSIDE);
            }
            finally
            {
                // Releases only the array still held locally, never one already handed to
                // partialOverlaps.
                this._poolStates.Release(corners);
            }
        }

        /// <summary>
        /// Outcome of GetObjectOverlapResult: an overlap code plus, for PARTIAL, the planes that
        /// split the vertices.
        /// </summary>
        private class ObjectOverlapResult
        {
            public Code OverlapType { get; set; }

            public static ObjectOverlapResult Create(Code overlapType)
            {
                return new ObjectOverlapResult()
                {
                    OverlapType = overlapType,
                };
            }

            public static ObjectOverlapResult Create(Code overlapType, List<PlaneWithVerticesOverlap> sides)
            {
                return new ObjectOverlapResult()
                {
                    OverlapType = overlapType,
                    PartialOverlaps = sides,
                };
            }

            /// <summary>
            /// Defaults to an empty list, so FreeOverlap and the LINQ readers also work on INSIDE
            /// and OUTSIDE results.
            /// </summary>
            public List<PlaneWithVerticesOverlap> PartialOverlaps { get; set; }=new List<PlaneWithVerticesOverlap>();
        }

        private class PlaneWithVerticesOverlap
        {
            public Plane Plane { get; set; }
            /// <summary>
            /// Pooled bit array where bit i is set when vertex i was accepted by Plane. Its indices
            /// match the vertex array passed to GetObjectOverlapResult.
            /// </summary>
            public ArrayStatesZeroIndexed VerticesSides { get; set; }
        }
    }
}
