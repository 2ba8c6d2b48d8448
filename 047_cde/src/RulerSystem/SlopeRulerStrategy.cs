/*
 * Measures the slope under the pointer for a ruler tool and formats it as text. In regular mode
 * the slope comes from the normal of the single hit face. In pipe mode DirectionByNearbyTriangles
 * gathers distinct triangle planes on one entity across successive calls and averages the lines
 * where pairs of those planes meet. SlopeRulerStrategy.Instance turns a drag or double-click ray
 * into a position and a downhill direction, then places the ruler's handle and direction line
 * there. SlopeMeasurement converts the line's vertical component into the user's chosen units.
 */
using System;
using System.Collections.Generic;
using static SceneBuilder;
using settings;
using UnityEngine;
using aux;

namespace RulerSystem
{
    /// <summary>
    /// Estimates a surface's running direction from plane intersections of nearby triangles. State
    /// persists between FindDirection calls, so triangles accumulate until the hit entity changes,
    /// a ray misses, or a new primary triangle makes the set less consistent.
    /// </summary>
    public class DirectionByNearbyTriangles
    {
        /// <summary>
        /// Average downhill direction from the last call, or null when fewer than trianglesMin
        /// triangles are stored or no pair of them yields a direction.
        /// </summary>
        public Vector3? lastDirection { get; private set; } = null;
        public RaycastHitObj? lastHit { get; private set; } = null;

        /// <summary>
        /// Capacity of lastTriangles; adding an eleventh triangle drops the oldest one.
        /// </summary>
        private int trianglesMax = 10;
        /// <summary>
        /// ApproximateSlope returns null below this count, so at least three distinct planes are
        /// needed before any direction appears.
        /// </summary>
        private int trianglesMin = 3;
        /// <summary>
        /// Triangles whose normals are pairwise distinct according to SameNormals, oldest first.
        /// </summary>
        private List<TriangleData> lastTriangles = new List<TriangleData>();
        /// <summary>
        /// Each probe turns the cone angle by this amount modulo 360, so successive probes use 100,
        /// 200, 300, 40, 140 degrees and so on.
        /// </summary>
        private float randomRaycastAngleDeltaDeg = 100f;
        private float randomRaycastAngleDeg = 0f;

        private static bool ignoreTransparentOnClick => SettingsServiceBase.ignoreTransparentOnClick;

        /// <summary>
        /// Static scratch list shared by all instances; CalculateDeviationFromMiddle and
        /// ApproximateSlope clear it on entry and on exit.
        /// </summary>
        private static List<Vector3> auxListDir = new List<Vector3>();

        /// <summary>
        /// Passes the previous hit in so that a change of entity can reset the triangle history.
        /// </summary>
        public void FindDirection(Ray ray, bool extraCastsAllowed)
        {
            (lastHit, lastDirection) = Refresh(ray, lastHit, extraCastsAllowed);
        }

        /// <summary>
        /// Drops all stored triangles, so the next FindDirection starts a new series.
        /// </summary>
        public void Clear()
        {
            ClearTriangles();
            lastHit = null;
            lastDirection = null;
        }
        
