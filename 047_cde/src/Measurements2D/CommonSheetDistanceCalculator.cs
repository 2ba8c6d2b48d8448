/*
 * Measures polyline edge lengths and polygon areas drawn on a sheet, trying several sources in
 * turn. Custom viewports are asked first. Otherwise each sheet vertex is mapped through
 * SheetsHelper to scene positions, one per viewport port, and only ports that contain every vertex
 * are kept as VertsHolder groups. Groups on Manual viewports are measured from their scene
 * geometry first. If that fails, the precise calculator is tried, and last the remaining groups
 * are measured the same way. When several groups qualify they must agree within a tolerance, or
 * that step reports failure.
 */
using static aux.MarkupHelper;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;
using markup.create;
using Vector3 = UnityEngine.Vector3;

namespace Measurements2D
{
    public class CommonSheetDistanceCalculator : SheetDistanceCalculator
    {
        private readonly ralveto.Project.Sheet sheetDoc;
        /// <summary>
        /// Converts sheet UV to sheet units in Get3d2dRate and GetHolderArea.
        /// </summary>
        private Vector2 sheetSize;
        /// <summary>
        /// May be null, and then the precise step is skipped.
        /// </summary>
        private readonly PreciseSheetDistanceCalculator _preciseSheetCalculator;
        /// <summary>
        /// Not null-checked before use, so it must be supplied.
        /// </summary>
        private readonly CustomViewportDistanceCalculator _customViewportCalculator;


        public CommonSheetDistanceCalculator(ralveto.Project.Sheet sheetDoc, PreciseSheetDistanceCalculator preciseSheetCalculator, 
            CustomViewportDistanceCalculator customViewportCalculator, Vector2 sheetSize)
        {
            this.sheetDoc = sheetDoc;
            this.sheetSize = sheetSize;
            _customViewportCalculator = customViewportCalculator;
            _preciseSheetCalculator = preciseSheetCalculator;
        }

        /// <summary>
        /// Returns the scene-space length of each consecutive vertex pair, so n vertices give n-1
        /// distances. Lengths come straight from scenePos and are not scaled by viewport2d3dRatio.
        /// A single vertex yields an empty array.
        /// </summary>
        private float[] GetManualDistances(VertsHolder holder)
        {
            float[] distances = new float[holder.verts.Length - 1];
            for (int i = 0; i < holder.verts.Length - 1; i++)
            {
                distances[i] = (holder.verts[i].scenePos - holder.verts[i + 1].scenePos).magnitude;
            }
            return distances;
        }

        /// <summary>
        /// verts must hold at least one vertex, because verts[0] seeds the port search below.
        /// </summary>
        public override bool TryGetArea(Vector2[] verts, out float area)
        {
            if (_customViewportCalculator.TryGetArea(verts, out area))
            {
                return true;
            }

            // Vertices are dictionary keys, so a repeated vertex, such as a closing point equal to
            // the first, is transformed once and shares one list of positions.
            Dictionary<Vector2, List<SheetsHelper.Transfrom2SceneData>> vert2ScenePoses = new Dictionary<Vector2, List<SheetsHelper.Transfrom2SceneData>>();
            List<VertsHolder> vertsHolders = new List<VertsHolder>();
            foreach (var vert in verts)
            {
                var scenePoses = SheetsHelper.TransformSheetPosition2Scene(sheetDoc, vert);
                vert2ScenePoses[vert] = scenePoses;
            }

            // Each scene position of the first vertex names a candidate port, and the candidate
            // survives only if every later vertex has a position with the same portId. Example:
            // the first vertex lies in ports A and B and the second only in A, which gives one
            // holder, for A.
            foreach (var firstPortPos in vert2ScenePoses[verts[0]])
            {
                bool allCasesWithSamePortID = true;
                SheetsHelper.Transfrom2SceneData[] cutPositions = new SheetsHelper.Transfrom2SceneData[verts.Length];
                cutPositions[0] = firstPortPos;
                for (int i = 1; i < verts.Length && allCasesWithSamePortID; i++)
                {
                    var instPort = GetPosWithPortID(vert2ScenePoses[verts[i]], firstPortPos.portId);
                    if (instPort == null)
                    {
                        allCasesWithSamePortID = false;
                        // Together with the loop condition, this stops the scan at the first
                        // vertex missing from the port.
                        continue;
                    }

                    cutPositions[i] = instPort;
                }

                if (allCasesWithSamePortID)
                {
                    // The sheet-to-scene ratio is computed separately for each holder from that
                    // holder's own port.
                    vertsHolders.Add(new VertsHolder(cutPositions, Get3d2dRate(cutPositions[0].port)));
                }
            }

            List<VertsHolder> cutHolders = new List<VertsHolder>();
            List<VertsHolder> uncutHolders = new List<VertsHolder>();
            area = 0f;

            foreach (var holder in vertsHolders)
            {
                // Holders on Manual viewports are measured before all others.
                if (holder.viewPort.creationType == SViewPort.CreationType.Manual)
                {
                    cutHolders.Add(holder);
                }
                else
                {
                    uncutHolders.Add(holder);
                }
            }

            bool distanceCalculated = false;
            if(cutHolders.Count > 0)
            {
                distanceCalculated = TryGetAreaManual(cutHolders, out area);
            }

            // Precise sheet data is consulted only when at least one non-Manual port matched, even
            // though it measures the raw sheet vertices rather than the holders.
            if (!distanceCalculated && _preciseSheetCalculator != null && uncutHolders.Count > 0)
            {
                distanceCalculated = _preciseSheetCalculator.TryGetArea(verts, out area);
            }

            if (!distanceCalculated && uncutHolders.Count > 0)
            {
                distanceCalculated = TryGetAreaManual(uncutHolders, out area);
            }
            // area stays 0 when no step ran. After a failed step it keeps whatever that step
            // wrote.
            return distanceCalculated;
        }

