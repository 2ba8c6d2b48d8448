/*
 * Builds axis-aligned section and camera boxes around a group of clashes, and converts boxes to
 * and from clipping planes. CalculateSectionBox reads the view settings and picks one of two
 * boxes: one grown around the clash contact points and clipped to the padded bounds of the
 * clashing items, or one spanning a horizontal extent model in x and z and levels in y. Both paths
 * first gather item bounds and contact points, then pass only min and max corners to an
 * InnerCreateClashBox overload, which finishes through TryCreateClashBox. Each min/max pair starts
 * as CreateMaxMinBox's inverted box and grows through Increase and Decrease. GetCurrentSectionBox
 * rebuilds a box from the scene's active clipping box, and GetPlanesFromBox turns a box into six
 * planes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using static ralveto.Project.Props5;
using static vim.Marker;
using Plane = UnityEngine.Plane;
using Vector3 = UnityEngine.Vector3;
using Debug = UnityEngine.Debug;

public static class SectionBoxHelperShared
{
    /// <summary>
    /// Padding added on every axis, on both sides of the item bounds, before the vector overload of
    /// InnerCreateClashBox clips the box.
    /// </summary>
    private const float SB_OFFSET = 0.164042f;
    private static Vector3 SB_OFFSETV = Vector3.one * SB_OFFSET;
    /// <summary>
    /// Running total in milliseconds of the TreeModel.GetAABB calls made by
    /// CombineClashObjectsAABB; it only accumulates and is never reset in this class.
    /// </summary>
    public static long getAABB_Elapsed;

    public static void CalculateSectionBox(ClashHelperShared.RClashWrapper highClash, Evvirel.Clashes.SClashesTestIssueViewSettings viewSettings, EntityID? useLevels, out Evvirel.Clashes.ClashesAPI.Box sectionBox, out Evvirel.Clashes.ClashesAPI.Box cameraBox)
    {
        IEnumerable<ClashHelperShared.RLowClashWrapper> source = highClash.GetEnumerationOfClashes();
        sectionBox = null;
        cameraBox = null;
        ClashHelperShared.SectionBoxFitAround sectionBoxFitAround = ClashHelperShared.SectionBoxFitAroundAsEnum(viewSettings);
        // The clash-fitted box is computed when it is the section box or when the camera does not
        // follow the level; with fit Level and FocusCameraOnLevel false, the camera gets the clash
        // box and the section gets the level box.
        var isCameraBoxInited = sectionBoxFitAround == ClashHelperShared.SectionBoxFitAround.Clash || viewSettings.FocusCameraOnLevel == false;
        // For any other fit mode with FocusCameraOnLevel true, neither branch runs and both
        // outputs stay null.
        var isCameraBoxNeedsToBeInited = sectionBoxFitAround == ClashHelperShared.SectionBoxFitAround.Level;
        if (isCameraBoxInited)
        {
            var calculatedBox = CalculateSectionBoxE(source, viewSettings.DefaultBoxSize, useLevels);
            cameraBox = calculatedBox;
            if (sectionBoxFitAround == ClashHelperShared.SectionBoxFitAround.Clash)
            {
                sectionBox = calculatedBox;
            }
        }

        if (isCameraBoxNeedsToBeInited)
        {
            EntityID entityID = ClashHelperShared.RestoreHorizontalExtendModel(viewSettings, out bool isDeleted);
            if (!isDeleted)
            {
                // useLevels must have a value on this path, since .Value is read without a check.
                sectionBox = CalculateSectionBoxE(source, viewSettings.SectionBoxBotOffset, viewSettings.SectionBoxTopOffset, useLevels.Value, entityID);
                if (viewSettings.FocusCameraOnLevel)
                {
                    cameraBox = sectionBox;
                }
            }
            else
            {
                // The section box stays null here, and so does the camera box unless the clash
                // branch above already set it.
                Debug.LogError("Horizontal extends model is deleted");
            }
        }
    }

    public static Evvirel.Clashes.ClashesAPI.Box CalculateSectionBoxE<LC>(IEnumerable<LC> clashes, float offsetBot, float offsetTop, EntityID useLevels, EntityID horizontalExtendBy) where LC : ClashHelperShared.ILowClash
    {
        CombineClashObjectsAABB( clashes, out var aabbMin, out var aabbMax);
        CombineClashesIntersections(clashes, out var intersectionsMin, out var intersectionsMax);
        // Only the y ranges are passed, because x and z come from the horizontal extent model.
        var clashBox = InnerCreateClashBox(aabbMin.y, aabbMax.y, intersectionsMin.y, intersectionsMax.y, offsetBot, offsetTop, useLevels, horizontalExtendBy);
        return clashBox;
    }

    public static Evvirel.Clashes.ClashesAPI.Box CalculateSectionBoxE<LC>(IEnumerable<LC> clashes, float boxHalfSize, EntityID? useLevels) where LC : ClashHelperShared.ILowClash
    {
        CombineClashObjectsAABB( clashes, out var aabbMin, out var aabbMax);
        CombineClashesIntersections(clashes, out var intersectionsMin, out var intersectionsMax);
        // DefaultBoxSize is treated as a half size, applied on every axis around the contact
        // range.
        Vector3 boxSize = Vector3.one * boxHalfSize;
        var clashBox = InnerCreateClashBox(aabbMin, aabbMax, intersectionsMin, intersectionsMax, boxSize, useLevels);
        return clashBox;
    }

    private static void CombineClashObjectsAABB<LC>(IEnumerable<LC> clashes, out Vector3 aabbMin, out Vector3 aabbMax) where LC : ClashHelperShared.ILowClash
    {
        CreateMaxMinBox(out aabbMin, out aabbMax);

         // Items from both sides of every clash go into one list, so bounds are fetched with a
         // single GetAABB call.
         List<SceneBuilder.ClashV70Item> clashesItems = new List<SceneBuilder.ClashV70Item>();

        foreach (LC moduleWrapper2 in clashes)
        {
            moduleWrapper2.GetClashingItem(false,clashesItems);
            moduleWrapper2.GetClashingItem(true,clashesItems);
        }
        
        var sw = Stopwatch.StartNew();
        // If there are no clashes or GetAABB fails, the inverted box from CreateMaxMinBox is
        // returned, and the first check in InnerCreateClashBox rejects it.
        if (SceneBuilder.Instance.TreeModel.GetAABB(clashesItems, out Vector3 itemsMin, out Vector3 intemsMax))
        {
            Decrease(ref aabbMin, itemsMin);
            Increase(ref aabbMax, intemsMax);
        }

        sw.Stop();
        getAABB_Elapsed += sw.ElapsedMilliseconds;
    }

    private static void CombineClashesIntersections<LC>(IEnumerable<LC> clashes, out Vector3 intersectionsMin, out Vector3 intersectionsMax) where LC : ClashHelperShared.ILowClash
    {
        CreateMaxMinBox(out intersectionsMin, out intersectionsMax);
        foreach (LC moduleWrapper2 in clashes)
        {
            // The contact range covers each clash's center plus any extra contact points.
            var center = moduleWrapper2.Center;
            Decrease(ref intersectionsMin, center);
            Increase(ref intersectionsMax, center);
            if (moduleWrapper2.OtherContacts != null)
            {
                foreach (Vector3 otherContact in moduleWrapper2.OtherContacts)
                {
                    Decrease(ref intersectionsMin, otherContact);
                    Increase(ref intersectionsMax, otherContact);
                }
            }
        }
    }

    public static Evvirel.Clashes.ClashesAPI.Box InnerCreateClashBox(Vector3 aabbMin, Vector3 aabbMax, Vector3 intersectionsMin, Vector3 intersectionsMax, Vector3 halfBoxSizeVector, EntityID? linkIdLevels)
    {
        // Rejects the inverted box left when no item bounds were found, and any box that is flat
        // on an axis.
        if (aabbMin.x < aabbMax.x && aabbMin.y < aabbMax.y && aabbMin.z < aabbMax.z)
        {
            aabbMax = Increase(aabbMax, intersectionsMax);
            aabbMin = Decrease(aabbMin, intersectionsMin);
            aabbMax += SB_OFFSETV;
            aabbMin -= SB_OFFSETV;
            // The box is the contact range grown by the half size, clipped to the padded item
            // bounds. Example on x: contacts 10..12, half size 5 and padded bounds 8..20 give
            // 8..17.
            Vector3 max = Decrease(aabbMax, intersectionsMax + halfBoxSizeVector);
            Vector3 min = Increase(aabbMin, intersectionsMin - halfBoxSizeVector);
            if (linkIdLevels.HasValue && SceneBuilder.Instance != null)
            {
                // The top is raised to the elevation of the second level returned for the top
                // contact y, but never drops below that contact. This y value replaces the clipped
                // one, so it is not limited by the half size or the item bounds.
                if (SceneBuilder.Instance.GetLevelsAroundY(linkIdLevels.Value, intersectionsMax.y, out _, out var belowMem) && belowMem != null)
                {
                    max.y = Mathf.Max(intersectionsMax.y, belowMem.elevation);
                }

                // Likewise, the bottom is lowered to the first level returned for the bottom
                // contact y, but never rises above that contact.
                if (SceneBuilder.Instance.GetLevelsAroundY(linkIdLevels.Value, intersectionsMin.y, out var mem, out _) && mem != null)
                {
                    min.y = Mathf.Min(intersectionsMin.y, mem.elevation);
                }
            }
            var clashBox = TryCreateClashBox(min, max);
            return clashBox;
        }

        return null;
    }

    public static Evvirel.Clashes.ClashesAPI.Box InnerCreateClashBox(float aabbMinY, float aabbMaxY, float intersectionsMinY, float intersectionsMaxY, float offsetBot, float offsetTop,
        EntityID modelForLevels, EntityID horizontalExtendModel)
    {
        if (SceneBuilder.Instance == null || SceneBuilder.Instance.TreeModel == null) return null;
        if (!SceneBuilder.Instance.TreeModel.GetAABB(horizontalExtendModel, out var horizontalAabbMin, out var horizontalAabbMax, true))
        {
            return null;
        }

        aabbMaxY = Mathf.Max(aabbMaxY, intersectionsMaxY);
        aabbMinY = Mathf.Min(aabbMinY, intersectionsMinY);

        // x and z span the horizontal model's bounds widened by a fixed margin; y starts as the
        // contact range.
        var max = new Vector3(horizontalAabbMax.x + 6.56168f, intersectionsMaxY, horizontalAabbMax.z + 6.56168f);
        var min = new Vector3(horizontalAabbMin.x - 6.56168f, intersectionsMinY, horizontalAabbMin.z - 6.56168f);
        var isCustomLevelsFound = false;
        // If the lookup succeeds, the top is set directly to the level's elevation, or to the
        // combined item and contact top when no level is returned. If the lookup fails, the top
        // stays at the contact maximum.
        if (SceneBuilder.Instance.GetLevelsAroundY(modelForLevels, intersectionsMaxY, out _, out var belowMem))
        {
            if (belowMem != null)
            {
                isCustomLevelsFound = true;
                max.y = belowMem.elevation;
            }
            else
            {
                max.y = aabbMaxY;
            }
        }

        if (SceneBuilder.Instance.GetLevelsAroundY(modelForLevels, intersectionsMinY, out var mem, out _))
        {
            if (mem != null)
            {
                isCustomLevelsFound = true;
                min.y = mem.elevation;
            }
            else
            {
                min.y = aabbMinY;
            }
        }

        // The levels model's own height range is used only when neither lookup produced a level,
        // and then it can only widen y.
        if (!isCustomLevelsFound && SceneBuilder.Instance.TreeModel.GetAABB(modelForLevels, out var aabbMin, out var aabbMax, true))
        {
            max.y = Mathf.Max(aabbMax.y, max.y);
            min.y = Mathf.Min(aabbMin.y, min.y);
        }
        
        max.y += offsetTop;
        min.y -= offsetBot;

        var clashBox = TryCreateClashBox(min, max);
        if (clashBox == null)
        {
            // Offsets can invert the y range. Example: y 0..3 with both offsets at -2 gives min 2
            // and max 1, which is rejected, so the box is retried as 0..3 without offsets.
            if (offsetTop != 0f || offsetBot != 0f)
            {
                max.y -= offsetTop;
                min.y += offsetBot;
                clashBox = TryCreateClashBox(min, max);
            }
        }
        return clashBox;
    }

    /// <summary>
    /// Returns the six face planes in the order +Right, -Right, +Up, -Up, +forward, -forward, each
    /// then passed through MarkersHelperShared.toMinusMarkerPlane.
    /// </summary>
    public static List<vim.Marker.Plane> GetPlanesFromBox(Evvirel.Clashes.ClashesAPI.Box sectionBox)
    {
        if (sectionBox == null)
        {
            return null;
        }
        
        // Normalize basis 
        Vector3 forward = Vector3.Cross(sectionBox.Right, sectionBox.Up).normalized;

        // Extent vectors 
        Vector3 extX = sectionBox.Ext.x * sectionBox.Right; // half-width along X 
        Vector3 extY = sectionBox.Ext.y * sectionBox.Up; // half-height along Y 
        Vector3 extZ = sectionBox.Ext.z * forward; // half-depth along Z 
        // The sum of the three scaled axes points from the center to a corner, so center1 and
        // center2 are opposite corners. Each positive-normal plane passes through center1, and
        // each negative-normal plane through center2.
        Vector3 extentVector = extX + extY + extZ; 
        
        Vector3 center1 = sectionBox.Center + extentVector; 
        Vector3 center2 = sectionBox.Center - extentVector;

        return new List<Plane>
        {
            new Plane(sectionBox.Right, center1),
            new Plane(-sectionBox.Right, center2),
            
            new Plane(sectionBox.Up, center1),
            new Plane(-sectionBox.Up, center2),
            
            new Plane(forward, center1),
            new Plane(-forward, center2)
        }.Select(p=> MarkersHelperShared.toMinusMarkerPlane(p)).ToList();
    }

    /// <summary>
    /// Builds an unrotated box from two corners, or returns null if any axis is empty or inverted.
    /// Example: min (0,0,0) and max (4,2,6) give Center (2,1,3) and Ext (2,1,3).
    /// </summary>
    public static Evvirel.Clashes.ClashesAPI.Box TryCreateClashBox(Vector3 aabbMin, Vector3 aabbMax)
    {
        if (aabbMin.x < aabbMax.x && aabbMin.y < aabbMax.y && aabbMin.z < aabbMax.z)
        {
            return new Evvirel.Clashes.ClashesAPI.Box
            {
                Center = 0.5f * (aabbMax + aabbMin),
                Ext = 0.5f * (aabbMax - aabbMin),
                Right = Vector3.right,
                Up = Vector3.up
            };
        }

        return null;
    }

    public static Evvirel.Clashes.ClashesAPI.Box GetCurrentSectionBox()
    {
        Evvirel.Clashes.ClashesAPI.Box clashBox = null;
        // A box is read only while a box cut is active and the scene has a clipping box; otherwise
        // null is returned.
        if (SceneBuilder.IsBoxCutPresentProp.Value)
        {
            if (SceneBuilder.Instance?.clippingBox != null)
            {
                var cp = SceneBuilder.Instance.clippingBox;
                var p0 = cp.planes[0];
                var p1 = cp.planes[1];
                var p2 = cp.planes[2];
                var boxCenter = GetBoxCenter(p0.n, p0.d1, p0.d2, p1.n, p1.d1, p1.d2, p2.n, p2.d1, p2.d2);
                // Each half size is half the absolute sum of the plane's two distances. The third
                // plane's normal is not stored; GetPlanesFromBox rebuilds it as Right × Up.
                var boxSide0 = 0.5f * Mathf.Abs(p0.d1 + p0.d2);
                var boxSide1 = 0.5f * Mathf.Abs(p1.d1 + p1.d2);
                var boxSide2 = 0.5f * Mathf.Abs(p2.d1 + p2.d2);
                var boxSize = new Vector3(boxSide0,  boxSide1,  boxSide2);
                clashBox = new Evvirel.Clashes.ClashesAPI.Box
                {
                    Center = boxCenter,
                    Ext = boxSize,
                    Right = p0.n,
                    Up = p1.n,
                };
            }
        }

        return clashBox;
    }

    /// <summary>
    /// Solves for the point x where n0·x = (d1-d0)/2, n2·x = (d3-d2)/2 and n4·x = (d5-d4)/2, using
    /// cross products divided by the triple product. If the normals are coplanar, that divisor is
    /// zero and the result is not finite. Example: unit axis normals with d0=3 and d1=5 give x = 1
    /// on the first axis.
    /// </summary>
    public static Vector3 GetBoxCenter(Vector3 n0, float d0, float d1, Vector3 n2, float d2, float d3, Vector3 n4, float d4, float d5)
    {
        var z0 = (d0 - d1) / 2;
        var x1 = (d2 - d3) / 2;
        var y2 = (d4 - d5) / 2;
        return -(z0 * Vector3.Cross(n2,n4) + x1 * Vector3.Cross(n4,n0) + y2 * Vector3.Cross(n0,n2))/(Vector3.Dot(n0, Vector3.Cross(n2, n4)));
    }
    
    /// <summary>
    /// The inverted box makes the first Increase or Decrease take that point's coordinates
    /// outright; if nothing is added, the box stays inverted.
    /// </summary>
    public static void CreateMaxMinBox(out Vector3 aabbMin, out Vector3 aabbMax)
    {
        aabbMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        aabbMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
    }
    
    /// <summary>
    /// Raises each component of max to the matching component of vector when it is larger. The
    /// caller's vector is changed in place.
    /// </summary>
    public static void Increase(ref Vector3 max, Vector3 vector)
    {
        if (vector.x > max.x)
        {
            max.x = vector.x;
        }

        if (vector.y > max.y)
        {
            max.y = vector.y;
        }

        if (vector.z > max.z)
        {
            max.z = vector.z;
        }
    }
    
    public static void Decrease(ref Vector3 min, Vector3 vector)
    {
       
        if (vector.x < min.x)
        {
            min.x = vector.x;
        }

        if (vector.y < min.y)
        {
            min.y = vector.y;
        }

        if (vector.z < min.z)
        {
            min.z = vector.z;
        }
    }
    
    
    /// <summary>
    /// Works on a copy of max, since Vector3 is a struct, and returns the per-component maximum.
    /// </summary>
    public static Vector3 Increase(Vector3 max, Vector3 vector)
    {
        if (vector.x > max.x)
        {
            max.x = vector.x;
        }

        if (vector.y > max.y)
        {
            max.y = vector.y;
        }

        if (vector.z > max.z)
        {
            max.z = vector.z;
        }
        return max;
    }
    
    public static Vector3 Decrease(Vector3 min, Vector3 vector)
    {
       
        if (vector.x < min.x)
        {
            min.x = vector.x;
        }

        if (vector.y < min.y)
        {
            min.y = vector.y;
        }

        if (vector.z < min.z)
        {
            min.z = vector.z;
        }
        return min;
    }
}