        /// <summary>
        /// Order of work: primary triangle, then one or three probe rays, then one vertical ray
        /// from the newest triangle. Each secondary triangle is kept only if it lies on the same
        /// entity and does not worsen consistency.
        /// </summary>
        private (RaycastHitObj? hit, Vector3? slopeDir) Refresh(Ray ray, RaycastHitObj? lastHit, bool extraCastsAllowed)
        {
            RaycastHitObj? currentHit;
            
            if (Clicks3DHelperShared.RaycastPolygon(ray, ignoreTransparentOnClick, out RaycastHitObj hit, out Vector3 v0, out Vector3 v1, out Vector3 v2))
            {
                currentHit = hit;
                // Triangles from another entity would mix unrelated surfaces, so the history
                // restarts when the hit entity changes.
                if (lastHit.HasValue && !SameObject(lastHit.Value, hit))
                {
                    ClearTriangles();
                }
                
                float? deviationBefore = CalculateDeviationFromMiddle(lastTriangles);
                // The normal is negated for back-face hits.
                AddTriangleIfDifferent(new TriangleData(hit.backface ? -hit.normal : hit.normal, v0, v1, v2));
                float? deviationAfter = CalculateDeviationFromMiddle(lastTriangles);

                if (deviationAfter.HasValue && deviationBefore.HasValue)
                {
                    // Example: a deviation of 0.02 before and 0.15 after clears the series and
                    // skips all probes, while 0.02 before and 0.11 after keeps it.
                    if (deviationAfter > deviationBefore + 1E-1f) // проверяем, не "портим ли мы" серию триугольников своим добавлением
                    {
                        ClearTriangles();
                        goto endRefresh;
                    }
                }

                // Always one probe ray; extraCastsAllowed adds two more.
                RaycastRandomRay(ray, hit);
                
                if (extraCastsAllowed)
                {
                    RaycastRandomRay(ray, hit);
                    RaycastRandomRay(ray, hit);
                }
                
                if (lastTriangles.Count > 0)
                {
                    // Casts from 0.01 behind the newest triangle's centre, against its face
                    // normal. The ray goes straight up when the normal points down and straight
                    // down otherwise; Mathf.Sign returns 1 for zero, so a horizontal normal casts
                    // up.
                    TriangleData lastTriangle = lastTriangles[^1];

                    if (Clicks3DHelperShared.RaycastPolygon(
                            new Ray(
                                lastTriangle.middle - lastTriangle.faceNormal * 0.01f,
                                Vector3.up * Mathf.Sign(-lastTriangle.faceNormal.y)),
                            ignoreTransparentOnClick, out RaycastHitObj nearbyHit, out v0, out v1, out v2))
                    {
                        TryAddNewSecondaryCastedTriangle(hit, nearbyHit, new TriangleVertices(v0, v1, v2));
                    }
                }
            }
            else
            {
                // A miss discards everything, so the next hit starts a fresh series.
                ClearTriangles();
                currentHit = null;
            }

            // Reached normally or by the goto after a rejected primary triangle; in the latter
            // case the list is empty and slopeDir is null.
            endRefresh:
            
            Vector3? slopeDir = ApproximateSlope(lastTriangles, trianglesMin);

            return (currentHit, slopeDir);
        }
        
        
        /// <summary>
        /// Probes from just past the hit point; any triangle found goes through the same checks as
        /// other secondary triangles.
        /// </summary>
        private void RaycastRandomRay(Ray ray, RaycastHitObj hit)
        {
            if (RaycastWithNextRandomRay(hit.point, ray.direction, out RaycastHitObj nearbyHit, out TriangleVertices triangle))
            {
                TryAddNewSecondaryCastedTriangle(hit, nearbyHit, triangle);
            }
        }

