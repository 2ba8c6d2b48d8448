/*
 * Finds what a ray or a point hits in the loaded scene, and derives a project center from the
 * placed models. The public Raycast overloads fill a RaycastArgs from the defaults and lead into
 * Raycast(ray, args, hit). That method first shortens the ray to the segment left by the active
 * section and map clipping planes. It then calls raycast, which combines the scene's own BVH
 * search in internal_raycast with an optional physics raycast and keeps the nearer hit. The BVH
 * search uses the shared rayCast field as scratch state: its nearest fraction, nearestObjId and
 * data are reset, filled per part and read back afterwards, so one raycast must finish before the
 * next one uses that state. Room, area and space lookups cast vertical rays through raycastObjects
 * and pick an enclosing entity in findEntityByPoint, while ComputeProjectCenter groups visible
 * nodes by their CAD's UUID and lets CenterFinder choose a center.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using static ralveto.Project.Props5;

public sealed partial class SceneBuilder
{
    #region Raycast

    /// <summary>
    /// Resolves an ObjID to a point-cloud accessor. An invalid id, or a part index past the end of
    /// instanceCadParts, builds the accessor from null and -1. The return value is whatever IsValid
    /// reports for the accessor that was built.
    /// </summary>
    private bool GetObjPointCloudAccess(SceneBuilder.ObjID id, out ObjPointCloudAccess objPointCloud)
    {
        if (id.IsValid && id.IndxInstanceCadPart < instanceCadParts.Count)
        {
            InstanceCadPart pc = instanceCadParts[id.IndxInstanceCadPart];
            objPointCloud = new ObjPointCloudAccess(pc, id.IndxObj);
        }
        else
        {
            objPointCloud = new ObjPointCloudAccess(null, -1);
        }

        return objPointCloud.IsValid;
    }

    /// <summary>
    /// The default reach is the main camera's far clip plane, read again on every access.
    /// </summary>
    public float RaycastDefaultDistance { get { return getMainCamera().farClipPlane; } }
    /// <summary>
    /// Unity layer masks hold one bit per layer. -5 has every bit set except bit 2, and clearing
    /// bit 13 as well makes the default mask cover all layers except 2 and 13.
    /// </summary>
    public int RaycastDefaultLayerMask { get { return (-5 & ~(1 << 13)); } }
    public bool RaycastDefaultUsePhysics { get { return true; } }
    public bool RaycastDefaultIgnoreTransparency { get { return true; } }
    public bool RaycastDefaultIngoreClipping { get { return false; } }
    /// <summary>
    /// Returns a new instance on every read, so an overload can change fields on its copy without
    /// altering the defaults that other callers get.
    /// </summary>
    public RaycastArgs RaycastDefaultArgs
    {
        get
        {
            return new RaycastArgs
            {
                Distance = RaycastDefaultDistance,
                LayerMask = RaycastDefaultLayerMask,
                UsePhysics = RaycastDefaultUsePhysics,
                ignoreTransparency = RaycastDefaultIgnoreTransparency,
                ignoreClipping = RaycastDefaultIngoreClipping,
            };
        }
    }
    /// <summary>
    /// These convenience overloads override only the fields they take as parameters and delegate to
    /// the args-based Raycast, which applies clipping.
    /// </summary>
    public bool Raycast(Ray ray, out RaycastHitObj hit) { return Raycast(ray, RaycastDefaultArgs, out hit); }
    public bool Raycast(Ray ray, out RaycastHitObj hit, bool ignoreTransparency) { var args = RaycastDefaultArgs; args.ignoreTransparency = ignoreTransparency; return Raycast(ray, args, out hit); }
    /// <summary>
    /// This overload sets ignoreTransparency to true, the same as the default, and replaces only
    /// distance and mask.
    /// </summary>
    public bool Raycast_noCheckForTransparency(Ray ray, out RaycastHitObj hit, float distance, int layerMask) { var args = RaycastDefaultArgs; args.Distance = distance; args.LayerMask = layerMask; args.ignoreTransparency = true; return Raycast(ray, args, out hit); }
    /// <summary>
    /// UsePhysics is switched off here, so any hit comes from the scene search, and rayCast.data
    /// holds that search's triangle for the vertex output.
    /// </summary>
    public bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool ignoreTransparency, out Vector3 vert0, out Vector3 vert1, out Vector3 vert2) { var args = RaycastDefaultArgs; args.Distance = distance; args.LayerMask = layerMask; args.UsePhysics = false; args.ignoreTransparency = ignoreTransparency; return Raycast(ray, args, out hit, out vert0, out vert1, out vert2); }

    /// <summary>
    /// Reports the hit triangle's corners in world space. They are read from rayCast.data as left
    /// by the last internal_raycast. For a point-cloud hit, all three outputs equal the single
    /// transformed vert0. A miss, or a hit on anything other than an ObjRender, returns three zero
    /// vectors with the original hasHit.
    /// </summary>
    public bool Raycast(Ray ray, RaycastArgs args, out RaycastHitObj hit, out Vector3 vert0, out Vector3 vert1, out Vector3 vert2)
    {
        bool hasHit = Raycast(ray, args, out hit);
        if (hasHit)
        {
            // A physics hit stores a GameObject in hit.obj, so this cast yields null and the code
            // falls through to the zero vertices.
            var obj = hit.obj as ObjRender;
            if (obj != null)
            {
                ObjRegularAccess objRegular;
                ObjPointCloudAccess objPointCloud;
                GetObjAccess(obj.ObjId, out objRegular, out objPointCloud);

                if (objRegular.IsValid)
                {
                    Matrix4x4 matrix = objRegular.instanceCadPart.matrix;
                    Matrix4x4 matInv;
                    // If the object has a test-fit matrix, it is applied on top of the instance
                    // matrix, the same combination internal_raycast uses for the normal.
                    if (THIS.GetTestFitMatrix(obj.ObjId, objRegular.visible_color, out matInv))
                    {
                        matrix = matInv * matrix;
                    }

                    vert0 = matrix.MultiplyPoint3x4(rayCast.data.vert0);
                    vert1 = matrix.MultiplyPoint3x4(rayCast.data.vert1);
                    vert2 = matrix.MultiplyPoint3x4(rayCast.data.vert2);
                    return hasHit;
                }
                else if (objPointCloud.IsValid)
                {
                    vert0 = objPointCloud.instanceCadPart.matrix.MultiplyPoint3x4(rayCast.data.vert0);
                    vert1 = vert0;
                    vert2 = vert0;
                    return hasHit;
                }

                // Reached only when the id resolves to neither a regular nor a point-cloud object;
                // the vertices then fall through to zero.
                Log.WarningOnce(Log.WarningOnceId.SceneBuilder_Raycast_unexpected_nearest_type, "Unexpected nearestObj type");
            }
        }

        vert0 = Vector3.zero;
        vert1 = Vector3.zero;
        vert2 = Vector3.zero;
        return hasHit;
    }

    public bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool usePhysics, bool ignoreTransparent) { var args = RaycastDefaultArgs; args.Distance = distance; args.LayerMask = layerMask; args.UsePhysics = usePhysics; args.ignoreTransparency = ignoreTransparent; return Raycast(ray, args, out hit); }
    public bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool usePhysics, bool ignoreTransparent, bool ignoreClipping) { var args = RaycastDefaultArgs; args.Distance = distance; args.LayerMask = layerMask; args.UsePhysics = usePhysics; args.ignoreTransparency = ignoreTransparent; args.ignoreClipping = ignoreClipping; return Raycast(ray, args, out hit); }

    /// <summary>
    /// With clipping active, the segment from the origin to Distance is cut against each active
    /// plane in turn, each cut narrowing the running segment. With ignoreClipping set, or clipping
    /// off, the plain raycast runs over the whole length.
    /// </summary>
    public bool Raycast(Ray ray, RaycastArgs args, out RaycastHitObj hit)
    {
        if (Clipping && !args.ignoreClipping)
        {
            // The plane list is rented from ListPool and returned to it when the using scope ends,
            // including on the early return for EMPTY.
            using var _ = ListPool<Plane>.Get(out var planes);

            if (IsSectionClipping)
            {
                if (IsClippingCube)
                {
                    planes.AddRange(clippingBoxPlanes);
                }
                else
                {
                    planes.Add(ClippingPlane);
                }
            }

            if (IsMapClipping)
            {
                // Plane(normal, d) holds points where dot(normal, p) + d = 0, so this plane is
                // horizontal at y = MapClippingLevel; for a level of 3 it passes through y = 3.
                planes.Add(new Plane(Vector3.up, -MapClippingLevel));
            }

            var raySource = ray.origin;
            var raydTarget = ray.GetPoint(args.Distance);
            var isSomeSegment = false;

            // Each plane clips the segment already narrowed by the planes before it, so with
            // several planes the result is what all of them leave.
            for (int c = planes.Count, i = 0; i < c; i++)
            {
                var segmentPlaneType =
                    clippingSegmentPlane(
                        raySource,
                        raydTarget,
                        planes[i],
                        out var target1,
                        out var target2);

                switch (segmentPlaneType)
                {
                    case ClippingSegmentPlaneType.NO_CLIP:
                        //no need to calculate
                        continue;
                    // An EMPTY result ends the cast at once with a default hit and false, without
                    // running any search.
                    case ClippingSegmentPlaneType.EMPTY:
                        hit = default;
                        return false;
                    case ClippingSegmentPlaneType.SEGMENT:
                        {
                            isSomeSegment = true;
                            raySource = target1;
                            raydTarget = target2;
                        }
                        break;
                }
            }

            // If every plane reported NO_CLIP, the original ray and Distance are used unchanged.
            if (!isSomeSegment)
            {
                return raycast(ray, args, out hit);
            }

            // The narrowed segment becomes a new ray that starts at its source end. For example, a
            // segment from 20 to 50 units along the original ray becomes a ray starting 20 units
            // out with Distance 30.
            var epsilon = raydTarget - raySource;
            var distance = epsilon.magnitude;
            epsilon.Normalize();

            var profileRay = new Ray(raySource, epsilon);
            args.Distance = distance;

            if (raycast(profileRay, args, out hit))
            {
                // The distance is measured again from the caller's origin, not from the shifted
                // start. In the example above, a hit 5 units into the segment reports 25.
                hit.distance = (hit.point - ray.origin).magnitude;
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            return raycast(ray, args, out hit);
        }
    }


    /// <summary>
    /// Runs the scene search first and then, if UsePhysics is set, a physics raycast over the same
    /// range with the same mask. The physics result replaces the scene hit when there was none, or
    /// when the scene hit is at least as far away, so ties go to physics.
    /// </summary>
    private bool raycast(Ray ray, RaycastArgs args, out RaycastHitObj hit)
    {
        internal_raycast(ray, args, out hit);

        if (args.UsePhysics)
        {
            RaycastHit rh;
            if (Physics.Raycast(ray, out rh, args.Distance, args.LayerMask))
            {
                if (hit.obj == null || hit.distance >= rh.distance)
                {
                    // A collider named InteractiveCamera is stepped over by casting again from 0.1
                    // units past it, with the length shortened by the same amount. The offset is
                    // added back so distances stay measured from the original origin: a camera
                    // collider at 4 casts again from 4.1, and a hit 2 units further on reports
                    // 6.1. Only one step is tried, and a second camera hit is dropped.
                    if ("InteractiveCamera".Equals(rh.transform.gameObject.name))
                    {
                        var eps = rh.distance + 0.1f;
                        var regray = ray;
                        regray.origin = ray.GetPoint(eps);
                        if (Physics.Raycast(regray, out rh, args.Distance - eps, args.LayerMask))
                        {
                            if ((hit.obj == null || hit.distance >= rh.distance + eps) && !"InteractiveCamera".Equals(rh.transform.gameObject.name))
                            {
                                hit.obj = rh.transform.gameObject;
                                hit.distance = rh.distance + eps;
                                hit.point = rh.point;
                                hit.normal = rh.normal;
                                hit.backface = false;
                            }
                        }
                    }
                    else
                    {
                        hit.obj = rh.transform.gameObject;
                        hit.distance = rh.distance;
                        hit.point = rh.point;
                        hit.normal = rh.normal;
                        hit.backface = false;
                    }
                }
            }
        }
        // Success depends only on hit.obj, which either the scene search or the physics search may
        // have set.
        return hit.obj != null;
    }

    /// <summary>
    /// Walks every drawable part of every CAD. For each part it moves the ray ends into local space
    /// through the inverse matrix and lets the part's tree report overlapping nodes to the rayCast
    /// callbacks. After each part that reports a hit, rayTarget is pulled in to it, so later parts
    /// search a shorter segment and the final rayTarget is the nearest hit point.
    /// </summary>
    private void internal_raycast(Ray ray, RaycastArgs args, out RaycastHitObj hit)
    {
        rayCast.layerMask = args.LayerMask;
        rayCast.ignoreTransparency = args.ignoreTransparency;
        hit = new RaycastHitObj();

        // Clearing nearestObjId first ensures that a valid id after the loop was recorded during
        // this call.
        rayCast.nearestObjId = default(ObjID);

        var raySource = ray.origin;
        var rayTarget = ray.GetPoint(args.Distance);
        // Shown test-fit objects are searched first; a hit there shortens the segment before the
        // part loop begins.
        if (THIS.IsShowTestFit && THIS.IsExistTestFit)
        {
            if (internal_testfit_raycast(ray, args))
            {
                rayTarget = Vector3.Lerp(raySource, rayTarget, rayCast.nearest);
            }
        }

        foreach (Cad vc in cads)
        {
            foreach (InstanceCadPart instPart in vc.instanceCadParts)
            {
                if (instPart.AccessibleDraw)
                {
                    // nearest is a fraction along the current segment, reset for each part, and -1
                    // means that part had no hit.
                    rayCast.nearest = -1f;
                    var matrix = instPart.matrix_inverse;
                    rayCast.data.raySource = matrix.MultiplyPoint3x4(raySource);
                    rayCast.data.rayTarget = matrix.MultiplyPoint3x4(rayTarget);

                    var instPartReg = instPart as InstanceCadPartRegular;
                    if (instPartReg != null)
                    {
                        rayCast.instanceCadPartRegular = instPartReg;
                        instPartReg.cadPart.tree.reportBoxCastOverlappingNodex(
                            rayCast.bvhCallback,
                            rayCast.data.raySource,
                            rayCast.data.rayTarget);
                    }
                    else
                    {
                        var instPartPC = instPart as InstanceCadPartPointCloud;
                        if (instPartPC != null)
                        {
                            rayCast.instanceCadPartPC = instPartPC;
                            instPartPC.cadPart.tree.reportBoxCastOverlappingNodex(
                                rayCast.bvhCallbackPC,
                                rayCast.data.raySource,
                                rayCast.data.rayTarget);
                        }
                    }

                    // For example, with a segment 100 units long and nearest 0.25, rayTarget moves
                    // to 25 units out, and the next part searches only that far.
                    if (rayCast.nearest >= 0f)
                        rayTarget = Vector3.Lerp(raySource, rayTarget, rayCast.nearest);
                }
            }
        }

        if (rayCast.nearestObjId.IsValid)
        {
            hit.obj = new ObjRender(rayCast.nearestObjId);
            // The hit point is the fully shortened rayTarget, already in world space because the
            // lerp runs on world coordinates.
            hit.point = rayTarget;
            hit.distance = (hit.point - ray.origin).magnitude;

            ObjRegularAccess objRegular;
            ObjPointCloudAccess objPointCloud;
            GetObjAccess(rayCast.nearestObjId, out objRegular, out objPointCloud);

            if (objRegular.IsValid)
            {
                hit.backface = rayCast.data.backface;
                Matrix4x4 matrix = objRegular.instanceCadPart.matrix;
                Matrix4x4 matInv;
                if (THIS.GetTestFitMatrix(rayCast.nearestObjId, objRegular.visible_color, out matInv))
                {
                    matrix = matInv * matrix;
                }

                // MultiplyVector ignores translation, and the result is normalized again because
                // the instance or test-fit matrix may scale it.
                hit.normal = matrix.MultiplyVector(rayCast.data.normal);
                hit.normal.Normalize();
            }
            else if (objPointCloud.IsValid)
            {
                // A point-cloud hit gets a fixed upward normal, and its backface flag keeps the
                // default from the new RaycastHitObj.
                rayCast.data.rayTarget = rayTarget;
                hit.normal = new Vector3(0.0f, 1.0f, 0.0f);
            }
        }
    }

    /// <summary>
    /// Checks each test-fit object whose regular access resolves, whose visible color rayCast
    /// accepts and that has a test-fit matrix. The ray is moved into local space through the
    /// inverse of test-fit times instance matrix and filtered by the stored AABB. Only then is it
    /// intersected, and each fraction in 0..1 shortens rayTarget. Returns whether rayCast.nearest
    /// ended non-negative.
    /// </summary>
    private bool internal_testfit_raycast(Ray ray, RaycastArgs args)
    {
        var raySource = ray.origin;
        var rayTarget = ray.GetPoint(args.Distance);
        rayCast.nearest = -1f;

        foreach (var tfObj in THIS.testFitObjects)
        {
            var objId = tfObj.Key;
            ObjRegularAccess access;
            Matrix4x4 matInv;
            if (GetObjRegularAccess(objId, out access)
                && rayCast.isEnable(access.visible_color)
                && THIS.GetTestFitMatrix(objId, access.visible_color, out matInv))
            {
                Matrix4x4 matrix = matInv * access.instanceCadPart.matrix;
                var matrixInv = matrix.inverse;

                Vector3 rayS = matrixInv.MultiplyPoint3x4(raySource);
                Vector3 rayT = matrixInv.MultiplyPoint3x4(rayTarget);

                var bb = new QuantizedBvh.RayAabb(rayS, rayT);
                var tfObject = tfObj.Value;
                if (bb.Test(tfObject.aabbMin, tfObject.aabbMax))
                {
                    rayCast.data.raySource = rayS;
                    rayCast.data.rayTarget = rayT;

                    float hit = rayCast.intersect_and_fill_result(access);
                    if (hit >=0.0f && hit <= 1.0f)
                    {
                        rayTarget = Vector3.Lerp(raySource, rayTarget, hit);
                    }
                }
            }
        }

        return rayCast.nearest >= 0f;
    }

    /// <summary>
    /// Tests a single render object on its own: no clipping, no physics and no other parts take
    /// part. A test-fit matrix is applied like in the main search, and a miss or a non-render
    /// object returns false with an empty hit.
    /// </summary>
    public bool RaycastClash(
        Ray ray,
        Obj _obj,
        out RaycastHitObj hit,
        float distance)
    {
        // ~0 has all 32 bits set, so the object passes the layer filter whatever layer it is on.
        rayCast.layerMask = unchecked((int)~0); // all
        hit = new RaycastHitObj();

        ObjRender obj = _obj as ObjRender;
        if (obj == null) return false;

        ObjRegularAccess access;
        if (!GetObjRegularAccess(obj.ObjId, out access))
            return false;

        Vector3 raySource = ray.origin;
        Vector3 rayTarget = ray.GetPoint(distance);

        rayCast.nearest = -1f;
        rayCast.nearestObjId = default(ObjID);
        rayCast.instanceCadPartRegular = access.instanceCadPart;

        Matrix4x4 matrix = access.instanceCadPart.matrix;
        Matrix4x4 matrix_inv = access.instanceCadPart.matrix_inverse;

        Matrix4x4 matInv;
        if (THIS.GetTestFitMatrix(obj.ObjId, access.visible_color, out matInv))
        {
            matrix = matInv * matrix;

            // The stored inverse no longer matches once the test-fit matrix is combined in, so the
            // combined matrix is inverted here.
            matrix_inv = matrix.inverse;
        }

        rayCast.data.raySource = matrix_inv.MultiplyPoint3x4(raySource);
        rayCast.data.rayTarget = matrix_inv.MultiplyPoint3x4(rayTarget);

        // intersect gives a fraction along the local segment, negative for a miss. For example,
        // 0.5 on a 10-unit ray puts the hit 5 units from the origin.
        float bins = rayCast.intersect(access);
        if (bins >= 0f)
        {
            rayTarget = Vector3.Lerp(raySource, rayTarget, bins);

            hit.obj = _obj;
            hit.point = rayTarget;
            hit.distance = (hit.point - ray.origin).magnitude;

            hit.backface = rayCast.data.backface;
            hit.normal = matrix.MultiplyVector(rayCast.data.normal);
            hit.normal.Normalize();
            return true;
        }

        return false;
    }
    #endregion
    #region accept objects from raycast
    /// <summary>
    /// The ray's world AABB is transformed into each regular part's local space, and every tree
    /// node that overlaps it is reported through w.OnTriangle. Point-cloud parts are skipped.
    /// </summary>
    private void raycastObjects(
        Ray ray,
        float distance,
        Func<ObjID, bool> access,
        Action<ObjID, float> accum)
    {
        var w = new RaySegmentHits
        {
            access = access,
            sceneBuilder = this,
            accum = accum,

            raySource = ray.origin,
            rayTarget = ray.GetPoint(distance),
        };

        // The world AABB spans the two ends of the segment; for the vertical rays used by
        // findEntityByPoint, it has zero width in x and z.
        var bb = new Bounds();
        bb.SetMinMax(w.raySource, w.raySource);
        bb.Encapsulate(w.rayTarget);

        // The cursor fields in w are cleared before the walk, and curInstanceCadPartRegular is
        // then updated so that w holds the part whose tree is reporting.
        w.curInstanceCadPartRegular = null;
        w.curSource = default(Vector3);
        w.curTarget = default(Vector3);
        w.curInstanceSource = null;
        foreach (Cad vc in cads)
        {
            foreach (InstanceCadPart instPart in vc.instanceCadParts)
            {
                if (instPart.AccessibleDraw)
                {
                    var instRegPart = instPart as InstanceCadPartRegular;
                    if (instRegPart != null)
                    {
                        w.curInstanceCadPartRegular = instRegPart;

                        // The world box is taken into the part's local space, the same space
                        // internal_raycast uses to search that part's tree.
                        var tbb = SceneBuilder.EntitiesFactoryCad.TransformMinMax(
                                bb.min,
                                bb.max,
                                instPart.matrix_inverse);

                        instRegPart.cadPart.tree.reportAabbOverlappingNodex(
                            w.OnTriangle,
                            tbb.min,
                            tbb.max);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A downward ray whose length equals the model's full height collects candidates below the
    /// point. With none below, the result is null. An upward ray then prefers candidates hit in
    /// both directions, which means they enclose the point. If none enclose it, every candidate
    /// below is considered. UpdateNearestSegmentWithNormalizedDistance keeps the running best in H across both loops.
    /// </summary>
    private EntityID? findEntityByPoint(in Vector3 center, Dictionary<ObjID, EntityID> objToEntityMap)
    {
        var w = new AboveBelowEntities
        {
            objToEntityMap = objToEntityMap,
        };

        // The scene's overall bounds set the ray length. For example, a model spanning y from -2
        // to 30 casts 32 units each way, which reaches past its bottom or top from any point
        // inside it.
        GetAaBbObjects(out var m, out var M);

        var height = M.y - m.y;

        w.entitiesAbove = null;
        w.entitesBelow = null;

        var ray = new Ray(center, new Vector3(0f, -1f, 0f));
        raycastObjects(ray, height, w.IsMapped, w.AddBelow);

        // Returning null here is different from EntityID.Empty, which the later loops can still
        // return.
        if (w.entitesBelow == null || w.entitesBelow.Count == 0)
        {
            return null;
        }

        ray = new Ray(center, new Vector3(0f, 1f, 0f));
        raycastObjects(ray, height, w.IsMapped, w.AddAbove);

        float? H = null;

        if (w.entitiesAbove != null && w.entitiesAbove.Count > 0)
        {
            var entity = EntityID.Empty;

            //выбираем только те помещения у которых есть пересечения с обоими
            foreach (var kvp in w.entitesBelow)
            {
                if (w.entitiesAbove.Contains(kvp.Key))
                {
                    UpdateNearestSegmentWithNormalizedDistance(in kvp, ref H, ref entity);
                }
            }

            // An Empty entity means no candidate seen in both directions was selected, so the code
            // falls back to all candidates below.
            if (!entity.IsEmpty)
            {
                return entity;
            }
        }

        // Reached when nothing encloses the point. This can still return EntityID.Empty if UpdateNearestSegmentWithNormalizedDistance
        // selects nothing.
        EntityID entity2 = EntityID.Empty;
        foreach (var kvp in w.entitesBelow)
        {
            UpdateNearestSegmentWithNormalizedDistance(in kvp, ref H, ref entity2);
        }

        return entity2;
    }

    #endregion

    #region Room
    /// <summary>
    /// Maps the point to a room entity through objToEntityRoomMap and then looks up its RoomData. A
    /// null id, or an id missing from entityToRoomMap, gives null.
    /// </summary>
    public RoomData FindRoomByPoint(in Vector3 center)
    {
        EntityID? r = findEntityByPoint(in center, objToEntityRoomMap);

        if (r != null && entityToRoomMap.TryGetValue(r.Value, out var roomData))
        {
            return roomData;
        }

        return null;
    }

    public IReadOnlyList<RoomData> Rooms => rooms;

    public IReadOnlyDictionary<EntityID, IReadOnlyList<RoomData>> LinkToRoomsMap => linkToRoomsMap;
    public IReadOnlyDictionary<LevelMem, IReadOnlyList<RoomData>> LevelToRoomsMap => levelToRoomsMap;

    public bool IsExistRooms => rooms.Count > 0;
    #endregion
    #region Area
    /// <summary>
    /// Does the same lookup as FindRoomByPoint but through the area maps, returning RoomData or
    /// null.
    /// </summary>
    public RoomData FindAreaByPoint(in Vector3 center)
    {
        var r = findEntityByPoint(in center, objToEntityAreaMap);

        if (r != null && entityToAreaMap.TryGetValue(r.Value, out var roomData))
        {
            return roomData;
        }

        return null;
    }

    public IReadOnlyList<RoomData> Areas => areas;

    public IReadOnlyDictionary<EntityID, IReadOnlyList<RoomData>> LinkToAreasMap => linkToAreasMap;
    public IReadOnlyDictionary<LevelMem, IReadOnlyList<RoomData>> LevelToAreasMap => levelToAreasMap;

    public bool IsExistAreas => areas.Count > 0;
    #endregion
    #region Space
    /// <summary>
    /// Does the same lookup through the space maps; any point can be passed, not only a clash
    /// center.
    /// </summary>
    public RoomData FindSpaceByPoint(in Vector3 clashCenter)
    {
        var r = findEntityByPoint(in clashCenter, objToEntitySpaceMap);

        if (r != null && entityToSpaceMap.TryGetValue(r.Value, out var roomData))
        {
            return roomData;
        }

        return null;
    }

    public IReadOnlyList<RoomData> Spaces => spaces;

    public IReadOnlyDictionary<EntityID, IReadOnlyList<RoomData>> LinkToSpacesMap => linkToSpacesMap;
    public IReadOnlyDictionary<LevelMem, IReadOnlyList<RoomData>> LevelToSpacesMap => levelToSpacesMap;

    public bool IsExistSpaces => spaces.Count > 0;
    #endregion
    /// <summary>
    /// Returns (null, null) when there are no nodes or when every node is invisible.
    /// </summary>
    private (vim.BoundingBoxXYZ projectCenter, FarScenesReport report) ComputeProjectCenter()
    {
        if (nodes_world_transform.Count == 0)
        {
            return (null, null);
        }

        var report = new FarScenesReport();

        var nodesFiltered = new List<(EntitiesFactoryCad.NodeModel, SceneTransformInfo)>();
        foreach (var nodeTrans in nodes_world_transform)
        {
            if (!nodeTrans.Value.invisible)
            {
                nodesFiltered.Add((nodeTrans.Key as EntitiesFactoryCad.NodeModel, nodeTrans.Value));
            }
        }

        if (nodesFiltered.Count == 0)
        {
            return (null, null);
        }

        // Sorting by the owning CAD's UUID with an ordinal comparison puts the nodes of each CAD
        // next to each other, so the loop below can cut the list into runs.
        Comparison<(EntitiesFactoryCad.NodeModel, SceneTransformInfo)> comparison = (a, b) =>
        {
            (EntitiesFactoryCad.NodeModel nodeA, _) = a;
            (EntitiesFactoryCad.NodeModel nodeB, _) = b;

            return string.CompareOrdinal(nodeA.cadModel.cad.prj_cad.UUID, nodeB.cadModel.cad.prj_cad.UUID);
        };

        nodesFiltered.Sort(comparison);

        // Partionning
        var lastSceneName = nodesFiltered[0].Item1.cadModel.cad.prj_cad.UUID;
        var i_from = 0;

        var centerPartioner = new CenterFinder(MAX_SCENE_RAD);
        var cadSceneList = new List<CadInfo>();

        // Each time the UUID changes, the run from i_from up to idx, not including idx, becomes
        // one CadInfo whose box is added to the partitioner. With UUIDs A, A, B, the run 0..2
        // becomes A here and B is left for the final step.
        for (int idx = 1; idx < nodesFiltered.Count; idx++)
        {
            var nodeName = nodesFiltered[idx].Item1.cadModel.cad.prj_cad.UUID;
            if (lastSceneName != nodeName)
            {
                var item = new CadInfo(nodesFiltered[i_from].Item1);

                var box = item.ComputeCadBox(nodesFiltered, i_from, idx, ref report);
                cadSceneList.Add(item);
                centerPartioner.AddBox(box, item);

                lastSceneName = nodeName;
                i_from = idx;
            }
        }

        // Last element
        (var lastNode,_) = nodesFiltered[i_from];
        var lastItem = new CadInfo(lastNode);
        {
            var box = lastItem.ComputeCadBox(nodesFiltered, i_from, nodesFiltered.Count, ref report);
            cadSceneList.Add(lastItem);
            centerPartioner.AddBox(box, lastItem);
        }

        // ProcessPartitions runs after all boxes are added, and HasFar and CountPartitions are
        // read only after it.
        var projectCenter = centerPartioner.ProcessPartitions();
        if (centerPartioner.HasFar)
        {
            // When far scenes exist, the report is rebuilt to list every far CAD plus the first
            // near CAD in sorted order, each with its center converted to vim.Vector3d.
            report = new FarScenesReport
            {
                SceneCount = centerPartioner.CountPartitions
            };

            var heavyFound = false;

            foreach (var item in cadSceneList)
            {
                // heavyFound turns on at the first near item, so all far items are listed but only
                // one near item.
                if (item.isFar || (!heavyFound))
                {
                    // All far scenes here + first near scene for position
                    var pos = item.Center;
                    report.Scenes.Add(new FarScenesReport.SceneData
                    {
                        Name = item.nodeModel.cadModel.cad.Name,
                        PositionNavisVec = vim.Vector3d.ConvertToNavis(pos),
                    });

                    if (!item.isFar)
                        heavyFound = true;
                }
            }
        }

        return (projectCenter, report);
    }
}
