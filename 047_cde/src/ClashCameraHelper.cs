/*
 * Picks a camera pose for viewing a group of clashes inside a section box.
 * GetBestCameraPositionForGroup either frames the whole box along a fixed direction or, when
 * automatic framing around the clash is requested, goes through GetAutomaticCameraPosition. That
 * path averages the clash points, estimates how many raycasts scoring would cost, and hands off to
 * GetBestCameraPosition. GetBestCameraPosition classifies the box by its proportions and routes to
 * one strategy, which lazily yields candidate (look-at point, offset to camera) pairs. GetCamera
 * then either takes the first pair or raycasts each candidate toward the clashed objects through
 * SceneBuilder.Instance and keeps the best-scoring one. The static debug flag makes every stage
 * append to the shared DebugString and draw marker cubes and rays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;
using static ralveto.Project.Props5;
using static AdvancedCameraHelper;
using static ClashHelperShared;
using static SceneBuilder;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;


public static class ClashCameraHelper
{
    /// <summary>
    /// Mirrors the shared flag. When true, methods append trace text to DebugString and draw cubes
    /// and rays in the scene; none of the debug branches change the computed pose.
    /// </summary>
    public static bool debug => ClashHelperShared.debug;
    
    /// <summary>
    /// Internal camera result: pos is the camera position and forward the unit view direction.
    /// GetCamera produces it as the negated, normalized look vector, and GetAutomaticCameraPosition
    /// converts it into the API camera with GetClashCamera.
    /// </summary>
    public struct Camera
    {
        public Vector3 pos;
        public Vector3 forward;
    }

    #region Public methods
    /// <summary>
    /// Wraps a position and view direction into the API camera. The field of view comes from the
    /// shared 3D camera and the up vector is derived from forward, so callers only supply where the
    /// camera sits and where it points.
    /// </summary>
    public static global::Evvirel.Clashes.ClashesAPI.Camera GetClashCamera(Vector3 cameraPos, Vector3 forward)
    {
        return new global::Evvirel.Clashes.ClashesAPI.Camera()
        {
            Forward = forward,
            Fov = aux.UnityHelpersShared.Camera3d.fieldOfView,
            Position = cameraPos,
            Up = Scene3DHelperShared.CalculateUp(forward)
        };
    }
    /// <summary>
    /// Returns a camera for a clash group according to the view settings. The zoom factor is
    /// clamped to [0,1] first, so a setting of 1.4 acts as 1. Only the combination of fitting the
    /// section box around the clash with an automatic angle uses the raycast-aware automatic
    /// search; every other combination frames the section box along a fixed direction.
    /// </summary>
    public static global::Evvirel.Clashes.ClashesAPI.Camera GetBestCameraPositionForGroup<HC, LC>(HC highClash, NN<Box> sectionBox, global::Evvirel.Clashes.SClashesTestIssueViewSettings viewSettings)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        global::Evvirel.Clashes.ClashesAPI.Camera cameraPos = null;
        float zoomFactor = Mathf.Clamp01(viewSettings.DefaultZoomFactor);

        if (viewSettings.SectionBoxFitAroundAsEnum() == SectionBoxFitAround.Clash &&
            viewSettings.CameraAngleAsEnum() == CameraAngle.Automatic)
        {
            cameraPos = GetAutomaticCameraPosition<HC, LC>(highClash, sectionBox, zoomFactor);
        }
        else
        {
            CameraAngle cameraAngle = viewSettings.CameraAngleAsEnum();

            // whatever, overwrite automatic for now
            if (cameraAngle == CameraAngle.Automatic)
                cameraAngle = CameraAngle.Top;

            // The preset angle, together with the horizontal and vertical angle settings,
            // determines the forward vector used for the box fit.
            Vector3 forward = GetCameraForward(cameraAngle, viewSettings.CameraHorizontalAngle, viewSettings.CameraVerticalAngle);

            // The fixed-angle view is fitted to the section box corners, not to the clash points,
            // so it frames the whole box wherever the clashes lie inside it.
            sectionBox.nn.GetMinMax(out Vector3 sbmin, out Vector3 sbmax);
            
            cameraPos = GetClashCamera(GetCameraByAABB(forward, sbmin, sbmax, zoomFactor), forward);
        }

        return cameraPos;
    }

    // uncertainty_principle: tries to fit all clashed on screen without minimal zoom, attempts to fit fully in the section box while being close to the center of clashes cloud
    public static global::Evvirel.Clashes.ClashesAPI.Camera GetAutomaticCameraPosition<HC, LC>(HC highClash, NN<Box> sectionBox, float zoomFactor)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        // Centroid of all clash centers and extra contact points, which the strategies later
        // compare against the box center. GetCenterOfMass returns a plain Vector3, so the nullable
        // wrapper always has a value.
        Vector3? centerO = GetCenterOfMass<HC,LC>(highClash);
        Vector3 center = centerO.Value;

        // Holds the distinct entities seen so far, so an object taking part in several clashes is
        // charged only once. auxList is scratch storage handed to every GetFirstEnities call.
        HashSet<EntityID> differentEntities = new HashSet<EntityID>();
        List<ClashV70Item> auxList = new List<ClashV70Item>();
        // Raycast budget: each clash costs 1 and each newly seen entity costs 3. Example: three
        // clashes that each bring two new entities cost 3 × (1 + 6) = 21, leaving 4, so scoring is
        // allowed. A fourth such clash drives the budget to -3 and stops the loop.
        int maxRaycasts = 25;
        int budjet = maxRaycasts;
        foreach(LC cl in highClash.GetEnumerationOfClashes())
        {
            budjet -= 1;

            GetFirstEnities(auxList, cl, out ClashV70Item? entity1, out ClashV70Item? entity2);
            // Local copy of the static flag with the same value; it only shadows the property
            // inside the loop.
            bool debug = ClashCameraHelper.debug;
            
            if (entity1 is {} freeBind1 && differentEntities.Add(freeBind1.Entity))
            {
                budjet -= 3;
            }
            if (entity2 is {} freeBind2 && differentEntities.Add(freeBind2.Entity))
            {
                budjet -= 3;
            }
            
            // Once over budget, the remaining clashes are not inspected, and the negative budget
            // disables raycast scoring below.
            if(budjet < 0)
            {
                if(!debug)
                    break;
                else
                {
                    DebugString += "\nwill need too many raycasts, break";
                    break;
                }
            }
        }

        List<LC> constrainedClashes;
        // A non-negative budget means the loop visited every clash without breaking, so all
        // clashes are collected for raycast scoring. Otherwise null makes GetCamera take each
        // strategy's first candidate without any raycasts.
        if (budjet >= 0)
        {
            constrainedClashes = new List<LC>(highClash.GetEnumerationOfClashes());
            if (debug)
            {
                DebugString += "\n" + $"will need {(maxRaycasts - budjet)} raycasts for {differentEntities.Count} differentEntities across {constrainedClashes.Count} clashes";
            }
        }
        else
        {
            constrainedClashes = null;
        }

        // The strategy result holds position and forward; it is converted to the API camera with
        // the current field of view.
        var pos = GetBestCameraPosition(center, sectionBox, zoomFactor, constrainedClashes);

        return GetClashCamera(pos.pos, pos.forward);
    }

    /// <summary>
    /// Averages clash centers together with every point in each clash's OtherContacts, each point
    /// counting once, so a clash with many contacts pulls the centroid harder. Example: centers
    /// (0,0,0) and (4,0,0) plus one contact (2,3,0) give (6,3,0)/3 = (2,1,0). With no clashes the
    /// count stays 0 and the float division yields NaN components.
    /// </summary>
    static Vector3 GetCenterOfMass<HC,LC>(HC highClash)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        Vector3 clashesCenter = Vector3.zero;
        int clashesCount = 0;
        foreach (LC cl in highClash.GetEnumerationOfClashes())
        {
            clashesCount++;
            clashesCenter += cl.Center;
            if (cl.OtherContacts is {} contacts)
            {
                foreach (var cont in contacts)
                {
                    clashesCount++;
                    clashesCenter += cont;
                }
            }
        }

        clashesCenter /= clashesCount;
        return clashesCenter;
    }

    /// <param name="raycastClashes">For small number of raycasts, such as for clash cube camera generation. Null if not to esteblish relation between a camera position and an part of an object highlighted</param>
    public static Camera GetBestCameraPosition<LC>(Vector3 clashesCenter, NN<Box> sectionBoxNN, float zoomFactor01, List<LC> raycastClashes = null)
        where LC : ILowClash
    {
        // When the scene builder, its tree model or the section box is missing, a fixed pose at
        // the origin looking along +x is returned, so callers always receive a camera.
        SceneBuilder builder = SceneBuilder.Instance; 
        // Scratch list shared by every GetFirstEnities call made while scoring this request.
        var auxList = new List<ClashV70Item>();
        var treeModel = builder?.TreeModel;
        if (builder == null || treeModel == null || sectionBoxNN.nn == null)
        {
            Debug.LogError($"Error: can't create clash camera, sb: {sectionBoxNN.nn != null}");
            return new Camera()
            {
                pos = Vector3.zero,
                forward = new Vector3(1,0,0)
            };
        }
        
        Box sectionBox = sectionBoxNN.nn;
        
        // Ext holds half sizes, so x, y and z are the full edge lengths used for the shape test.
        var x = 2 * sectionBox.Ext.x;
        var y = 2 * sectionBox.Ext.y;
        var z = 2 * sectionBox.Ext.z;

        if (debug)
        {
            DebugString += "\n" + $"xyx: {x}, {y}, {z}";
        }

        if(debug)
            aux.SceneHelper.DrawCube(clashesCenter, Color.magenta, 0.3f);

        // An axis counts as dominant when it is more than three times another. The checks run in
        // order: column along y, then z, then x; then planes thin in x, thin in z, and thin in y;
        // anything left is treated as cube-like. Example: half extents (4,1,4) give sizes 8, 2, 8.
        // These fail every column test and both vertical-plane tests, but pass the
        // horizontal-plane test because 8 > 6 on both x and z.
        const float minRatioToDetectDirection = 3f;
        if (y > minRatioToDetectDirection * x && y > minRatioToDetectDirection*z) // vertical column - looks along y
        {
            if(debug)
                DebugString += "\nvertical y column";
            return CalculateBestViewForVerticalColumnClash(clashesCenter, sectionBox, raycastClashes, auxList, y, zoomFactor01);
        }
        if(z > minRatioToDetectDirection*x && z > minRatioToDetectDirection*y) // horisontal column - along z
        {
            if(debug)
                DebugString += "\nhorisontal z block";
            // For the z column the long axis is z and the cross axis is x; GetVectorZXY rebuilds
            // world vectors from (z, x, y) parts.
            return ClaculateBestViewForHorisontalColumnClash(clashesCenter, sectionBox, GetZ, GetVectorZXY, GetX, raycastClashes, auxList, zoomFactor01);
        }
        if(x > minRatioToDetectDirection*y && x > minRatioToDetectDirection*z) // horisontal column - along x
        {
            if(debug)
                DebugString += "\nhorisontal x block";
            // Same strategy with x as the long axis and z as the cross axis, reassembled through
            // GetVectorXZY.
            return ClaculateBestViewForHorisontalColumnClash(clashesCenter, sectionBox, GetX, GetVectorXZY, GetZ, raycastClashes, auxList, zoomFactor01);
        }

        if (y > minRatioToDetectDirection * x && z > minRatioToDetectDirection *x)
        {
            if(debug)
                DebugString += "\nvertical plane y-z";
            return ClaculateBestViewForVerticalPlaneZY(clashesCenter, sectionBox, raycastClashes, auxList, zoomFactor01);
        }
        if (y > minRatioToDetectDirection * z && x > minRatioToDetectDirection *z)
        {
            if(debug)
                DebugString += "\nvertical plane y-x";
            return ClaculateBestViewForVerticalPlaneXY(clashesCenter, sectionBox, raycastClashes, auxList, zoomFactor01);
        }
        if (x > minRatioToDetectDirection* y && z > minRatioToDetectDirection * y)
        {
            if(debug)
                DebugString += "\nhorisontal plane";
            return ClaculateBestViewForHorisontalPlaneClash(clashesCenter, sectionBox, raycastClashes, auxList, zoomFactor01);
        }

        if(debug)
            DebugString += "\ncube-like shape";
        return ClaculateBestViewForCubeClash(clashesCenter, sectionBox, raycastClashes, auxList, zoomFactor01);
    }
    #endregion

    #region Main strategy methods
    /// <summary>
    /// Handles a tall, thin box. The look-at point sits on the column axis, shifted toward the
    /// clash's height, and the camera sits out to the side where the clash lies horizontally,
    /// tilted toward the clash's half. Three candidates are tried around the column in 120° steps.
    /// </summary>
    private static Camera CalculateBestViewForVerticalColumnClash<LC>(Vector3 clashesCenter, Box sectionBox, List<LC> raycastClashes, List<ClashV70Item> auxList, float ySide, float zoomFactor01)
        where LC : ILowClash
    {
        float signY = Mathf.Sign(clashesCenter.y - sectionBox.Center.y);
        // signY selects the upper or lower half. Mathf.Sign returns 1 at zero, so a clash exactly
        // at mid-height counts as upper.
        float clashY = Mathf.Abs(clashesCenter.y - sectionBox.Center.y);


        float angleHMin = 10; //degree
        float angleHMax = 30; //degree
        float FovH = 60; //degree
        // Vertical offset of the look-at point, capped at 0.6 of the full column height.
        float lookVNotNormalizedY = Mathf.Min(clashY, ySide * 0.6f);
        // The tilt runs from 10° for a clash at mid-height toward 30° near an end and is returned
        // in radians, together with a distance for a 60° field. The zoom factor then adjusts that
        // distance.
        var (baseAngleH, newLookDistance) = GetAngleAndDistaceToSeePointOnAStick(ySide, clashY, angleHMin, angleHMax, FovH);
        newLookDistance = GetDistanceByZoomFator(newLookDistance, zoomFactor01);

        Vector3 lookAtPoint = sectionBox.Center + signY * lookVNotNormalizedY * Vector3.up;
        
        // Horizontal direction from the box axis to the clash. A clash exactly on the axis has no
        // direction, so +x is used instead.
        Vector2 clashDifferentCoords2 = new Vector2(clashesCenter.x, clashesCenter.z) - new Vector2(sectionBox.Center.x, sectionBox.Center.z);
        if (clashDifferentCoords2 == Vector2.zero)
            clashDifferentCoords2 = new Vector2(1, 0);

        // Builds a unit vector whose horizontal part is cos(tilt) along that direction and whose
        // vertical part is sin(tilt); the debug check below verifies its length is 1.
        Vector2 rotatedByStep = Mathf.Cos(baseAngleH)* (clashDifferentCoords2).normalized;
        float rotatedByStepY = Mathf.Sin(baseAngleH);
        Vector3 lookVector = new Vector3(rotatedByStep.x, rotatedByStepY, rotatedByStep.y);
        {
            if (debug && Mathf.Abs(lookVector.magnitude - 1) > 0.0001f)
                Debug.LogError("err x5647839");
        }
        // Scaled to the view distance and mirrored vertically for a lower-half clash, so the
        // camera is above upper clashes and below lower ones. This vector points from the look-at
        // point to the camera.
        lookVector = newLookDistance * new Vector3(lookVector.x, lookVector.y * signY, lookVector.z);
        
        return GetCamera(GetLookVectorList(), raycastClashes, auxList);

        IEnumerable<(Vector3, Vector3)> GetLookVectorList()
        {
            int sidesToTry = 3;
            // Each step after the first rotates the captured lookVector itself by 120° about world
            // up. The candidates are therefore the clash-side view and the two views a third of a
            // turn away; without raycasts, GetCamera takes only the first.
            Quaternion stepRotation = Quaternion.AngleAxis(360f / sidesToTry, Vector3.up);

            for (int i = 0; i < sidesToTry; i++)
            {
                if(i != 0)
                    lookVector = stepRotation * lookVector;

                yield return (lookAtPoint, lookVector);
            }
        }
    }

    /// <summary>
    /// Handles a long horizontal box. GetPr reads the long axis, GetSc the horizontal cross axis,
    /// and GetVector assembles a world vector from (long, cross, y) parts. The look-at point moves
    /// along the long axis toward the clash. Four candidates sit in the four diagonal quadrants of
    /// the cross section, each offset along the long axis toward the clash's end.
    /// </summary>
    private static Camera ClaculateBestViewForHorisontalColumnClash<LC>(Vector3 clashesCenter, Box sectionBox, Func<Vector3, float> GetPr, Func<float, float, float, Vector3> GetVector, Func<Vector3, float> GetSc,
        List<LC> raycastClashes, List<ClashV70Item> auxList, float zoomFactor01)
        where LC : ILowClash
    {
        float lookDistance;

        // Half length along the long axis; yLen is the full length fed to the stick calculation.
        float LookPointTargetPr = GetPr(sectionBox.Ext);
        float yLen = LookPointTargetPr * 2;
        
        float LookPointTargetSc = GetSc(sectionBox.Ext)*2;
        float lookPointTargetY = sectionBox.Ext.y*2;
        float clashesRelativePr = GetPr(clashesCenter) - GetPr(sectionBox.Center);
        // signPr tells which end of the column the clash is nearer.
        float signPr = Mathf.Sign(clashesRelativePr);
        if (signPr == 0)
            signPr = 1;

        float angleHMin = 10; //degree
        float angleHMax = 45; //degree
        float FovH = 90; //degree
        // Long-axis offset of the look-at point, capped at 0.6 of the half length. The same capped
        // value drives the tilt, which ranges from 10° to 45° with a 90° field.
        float lookVNotNormalizedY = Mathf.Min(Mathf.Abs(clashesRelativePr), LookPointTargetPr * 0.6f);
        var (baseAngleH, newLookDistance) = GetAngleAndDistaceToSeePointOnAStick(yLen, lookVNotNormalizedY, angleHMin, angleHMax, FovH);

        newLookDistance = GetDistanceByZoomFator(newLookDistance, zoomFactor01);
        
        // GetVector(1,0,0) is the unit vector along the long axis, so the look-at point shifts
        // from the box center toward the clash's end.
        Vector3 lookAtPoint = sectionBox.Center + signPr * lookVNotNormalizedY * GetVector.Invoke(1, 0, 0);
        

        // Direction of the clash from the box axis within the (cross, y) section. When the clash
        // lies on the axis, it defaults to the cross axis.
        Vector2 clashDifferentCoords2 = new Vector2(GetSc(clashesCenter), clashesCenter.y) - new Vector2(GetSc(sectionBox.Center), sectionBox.Center.y);
        if (clashDifferentCoords2 == Vector2.zero)
            clashDifferentCoords2 = new Vector2(1, 0);
        // cosAngle measures how close that direction is to the cross axis. A steeper direction is
        // replaced by the default angle, keeping its signs: 20° when cross size plus height is
        // under 10, otherwise 45°. Example: a clash straight above the axis, (0,1), has cosAngle
        // 0, which is below cos 45° ≈ 0.707, so the direction becomes (0.707, 0.707).
        float cosAngle = Mathf.Abs(clashDifferentCoords2.x / clashDifferentCoords2.magnitude);
        float defaultAngle = ((LookPointTargetSc + lookPointTargetY)<10) ? 20 : 45;
        float defaultCosAngle = Mathf.Cos(defaultAngle * Mathf.Deg2Rad);
        if (cosAngle < defaultCosAngle)
        {
            float defaultSinAngle = Mathf.Sin(defaultAngle * Mathf.Deg2Rad);
            clashDifferentCoords2 = new Vector2(Mathf.Sign(clashDifferentCoords2.x) * defaultCosAngle, Mathf.Sign(clashDifferentCoords2.y) * defaultSinAngle);
        }
        // The cross-section part gets length cos(tilt), and the long-axis part gets sin(tilt) with
        // the clash's end sign, so the combined vector has unit length before scaling.
        Vector2 rotatedByStep = Mathf.Cos(baseAngleH) * (clashDifferentCoords2).normalized;
        float rotatedByStepY = Mathf.Sin(baseAngleH)*signPr;
        

        lookDistance = newLookDistance;
        Vector3 LookCenterPos = lookAtPoint;
        Vector3 primarylookCoord = new Vector3(rotatedByStepY,  0, 0);
        Vector2 lookVectorScY = new Vector2(rotatedByStep.x, rotatedByStep.y);

        return GetCamera(GetLookVectorList(), raycastClashes, auxList);

        IEnumerable<(Vector3, Vector3)> GetLookVectorList()
        {
            Vector3 lookPointNotScalled = LookCenterPos;

            // Yields the clash-side cross direction above the axis first, then the mirrored cross
            // side, then both below. The vertical part uses the absolute value, so the first
            // candidate always views from above, even for a clash below the axis.
            float coordY = Mathf.Abs(lookVectorScY.y);
            yield return (lookPointNotScalled ,lookDistance * GetVector( primarylookCoord.x, lookVectorScY.x, coordY));
            yield return (lookPointNotScalled ,lookDistance * GetVector( primarylookCoord.x, -lookVectorScY.x, coordY));
            yield return (lookPointNotScalled ,lookDistance * GetVector( primarylookCoord.x, lookVectorScY.x, -coordY));
            yield return (lookPointNotScalled ,lookDistance * GetVector( primarylookCoord.x, -lookVectorScY.x, -coordY));
        }
    }

    /// <summary>
    /// Handles a box thin along z. The look-at point lies on the z face nearest the clash, placed
    /// within the face from the clash's x and y offsets, and the camera sits in front of that face.
    /// The second candidate is the same view from the opposite z face.
    /// </summary>
    private static Camera ClaculateBestViewForVerticalPlaneXY<LC>(Vector3 clashesCenter, Box sectionBox, List<LC> raycastClashes, List<ClashV70Item> auxList, float zoomFactor01)
        where LC : ILowClash
    {

        Vector3 clashRelativeToBoxCenter = clashesCenter - sectionBox.Center;
        // SignOne maps each offset to ±1 with zero counting as +1, so a centred clash picks the +z
        // face.
        Vector3 signs = SignOne(clashRelativeToBoxCenter);
        if(debug)
            DebugString += "\nVerticalPlaneXY";
        
        return GetCamera(GetVertPlaneLookVector(), raycastClashes, auxList);

        IEnumerable<(Vector3, Vector3)> GetVertPlaneLookVector()
        {
            // Face size in x by y. GetUPPosAndLookForPointInPlane clamps the clash point into this
            // face and returns the in-face point plus a camera offset built around the plane
            // normal.
            Vector2 planeSize = 2 * new Vector2(sectionBox.Ext.x, sectionBox.Ext.y);
            
            var (lookAt2D, lookVector) = GetUPPosAndLookForPointInPlane(new Vector2(clashRelativeToBoxCenter.x, clashRelativeToBoxCenter.y), planeSize, Vector3.right, Vector3.up, HorisontalPlaneConfiguration, zoomFactor01);
            Vector3 lookAtPoint1 = sectionBox.Center + new Vector3(lookAt2D.x, lookAt2D.y, signs.z*sectionBox.Ext.z);
            // The z part of the returned offset is forced to point out of the chosen face, because
            // the helper's base direction, the cross product of up and right, is -z here.
            Vector3 lookVector1 = new Vector3(lookVector.x, lookVector.y, signs.z*Mathf.Abs(lookVector.z));
            {
                if (debug)
                    aux.SceneHelper.DrawCube(lookAtPoint1, Color.black, 0.3f);
                yield return (lookAtPoint1, lookVector1);
            }

            // Mirror candidate on the far face, with the offset pointing out of that face.
            Vector3 lookAtPoint2 = sectionBox.Center + new Vector3(lookAt2D.x, lookAt2D.y, -signs.z*sectionBox.Ext.z);
            Vector3 lookVector2 = new Vector3(lookVector.x, lookVector.y, -signs.z*Mathf.Abs(lookVector.z));
            {
                if (debug)
                    aux.SceneHelper.DrawCube(lookAtPoint2, Color.black, 0.3f);
                yield return (lookAtPoint2, lookVector2);
            }
        }
    }

    /// <summary>
    /// Same scheme as the XY plane for a box thin along x. The plane is z by y, the look-at point
    /// lies on the x face nearest the clash, and the second candidate uses the opposite x face.
    /// </summary>
    private static Camera ClaculateBestViewForVerticalPlaneZY<LC>(Vector3 clashesCenter, Box sectionBox, List<LC> raycastClashes, List<ClashV70Item> auxList, float zoomFactor01)
        where LC : ILowClash
    {
        Vector3 clashRelativeToBoxCenter = clashesCenter - sectionBox.Center;
        Vector3 signs = SignOne(clashRelativeToBoxCenter);
        if(debug)
            DebugString += "\nVerticalPlaneZY";
        
        return GetCamera(GetVertPlaneLookVector(), raycastClashes, auxList);

        IEnumerable<(Vector3, Vector3)>  GetVertPlaneLookVector()
        {
            Vector2 planeSize = 2 * new Vector2(sectionBox.Ext.z, sectionBox.Ext.y);
            // The clash's z and y offsets are passed as the in-plane coordinates, which is why
            // lookAt2D.x is written back into z and lookAt2D.y into y.
            var (lookAt2D, lookVector) = GetUPPosAndLookForPointInPlane(new Vector2(clashRelativeToBoxCenter.z, clashRelativeToBoxCenter.y), planeSize, Vector3.forward, Vector3.up, HorisontalPlaneConfiguration, zoomFactor01);

            Vector3 lookAtPoint1 = sectionBox.Center + new Vector3(signs.x * sectionBox.Ext.x, lookAt2D.y, lookAt2D.x);
            // The base direction here is the cross product of up and forward, which is +x, so the
            // x part is forced out of the chosen face.
            Vector3 lookVector1 = new Vector3(signs.x*Mathf.Abs(lookVector.x), lookVector.y, lookVector.z);
            {
                if (debug)
                    aux.SceneHelper.DrawCube(lookAtPoint1, Color.black, 0.3f);
                yield return (lookAtPoint1, lookVector1);
            }

            Vector3 lookAtPoint2 = sectionBox.Center + new Vector3(-signs.x * sectionBox.Ext.x, lookAt2D.y, lookAt2D.x);
            Vector3 lookVector2 = new Vector3(-signs.x*Mathf.Abs(lookVector.x), lookVector.y, lookVector.z);
            {
                if (debug)
                    aux.SceneHelper.DrawCube(lookAtPoint2, Color.black, 0.3f);
                yield return (lookAtPoint2, lookVector2);
            }
        }
    }

    /// <summary>
    /// Cube-like boxes are viewed across their wider horizontal side. A larger x half extent leads
    /// to viewing through the z faces; otherwise, including equal extents, the ZY variant views
    /// through the x faces.
    /// </summary>
    private static Camera ClaculateBestViewForCubeClash<LC>(Vector3 clashesCenter, Box sectionBox, List<LC> raycastClashes, List<ClashV70Item> auxList, float zoomFactor01)
        where LC : ILowClash
    {
        if (sectionBox.Ext.x > sectionBox.Ext.z)
            return ClaculateBestViewForVerticalPlaneXY(clashesCenter, sectionBox, raycastClashes, auxList, zoomFactor01);

        return ClaculateBestViewForVerticalPlaneZY(clashesCenter, sectionBox, raycastClashes, auxList, zoomFactor01);
    }

    /// <summary>
    /// Handles a flat box thin along y. Candidates look at a point on the top or bottom face toward
    /// the clash's corner: first the face on the clash's side in y, then the opposite face.
    /// </summary>
    private static Camera ClaculateBestViewForHorisontalPlaneClash<LC>(Vector3 clashesCenter, Box sectionBox, List<LC> raycastClashes, List<ClashV70Item> auxList, float zoomFactor01)
        where LC : ILowClash
    {
        Vector3 clashRelativeToBoxCenter = AbsVector(clashesCenter - sectionBox.Center);

        
        // The distance basis is the diagonal of the two largest half extents, found by subtracting
        // the smallest square from the full sum; dist is 80% of it. Example: half extents (4,1,3)
        // give sqrt(16 + 1 + 9 - 1) = 5, so dist is 4 before zoom.
        float minExt = Mathf.Min(sectionBox.Ext.x, sectionBox.Ext.y, sectionBox.Ext.z);
        float ftValue = Mathf.Sqrt(sectionBox.Ext.x * sectionBox.Ext.x + sectionBox.Ext.y * sectionBox.Ext.y + sectionBox.Ext.z * sectionBox.Ext.z - minExt * minExt);
        float dist = 0.8f * ftValue;
        
        
        Vector3 signs = SignOne(clashesCenter - sectionBox.Center);
        
        return GetCamera(GetHorisontalPlaneLookVector(), raycastClashes, auxList);

        
        IEnumerable<(Vector3, Vector3)> GetHorisontalPlaneLookVector()
        {
            var (lookAtPoint1, lookVector1) = GetLookVectorForHorisontalPlane(sectionBox.Center, sectionBox.Ext, signs, dist, GetVectorXYZ, zoomFactor01);
            {
                if(debug)
                    aux.SceneHelper.DrawCube(lookAtPoint1, Color.black, 0.3f);
                yield return (lookAtPoint1, lookVector1);
            }

            // The second candidate flips only the y sign, viewing the opposite face toward the
            // same x and z corner.
            var (lookAtPoint2, lookVector2) = GetLookVectorForHorisontalPlane(sectionBox.Center, sectionBox.Ext, new Vector3(signs.x, -signs.y,signs.z), dist, GetVectorXYZ, zoomFactor01);
            {
                if(debug)
                    aux.SceneHelper.DrawCube(lookAtPoint2, Color.black, 0.3f);

                yield return (lookAtPoint2, lookVector2);
            }
        }
    }

    /// <summary>
    /// The look-at point sits on the y face, 70% of the way from the center toward the signed
    /// corner in x and z. The offset points outward toward that corner with a vertical part of
    /// max(halfs.x, halfs.y), then is normalized and scaled by the zoom-adjusted distance. Example:
    /// half extents (4,1,3) with all signs positive give a look-at point of center + (2.8, 1, 2.1)
    /// and a direction of (4, 4, 3) normalized. With GetVectorXYZ the remapping leaves values
    /// unchanged.
    /// </summary>
    private static (Vector3 lookAt, Vector3 lookVector) GetLookVectorForHorisontalPlane(Vector3 sbcenter, Vector3 halfs, Vector3 signs, float distance, Func<float, float, float, Vector3> GetVector, float zoomFactor01)
    {
        float planeKway = 0.7f;
        float distanceKway = 1;
        halfs = GetVector(halfs.x, halfs.y, halfs.z);
        signs = GetVector(signs.x, signs.y, signs.z);
        float maxPlaneDimension = Mathf.Max(halfs.x, halfs.y);
        Vector3 lookAtPoint = sbcenter + GetVector(signs.x * planeKway * halfs.x, signs.y * halfs.y, signs.z * planeKway * halfs.z);

        distance = GetDistanceByZoomFator(distance, zoomFactor01);
        Vector3 lookVector = distance * GetVector(signs.x * distanceKway * halfs.x, signs.y*maxPlaneDimension, distanceKway*signs.z*halfs.z).normalized;

        return (lookAtPoint, lookVector);
    }
    
    /// <summary>
    /// Turns candidate pairs into the final camera. With clashes to score, every candidate is
    /// raycast and the best is kept; otherwise only the first pair is enumerated. The camera sits
    /// at lookAt + lookVector and faces along -lookVector, so it always points at the look-at
    /// point. First() needs at least one pair, and each strategy yields at least two.
    /// </summary>
    private static Camera GetCamera<LC>(IEnumerable<(Vector3 lookAt, Vector3 lookVector)> LookPointAndVectors, List<LC> raycastClashes, List<ClashV70Item> auxList)
        where LC : ILowClash
    {
        Vector3 cameraPosition;
        Vector3 cameraVector;
        // A null list makes this comparison false, as does an empty one, so both cases fall
        // through to the first candidate.
        if (raycastClashes?.Count > 0)
        { 
            // raycast center
            (cameraPosition, cameraVector) = RaycastClashesAndPickBestPos(LookPointAndVectors, raycastClashes, auxList);
        }
        else
        {
            var r = LookPointAndVectors.First();
            Vector3 lookAtPoint = r.lookAt;
            Vector3 lookVector = r.lookVector;
            cameraVector = lookVector;
            cameraPosition = lookAtPoint + lookVector;
        }
        
        return new Camera()
        {
            pos = cameraPosition,
            forward = -cameraVector.normalized,
        };
    }

    private static (Vector3 lookAt, Vector3 lookVector) GetLookVectorForVerticalPlane(Vector3 sbcenter, Vector3 halfs, Vector3 signs, float dist, Func<float, float, float, Vector3> GetVector)
    {
        float planeKwayX = 0.5f;
        float planeKwayY = 0.5f;
        float distanceKway = 2;
        halfs = GetVector(halfs.x, halfs.y, halfs.z);
        signs = GetVector(signs.x, signs.y, signs.z);
        float maxPlaneDimension = Mathf.Max(halfs.x, halfs.y);
        Vector3 lookAtPoint = sbcenter + GetVector(signs.x * planeKwayX * halfs.x, signs.y * planeKwayY * halfs.y, signs.z * halfs.z);
        Vector3 lookVector = dist * GetVector(signs.x * halfs.x, signs.y * halfs.y, distanceKway * signs.z * maxPlaneDimension).normalized;

        return (lookAtPoint, lookVector);
    }

    #endregion

    #region helper methods
    /// <summary>
    /// Tuning for the in-plane view. thresholdPointInPlane is the fraction of each half size that
    /// the look point may move from the center. The H and V values are the degree ranges and fields
    /// of view passed to the stick calculation for the plane's horizontal and vertical axes.
    /// </summary>
    struct Configuration
    {
        public float thresholdPointInPlane;
        public float angleHMin;
        public float angleHMax;
        public float fovH;
        public float angleVMin;
        public float angleVMax;
        public float fovV;
    }

    /// <summary>
    /// Used by both vertical-plane strategies: the look point may move up to half of each half
    /// size, and the tilt runs 10–50° sideways and 10–60° vertically.
    /// </summary>
    private static Configuration HorisontalPlaneConfiguration = new Configuration
    {
        thresholdPointInPlane = 0.5f,
        angleHMin = 10,
        angleHMax = 50,
        fovH = 85,
        angleVMin = 10,
        angleVMax = 60,
        fovV = 60,
    };

    private static Vector3 GetVectorXYZ(float x, float y, float z) => new Vector3(x, y, z);
    private static Vector3 GetVectorZYX(float z, float y, float x) => new Vector3(x, y, z);
    private static Vector3 GetVectorZYX(Vector3 vec) => new Vector3(vec.z, vec.y, vec.x);
    /// <summary>
    /// Axis-order adapter: arguments arrive as (long, cross, y) and are placed into world x, y and
    /// z, here for x as the long axis. GetVectorXYZ is the identity used by the horizontal-plane
    /// strategy.
    /// </summary>
    private static Vector3 GetVectorXZY(float x, float z, float y) => new Vector3(x, y, z);
    private static float GetX(Vector3 arg) => arg.x;
    /// <summary>
    /// Rebuilds a world vector from (z, x, y) parts, used when z is the long axis.
    /// </summary>
    private static Vector3 GetVectorZXY(float z, float x, float y) => new Vector3(x, y, z);
    private static float GetZ(Vector3 arg) => arg.z;
    
    // @point is the point to look at
    // @planeSize is 2d size of the plane
    // @planeRight world-space right vector of the looking plane
    // @planeUp world-space up vector of the looking plane
    // @res - look point in the lokking plane, plus direction in the world space to look from  
    private static (Vector2 pos, Vector3 forw) GetUPPosAndLookForPointInPlane(Vector2 point, Vector2 planeSize, Vector3 planeRight, Vector3 planeUp, Configuration config, float zoomFactor01)
    {
        // clamp
        float thresholdPointInPlane = config.thresholdPointInPlane;
        // Half-width of the allowed region: with threshold 0.5, x is limited to a quarter of the
        // plane width on either side of the center. Example: an 8-wide plane clamps x = 3 to 2.
        float planeWidth = 0.5f * planeSize.x * thresholdPointInPlane;
        // y is limited by the same fraction above the center but not below it. Negative values
        // clamp to 0, so the look point never drops under the plane's middle.
        Vector2 planeUP2 = new Vector2( Mathf.Clamp(point.x, -planeWidth, planeWidth), Mathf.Clamp(point.y, 0, 0.5f * planeSize.y * thresholdPointInPlane));
        
        // angle and distance
        (float angleH, float distanceH) = GetAngleAndDistaceToSeePointOnAStick(planeSize.x,Mathf.Abs(planeUP2.x), config.angleHMin, config.angleHMax, config.fovH);
        (float angleV, float distanceV) = GetAngleAndDistaceToSeePointOnAStick(planeSize.y, Mathf.Abs(planeUP2.y), config.angleVMin, config.angleVMax, config.fovV);
        // The larger of the two distances is taken so both axes fit; the angles are in radians.
        float distance = Mathf.Max(distanceH, distanceV);

        // zoom factor
         distance = GetDistanceByZoomFator(distance, zoomFactor01);
        
        // vector & look
        float angle1 = angleH;
        // Sideways turn about plane up, signed so the camera swings toward the side the point lies
        // on; x = 0 counts as positive through Mathf.Sign. Angles are converted back to degrees
        // because AngleAxis expects degrees.
        Quaternion r1 = Quaternion.AngleAxis(angle1 * Mathf.Rad2Deg, -Mathf.Sign(planeUP2.x) * planeUp);

        float angle2 = angleV;
        // Vertical tilt about plane right, applied after the sideways turn.
        Quaternion r2 = Quaternion.AngleAxis(angle2 * Mathf.Rad2Deg, planeRight);
        // Cross(up, right) is the plane normal the camera starts on: -z for the XY plane and +x
        // for the ZY plane. Callers then force that component toward the face they want.
        var baseVector = Vector3.Cross(planeUp, planeRight);
        Vector3 vector = distance * (r2 * r1 * baseVector);
        
        return (planeUP2, vector);
    }
    
    // get's point [0,1] on a plane to look at, and outputs an angle and a distance between the camera view and the stick
    // the stick may have threshold points rather than must be at 0 to stickSize
    // @param stickSize -   the size of the looking plane along an axis
    // @param distanceFromCenter -   a projection (abs value) of the looking point on the direction vector of plane's side going through the plane's center
    // @param fov - fov for the viewer of the plane
    // @returnVal - angle - an angle to turn the camera, distance - distance from which to view the plane
    private static (float angle, float distance) GetAngleAndDistaceToSeePointOnAStick(float stickSize, float distanceFromCenter, float minAngle, float maxAngle, float fov)
    {
        // Negative sizes or offsets are only reported under debug; the calculation proceeds
        // regardless.
        if (debug)
        {
            if (stickSize < 0)
            {
                Debug.LogError(" stickSize < 0");
            }

            if (distanceFromCenter < 0)
            {
                Debug.LogError(" distanceFromCenter < 0");
            }
        }
        // Half the stick plus 0.5, so a zero-size stick still has a usable half length and the
        // division below never divides by zero.
        float realStickSize = 0.5f * stickSize + 0.5f; // 0.5f = 2*0.5f stickSize stickRealSize ~~ * stickSize* 1/2 + 1 ~ midle + epsilon if stickSize is 0
        float distFromStickRelativeToStickSize = distanceFromCenter / realStickSize;
        // The tilt grows linearly from minAngle at the center toward maxAngle as the point moves
        // out along the half length, then is converted to radians.
        float angle = minAngle + distFromStickRelativeToStickSize * (maxAngle - minAngle); //degrees
        angle *= Mathf.Deg2Rad;
        
        float halfYaw = 0.5f*fov;
        
        float halfYawRadians = halfYaw*Mathf.Deg2Rad;
        float angle2 = (90 - halfYaw)*Mathf.Deg2Rad;
        float angle3 = angle;
        // Both distances scale a stick segment by the sine of (90° − half field ± tilt) over
        // sin(half field). The segment from the point to the near end uses the tilt added, the
        // segment to the far end uses it subtracted, and the larger result is returned. Example:
        // stick 10, offset 0, tilt 10°, field 60° give half length 5.5. The distances are then
        // 5.5·sin 70°/0.5 ≈ 10.34 and 5.5·sin 50°/0.5 ≈ 8.43, so 10.34 is returned.
        float d32 = Mathf.Sin(halfYawRadians);
        
        float newDist2 = realStickSize - distanceFromCenter;
        float newlookDistance1 = newDist2 * Mathf.Sin(angle2 + angle3)/d32;
        float newlookDistance2 = realStickSize + distanceFromCenter;
        float newlookDistance3 = newlookDistance2 * Mathf.Sin(angle2 - angle3)/d32;

        float newLookDistance = Mathf.Max(newlookDistance1, newlookDistance3);
        return (angle, newLookDistance);
    }

    private static Vector3 AbsVector(Vector3 vector) => new Vector3(Mathf.Abs(vector.x), Mathf.Abs(vector.y), Mathf.Abs(vector.z));
    
    /// <summary>
    /// Maps each component to +1 or -1, with zero treated as +1, so a clash exactly at the box
    /// center still picks definite faces.
    /// </summary>
    private static Vector3 SignOne(Vector3 vector) => new Vector3(Mathf.Sign(vector.x) >= 0 ? 1 : -1, Mathf.Sign(vector.y) >= 0 ? 1 : -1, Mathf.Sign(vector.z) >= 0 ? 1 : -1);

    static float debugRaycastCubeSize = 0.15f;
    /// <summary>
    /// Scores each candidate camera position against all clashes. A candidate where every clash is
    /// a finalist is taken immediately, and the remaining candidates are never raycast. Otherwise
    /// the highest total wins, and ties keep the earlier candidate because the comparison is
    /// strict. maxScore starts at -1 so that a first candidate scoring 0 still replaces the default
    /// origin pose.
    /// </summary>
    private static (Vector3 pos, Vector3 vector) RaycastClashesAndPickBestPos<LC>(IEnumerable<(Vector3 lookAt, Vector3 lookVector)> LookPointAndVectors, List<LC> raycastClashes, List<ClashV70Item> auxList) where LC : ILowClash
    {
        float maxScore = -1;
        Vector3 bestPos = Vector3.zero;
        Vector3 bestvector = Vector3.forward;
        
        // Each pair is a look-at point plus the offset from it to the camera.
        foreach (var clashSphere in LookPointAndVectors)
        {
            Vector3 center = clashSphere.lookAt;
            Vector3 vector = clashSphere.lookVector;
            Vector3 cameraPos = center + vector;

            var (score, isFinalists) = ScoreRaycastClashes(cameraPos, raycastClashes, auxList);
            
            if (isFinalists)
            {
                bestPos = cameraPos;
                bestvector = vector;
                break;
            }
            
            if (score > maxScore)
            {
                maxScore = score;
                bestPos = cameraPos;
                bestvector = vector;
            }
        }

        return (bestPos, bestvector);
    }

    /// <summary>
    /// The entity score cache is created per camera position. An entity shared by several clashes
    /// is raycast once for this position, and again for the next one. allFinalists starts true and
    /// is the logical AND over all clashes.
    /// </summary>
    private static (float score, bool isFinalists) ScoreRaycastClashes<LC>(Vector3 cameraPos, List<LC> raycastClashes, List<ClashV70Item> auxList) where LC : ILowClash
    {
        Dictionary<EntityID, (float score, bool idfinalist)> id2Score = new Dictionary<EntityID, (float score, bool idfinalist)>();
        float score = 0;
        bool allFinalists = true;
        foreach(var clash in raycastClashes)
        {
            var (clash_score, clash_isFinalist) = ScoreRaycastClash(id2Score, cameraPos, clash, auxList);
            
            score += clash_score;
            allFinalists &= clash_isFinalist;
        }

        return (score, allFinalists);
    }

    // scores camera view for providing visibility of the clash area
    // raycasts parts of the clash for showing visibility. 
    private static (float score, bool isFinalist) ScoreRaycastClash<LC>(Dictionary<EntityID, (float score, bool idfinalist)> id2Score, Vector3 cameraPos, LC clash, List<ClashV70Item> auxList) where LC : ILowClash
    {
        // Per clash, each involved entity earns up to 2 points from rays aimed at its own box. A
        // ray toward the clash center adds 0.5 when it hits either entity, for at most 4.5 in
        // total. The clash is a finalist only if both entities were hit at their first two probe
        // points and the center ray hits one of them, so a missing entity rules out finalist
        // status.
        if(debug)
            DebugString += "\nscore clash";
        
        float score = 0f;
        
        bool hasA = false;
        bool hasB = false;
        bool isFirst = false;
        // The clash's IsCollideAsFirstObject setting decides how a hit object is resolved to an
        // entity id, for every ray cast for this clash.
        var resolutionType = clash.IsCollideAsFirstObject ? SelectionResolver.SelectionResolutionType.FirstObject : SelectionResolver.SelectionResolutionType.Geometry;

        GetFirstEnities(auxList, clash, out ClashV70Item? enA, out ClashV70Item? enB);
        if (enA is {} freeBindA)
        {
            if(debug)
                DebugString += "\nscore A"; 
            var (scoreA, foundA) = score1(freeBindA);
            hasA = foundA;
            score += scoreA;
        }
        if (enB is {} freeBindB)
        {
            if(debug)
                DebugString += "\nscore B";
            var (scoreB, foundB) = score1(freeBindB);
            hasB = foundB;
            score += scoreB;
        }
        
        if(debug)
            DebugString += "\nscore center";
        bool idHasCent = false;
        // Final probe for this clash: a ray toward the clash center itself.
        var (id, point) = GetRaycastedId(cameraPos, clash.Center, resolutionType);
        if (id != null)
        {
            if( enA is {} freeBind1 && id.Value.Equals(freeBind1.Entity))
            {
                idHasCent = true;
                isFirst = true;
                
                if(debug)
                    DebugString += "\n+1, clash center = A";
            }
            else if(enB is {} freeBind2 && id.Value.Equals(freeBind2.Entity))
            {
                idHasCent = true;
                isFirst = true;
                
                if(debug)
                    DebugString += "\n+1, clash center = B";
            }
        }
        if(idHasCent)
            score += 0.5f;

        if(debug)
            aux.SceneHelper.DrawCube(point, idHasCent ? Color.green : Color.yellow, debugRaycastCubeSize);

        bool isFinalist = hasA && hasB && isFirst;
        
        if(debug)
            DebugString += "\n" + $"total clash score: {score}, is best: {isFinalist}";

        return (score, isFinalist);
        
        (float Item1, bool found) score1(ClashV70Item entity)
        {
            // On a cache hit, the stored score and found flag are returned without new raycasts.
            // The key is the entity id alone, so a later clash reuses the result even though its
            // clash center differs.
            if (!id2Score.TryGetValue(entity.Entity, out var scor1))
            {
                scor1 = RaycastObjectMidAndCloserToClashPos(cameraPos, clash, resolutionType, entity);
                id2Score[entity.Entity] = scor1;
            }
            else if(debug)
                DebugString += "\nalready calculated score";

            if(debug)
                DebugString += "\n" + $"+{scor1.Item1}";

            return scor1;
        }
    }

    /// <summary>
    /// Probes an entity's axis-aligned box from the camera with up to three rays: its center, the
    /// midpoint between its center and the clash center, and the reflection of that midpoint
    /// through the center. Example: box center (0,0,0) and clash center (4,0,0) give probes
    /// (0,0,0), (2,0,0) and (-2,0,0). Returns 0 and not found when the tree model has no box for
    /// the entity.
    /// </summary>
    private static (float score, bool isFinalist) RaycastObjectMidAndCloserToClashPos<LC>(Vector3 cameraPos, LC clash, SelectionResolver.SelectionResolutionType resolutionType, ClashV70Item clashV70Item)
        where LC : ILowClash
    {
        if (SceneBuilder.Instance.TreeModel.GetAABB(clashV70Item, out Vector3 cubemin, out Vector3 cubemax))
        {
            float score = 0;
            // The first probe that hits earns 1.5 and any further hit 0.5, except that a hit on
            // the reflected probe alone earns 1. Every outcome therefore tops out at 2.
            float isPrimaryPointScore = 1.5f;
            float isMiddlePointScore = 1f;
            float awkwardPointScore = 0.5f;
            
            bool pointMidIsPrimary = false;
            bool middlePointIsPrimary = false;
            
            

            Vector3 cubeCenter = 0.5f * (cubemax + cubemin);
            Vector3 pointOfInterrest = cubeCenter;
            
            bool isPointOfInt = false;
            var (gotId, rayCastPos) = GetRaycastedId(cameraPos, pointOfInterrest, resolutionType);
            
            if (gotId != null && clashV70Item.Entity.Equals(gotId.Value))
            {
                isPointOfInt = true;
                pointMidIsPrimary = true;
            }
            if (isPointOfInt)
            {
                score += isPrimaryPointScore;
            }
            
            
            if(debug)
                aux.SceneHelper.DrawCube(rayCastPos, isPointOfInt ? Color.green : Color.yellow, debugRaycastCubeSize);
            
            if(debug)
                DebugString += "\n" + $"got obj mid: {isPointOfInt}";
            
            
            // второ:
            bool thirdPointIsOhjMid = false;
            Vector3 thirdPointPos = 0.5f * (cubeCenter + clash.Center); // точка примерно в половине расстояния до клеша где гипотетически может быть поставлен центр одной из коллидированных деталей
            {
                var (gotId2, rayCastPos2) = GetRaycastedId(cameraPos, thirdPointPos, resolutionType);
                if (gotId2 != null && clashV70Item.Entity.Equals(gotId2.Value))
                {
                    thirdPointIsOhjMid = true;
                    middlePointIsPrimary = true;
                }

                if (thirdPointIsOhjMid)
                {
                    score += pointMidIsPrimary ? awkwardPointScore : isPrimaryPointScore ;
                }
                                
                if(debug)
                    aux.SceneHelper.DrawCube(rayCastPos2, thirdPointIsOhjMid ? Color.green : Color.yellow, debugRaycastCubeSize);
                
                if(debug)
                    DebugString += "\n" + $"got obj second: {thirdPointIsOhjMid}";

                // Hits at both the center and the midpoint give 2 points, the maximum, so the
                // third ray is skipped and the entity is flagged found.
                if (pointMidIsPrimary && middlePointIsPrimary) // anyway will not find better match. Throw it, to reduce numer of raycasts (~half)
                {
                    return (score, true);
                }
            }
            
            bool cubeMaxIsObj = false;

            // The offset from the box center to the midpoint, subtracted from the center to land
            // on the side opposite the clash.
            Vector3 fourthPosPoint = thirdPointPos - cubeCenter; // antipointClash
            Vector3 cubepoint4 = cubeCenter - fourthPosPoint;
            {
                var (gotId3, rayCastPos3) = GetRaycastedId(cameraPos, cubepoint4, resolutionType);
                if (gotId3 != null && clashV70Item.Entity.Equals(gotId3.Value))
                {
                    cubeMaxIsObj = true;
                }
                
                if (cubeMaxIsObj)
                {
                    score += (pointMidIsPrimary || middlePointIsPrimary) ? awkwardPointScore : isMiddlePointScore;
                }
                
                if(debug)
                    aux.SceneHelper.DrawCube(rayCastPos3, cubeMaxIsObj ? Color.green : Color.yellow, debugRaycastCubeSize);
                
                if(debug)
                    DebugString += "\n" + $"got obj third: {cubeMaxIsObj}";
            }
            
            return (score, false);
        }

        return (0f, false);
    }

    /// <summary>
    /// Casts a ray from the camera through the target point and resolves the first scene object hit
    /// to an entity id. The returned point is where the ray hit, which can lie before the target
    /// when something blocks it. No hit, or a hit that is not a scene object, returns a null id and
    /// the origin. Debug rays stay drawn for 10 seconds.
    /// </summary>
    private static (EntityID? entId, Vector3 point) GetRaycastedId(Vector3 cameraPos, Vector3 raycastPos,  SelectionResolver.SelectionResolutionType resolutionType)
    {
        SceneBuilder sceneBuilder = SceneBuilder.Instance;
        SceneBuilder.ITreeModel treeModel = sceneBuilder.TreeModel;
        Ray ray = new Ray(cameraPos, raycastPos - cameraPos);
        if (sceneBuilder.Raycast(ray, out SceneBuilder.RaycastHitObj hitObj))
        {
            if (hitObj.obj is SceneBuilder.Obj o1)
            {
                var id = treeModel.EntityIDbyObj(o1, resolutionType);
                
                if(debug)
                    Debug.DrawLine(ray.origin, hitObj.point, Color.green , 10);
                
                return (id, hitObj.point);
            }
        }
        else
        {
            if (debug)
                Debug.DrawLine(ray.origin, ray.origin + ray.direction * 10, Color.red, 10);
        }

        return (null, Vector3.zero);
    }
    #endregion
}
