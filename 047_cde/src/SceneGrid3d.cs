/*
 * Draws grid-line labels in the 3D view and snaps rays to grid lines. Each refresh builds four
 * planes through the camera from the screen's camera area, clips every grid segment against them,
 * and hands the visible part to DrawLineLabels. DrawLineLabels chooses which of the line's two
 * labels to show, and DrawLabel3D then aligns, scales and places each one. Per-refresh values such
 * as the camera position and scaling mode are stored in fields by InternalRefresh and
 * UpdateContext and read by the drawing methods, so those must run first. SnapToGrids tries a
 * triangle, then grid intersections, then plain lines, and returns the first hit.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using aux;
using System;

using settings;
using Object = UnityEngine.Object;


public sealed class SceneGrid3d : GridRenderer
{
    /// <summary>
    /// Settings are copied once at construction, so later changes to the grid settings do not reach
    /// an existing instance.
    /// </summary>
    private readonly bool EnableHorizontalVisibilityReduce =
        ssettings.EnableHorizontalVisibilityReduce;
    private readonly float AbsoluteDistanceThreshold =
        ssettings.AbsoluteDistanceThreshold;
    private readonly bool EnableCollinearToCamera =
        ssettings.EnableCollinearToCamera;
    private readonly float CollinearToCameraFactor =
        ssettings.CollinearToCameraFactor;
    private readonly float HorizontalDistanceThreshold =
        ssettings.HorizontalDistanceThreshold;

    private readonly float scaleFactor = ssettings.scaleFactor;
    private readonly float visibleFontSize = ssettings.visibleFontSize;
    private readonly float linearFactor =  MapGrid3d.Instance.settings.linearFactor;
    
    private static Grids3DSettings ssettings => MapGrid3d.Instance.settings;

    /// <summary>
    /// Extra range a label gains as the view toward it turns vertical. An absolute threshold of
    /// 1000 and a horizontal one of 400 give 600: a label straight below the camera stays visible
    /// up to 1000, and one level with it up to 400.
    /// </summary>
    private float AdditionalVerticalDistanceThreshold => 
        AbsoluteDistanceThreshold - HorizontalDistanceThreshold;
    /// <summary>
    /// Per-refresh values set by UpdateContext and InternalRefresh and read while drawing labels.
    /// </summary>
    private float SmoothingAtEdgesFactor;
    
    private Vector3 CameraPosition;

    private const float xOffset = 5f;
    private const float yOffset = 3f;

    private bool UseLinearLabelScaling;
    private bool UseSmoothingAtEdges;

    /// <summary>
    /// Name of the grid whose labels were drawn last in this pass. A following grid with the same
    /// name gets no labels.
    /// </summary>
    private string LastLabelName;
    
    
    /// <summary>
    /// Reused for every line to hold at most two clip hits without allocating.
    /// </summary>
    private readonly List<Intersection> intersections3d = new List<Intersection>(2);
    
    public SceneGrid3d(
        Canvas canvas, 
        Color color,
        Text labelPrefab, 
        GameObject linePrefab, 
        Transform gridContainer): base(linePrefab, gridContainer, labelPrefab, canvas, color)
    {
        
    }

    /// <summary>
    /// Which screen edge a label sits on. None means the label is at a real endpoint of the line.
    /// </summary>
    private enum Side
    {
        None, Left, Right, Top, Bottom
    }

    private readonly struct Intersection
    {
        public readonly Vector3 point;
        public readonly Side side;

        public Intersection(Vector3 point, Side side)
        {
            this.point = point;
            this.side = side;
        }
    }

    /// <summary>
    /// Calls the base only while hidden, so a repeated Show while visible is ignored.
    /// </summary>
    public override void Show(IReadOnlyList<SceneBuilder.GridMem> gridModel)
    {
        if(!IsVisible)
        {
            base.Show(gridModel);
        }
    }
    
    protected override void Refresh()
    {
        InternalRefresh();
    }
    
    private void InternalRefresh()
    {
        if (!HasGridModel) return;
        
        // The camera area is trimmed by xOffset on the left and right, and by yOffset in height
        // with y kept, so with a bottom-zero origin the top loses 3 pixels. A 0,0,1920,1080 area
        // becomes 5,0,1910,1077.
        var screenRect = aux.LSingleton<CameraArea>.Instance.GetCurrentRectInScreen_BottomY0(!VRManagerShared.Active);
        var gridAreaScreen = new Rect(
            x: screenRect.x + xOffset,
            y: screenRect.y,
            width: screenRect.width - xOffset * 2f,
            height: screenRect.height -  yOffset);

        var camTransform = MainCamera.transform;
        CameraPosition = camTransform.position;
        var cameraRotation = camTransform.rotation;
        var cameraRight = camTransform.right;
        var cameraUp = camTransform.up;
        // Lines are dropped at whichever is nearer: the grid threshold or the general visibility
        // distance.
        var finaleDistanceThreshold = 
            System.Math.Min(AbsoluteDistanceThreshold, SettingsServiceBase.Instance.CurrentSettings.VisibilityDistance);
        
        // Both corners are unprojected at depth 100; only their direction from the camera matters
        // for the planes below.
        Vector3 gridAreaScreenBottomLeft = new Vector3(gridAreaScreen.xMin, gridAreaScreen.yMin, 100f);
        Vector3 gridAreaScreenTopRight = new Vector3(gridAreaScreen.xMax, gridAreaScreen.yMax, 100f);

        gridAreaScreenBottomLeft = UnityHelpersShared.AdoptScreenToCamera(gridAreaScreenBottomLeft);
        gridAreaScreenTopRight = UnityHelpersShared.AdoptScreenToCamera(gridAreaScreenTopRight);
        
        var screenToWorldBottomLeft = MainCamera.ScreenToWorldPoint(gridAreaScreenBottomLeft);
        var screenToWorldTopRight = MainCamera.ScreenToWorldPoint(gridAreaScreenTopRight);
        var vecBottomLeft = (screenToWorldBottomLeft - CameraPosition);
        var vecTopRight = (screenToWorldTopRight - CameraPosition);

        // Each plane passes through the camera and contains one corner ray plus the camera's up or
        // right axis. A point taken relative to the camera is inside the view sideways when its
        // dot is non-negative for bottom and right and non-positive for top and left.
        var planeLeft = Vector3.Cross(vecBottomLeft, cameraUp).normalized;      
        var planeBottom = Vector3.Cross(vecBottomLeft, cameraRight).normalized;
        var planeRight = Vector3.Cross(vecTopRight, cameraUp).normalized;
        var planeTop = Vector3.Cross(vecTopRight, cameraRight).normalized;
                
        // Must run after CameraPosition is set, since it reads the camera's distance from the
        // origin.
        UpdateContext();
        for (int i = 0, cnt = GridModel.Count; i < cnt; i++)
        {
            // Each grid owns two label slots, returned here together with the segment's endpoints.
            PrepareLabelData(i, out var labelIndx1, out var labelIndx2, out var point1,
                out var point2);
            
            var label1Dist = (point1 - CameraPosition).magnitude;
            var label2Dist = (point2 - CameraPosition).magnitude;
            
            // A line is dropped only when both endpoints are out of range; one near endpoint keeps
            // it.
            if(label1Dist > finaleDistanceThreshold &&
               label2Dist > finaleDistanceThreshold)
            {
                RecycleLabel(labelIndx1);
                RecycleLabel(labelIndx2);
                continue;
            }

            var label1Screen = MainCamera.WorldToScreenPoint(point1);
            var label2Screen = MainCamera.WorldToScreenPoint(point2);
            var screenDirNorm = (label2Screen - label1Screen).normalized;

            // In VR the whole segment is labelled at its endpoints, without clipping to the
            // screen.
            if(VRManagerShared.Active)
            {
                DrawLineLabels(point1, point2, Side.None, Side.None, 
                    i, cameraRotation, screenDirNorm);
                continue;
            }
            
            // Both endpoints are behind the camera. A line with only one endpoint behind is still
            // clipped below.
            if (label1Screen.z < 0 && label2Screen.z < 0)
            {
                RecycleLabel(labelIndx1);
                RecycleLabel(labelIndx2);
                continue;
            }
            
            

            var linePoint = point1 - CameraPosition;
            var lineTargetPoint = point2 - CameraPosition;

            // An endpoint counts as on screen only when it is inside all four side planes.
            var isLabel1Matched = Vector3.Dot(linePoint, planeBottom) >= 0 &
                                  Vector3.Dot(linePoint, planeTop) <= 0 &
                                  Vector3.Dot(linePoint, planeLeft) <= 0 &
                                  Vector3.Dot(linePoint, planeRight) >= 0;
            
            var isLabel2Matched = Vector3.Dot(lineTargetPoint, planeBottom) >= 0 &
                                  Vector3.Dot(lineTargetPoint, planeTop) <= 0 &
                                  Vector3.Dot(lineTargetPoint, planeLeft) <= 0 &
                                  Vector3.Dot(lineTargetPoint, planeRight) >= 0;

            // True when at least one endpoint is inside; used when only one edge crossing is
            // found.
            var isInside = isLabel1Matched | isLabel2Matched;
            if(isLabel1Matched && isLabel2Matched)
            {
                DrawLineLabels(point1, point2, Side.None, Side.None, 
                    i, cameraRotation, screenDirNorm);
                continue;
            }
            
            // Crossings are searched from point1 toward point2. A hit is kept only if it lies
            // between the neighbouring planes, so it is on the visible edge itself. Left and
            // bottom are always tested; right and top only while fewer than two hits exist.
            intersections3d.Clear();
            
            var rayVec = point2 - point1;
            
            if (Isct3d(point1, rayVec, screenToWorldBottomLeft, planeLeft, CameraPosition, out var hit) &&
                Vector3.Dot(hit - CameraPosition, planeBottom) >= 0 &&
                Vector3.Dot(hit - CameraPosition, planeTop) <= 0)
            {
                intersections3d.Add(new Intersection(hit, Side.Left));
            }

            if (Isct3d(point1, rayVec, screenToWorldBottomLeft, planeBottom, CameraPosition, out hit) &&
                Vector3.Dot(hit - CameraPosition, planeLeft) <= 0 &&
                Vector3.Dot(hit - CameraPosition, planeRight) >= 0)
            {
                intersections3d.Add(new Intersection(hit, Side.Bottom));
            }

            if (intersections3d.Count < 2 &&
                Isct3d(point1, rayVec, screenToWorldTopRight, planeRight, CameraPosition, out hit) &&
                Vector3.Dot(hit - CameraPosition, planeBottom) >= 0 &&
                Vector3.Dot(hit - CameraPosition, planeTop) <= 0)
            {
                intersections3d.Add(new Intersection(hit, Side.Right));
            }

            if (intersections3d.Count < 2 &&
                Isct3d(point1, rayVec, screenToWorldTopRight, planeTop, CameraPosition, out hit) &&
                Vector3.Dot(hit - CameraPosition, planeLeft) <= 0 &&
                Vector3.Dot(hit - CameraPosition, planeRight) >= 0)
            {
                intersections3d.Add(new Intersection(hit, Side.Top));
            }

            if (intersections3d.Count != 0)
            {
                // One crossing with one endpoint inside: the label pair runs from the inside
                // endpoint to the edge crossing.
                if(intersections3d.Count == 1 && isInside)
                {
                    if(!isLabel1Matched)
                    {
                        var i0 = intersections3d[0];
                        DrawLineLabels(i0.point, point2, i0.side, Side.None, 
                            i, cameraRotation, screenDirNorm);
                    }
                    else
                    {
                        var i0 = intersections3d[0];
                        DrawLineLabels(point1, i0.point, Side.None, i0.side, 
                            i, cameraRotation, screenDirNorm);
                    }
                    continue;
                }
                // Two crossings: ordering them by distance from point1 keeps the first label at
                // the point1 end.
                if (intersections3d.Count == 2)
                {
                    var p1 = intersections3d[0];
                    var p2 = intersections3d[1];
                    if ((p1.point - point1).sqrMagnitude > (p2.point - point1).sqrMagnitude)
                    {
                        (p1, p2) = (p2, p1);
                    }

                    DrawLineLabels(p1.point, p2.point, p1.side, p2.side, 
                        i, cameraRotation, screenDirNorm);
                    continue;
                }
            }

            // No crossing, or one crossing with neither endpoint inside: the line's labels are
            // freed.
            RecycleLabel(labelIndx1);
            RecycleLabel(labelIndx2);
        }
    }

    private struct SnapContext
    {
        public float gridElevation;
    }

    /// <summary>
    /// The scaling mode depends on the camera's distance from the world origin. Over 300000, labels
    /// scale linearly and edge smoothing uses 0.1. Between 30000 and 300000 the factor falls with
    /// distance: 150000 gives 1.1 - 0.5 = 0.6. At or below 30000 it is 1, so edge labels jump
    /// straight to their target.
    /// </summary>
    private void UpdateContext()
    {
        // Cleared each pass so the first grid is never suppressed as a repeat of the previous
        // pass.
        LastLabelName = string.Empty;

        var cameraMagnitude = CameraPosition.magnitude;
        
        UseLinearLabelScaling = cameraMagnitude > 300000;
        UseSmoothingAtEdges = cameraMagnitude > 30000;
        SmoothingAtEdgesFactor = UseLinearLabelScaling ? 0.1f :
            UseSmoothingAtEdges ? (1.1f - cameraMagnitude / 300000f) : 1f;
    }


    /// <summary>
    /// Intersects the segment from linePoint to linePoint + lineDirection with a plane. It fails
    /// when the segment is nearly parallel (absolute cosine under 0.001), when the hit is at or
    /// behind linePoint, or when the hit lies beyond the segment's end. The camera position is
    /// subtracted from both points and cancels out, so the factor is the distance along the unit
    /// direction from linePoint to the plane.
    /// </summary>
    private static bool Isct3d
        (Vector3 linePoint, Vector3 lineDirection, Vector3 planePoint, Vector3 planeNormal, 
            Vector3 cameraPos, out Vector3 intersection)
    {
        var lineDirNorm = lineDirection.normalized;
        intersection = Vector3.zero;
        if (System.Math.Abs(Vector3.Dot(lineDirNorm, planeNormal)) < 0.001) return false; 
        var intersectFactor = (Vector3.Dot(planeNormal, planePoint - cameraPos) 
                                      - Vector3.Dot(planeNormal, linePoint - cameraPos)) 
                                     / Vector3.Dot(planeNormal, lineDirNorm);
        if (intersectFactor <= 0f) return false; 
        
        var temp = lineDirNorm * intersectFactor;
        if (temp.sqrMagnitude > lineDirection.sqrMagnitude) return false; 

        intersection = linePoint + temp;
        return true; 
    }
    
    /// <summary>
    /// Shows or hides the grid's two labels: slot gridIndex*2 at pos1, and the next slot at pos2,
    /// which is aligned against the reversed screen direction.
    /// </summary>
    private void DrawLineLabels(
        Vector3 pos1, Vector3 pos2, 
        Side edge1, Side edge2,
        int gridIndex, 
        Quaternion rotation,
        Vector2 screenDirNorm)
    {
        SetLineDashDir(gridIndex, screenDirNorm);
        var gridName = GridModel[gridIndex].name;
        var lastLabelNameMatches = LastLabelName == gridName;
        var ind = gridIndex * 2;

        // A grid sharing its name with the grid labelled just before gets no labels, so
        // consecutive segments of one named grid are labelled once.
        var drawPos1Label = !lastLabelNameMatches;
        var drawPos2Label = !lastLabelNameMatches;

        var pos1Camera = pos1 - CameraPosition;
        var pos2Camera = pos2 - CameraPosition;
        var pos1ToPos2 = (pos2 - pos1).normalized;
        
        // Hides endpoint labels on lines that point nearly toward the camera. When both ends are
        // real endpoints, only the farther one is tested; otherwise only the ends not at a screen
        // edge are tested. A label is hidden once the absolute cosine between its view ray and the
        // line reaches CollinearToCameraFactor.
        if (!lastLabelNameMatches && EnableCollinearToCamera)
        {
            
            bool bothNone = edge1 == Side.None && edge2 == Side.None;
            bool getPos1Label = pos1Camera.sqrMagnitude < pos2Camera.sqrMagnitude;
            bool collLabel1 = bothNone ? !getPos1Label : edge1 == Side.None;
            bool collLabel2 = bothNone ? getPos1Label : edge2 == Side.None;
            
            
            if(collLabel1) drawPos1Label &= System.Math.Abs(Vector3.Dot(pos1Camera.normalized, pos1ToPos2)) <  CollinearToCameraFactor;
            if(collLabel2) drawPos2Label &= System.Math.Abs(Vector3.Dot(pos2Camera.normalized, pos1ToPos2)) <  CollinearToCameraFactor;
        }

        if(drawPos1Label)
            DrawLabel3D(pos1, screenDirNorm, edge1, ind, rotation);
        else RecycleLabel(ind);
        
        if(drawPos2Label)
            DrawLabel3D(pos2, -screenDirNorm, edge2, ind + 1, rotation);
        else RecycleLabel(ind + 1); 
        // The name is remembered only when a label was drawn, so a fully hidden grid does not
        // suppress the next one.
        if(drawPos1Label | drawPos2Label)
        {
            LastLabelName = gridName;
        }
    }

    private void DrawLabel3D(Vector3 worldPos, Vector2 screenDirNorm, 
        Side atEdge, int indx, Quaternion rotation){
        var pointCamera = worldPos - CameraPosition;
        var pointCamera_dir = pointCamera.normalized;
        var pointCamera_distance = pointCamera.magnitude;
        // The allowed distance rises from the horizontal threshold to the absolute one as the view
        // ray turns vertical. With 400 and 1000, a point 30 degrees below the camera (cosine to
        // down 0.5) stays visible up to 700.
        if (EnableHorizontalVisibilityReduce)
        {
            var distanceForCurrent = 
                HorizontalDistanceThreshold + 
                AdditionalVerticalDistanceThreshold * System.Math.Abs(Vector3.Dot(pointCamera_dir, Vector3.down));
            if(pointCamera_distance > distanceForCurrent)
            {
                RecycleLabel(indx);
                return;
            }
        }
        
        var isJustSpawned = false;
        // isJustSpawned keeps a new label from being blended from its default position below.
        isJustSpawned |= this.TrySpawnLabelIfNull(indx, out var label);
        

        
        // Negative when the line runs leftward on screen; used to pick left or right anchoring.
        var dirMatch = Vector2.Dot(Vector2.right, screenDirNorm);
        switch (atEdge)
        {
            case Side.Left:
                label.alignment = TextAnchor.LowerLeft;
                break;
            case Side.Right:
                label.alignment = TextAnchor.LowerRight;
                break;
            case Side.Top:
                label.alignment = dirMatch < 0 ? TextAnchor.UpperLeft : TextAnchor.UpperRight;
                break;
            case Side.Bottom:
            case Side.None:
            default:
                label.alignment = dirMatch < 0 ? TextAnchor.LowerLeft : TextAnchor.LowerRight;
                break;
        }
        var rect = label.rectTransform;
        rect.rotation = rotation;

        Vector3 scale;
        
        // Far from the origin, size grows in proportion to camera distance. Otherwise it is the
        // world height that visibleFontSize pixels cover at the label's depth, which keeps a
        // steady on-screen size.
        if(UseLinearLabelScaling)
        {
            scale = Vector3.one * (linearFactor * pointCamera_distance * UnityHelpersShared.ui3Scale);
        }
        else
        {
            var pointScreen = MainCamera.WorldToScreenPoint(worldPos);
            var pointScreen1 = new Vector3(pointScreen.x, 
                pointScreen.y + visibleFontSize, 
                pointScreen.z);
            var pointCameraCoords = MainCamera.ScreenToWorldPoint(pointScreen1);
            var diffCamera = (pointCameraCoords - worldPos);

            scale = scaleFactor * diffCamera.magnitude * Vector3.one * UnityHelpersShared.ui3Scale;
        }

        var currentRenderResolution = 
            SettingsServiceBase.Instance.CurrentSettings.RenderResolution.Value;

        // Downscaled rendering shrinks labels by the same factor: half for 2x, a quarter for 4x.
        switch (currentRenderResolution)
        {
            case RenderResolutionEnum.DownScale2x:
                scale *= 0.5f;
                break;
            case RenderResolutionEnum.DownScale4x:
                scale *= 0.25f;
                break;
            default: break;
        }

        label.transform.localScale = scale;
        
        // Edge labels move toward the target by SmoothingAtEdgesFactor on each refresh. With 0.6
        // the new position is 0.4 of the old plus 0.6 of the target; with 1 it is a direct jump.
        if (atEdge != Side.None && !isJustSpawned)
        {
            rect.position = (1 - SmoothingAtEdgesFactor) * 
                            rect.position + SmoothingAtEdgesFactor * worldPos;
        }
        else
        {
            rect.position = worldPos;
        }
    }

    #region snapping

    /// <summary>
    /// Tries three snaps in order and returns the first that succeeds: a grid-line point found
    /// against the given triangle, then a grid intersection, then the closest grid line. The ray is
    /// taken as the segment from its origin to origin + 100 × direction. A candidate is accepted
    /// only when its distance to the ray is under the origin-to-grid-point distance times the
    /// stage's factor. With factor 0.02, a point 50 units away accepts up to 1 unit. minDistance
    /// holds the returning stage's distance, or Single.MaxValue when null is returned.
    /// </summary>
    public GridSnapData? SnapToGrids(Ray ray, float pointKff, float edgeKff, 
        TriangleVertices? triangle, out float minDistance)
    {
        minDistance = Single.MaxValue;
        if(!HasGridModel) return null;
        
        // Every grid line and intersection is taken at the line container's elevation.
        var c = new SnapContext
        {
            gridElevation = LineContainerElevation,
        };

        Vector3 pointOnRay, pointOnGrid;
        
        Vector3? snapPoint1 = null;
        var rayOrigin1 = ray.origin;
        var rayPoint1 = ray.origin + ray.direction * 100f;

        SceneBuilder.GridMem closest = null;

        if (triangle.HasValue)
        {
            foreach (var line in GridModel)
            {
                var d = ClosestPointToTriangle(
                    line, rayOrigin1, rayPoint1, triangle.Value,
                    out pointOnRay, out pointOnGrid, ref c);
            
                var dd = rayOrigin1 - pointOnGrid;
                var ddmag = dd.magnitude * pointKff;
            
                if (d < ddmag && d < minDistance)
                {
                    minDistance = d;
                    closest = line;
                    snapPoint1 = pointOnRay;
                }
            }
        }
        
        
        if (snapPoint1.HasValue)
        {
            return new GridSnapData
            {
                Pos = snapPoint1.Value,
                GridName1 = closest.name,
                GridDir1 = (closest.end - closest.start).toUnity2(),
                IsSnappedToTriangleVsGridLinePoint = true
            };
        }
        
        minDistance = Single.MaxValue;

        // Intersections hold 2D coordinates, which are placed in the xz plane at the grid
        // elevation.
        var gridsIntersections = SceneBuilder.Instance?.getProjectGridsIntersectionCache();
        
        if (gridsIntersections != null && gridsIntersections.Any())
        {
            Vector3? snapPoint2 = null;
            
            SceneBuilder.GridIntersection closestIntersection = null;
        
            foreach (var gridIntersection in gridsIntersections)
            {
                var xzCoord = gridIntersection.Intersection;
                
                var intersectionPoint = 
                    new Vector3(xzCoord.x, c.gridElevation, xzCoord.y);

                var distancePointRaySource = ray.origin - intersectionPoint;
                var mag1 = distancePointRaySource.magnitude * pointKff;

                var distancePointRay = TrianglesHelper.NearestPointInRay(
                    in intersectionPoint,
                    in rayOrigin1, 
                    in rayPoint1, out _) - intersectionPoint;
                
                var mag2 = distancePointRay.magnitude;


                if (mag2 < mag1 && // shorter then ray, pointKff
                    mag2 < minDistance) // allow only points that have shorter distance than snap point
                {
                    minDistance = mag2;
                    snapPoint2 = intersectionPoint;
                    closestIntersection = gridIntersection;
                }
            }
        
            if (snapPoint2.HasValue)
            {
                return new GridSnapData
                {
                    Pos = snapPoint2.Value,
                    GridDir1 = closestIntersection.GridDir1,
                    GridDir2 = closestIntersection.GridDir2,
                    GridName1 = closestIntersection.GridPair.ItemA,
                    GridName2 = closestIntersection.GridPair.ItemB,
                };
            }
        }
        
        // The line stage starts fresh. snapPoint1 is still null here, because a stage-one hit
        // would already have returned.
        minDistance = Single.MaxValue;
        closest = null;
        
        foreach (var line in GridModel)
        {
            var d = ClosestPointBetweenLineAndRay(
                line, rayOrigin1, rayPoint1,
                out pointOnRay, out pointOnGrid, ref c);
            
            var dd = rayOrigin1 - pointOnGrid;
            var ddmag = dd.magnitude * edgeKff;
            
            if(d < ddmag && d < minDistance)
            {
                minDistance = d;
                closest = line;
                snapPoint1 = pointOnRay;
            }
        }

        if(closest != null)
        {
            return new GridSnapData
            {
                Pos = snapPoint1.Value,
                GridName1 = closest.name,
                GridDir1 = (closest.end - closest.start).toUnity2()
            };
        }
        
        return null;
    }

    /// <summary>
    /// Flattens the grid line to the grid elevation and asks the triangle helper for a point pair.
    /// If the pair is more than one unit apart (squared distance over 1), it returns
    /// Single.MaxValue. Otherwise it returns the distance from that grid point to its nearest point
    /// on the ray.
    /// </summary>
    private static float ClosestPointToTriangle(vim.GridDef line, 
        Vector3 rayOrigin1, Vector3 rayPoint1, TriangleVertices verts,
        out Vector3 pointOnRay, out Vector3 pointOnGrid, ref SnapContext s)
    {
        var o1 = line.start;
        var o1s = line.end;

        o1.y = s.gridElevation;
        o1s.y = s.gridElevation;

        var (p, new_p1) = TrianglesHelper.SegmentToTriangle(
            o1.toUnity2(), o1s.toUnity2(),
            in verts);

        var point_dif = p - new_p1;

        if (point_dif.sqrMagnitude > 1)
        {
            pointOnGrid = default;
            pointOnRay = default;
            return Single.MaxValue;

        }
        pointOnGrid = p;
        pointOnRay = TrianglesHelper.NearestPointInRay(in pointOnGrid, 
            in rayOrigin1, in rayPoint1, out _);

        point_dif = pointOnRay - pointOnGrid;
        return point_dif.magnitude;
    }
    
    /// <summary>
    /// Applies the same flattening, then finds the closest points between the grid segment and the
    /// ray segment; their distance is the result.
    /// </summary>
    private static float ClosestPointBetweenLineAndRay(vim.GridDef line, 
        Vector3 _rayOrigin, Vector3 _rayPoint, out Vector3 pointOnRay, out Vector3 pointOnGrid,
        ref SnapContext s)
    {
        var o1 = line.start;
        var o1s = line.end;

        o1.y = s.gridElevation;
        o1s.y = s.gridElevation;
        
        TrianglesHelper.SegmentToRay(
            o1.toUnity2(),
            o1s.toUnity2(),
            _rayOrigin, _rayPoint,
            out pointOnGrid,
            out pointOnRay);
        return (pointOnRay - pointOnGrid).magnitude;
    }

#endregion
}