        /// <summary>
        /// Linear search in which the first matching portId wins. Null means the vertex has no
        /// position in that port.
        /// </summary>
        private SheetsHelper.Transfrom2SceneData GetPosWithPortID(List<SheetsHelper.Transfrom2SceneData> poses, string portID)
        {
            foreach (var pos in poses)
            {
                if(pos.portId == portID)
                {
                    return pos;
                }
            }
            return null;//failed to get, no pos in this port
        }

        private struct PositionsPair
        {
            public SheetsHelper.Transfrom2SceneData pos1;
            public SheetsHelper.Transfrom2SceneData pos2;
            public SViewPort viewPort;
            public PositionsPair(SheetsHelper.Transfrom2SceneData pos1, SheetsHelper.Transfrom2SceneData pos2)
            {
                this.pos1 = pos1;
                this.pos2 = pos2;
                this.viewPort = pos1.port;
            }
        }
        /// <summary>
        /// One port's view of the whole vertex list: verts[i] is vertex i in that port, viewPort is
        /// taken from the first entry, and viewport2d3dRatio converts sheet units to scene units
        /// for that port.
        /// </summary>
        private struct VertsHolder
        {
            public SheetsHelper.Transfrom2SceneData[] verts;
            public SViewPort viewPort;
            public float viewport2d3dRatio;
            public VertsHolder(SheetsHelper.Transfrom2SceneData[] verts, float ratio2d3d)
            {
                this.verts = verts;
                this.viewPort = verts[0].port;
                viewport2d3dRatio = ratio2d3d;
            }
        }
        /// <summary>
        /// Maps the port's corner points (0,0) and (1,1) into the scene and divides that diagonal's
        /// scene length by the same diagonal measured on the sheet, which is the port's UV
        /// rectangle size times sheetSize. Example: a scene diagonal of 10 over a sheet diagonal of
        /// 200 gives 0.05 scene units per sheet unit.
        /// </summary>
        private float Get3d2dRate(SViewPort viewPort)
        {
            Vector3 normal3dZeroPoint = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewPort, Vector2.zero);
            Vector3 normal3dVec = (SheetsHelper.TransformPortPos2Scene(sheetDoc, viewPort, Vector2.one) - normal3dZeroPoint);
            float Length3DViewport = normal3dVec.magnitude;
            Rect r = SheetsHelper.GetPortRectUV(sheetDoc.sheet, viewPort);
            float portLength2D = ((r.max - r.min) * sheetSize).magnitude;
            float coeff3DTo2D = Length3DViewport / portLength2D;
            return coeff3DTo2D;
        }

        /// <summary>
        /// Measures each holder's area and accepts it only while it stays within IsDiffAllowed of
        /// the previously accepted value. The first holder is always accepted. Because each area is
        /// compared with the latest accepted one, a drift such as 10, 10.4, 10.8 passes even though
        /// the first and last differ by 0.8. An empty list returns true with area 0.
        /// </summary>
        private bool TryGetAreaManual(List<VertsHolder> holders, out float area)
        {
            bool distanceCalculated = true;
            area = 0f;
            int distanceCalculatedCounter = 0;
            foreach (var holder in holders)
            {
                float areaTemp = GetHolderArea(holder);

                if (distanceCalculatedCounter == 0 || IsDiffAllowed(areaTemp, area))
                {
                    area = areaTemp;
                }
                else
                {
                    //Prevent continue cycle if area is differ
                    distanceCalculated = false;
                    break;
                }

                distanceCalculatedCounter++;
            }

            return distanceCalculated;
        }