        /// <summary>
        /// Unlike a rejected primary triangle, a rejected secondary triangle removes only the
        /// newest entry instead of clearing the whole series.
        /// </summary>
        private void TryAddNewSecondaryCastedTriangle(RaycastHitObj hit, RaycastHitObj nearbyHit, TriangleVertices nearbyTriangle)
        {
            // Triangles on other entities are ignored and leave the history untouched.
            if (SameObject(hit, nearbyHit))
            {
                float? deviationBefore = CalculateDeviationFromMiddle(lastTriangles);
                AddTriangleIfDifferent(new TriangleData(nearbyHit.backface ? -nearbyHit.normal : nearbyHit.normal, nearbyTriangle));
                float? deviationAfter = CalculateDeviationFromMiddle(lastTriangles);

                if (deviationAfter is {} dAfter && deviationBefore is { } dBefore)
                {
                    if (dAfter > dBefore + 1E-1f) // проверяем, не "портим ли мы" серию треугольников своим добавлением
                    {
                        // Removes the newest entry, which is the triangle just added if
                        // AddTriangleIfDifferent accepted it; if it was rejected, the deviation
                        // cannot have changed.
                        int last = lastTriangles.Count - 1;
                        if (last >= 0)
                        {
                            DestroyTriangleGO(lastTriangles[last]);
                            lastTriangles.RemoveAt(last);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Mean of 1 − dot between each pairwise intersection direction and their average; null
        /// with fewer than two distinct planes. Example: directions (0,-1,0) and (1,0,0) average to
        /// (0.5,-0.5,0), each dot is 0.5, so the deviation is 0.5.
        /// </summary>
        private float? CalculateDeviationFromMiddle(List<TriangleData> triangles)
        {
            float? deviation = null;
            
            auxListDir.Clear();
            for (int i = 0; i < triangles.Count; i++)
            {
                for (int j = i + 1; j < triangles.Count; j++)
                {
                    Vector3? normDir = GetNormalizedSlopeDirection(triangles[i].plane, triangles[j].plane);
                    if (normDir.HasValue)
                    {
                        auxListDir.Add(normDir.Value);
                    }
                }
            }
            
            if (auxListDir.Count > 0)
            {
                // Cannot be null because the list is non-empty. The average is not renormalized,
                // so each dot is at most its length.
                Vector3 middleVector = GetMiddleVector(auxListDir) !.Value;
                auxListDir.Clear();

                float totalDeviation = 0f;
                int count = 0;
                for (int i = 0; i < triangles.Count; i++)
                {
                    for (int j = i + 1; j < triangles.Count; j++)
                    {
                        Vector3? normDir = GetNormalizedSlopeDirection(triangles[i].plane, triangles[j].plane);
                        if (normDir.HasValue)
                        {
                            float dot = Vector3.Dot(middleVector, normDir.Value);
                            float angleDiff = 1 - dot;
                            totalDeviation += angleDiff;
                            count++;
                        }
                    }
                }
                
                if (count > 0)
                {
                    deviation = totalDeviation / count;
                }
            }
            
            auxListDir.Clear();
            
            return deviation;
        }

        /// <summary>
        /// Averages all pairwise directions, then averages again using only those within 10 degrees
        /// of the first average, which drops outliers.
        /// </summary>
        private Vector3? ApproximateSlope(List<TriangleData> triangles, int minTriangles)
        {
            if (triangles.Count < minTriangles)
            {
                return null;
            }

            Vector3? approximateSlopeVector = null;
            
            auxListDir.Clear();
            for (int i = 0; i < triangles.Count; i++)
            {
                for (int j = i + 1; j < triangles.Count; j++)
                {
                    Vector3? normDir = GetNormalizedSlopeDirection(triangles[i].plane, triangles[j].plane);
                    if (normDir.HasValue)
                    {
                        auxListDir.Add(normDir.Value);
                    }
                }
            }

            if (auxListDir.Count > 0)
            {
                Vector3 middleVector = GetMiddleVector(auxListDir) !.Value;
                auxListDir.Clear();

                // cos 10° ≈ 0.985. Because middleVector is not normalized, scattered directions
                // give a short average, can leave the filtered list empty and yield null.
                float angleThreshold = Mathf.Cos(10f * Mathf.Deg2Rad); // отбрасываем на 10 градусов
                for (int i = 0; i < triangles.Count; i++)
                {
                    for (int j = i + 1; j < triangles.Count; j++)
                    {
                        Vector3? normDir = GetNormalizedSlopeDirection(triangles[i].plane, triangles[j].plane);
                        if (normDir.HasValue)
                        {
                            float dot = Vector3.Dot(middleVector, normDir.Value);

                            if (dot > angleThreshold)
                            {
                                auxListDir.Add(normDir.Value);
                            }
                        }
                    }
                }
                approximateSlopeVector = GetMiddleVector(auxListDir);
            }

            auxListDir.Clear();
            return approximateSlopeVector;
        }

        /// <summary>
        /// Every caller passes auxListDir, which is the list the loop sums; returns null when it is
        /// empty.
        /// </summary>
        private static Vector3? GetMiddleVector(List<Vector3> vectors)
        {
            if (vectors.Count > 0)
            {
                Vector3 sum = Vector3.zero;
                foreach (Vector3 vector in auxListDir)
                {
                    sum += vector;
                }
                return sum / auxListDir.Count;
            }

            return null;
        }

        /// <summary>
        /// The plane comes from vertex order and is used for comparisons; faceNormal comes from the
        /// hit and steers the vertical ray.
        /// </summary>
        private struct TriangleData
        {
            public Vector3 faceNormal;
            
            public TriangleVertices triangle;
            public Plane plane;
            /// <summary>
            /// Destroyed whenever its triangle is rejected or leaves the list; the constructors
            /// leave it null.
            /// </summary>
            public GameObject testGo;
            public Vector3 middle => (triangle.v0 + triangle.v1 + triangle.v2) / 3f;
            
            public TriangleData(Vector3 faceNormal, Vector3 v0, Vector3 v1, Vector3 v2) : this(faceNormal, new TriangleVertices(v0, v1, v2)) {}
            
            
            public TriangleData(Vector3 faceNormal, TriangleVertices triangle)
            {
                this.faceNormal = faceNormal;
                this.triangle = triangle;
                plane = new Plane(triangle.v0, triangle.v1, triangle.v2);
                testGo = null;
            }
        }
        
        
        /// <summary>
        /// Rejects a triangle parallel or antiparallel to a stored one, because such a pair gives
        /// no intersection direction; when over trianglesMax the oldest entry is removed.
        /// </summary>
        private void AddTriangleIfDifferent(TriangleData tr)
        {
            bool foundNot = true;
            foreach (TriangleData addedTriangle in lastTriangles)
            {
                if (SameNormals(tr.plane, addedTriangle.plane))
                {
                    foundNot = false;
                    break;
                }
            }

            if (foundNot)
            {
                lastTriangles.Add(tr);
                
                if(lastTriangles.Count > trianglesMax) Dequeue();
            }
            else
            {
                DestroyTriangleGO(tr);
            }
        }
        
        private void ClearTriangles()
        {
            // Walks backward so RemoveAt never shifts an item that has not been visited yet.
            for (int i = lastTriangles.Count - 1; i >= 0; i--)
            {
                DestroyTriangleGO(lastTriangles[i]);
                lastTriangles.RemoveAt(i);
            }
        }
        
        private void Dequeue()
        {
            if (lastTriangles.Count > 0)
            {
                DestroyTriangleGO(lastTriangles[0]);
                lastTriangles.RemoveAt(0);
            }
        }


        /// <summary>
        /// True only when both hits are SceneBuilder.Obj instances that resolve by geometry to
        /// equal entity IDs; a missing SceneBuilder instance or an unresolved ID gives false.
        /// </summary>
        private bool SameObject(RaycastHitObj hit, RaycastHitObj nearbyHit)
        {
            if (hit.obj is SceneBuilder.Obj prev)
            {
                if (nearbyHit.obj is SceneBuilder.Obj next)
                {
                    ralveto.Project.Props5.EntityID? prevEntityID = SceneBuilder.Instance?.TreeModel.EntityIDbyObj(prev, SelectionResolver.SelectionResolutionType.Geometry);
                    ralveto.Project.Props5.EntityID? nextEntityID = SceneBuilder.Instance?.TreeModel.EntityIDbyObj(next, SelectionResolver.SelectionResolutionType.Geometry);

                    if (!prevEntityID.HasValue) return false;

                    return prevEntityID.Value.Equals(nextEntityID);
                }
            }

            return false;
        }

        /// <returns>vector from first plane normal to second plane normal</returns>
        private static Vector3? GetNormalizedSlopeDirection(Plane plane1, Plane plane2)
        {
            if (SameNormals(plane1, plane2))
            {
                return null;
            }
            
            // The cross product of the normals lies along the line where the planes meet. It is
            // flipped so y ≤ 0, making parallel and antiparallel results point the same way
            // downhill; near-parallel planes were already filtered out above.
            Vector3 diffVec = Vector3.Cross(plane1.normal, plane2.normal).normalized; 
                
            return diffVec.y < 0f ? diffVec : -diffVec; // always show direction along slope
        }

        private static void DestroyTriangleGO(TriangleData tr)
        {
            if (tr.testGo != null)
            {
                UnityEngine.Object.Destroy(tr.testGo);
            }
        }

        /// <summary>
        /// Treats normals within about 1.8 degrees of each other, in either orientation, as the
        /// same.
        /// </summary>
        private static bool SameNormals(Plane plane1, Plane plane2)
        {
            return Mathf.Abs(Vector3.Dot(plane1.normal, plane2.normal)) >= 0.9995f;
        }
        
        /// <summary>
        /// Advances the rotation, builds a cone of rays that starts 0.02 units beyond the hit along
        /// the ray, passes 1 and a random integer from 0 to 89 as further arguments, and casts only
        /// the first ray.
        /// </summary>
        private bool RaycastWithNextRandomRay(Vector3 hitPos, Vector3 rayDirection, out RaycastHitObj hit, out TriangleVertices triangle)
        {
            randomRaycastAngleDeg += randomRaycastAngleDeltaDeg;
            randomRaycastAngleDeg %= 360f;
            IEnumerable<Ray> rayEnumerable =
                SceneBinding.EnumerateRaysInCone(hitPos + rayDirection.normalized * 0.02f,
                    rayDirection, 1,
                    UnityEngine.Random.Range(0, 90),
                    randomRaycastAngleDeg);
            
            // If the enumeration yields nothing, the default ray is cast.
            Ray ray = default;
            
            foreach (Ray currentRay in rayEnumerable)
            {
                ray = currentRay;
                break;
            }

            if (Clicks3DHelperShared.RaycastPolygon(ray, ignoreTransparentOnClick, out hit, out Vector3 v0, out Vector3 v1, out Vector3 v2))
            {
                triangle = new TriangleVertices(v0, v1, v2);
                return true;
            }

            triangle = default;
            return false;
        }
    }

    /// <summary>
    /// cosValue is the absolute vertical component of the direction line; for a unit vector this is
    /// the sine of its angle to the horizontal.
    /// </summary>
    public static class SlopeMeasurement
    {
        /// <summary>
        /// Values at or above this count as vertical, and non-degree units print nothing for them.
        /// </summary>
        public const float SlopeThreshold = 0.99999f;
        
        public static string GetSlopeText(float cosValue)
        {
            SlopeUnitsEnum currentSlopeUnits = SettingsServiceBase.Instance.CurrentSettings.SlopeUnits;
            // Degrees are handled before the threshold checks, so flat and vertical lines still
            // get a value; 0.6 gives asin 36.87°.
            if (currentSlopeUnits == SlopeUnitsEnum.Degrees) return ConvertToDegrees(cosValue);
            
            if (cosValue >= SlopeThreshold) return string.Empty;
            // A value at or below float.Epsilon means a horizontal line.
            if (cosValue <= float.Epsilon) return UserText.NoSlope;

            return currentSlopeUnits switch
            {
                SlopeUnitsEnum.Rise1000 => ConvertToRise1000(cosValue),
                SlopeUnitsEnum.Percentage => ConvertToPercentage(cosValue),
                SlopeUnitsEnum.OneToRatio => ConvertTo1ToRatio(cosValue),
                SlopeUnitsEnum.RatioTo10 => ConvertToRatioTo10(cosValue),
                _ => cosValue.ToString(System.Globalization.CultureInfo.CurrentCulture),
            };
        }

        /// <summary>
        /// Acos gives the angle from vertical, and its tangent is run over rise, so 1000 / tan is
        /// the rise per 1000 of run; 0.6 gives tan 1.333 and "750 / 1000".
        /// </summary>
        private static string ConvertToRise1000(float cosValue)
        {
            float angleRad = Mathf.Acos(cosValue);
            return (1000 / Mathf.Tan(angleRad)).ToString("0") + " / 1000";
        }
        
        private static string ConvertToDegrees(float cosValue) => UnitsConverter.FormatAngleToString(Math.Asin(cosValue) * (180f / Math.PI), true);
        
        /// <summary>
        /// Same ratio per 100 of run: 0.6 gives "75%".
        /// </summary>
        private static string ConvertToPercentage(float cosValue)
        {
            float angleRad = Mathf.Acos(cosValue);
            return (100 / Mathf.Tan(angleRad)).ToString("0.##") + "%";
        }

        /// <summary>
        /// Prints run per unit of rise, the reciprocal of the other units: 0.6 gives "1 : 1.33".
        /// </summary>
        private static string ConvertTo1ToRatio(float cosValue)
        {
            float angleRad = Mathf.Acos(cosValue);
            float ratio = Mathf.Tan(angleRad);
            return "1 : " + ratio.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        }
        
        /// <summary>
        /// Rise per 10 of run: 0.6 gives "7.5 : 10".
        /// </summary>
        private static string ConvertToRatioTo10(float cosValue)
        {
            float angleRad = Mathf.Acos(cosValue);
            return (10 / Mathf.Tan(angleRad)).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " : 10";
        }
    }
    
    /// <summary>
    /// Ruler with one handle and one direction line that switches between regular and pipe slope
    /// modes.
    /// </summary>
    public sealed class SlopeRulerStrategy : RulerStrategy
    {   
        public enum SlopeMode
        {
            REGULAR,
            PIPE,
        }
        
        public static readonly Type InstanceType = typeof(Instance);

        public override string AnalyticName => "Slope";
        public override bool IsClickOnlyStrategy => false;
        public override Type GetInstanceType() => InstanceType;
        public override RulerStrategy.IInstance GetInstance() => GetSpecificInstance();

        /// <summary>
        /// Handle strategy given to the single handle that BuildHandles creates.
        /// </summary>
        [SerializeField] private RulerView.Handle.Strategy handleStrategy;
        
        public Instance GetSpecificInstance() => new Instance(this);

        /// <summary>
        /// Creates the caster through ref, so the Instance keeps it and its history across calls.
        /// The hit point is returned even without a direction, so the ruler keeps moving while
        /// triangles accumulate.
        /// </summary>
        private static void GetPipePositionAndGradient(ref DirectionByNearbyTriangles pipeSlopeCaster, in Ray ray, bool extraCastsAllowed, out Vector3? pos, out Vector3? gradient)
        {
            if (pipeSlopeCaster == null) pipeSlopeCaster = new DirectionByNearbyTriangles();
            pipeSlopeCaster.FindDirection(ray, extraCastsAllowed);

            if (pipeSlopeCaster.lastHit is not {} hit)
            {
                pos = null;
                gradient = null;
                return;
            }
            
            pos = hit.point;
            
            if (pipeSlopeCaster.lastDirection is not {} detectedDir)
            {
                gradient = null;
                return;
            }

            // Forces the direction downhill.
            if (detectedDir.y > 0f) detectedDir = -detectedDir;
            gradient = detectedDir;
        }
        
        private static void GetPositionAndGradient(in Ray ray, out Vector3? position, out Vector3? gradient)
        {
            // Uses only the face normal of this one hit and keeps no history.
            if (Clicks3DHelperShared.RaycastPolygon(ray, out RaycastHit hit, SettingsServiceBase.ignoreTransparentOnClick))
            {
                position = hit.point;
                Vector3 normal = hit.normal;
                Vector3 zero = Vector3.Cross(normal, Vector3.up); // вектор пересечения, а следовательно нормаль искомой плоскости
                // With n as the normal, n×(n×up) = n(n·up) − up, which lies in the face and has y
                // = (n·up)² − 1 ≤ 0. A flat face gives a zero vector, so cosValue is 0 and no
                // slope is measured.
                gradient = Vector3.Cross(normal, zero); // определяем искомый вектор уклона
            }
            else
            {
                position = null;
                gradient = null;
            }
        }
        
        /// <summary>
        /// pipeSlopeCaster and hasSlope persist across drags of the same ruler.
        /// </summary>
        public sealed class Instance : ModeInstance<SlopeRulerStrategy, SlopeMode>
        {
            private DirectionByNearbyTriangles pipeSlopeCaster = null;
            
            /// <summary>
            /// Set by UpdateRuler according to whether a gradient was given; TryGetTextResult only
            /// returns text when it is true.
            /// </summary>
            private bool hasSlope;

            public override string LocalizedName => GetModeName(CurrentMode.Value);
            
            public Instance(SlopeRulerStrategy strategy) : base(strategy) {}

            /// <summary>
            /// Reset so that no slope text appears until a direction has been computed.
            /// </summary>
            protected override void Prepare()
            {
                base.Prepare();

                hasSlope = false;
            }

            /// <summary>
            /// Clears the triangle history so a later pipe measurement starts fresh.
            /// </summary>
            public override void Deactivate()
            {
                pipeSlopeCaster?.Clear();
                
                base.Deactivate();
            }

            protected override RulerView.Handle[] BuildHandles()
            {
                return new[]{ new RulerView.Handle(Strategy.handleStrategy) };
            }

            protected override RulerView.Line[] BuildLines()
            {
                return new[] { new RulerView.Line(false) { IsDirection = true } };
            }

            /// <summary>
            /// Starts at the saved point or a default one with no gradient, so the line points up
            /// and no text is shown.
            /// </summary>
            protected override void FirstShow(RulerStrategy.SavedPosition? startPosition)
            {
                Vector3 p0 = startPosition?.First ?? RulerStartPositionModification.GetOnePointStartPos();

                UpdateRuler(p0, null);
            }

            /// <summary>
            /// Clicks are not consumed; measuring happens on drag and double-click.
            /// </summary>
            public override bool HandleClick(in Ray ray)
            {
                return false;
            }

            public override void HandleDragStopped(in Ray ray)
            {
                
            }
            /// <summary>
            /// Clears the history and allows the two extra probe rays, so a single event can
            /// collect several triangles at once.
            /// </summary>
            public override void HandleDoubleClick(in Ray ray, GameObject rulerObject)
            {
                pipeSlopeCaster?.Clear();
                
                PositionSlope(ray, true);
            }

            /// <summary>
            /// Keeps the caster's history, so each drag update adds triangles to the same series.
            /// </summary>
            public override bool TryDragHandle(in Ray ray, RulerStrategy.HandleType currentHandle)
            {
                return PositionSlope(ray);
            }

            /// <summary>
            /// Returns false on a miss and leaves the ruler where it was.
            /// </summary>
            private bool PositionSlope(Ray ray, bool extraCastsAllowed = false)
            {
                Vector3? position;
                Vector3? gradient;
                if (CurrentMode.Value == SlopeMode.PIPE) GetPipePositionAndGradient(ref pipeSlopeCaster, in ray, extraCastsAllowed, out position, out gradient);
                else GetPositionAndGradient(in ray, out position, out gradient);

                if (position.HasValue)
                {
                    UpdateRuler(position.Value, gradient);
                    return true;
                }
                else return false;
            }
            
            /// <summary>
            /// Without a gradient the line points up and hasSlope is false. canBeMeasured holds
            /// only when cosValue is strictly between float.Epsilon and SlopeThreshold, the same
            /// range in which GetSlopeText prints a number for non-degree units.
            /// </summary>
            private void UpdateRuler(Vector3 pos, Vector3? gradient)
            {
                Vector3 normal;
                bool canBeMeasured;
                if (gradient.HasValue)
                {
                    normal = gradient.Value;
                    
                    hasSlope = true;
                    float cosValue = ExtractCosFromGradient(normal);

                    canBeMeasured = cosValue < SlopeMeasurement.SlopeThreshold
                                    && cosValue > float.Epsilon;
                }
                else
                {
                    hasSlope = false;

                    canBeMeasured = false;
                    normal = Vector3.up;
                }

                using Editor ruler = GetEditor();

                ruler.FirstHandle.Position = pos;
                ruler.MainLine.ShowDirection(in pos, in normal, canBeMeasured);
                ruler.SetVisible(true);
            }

            private static float ExtractCosFromGradient(Vector3 gradient)
            {
                return Mathf.Abs(gradient.y);
            }

            /// <summary>
            /// Reads MainLineDirection rather than the gradient that was passed to UpdateRuler.
            /// </summary>
            public override bool TryGetTextResult(out Vector3 textPosition, out string resultText)
            {
                if (hasSlope)
                {
                    float cosValue = ExtractCosFromGradient(MainLineDirection);
                    resultText = SlopeMeasurement.GetSlopeText(cosValue);

                    textPosition = FirstHandlePos;
                    
                    return true;
                }
                else
                {
                    textPosition = default;
                    resultText = null;
                    return false;
                }
            }

            /// <summary>
            /// Slopes report no per-axis delta.
            /// </summary>
            public override bool TryGetDelta(out string x, out string y, out string z)
            {
                x = null;
                y = null;
                z = null;
                return false;
            }

            /// <summary>
            /// Toggles between the two modes.
            /// </summary>
            public override void SwitchToNextMode()
            {
                CurrentMode.Value = CurrentMode.Value == SlopeMode.PIPE ? SlopeMode.REGULAR : SlopeMode.PIPE;
            }
            
            public override string GetModeName(SlopeMode mode)
            {
                return mode switch
                {
                    SlopeMode.PIPE => UserText.GetLocalizedString("Pipe slope"),
                    _ => UserText.GetLocalizedString("Regular slope"),
                };
            }
        }
    }
}
