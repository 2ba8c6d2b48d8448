/*
 * Picks a camera position and a pin point for viewing one tree-model entity, then flies the camera
 * there and can isolate the entity. GetBestCameraPosition reads the entity's bounding box and
 * compares its three sizes to choose a set of rays from the box center. It hands them to
 * RayCastAABBPlanes_3dScene_AndBack, which tries each ray in turn against the box faces and the 3D
 * scene. A spot that passes the clutter test and sees the target directly wins with isolate false;
 * otherwise the first spot with room is kept with isolate true, and a fixed side view is the last
 * resort. The static lists aabbPlanes, rays and claustrafobicRays are cleared and refilled on each
 * search, so two searches must not run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using vim;
using static ralveto.Project.Props5;
using aux;
using static SceneBuilder;
using static SelectionResolver;
using Color = UnityEngine.Color;
using Plane = UnityEngine.Plane;
using Vector3 = UnityEngine.Vector3;

public static class CameraFocusOnObjectShared
{
    /// <summary>
    /// The pin is placed this far past the box face along the ray, and is later pulled back this
    /// far from the target's surface toward the camera.
    /// </summary>
    private const float pinOffsetFromHitObject = 0.3f;
    /// <summary>
    /// The camera stops this far short of whatever the outward ray hits.
    /// </summary>
    private const float cameraOffsetFromHitObject = 0.2f;
    /// <summary>
    /// An outward ray is rejected unless its free distance reaches this share of the view distance;
    /// with a view distance of 5 that is 4.25.
    /// </summary>
    private const float percentDistancePermitted = 0.85f;
    /// <summary>
    /// Floor for the view distance, so thin or tiny objects are not viewed from too close.
    /// </summary>
    private const float minCameraDistance = 4.265092f;
    /// <summary>
    /// Used twice: as the ratio one side must exceed both others by to count as dominant, and as
    /// the smallest average clutter-ray distance a camera spot may have.
    /// </summary>
    private const float claustrafobicThreshold = 3f;
    /// <summary>
    /// Distance counted for a clutter ray that hits nothing, so open space scores 6 and passes the
    /// threshold of 3.
    /// </summary>
    private const float claustrafobicDistanceIfNoHit = 6f;
    /// <summary>
    /// An object whose mean side length is below this is treated as small.
    /// </summary>
    private const float smallObjectThreshold = 2.4f;
    /// <summary>
    /// Extra margin added when a small object's pin is pushed sideways out of its box.
    /// </summary>
    private const float smallObjectPinSideOffset = 0.65f;
    /// <summary>
    /// The six face planes of the current target's box, rebuilt by GetCubePlanes on each search.
    /// </summary>
    private static readonly List<Plane> aabbPlanes = new List<Plane>(6);
    /// <summary>
    /// Candidate rays from the box center, rebuilt by one of the Get...Rays methods before each
    /// search.
    /// </summary>
    private static readonly List<Ray> rays = new List<Ray>();
    /// <summary>
    /// Rays used by NotClaustrafobicPosition, cleared on each call.
    /// </summary>
    private static readonly List<Ray> claustrafobicRays = new List<Ray>();

    /// <summary>
    /// Result of a search: where to put the pin, where the camera sits and its normalized view
    /// direction, and whether the entity should be isolated because it was not seen directly.
    /// </summary>
    public struct PinAndCamera
    {
        public Vector3 pinPos;
        public Vector3 cameraPos;
        public Vector3 cameraDir;
        public bool isolate;
    }

    public static async Task FocusOnObjectAsync(ITreeModel treeModel, EntityID entityID)
    {
        // Changes made while this block is open are not recorded for undo, including the isolate
        // step awaited below.
        using (var undoIgnore = V50.UndoRedo3D.Instance.GetIgnoreChangesDisposable())
        {
            SceneBuilder.ClearSectionCut(); // Remove Section Cut if any.
            Singleton<SectionBoxModel>.Instance.Clear(); // Reset Section Box
            GetBestCameraPosition(treeModel, entityID, out var posAndTarget);
            SetCamera(in posAndTarget, out var cameraTransform);

            if (posAndTarget.isolate)
            {
                // Isolation acts on the current selection, so an unselected entity is selected
                // only for the operation and deselected afterwards, leaving the user's selection
                // as it was.
                var wasSelected = treeModel.GetIsSelected(entityID);
                if (!wasSelected) treeModel.SetIsSelected(entityID, true);

                await TryApplyIsolateOperation(treeModel.GetVisualOperations(), aux.ProjectHelperShared.ProjectOrAppCancellationToken);

                if (!wasSelected) treeModel.SetIsSelected(entityID, false);
            }
        }
    }

    // Get Best Camera Position for TREE MODEL
    public static PinAndCamera GetBestCameraPosition(ITreeModel treeModel, EntityID targetID)
    {
        // The section cut and section box are cleared before the search so they do not limit the
        // scene raycasts; the SectionCutSave scope is disposed when the result is returned.
        using (V50.UndoRedo3D.Instance.GetIgnoreChangesDisposable())
        using (SectionCutSave.GetCurrent())
        {
            SceneBuilder.ClearSectionCut(); // Remove Section Cut if any.
            Singleton<SectionBoxModel>.Instance.Clear(); // Reset Section Box
            GetBestCameraPosition(treeModel, targetID, out var posAndTarget);
            return posAndTarget;
        }
    }

    // Get Best Camera Position for TREE MODEL
    public static void GetBestCameraPosition(ITreeModel treeModel, EntityID targetID, out PinAndCamera pinAndCamera)
    {
        // Null Check
        if (treeModel == null)
        {
            // With no model there is no box to search; a zero pin and camera are returned with a
            // nonzero direction so later code never gets a zero-length view vector.
            pinAndCamera = new PinAndCamera() { cameraDir = new Vector3(1,0,0)};
            return;
        }

        //Computing Bounding Box --> AABB
        treeModel.GetAABB(targetID, out var aabbMin, out var aabbMax);
        // Sizes are taken as absolute values, so the tests below hold even if min and max were
        // swapped on an axis.
        float width = Mathf.Abs(aabbMax.x - aabbMin.x);
        float height = Mathf.Abs(aabbMax.y - aabbMin.y);
        float depth = Mathf.Abs(aabbMax.z - aabbMin.z);

        //Computing 6 planes of the bounding Box
        GetCubePlanes(aabbPlanes, aabbMin, aabbMax);

        //Get Center of the Bounding box
        Vector3 aabbCenter = (aabbMax + aabbMin) / 2;

        // One side dominates when it exceeds both others three-fold; the later branches use half
        // of this, 1.5. For width 1, depth 1 and height 4, height wins the first test.
        float tolerance = claustrafobicThreshold;

        // For sides 1, 1 and 4 the mean is 2, below 2.4, so that object is small.
        bool isSmallObject = (width + height + depth) / 3 < smallObjectThreshold;

        // First Decision Making based on prominance of the planes
        // partition Step
        if (height > tolerance * width && height > tolerance * depth) //height dominating, height will no longuer be used (if height is low, could be ok)
        {
            // View distance is the dominant size but never below minCameraDistance: height 10
            // gives 10, height 2 gives 4.265092.
            float maxDim = height;
            maxDim = Mathf.Max(maxDim, minCameraDistance);
            // A tall object is looked at from rays fanned around the vertical axis.
            GetRays360aroundY(rays, aabbCenter); // Planes x, z // Good View UP is outside
            // On failure the chain does not try another branch; control drops to the fixed
            // fallback at the end.
            if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, maxDim, out pinAndCamera))
            {
                return;
            }
        }
        else if (depth > tolerance * width && depth > tolerance * height) //depth dominating, depth will no longuer be used (if width is low, could be ok)
        {
            // For a long object along Z, the straight rays run along X across the long side, with
            // Z used for the secondary cones.
            var viewVector = new Vector3(1, 0, 0);
            var viewVector2 = new Vector3(0, 0, 1);
            float maxDim = depth;
            maxDim = Mathf.Max(maxDim, minCameraDistance);
            GetRaysFromAllSides(rays, aabbCenter, viewVector, viewVector2); // Planes y, x
            if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, maxDim, out pinAndCamera))
            {
                return;
            }
        }
        else if (width > tolerance * depth && width > tolerance * height) // width dominating, width will no longuer be used (if depth is low, could be ok)
        {
            // Mirror of the depth case: straight rays along Z, secondary cones along X.
            var viewVector = new Vector3(0, 0, 1);
            var viewVector2 = new Vector3(1, 0, 0);
            float maxDim = width;
            maxDim = Mathf.Max(maxDim, minCameraDistance);
            GetRaysFromAllSides(rays, aabbCenter, viewVector, viewVector2); // Planes y, z
            if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, maxDim, out pinAndCamera))
            {
                return;
            }
        }
        else if (height > 0.5f * tolerance * width && depth > 0.5f * tolerance * width) // Width is too low - side view no longer
        {
            // Reached when no side is three times the others but height and depth both exceed 1.5
            // times width; for width 1, height 2 and depth 2 the object is viewed along X.
            var viewVector = new Vector3(1, 0, 0);
            var viewVector2 = new Vector3(0, 0, 1);
            float maxDim = height;
            maxDim = Mathf.Max(maxDim, minCameraDistance);
            GetRaysFromAllSides(rays, aabbCenter, viewVector, viewVector2); // Planes y, x
            if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, maxDim, out pinAndCamera))
            {
                return;
            }
        }
        else if (height > 0.5f * tolerance * depth && width > 0.5f * tolerance * depth) // depth is too low - front view no longer
        {
            // Height and width both exceed 1.5 times depth, so the object is viewed along Z.
            var viewVector = new Vector3(0, 0, 1);
            var viewVector2 = new Vector3(1, 0, 0);
            float maxDim = height;
            maxDim = Mathf.Max(maxDim, minCameraDistance);
            GetRaysFromAllSides(rays, aabbCenter, viewVector, viewVector2); // Planes y, z
            if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, maxDim, out pinAndCamera))
            {
                return;
            }
        }
        else if (width > 0.5f * tolerance * height && depth > 0.5f * tolerance * height) // Height is too low - top view no longer
        {
            //<!> No Second View
            float maxDim = Mathf.Max(width, height);
            // Width and depth both exceed 1.5 times height, so rays are fanned upward and downward
            // from the flat object.
            maxDim = Mathf.Max(maxDim, minCameraDistance);
            GetRaysForHorisontalPlane(rays, aabbCenter);// Planes x, z - So we don't have rays hitting the same planes
            if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, maxDim, out pinAndCamera))
            {
                return;
            }
        }
        else
        {
            // Honestly, it's a cube of a sorts, in that case, use simplest 360 view from across y                                        //<!> No Second View
            float maxDim = Mathf.Max(width, depth, height);
            // No side stands out, so the largest side sets the view distance.
            maxDim = Mathf.Max(maxDim, minCameraDistance);
            GetRays360aroundY(rays, aabbCenter); // Planes x, z
            if (RayCastAABBPlanes_3dScene_AndBack(rays, targetID, aabbPlanes, isSmallObject, pinOffsetFromHitObject, cameraOffsetFromHitObject, maxDim, out pinAndCamera))
            {
                return;
            }
        }

        //Secure Fallback in case of Raycast failure
        var pinPos = (aabbMax + aabbMin) / 2;
        // Fixed fallback: camera 10 units toward negative X from the box center, looking along
        // positive X, with isolation requested since no view was checked.
        Vector3 camPos = pinPos - new Vector3(10, 0, 0);
        pinAndCamera = new PinAndCamera()
        {
            pinPos = pinPos,
            cameraPos = camPos,
            cameraDir = (pinPos - camPos).normalized,
            isolate = true,
        };
    }

    //SetCamera
    public static void SetCamera(in PinAndCamera pinAndCamera, out vim.Marker.CameraTransform cameraTransform)
    {
        // The current 3D camera's field of view is passed so the built shot matches what the
        // viewer will show.
        var fov = UnityHelpersShared.Camera3d.fieldOfView;

        // Up is derived from the view direction alone, so the shot has no roll of its own.
        var up = Scene3DHelperShared.CalculateUp(pinAndCamera.cameraDir);

        //Add Camera Shot
        cameraTransform = MarkersHelperShared.RaycastAndGetVimCameraTransform(pinAndCamera.cameraPos, pinAndCamera.cameraDir, up, fov);

        //Move To Camera Shot
        var position = cameraTransform.Position.ToV3();
        // The fly target comes from the returned camera transform, not directly from pinAndCamera,
        // so any adjustment made by the marker helper is kept.
        var direction = cameraTransform.Forward.ToV3();
        var upTemp = cameraTransform.Up.ToV3();
        UnityHelpersShared.PrepareCameraForViewer(ref direction, ref upTemp); // When on Viewer to make sure we eliminate Revolution, use visualiser camera instead of property camera
        LSingleton<FlyCameraShared>.Instance.FlyCamera(position, direction, upTemp);
    }

    //Set Section Box
    public static void SetSectionBox(ITreeModel treeModel, EntityID id)
    {
        // The box is grown to at least 6.56168 on each axis around its own center before cutting,
        // so a thin object still gets room around it.
        treeModel.GetAABB(id, out var min, out var max);
        ExtendTheBoxToMinSize(6.56168f, ref min, ref max);
        Singleton<SectionBoxModel>.Instance.CutObjectsByBox(min, max);
    }

    /// <summary>
    /// Returns false with an OK result when no isolate operation could be added to vops, so callers
    /// can tell that nothing was applied; otherwise the visual operations are applied and their
    /// result returned.
    /// </summary>
    public static async Task<(bool result, TreeModelResult res)> TryApplyIsolateOperation(System.Collections.Generic.List<VisualOperation> vops, CancellationToken token)
    {
        if (MarkersHelperShared.TryAddIsolateSelectionInTransparency(vops, true))
        {
            var res = await HelperV5.SetVisualOperationsAsync(true, token, vops, true);
            return (true, res);
        }
        return (false, TreeModelResult.OK);
    }

    // We need to make aabbMin and aabbMax bigger to bring the camera more backward : The Bounding box won't be cut : Camera Hit won't be blocked
    private static void ExtendTheBoxToMinSize(float minBoxSize, ref Vector3 aabbMin, ref Vector3 aabbMax)
    {
        //stretch box if too small
        var sizeBy2 = minBoxSize / 2;

        // X
        if (aabbMax.x - aabbMin.x < minBoxSize)
        {
            // For x from 1 to 2 and a minimum of 6.56168, the center is 1.5 and the axis becomes
            // -1.78084 to 4.78084; axes already at least the minimum are left as they are.
            var middleCenterX = (aabbMax.x - aabbMin.x) / 2 + aabbMin.x;
            aabbMax.x = middleCenterX + sizeBy2;
            aabbMin.x = middleCenterX - sizeBy2;
        }

        // Y
        if (aabbMax.y - aabbMin.y < minBoxSize)
        {
            var middleCenterY = (aabbMax.y - aabbMin.y) / 2 + aabbMin.y;
            aabbMax.y = middleCenterY + sizeBy2;
            aabbMin.y = middleCenterY - sizeBy2;
        }

        // Z
        if (aabbMax.z - aabbMin.z < minBoxSize)
        {
            var middleCenterZ = (aabbMax.z - aabbMin.z) / 2 + aabbMin.z;
            aabbMax.z = middleCenterZ + sizeBy2;
            aabbMin.z = middleCenterZ - sizeBy2;
        }
    }
    /// <summary>
    /// Tries rays in list order, so earlier rays have priority. For each ray that meets a box face,
    /// the pin goes just past the face and a ray cast outward from the pin finds room for the
    /// camera. A camera spot that passes the clutter test and whose return ray hits the target
    /// returns at once with isolate false. Otherwise the first spot with room is used with isolate
    /// true, and false is returned when no ray gave one.
    /// </summary>
    private static bool RayCastAABBPlanes_3dScene_AndBack(List<Ray> rays, EntityID targetID, List<Plane> aabbPlanes, bool isSmallObject, float pinOffsetFromHitObject, float cameraOffsetFromHitObject, float goodViewDistance, out PinAndCamera pinAndCamera)
    {
        // The first camera spot with room is remembered here as the fallback if no ray sees the
        // target directly.
        Vector3? possiblePinPos = null;
        Vector3? possibleCameraPos = null;
        Ray? possibleRay = null;
        int rayCount = 0;

        foreach (var ray in rays)
        {
            rayCount++;
            // From the box center the nearest face ahead is where the ray leaves the box; rays
            // that meet no face are skipped.
            var intersection = GetIntersection(ray, aabbPlanes);
            if (intersection != null)
            {
                // Moving the pin 0.3 past the face places it just outside the box along the ray.
                var pinPos = ((Vector3)intersection) + (ray.direction * pinOffsetFromHitObject);

                // The direction from the box center through the pin equals the ray direction, and
                // the ray starts at the pin so the target's own surface behind it is not hit.
                var fromPinRaycasting = new Ray(pinPos, pinPos - ray.origin);
                var hitFromPoint = SceneBuilder.Instance.Raycast(fromPinRaycasting, out var hitpoint, 1000000f); //pinPos works nicely //ray.origin diverge

                Vector3? camPoint = null;
                if (!hitFromPoint)
                {
                    Debug.DrawRay(fromPinRaycasting.origin, fromPinRaycasting.direction, Color.yellow, 10f);
                    // Nothing blocks the outward ray, so the camera goes the full view distance
                    // from the pin.
                    camPoint = fromPinRaycasting.origin + goodViewDistance * fromPinRaycasting.direction;
                }
                else
                {
                    // Free room is the distance to the blocker minus 0.2. With a view distance of
                    // 5, a hit at 6 gives 5.8, which is capped to 5; a hit at 4 gives 3.8, below
                    // 4.25, so this ray yields no camera spot.
                    float alpha = (hitpoint.point - fromPinRaycasting.origin).magnitude - cameraOffsetFromHitObject;
                    float maxDistPermitted = goodViewDistance * percentDistancePermitted;
                    if (alpha > maxDistPermitted)
                    {
                        float validAlpha = alpha > goodViewDistance ? goodViewDistance : alpha;
                        camPoint = fromPinRaycasting.origin + fromPinRaycasting.direction * validAlpha;
                    }
                }

                if (camPoint.HasValue)
                {
                    //Store a possible option
                    if (!possiblePinPos.HasValue)
                    {
                        possiblePinPos = pinPos;
                        possibleCameraPos = camPoint;
                        possibleRay = ray;
                    }

                    // The return ray points from the camera spot back toward the pin, the way the
                    // camera would look.
                    var fromCameraPointRaycasting = new Ray(camPoint.Value, -fromPinRaycasting.direction);
                    // Verify if the Camera is in a Claustrafobic position
                    if (NotClaustrafobicPosition(fromCameraPointRaycasting.origin, fromCameraPointRaycasting.direction) && RaycastTargetEntityID(fromCameraPointRaycasting, targetID, out var hit))
                    {
                        // The pin sits 0.3 in front of the target's visible surface, on the camera
                        // side.
                        var pinPos2 = hit.point - pinOffsetFromHitObject * fromCameraPointRaycasting.direction;

                        // For small Rectangles, Keep the same as the Claustrofobic position but switch a little YES.png to safely apply isolate YES.png
                        if (isSmallObject) // Can be improved when better camera position is detected at the same level Y
                        {
                            // ray.origin is the box center, which the sideways push measures from.
                            var pinPositionUpFrontTheBox = DetermineBestPinBosAroundTheBoxForSmallObject(ray.origin, pinPos2, aabbPlanes, fromCameraPointRaycasting.origin);
                            pinAndCamera = new PinAndCamera()
                            {
                                pinPos = pinPositionUpFrontTheBox,
                                cameraPos = fromCameraPointRaycasting.origin,
                                cameraDir = fromCameraPointRaycasting.direction,
                                isolate = false,
                            };
                        }
                        else
                        {
                            pinAndCamera = new PinAndCamera()
                            {
                                pinPos = pinPos2,
                                cameraPos = fromCameraPointRaycasting.origin,
                                cameraDir = fromCameraPointRaycasting.direction,
                                isolate = false,
                            };
                        }
                        return true;
                    }
                }                
            }
        }

        // No ray saw the target directly, so the first spot with room is used; the direction is
        // recomputed from pin to camera because a small object's pin may have moved, and isolation
        // is requested so the target shows through what blocks it.
        if (possiblePinPos.HasValue && possibleCameraPos.HasValue && possibleRay.HasValue)
        {
            var pin = (Vector3)possiblePinPos;
            var camera = (Vector3)possibleCameraPos;
            if (isSmallObject)
            {
                pin = DetermineBestPinBosAroundTheBoxForSmallObject(possibleRay.Value.origin, pin, aabbPlanes, camera);
            }
            pinAndCamera = new PinAndCamera()
            {
                pinPos = pin,
                cameraPos = camera,
                cameraDir = (pin - camera).normalized,
                isolate = true,
            };
            return true;
        }

        // No ray met a box face, or none had room for the camera.
        pinAndCamera = default;
        return false;
    }

    /// <summary>
    /// Pushes a small object's pin out of its box, sideways to the view, along whichever of the
    /// view's up or right directions reaches a box face sooner, plus 0.65. For faces 0.5 up and 1.0
    /// right of the center, the pin moves 1.15 along up. If either ray meets no face the pin is
    /// left unchanged.
    /// </summary>
    private static Vector3 DetermineBestPinBosAroundTheBoxForSmallObject(Vector3 aabbCenter, Vector3 pinPositionUpFrontTheBox, List<Plane> aabbPlanes, Vector3 cameraPos)
    {
        var camForward = (aabbCenter - cameraPos).normalized;
        var upVector = Scene3DHelperShared.CalculateUp(camForward);
        var rightVector = SceneBinding.FindRight(camForward);

        var up = new Ray(aabbCenter, upVector);
        var right = new Ray(aabbCenter, rightVector);

        var upRayIntersection = GetIntersection(up, aabbPlanes);
        var rightRayIntersection = GetIntersection(right, aabbPlanes);

        Vector3 pinPos;
        if (upRayIntersection != null && rightRayIntersection != null)
        {
            // Choose Direction Up or Right as More Near Collision
            float upDistance = (aabbCenter - (Vector3)upRayIntersection).magnitude;
            float rightDistance = (aabbCenter - (Vector3)rightRayIntersection).magnitude;

            // Place a New PinPos on one direction Up or Right
            if (upDistance < rightDistance)
            {
                pinPos = PositionOneSideOrTheOther(pinPositionUpFrontTheBox, cameraPos, up.direction, upDistance + smallObjectPinSideOffset);
            }
            else
            {
                pinPos = PositionOneSideOrTheOther(pinPositionUpFrontTheBox, cameraPos, right.direction, rightDistance + smallObjectPinSideOffset);
            }
        }
        else
        {
            pinPos = pinPositionUpFrontTheBox;
        }

        return pinPos;
    }

    /// <summary>
    /// Tries the pin shifted along direction; a ray from the camera toward that point decides the
    /// side. The shifted point is kept when nothing is hit, or when the hit is farther from the
    /// camera than it is from that point; otherwise the pin is shifted the same distance the
    /// opposite way.
    /// </summary>
    private static Vector3 PositionOneSideOrTheOther(Vector3 pinPositionUpFrontTheBox, Vector3 cameraPos, Vector3 direction,
        float distanceToMove)
    {
        Vector3 pinPos;
        var checkNewPinPos = pinPositionUpFrontTheBox + direction * distanceToMove;
        var fromCam = new Ray(cameraPos, checkNewPinPos - cameraPos);
        var hitCheck = SceneBuilder.Instance.Raycast(fromCam, out var hitObj);
        if (hitCheck)
        {
            if (hitObj.distance > (hitObj.point - checkNewPinPos).magnitude) //Shot behind the Point
            {
                //Nothing if Nothing in front : go the Checked Pin Position
                pinPos = checkNewPinPos;
            }
            else
            {
                //Hit Something Before the Point : Hit the object - Go the opposite
                pinPos = pinPositionUpFrontTheBox - direction * distanceToMove;
            }
        }
        else
        {
            pinPos = checkNewPinPos;
        }

        return pinPos;
    }

    /// <summary>
    /// Averages the distances of the cone rays around the view direction, counting 6 for a ray that
    /// hits nothing, and passes when the average exceeds 3. Hits at 1 and 2 with two misses give
    /// (1+2+6+6)/4 = 3.75, which passes.
    /// </summary>
    private static bool NotClaustrafobicPosition(Vector3 cameraPoint, Vector3 forward)
    {
        claustrafobicRays.Clear();
        SceneBinding.AddRaysInCone(claustrafobicRays, cameraPoint, forward.normalized, 4, 120, 0);

        float averageDistance = 0f;
        int raycastCount = claustrafobicRays.Count;
        foreach (var ray in claustrafobicRays)
        {
            var hit = SceneBuilder.Instance.Raycast(ray, out var hitInfo);
            if (hit)
            {
                averageDistance += hitInfo.distance;
            }
            else
            {
                averageDistance += claustrafobicDistanceIfNoHit;
            }
        }
        averageDistance /= raycastCount;

        return averageDistance > claustrafobicThreshold;
    }

    /// <summary>
    /// Returns the closest plane crossing ahead of the ray origin, or null when the ray crosses
    /// none of the planes.
    /// </summary>
    private static Vector3? GetIntersection(Ray ray, List<Plane> aabbPlanes)
    {
        Vector3? intersection = null;
        float? currentMinDistance = null;
        foreach (var p in aabbPlanes)
        {
            if (p.Raycast(ray, out var enter))
            {
                // On equal distances the plane met first in the list is kept.
                if (currentMinDistance != null && currentMinDistance <= enter) continue;
                currentMinDistance = enter;
                intersection = ray.origin + enter * ray.direction;
            }
        }
        return intersection;
    }

    private static void GetCubePlanes(List<Plane> aabbPlanes, Vector3 aabbMin, Vector3 aabbMax)
    {
        // Each face gets an outward normal: the three min faces pass through aabbMin and the three
        // max faces through aabbMax.
        aabbPlanes.Clear();
        aabbPlanes.Add(new Plane(new Vector3(-1, 0, 0), aabbMin));
        aabbPlanes.Add(new Plane(new Vector3(0, -1, 0), aabbMin));
        aabbPlanes.Add(new Plane(new Vector3(0, 0, -1), aabbMin));
        aabbPlanes.Add(new Plane(new Vector3(1, 0, 0), aabbMax));
        aabbPlanes.Add(new Plane(new Vector3(0, 1, 0), aabbMax));
        aabbPlanes.Add(new Plane(new Vector3(0, 0, 1), aabbMax));
    }

    // Raycast EntityID
    private static bool RaycastTargetEntityID(Ray ray, EntityID targetID, out RaycastHitObj hit)
    {
        // With no scene builder or tree model nothing can be matched, so the hit stays default and
        // false is returned.
        hit = default;
        var builder = SceneBuilder.Instance;
        var treeModel = builder?.TreeModel;
        if (builder == null || treeModel == null) return false;

        // The first match uses the user's selection resolution, so the hit resolves to the same
        // entity a click would select.
        var selectionType = SettingsServiceBase.Instance.CurrentSettings.SelectionResolution.Value;

        if (builder.Raycast(ray, out hit))
        {
            //Get by Selection Type
            if (hit.obj is Obj obj)
            {
                var id = treeModel.EntityIDbyObj(obj, selectionType);
                if (!id.IsEmpty)
                {
                    //Direct Found
                    if (id.Equals(targetID))
                    {
                        return true;
                    }
                }
                //Get HyperGraph* Path
                id = treeModel.EntityIDbyObj(obj, SelectionResolutionType.Geometry);
                if (!id.IsEmpty)
                {
                    if (id.Equals(targetID))
                    {
                        return true;
                    }

                    List<EntityID> path = treeModel.GetPath(id);
                    if (path != null && path.Contains(targetID))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private static void GetRaysForHorisontalPlane(List<Ray> rays, Vector3 aabbCenter)
    {
        // Cones are aimed straight up and straight down from the center, so the rays leave through
        // different faces.
        rays.Clear();
        var newViewUp = new Vector3(0, 1, 0);
        SceneBinding.AddRaysInCone(rays, aabbCenter, newViewUp, 3, 120, 0);
        SceneBinding.AddRaysInCone(rays, aabbCenter, -newViewUp, 3, 120, 0);
    }

    private static void GetRaysFromAllSides(List<Ray> rays, Vector3 aabbCenter, Vector3 viewVector, Vector3 viewVector2)
    {
        // The straight rays along plus and minus viewVector come first, so those views are tried
        // before the surrounding cones and the secondary cones around viewVector2.
        rays.Clear();
        rays.Add(new Ray(aabbCenter, viewVector));
        SceneBinding.AddRaysInCone(rays, aabbCenter, viewVector, 3, 60, 15);
        rays.Add(new Ray(aabbCenter, -viewVector));
        SceneBinding.AddRaysInCone(rays, aabbCenter, -viewVector, 3, 60, 15);
        SceneBinding.AddRaysInCone(rays, aabbCenter, viewVector2, 4, 60, 135);
        SceneBinding.AddRaysInCone(rays, aabbCenter, -viewVector2, 4, 60, 135);
    }

    private static void GetRays360aroundY(List<Ray> rays, Vector3 aabbCenter)
    {
        // All three cone sets are built around the vertical axis from the box center.
        rays.Clear();
        var yUp = new Vector3(0, 1, 0);
        SceneBinding.AddRaysInCone(rays, aabbCenter, yUp, 4, 180, 15);
        SceneBinding.AddRaysInCone(rays, aabbCenter, yUp, 3, 120, 50);
        SceneBinding.AddRaysInCone(rays, aabbCenter, yUp, 3, 240, -50);
    }
    
    #region DEBUG
    /// <summary>
    /// Calls to these helpers are removed at compile time unless FOCUS_DEBUG is defined.
    /// </summary>
    [System.Diagnostics.Conditional("FOCUS_DEBUG")]
    private static void DebugWarn(string message)
    {
        Debug.LogWarning(message);
    }

    [System.Diagnostics.Conditional("FOCUS_DEBUG")]
    private static void DebugErr(string message)
    {
        Debug.LogError(message);
    }

    [System.Diagnostics.Conditional("FOCUS_DEBUG")]
    private static void DebugLine(in Vector3 start, in Vector3 end, in Color color, float duration)
    {
        Debug.DrawLine(start, end, color, duration);
    }

    [System.Diagnostics.Conditional("FOCUS_DEBUG")]
    private static void DebugRay(in Vector3 start, in Vector3 dir, in Color color, float duration)
    {
        Debug.DrawRay(start, dir, color, duration);
    }
    #endregion

}