        /// <summary>
        /// Converts each vertex's port UV back to sheet UV, scales it to sheet units and takes the
        /// area output of Math2d.GetMassCenter. It then multiplies by the ratio squared, because
        /// area grows with the square of a length scale. Example: a sheet area of 400 with ratio
        /// 0.05 gives 400 × 0.0025 = 1.
        /// </summary>
        private float GetHolderArea(VertsHolder holder)
        {
            float area = 0;
            Vector2[] verts = new Vector2[holder.verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] = SheetsHelper.TransformPortUV2SheetUV(sheetDoc.sheet, holder.viewPort, holder.verts[i].portUV);
                verts[i] *= sheetSize;
            }
            Math2d.GetMassCenter(verts, out area);
            area *= holder.viewport2d3dRatio * holder.viewport2d3dRatio;
            return area;
        }

        /// <summary>
        /// Absolute tolerance for areas, exclusive: 10.2 and 10.6 agree, while 10.0 and 10.5 do
        /// not.
        /// </summary>
        private bool IsDiffAllowed(float a, float b)
        {
            return UnityEngine.Mathf.Abs(a - b) < 0.5f;
        }

        /// <summary>
        /// Uses the same source order as TryGetArea, but for edge chains: n edges become n+1
        /// vertices, and each holder yields n distances. distances starts empty so every return
        /// path leaves it assigned.
        /// </summary>
        public override bool TryCalculate(Edge[] edges, out float[] distances)
        {
            distances = new float[0];

            if (_customViewportCalculator.TryCalculate(edges, out distances))
            {
                return true;
            }

            Vector2[] verts = DistanceCalculatorHelper.EdgesToVertices(edges);
            Dictionary<Vector2, List<SheetsHelper.Transfrom2SceneData>> vert2ScenePoses = new Dictionary<Vector2, List<SheetsHelper.Transfrom2SceneData>>();
            List<VertsHolder> vertsHolders = new List<VertsHolder>();
            foreach (var vert in verts)
            {
                var scenePoses = SheetsHelper.TransformSheetPosition2Scene(sheetDoc, vert);
                vert2ScenePoses[vert] = scenePoses;
            }

            //pick out those that have result for all vertices
            foreach (var firstPortPos in vert2ScenePoses[verts[0]])
            {
                bool allCasesWithSamePortID = true;
                SheetsHelper.Transfrom2SceneData[] cutPositions = new SheetsHelper.Transfrom2SceneData[verts.Length];
                cutPositions[0] = firstPortPos;
                for (int i = 1; i < verts.Length && allCasesWithSamePortID; i++)
                {
                    var instPort = GetPosWithPortID(vert2ScenePoses[verts[i]], firstPortPos.portId);
                    if (instPort == null)
                    {
                        allCasesWithSamePortID = false;
                        continue;
                    }

                    cutPositions[i] = instPort;
                }

                if (allCasesWithSamePortID)
                {
                    vertsHolders.Add(new VertsHolder(cutPositions, Get3d2dRate(cutPositions[0].port)));
                }
            }

            List<VertsHolder> cutHolders = new List<VertsHolder>();
            List<VertsHolder> uncutHolders = new List<VertsHolder>();

            foreach (var holder in vertsHolders)
            {
                if (holder.viewPort.creationType == SViewPort.CreationType.Manual)
                {
                    cutHolders.Add(holder);
                }
                else
                {
                    uncutHolders.Add(holder);
                }
            }

            bool distanceCalculated = false;
            if(cutHolders.Count > 0)
            {
                distanceCalculated = TryCalculateManual(cutHolders, out distances);
            }

            if (!distanceCalculated && _preciseSheetCalculator != null && uncutHolders.Count > 0)
            {
                distanceCalculated = _preciseSheetCalculator.TryCalculate(edges, out distances);
            }

            if (!distanceCalculated && uncutHolders.Count > 0)
            {
                distanceCalculated = TryCalculateManual(uncutHolders, out distances);
            }
            return distanceCalculated;
        }

        /// <summary>
        /// Distances must match within 0.001 scene units, inclusive. Example: 2.0005 and 2.001
        /// agree.
        /// </summary>
        private bool IsDifAllowed(float dist1, float dist2)
        {
            float _error = 0.001f;
            return UnityEngine.Mathf.Abs(dist1 - dist2) <= _error;
        }



        /// <summary>
        /// Uses the first holder's distances as the result and requires every later holder to match
        /// them edge by edge. One mismatch returns false, and distances still holds the first
        /// holder's values. list must be non-empty, which both callers ensure with a Count check.
        /// </summary>
        private bool TryCalculateManual(List<VertsHolder> list, out float[] distances)
        {
            distances = new float[list[0].verts.Length - 1];
            distances = GetManualDistances(list[0]);
            for (int i = 1; i < list.Count; i++)
            {
                float[] curDistances = GetManualDistances(list[i]);
                for (int j = 0; j < curDistances.Length; j++)
                {
                    if (!IsDifAllowed(curDistances[j], distances[j]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

    }
}
