/*
 * Collects the graphics of one element into two meshes, triangles in polyMesh and polylines in
 * lineMesh, by acting as the callback sink passed to ElementGraphicsOutput.Process. The
 * constructor works out up front whether the element is a room or space, a line type, a large
 * object, and drawn in wireframe. These flags then decide which process callbacks accept geometry.
 * The announce callbacks store the display parameters and the current transform, which later
 * callbacks apply to every point before dividing by units per storage. Each accepted primitive
 * opens a surface with InitSurface, adds its points and closes it with CloseAndAddSurface, and
 * Close finishes both meshes once processing ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.GeometryNET.Structs;
using vim;
using vimexp;

namespace Evvirel
{
    public class ElementProcessor : ElementGraphicsProcessor
    {
        public readonly Element        m_element;
        /// <summary>
        /// Applied to every point that is emitted. It is set by AnnounceTransform or
        /// AnnounceIdentityTransform, so one of them has to be called before geometry arrives;
        /// otherwise the field keeps its default value.
        /// </summary>
        private DTransform3d           m_transform;
        private bool                   isElementLineType;
        /// <summary>
        /// Becomes true only when the constructor resolves the element's display style to
        /// wireframe. AnnounceElementDisplayParameters can later clear it. It decides whether
        /// curves are kept instead of facets.
        /// </summary>
        private bool                   isWireFrameStyle;
        /// <summary>
        /// Computed only for High or Medium triangulation quality and stays false otherwise, so at
        /// Low the chord tolerance is never changed.
        /// </summary>
        private readonly bool          _isBigObject;
        private readonly bool          IsElementSpaceType;
        private ElementDisplayParameters _displayParams;
        /// <summary>
        /// Every point is divided by this value to turn internal units into storage units. It is
        /// read from the scene once per instance.
        /// </summary>
        private readonly double uor_per_storage = Export.GetScene().UnitInfo.UorPerStorage;

        /// <summary>
        /// One degree in radians. AddArc uses it to place roughly one point per degree of sweep.
        /// </summary>
        private readonly double grad1Diff = Math.PI / 180;
        
        /// <summary>
        /// The data for mesh with faces & faces indices
        /// </summary>
        public Mesh polyMesh { get; }
        
        /// <summary>
        /// The data for mesh with lines 
        /// </summary>
        public Mesh lineMesh { get; }

        /// <summary>
        /// The material for the elementProcessor
        /// </summary>
        public MaterialDesc m_mat { get; private set; }

        private int _surfaces_num = 0;

        public ElementProcessor(Element element)
        {
            m_element = element;
            // Spaces and rooms are recognized only for this family. Their geometry is later
            // dropped unless room export is enabled.
            IsElementSpaceType = BentleyToEvvirel.Instance.MicrostationFamily == MicroStationFamily.OpenBuildingsDesigner && BentleyEntityExport.IsElementSpaceOrRoom(element);

            var triang = Export.m_triangulQual;
            if (triang == vim.ExportParams.TriangQual.High || triang == vim.ExportParams.TriangQual.Medium)
            {
                ModelInfo modelInfo = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModel().GetModelInfo();
                double uor_per_meter = modelInfo.UorPerMeter;
                double size = 0.0;
                if (BentleyToEvvirel.Instance.MicrostationFamily == MicroStationFamily.OpenBuildingsDesigner)
                    size = OBDUtils.GetElementSize(element);
                else
                {
                    DRange3d range;
                    if (((DisplayableElement)element).CalcElementRange(out range) == StatusInt.Success)
                    {
                        size = (range.High - range.Low).Magnitude;
                    }
                }

                // Example: a range diagonal of 150,000 units at 1,000 units per meter is 150 m,
                // which is above 100, so the object counts as big and gets a chord tolerance in
                // GetFacetOptions. If the range cannot be computed, size stays 0 and the object is
                // not big.
                _isBigObject = 100 < size / uor_per_meter;
            }

            polyMesh = new Mesh();
            lineMesh = new Mesh();
            lineMesh.data.topology = vimexp.MeshDesc.TopologyType.Lines;
            m_mat = new MaterialDesc();
            isElementLineType = Utils.IsLineType(element);
            var displayStyle = Export.m_view_info?.GetDisplayStyle();

            // The DisplayStyle property of the first extrinsic EC instance decides wireframe.
            // Every early return below leaves isWireFrameStyle false.
            using (var ECInstances = DgnECManager.Manager.GetElementProperties(m_element, ECQueryProcessFlags.SearchAllExtrinsic))
            {
                if (!ECInstances.Any()) return;

                var displayStyleProperty = ECInstances.ElementAt(0).FindPropertyValue("DisplayStyle", false, false, false);
                if (displayStyleProperty == null) return;
                if (!displayStyleProperty.TryGetIntValue(out var displayStyleElementPropValue)) return;
                // The value -1 means the element follows the view's display style. With no view
                // style at all, the element is treated as wireframe.
                if (displayStyleElementPropValue == -1)
                {
                    isWireFrameStyle = displayStyle == null || displayStyle.DisplayMode == MSRenderMode.Wireframe;
                }
                else
                {
                    try
                    {
                        // Any other value is a style index, compared with the index of the
                        // "Wireframe" style after making sure that style exists in the element's
                        // file. Exceptions are logged and leave the flag false.
                        var wireFrameStyle = new DisplayStyle(m_element.DgnModel.GetDgnFile(), "Wireframe");
                        var ds = DisplayStyleManager.EnsureDisplayStyleIsInFile(wireFrameStyle, m_element.DgnModel.GetDgnFile());
                        if (ds != null)
                            isWireFrameStyle = ds.Index == displayStyleElementPropValue;
                    }
                    catch (Exception e)
                    {
                        amazon.lib.Log.Write($"Exception occured during Getting of Display Style: {e}");
                    }
                }
            }
        }

        public override void AnnounceElementDisplayParameters(ElementDisplayParameters displayParams)
        {
            base.AnnounceElementDisplayParameters(displayParams);
            
            // Kept for the MaterialDesc built in ProcessCurveVector and ProcessFacets.
            _displayParams = displayParams;
            
            // This step can only clear the wireframe flag, never set it: a wireframe style still
            // counts as filled unless fill display is Never.
            if (isWireFrameStyle) isWireFrameStyle = displayParams.FillDisplay == FillDisplay.Never;
        }

        public override void AnnounceIdentityTransform()
        {
            m_transform = DTransform3d.Identity;
        }

        public override FacetOptions GetFacetOptions()
        {
            // MaxPerFace 3 makes every face arrive as a triangle. Params are requested so that
            // textured materials can receive UVs.
            var facetOptions = new FacetOptions
            {
                VertexColorsRequired      = true,
                NormalsRequired           = false,
                MaxPerFace                = 3,
                CurvedSurfaceMaxPerFace   = 3,
                ParamsRequired            = true
            };
            // Medium and High set a finer angle tolerance, while Low keeps the library defaults.
            // Big objects also get a chord tolerance, 1 at Medium and 0.5 at High.
            if (Export.m_triangulQual == vim.ExportParams.TriangQual.Medium)
            {
                facetOptions.AngleTolerance = 0.3;
                if (_isBigObject) facetOptions.ChordTolerance = 1;
            }
            else if (Export.m_triangulQual == vim.ExportParams.TriangQual.High)
            {
                facetOptions.AngleTolerance = 0.15;
                if (_isBigObject) facetOptions.ChordTolerance = 0.5;
            }
            return facetOptions;
        }

        public override void AnnounceElementMatSymbology(ElementMatSymbology matSymb)
        {
            base.AnnounceElementMatSymbology(matSymb);
        }

        public override void AnnounceTransform(DTransform3d trans)
        {
            m_transform = trans;
        }

        public override bool ProcessAsFacets(bool isPolyface)
        {
            // Facets are declined for line-type elements, and for wireframe elements when line
            // export is on. For those elements the geometry is expected through ProcessCurveVector
            // instead.
            return (!isWireFrameStyle || !Export.exportArgs.export_params.lines) && !isElementLineType;
        }

        public override bool ProcessAsBody(bool isCurved)
        {
            return false;
        }

        public override BentleyStatus ProcessCurvePrimitive(CurvePrimitive curve, bool isClosed, bool isFilled)
        {
            return BentleyStatus.Success;
        }

        public override BentleyStatus ProcessCurveVector(CurveVector curves, bool isFilled)
        {
            // When room export is off, room geometry is dropped while Success is still reported.
            if (IsElementSpaceType && !Export.exportArgs.export_params.rooms) return BentleyStatus.Success;
            // With line export off, the element stops counting as a line type and Error reports
            // the curves as not handled here.
            if (!Export.exportArgs.export_params.lines)
            {
                isElementLineType = false;
                return BentleyStatus.Error;
            }
            var points = new List<DPoint3d>();
            var segment = default(DSegment3d);
            var arc = default(DEllipse3d);
            // The trailing true builds a line material. Curves on an invisible level are dropped
            // while Success is still reported.
            m_mat = new MaterialDesc(_displayParams, m_element, IsElementSpaceType, true);
            if (!m_mat.isLevelVisible) return BentleyStatus.Success;

            // Only lines, line strings and arcs are supported. Any other primitive ends the loop
            // with Error, but primitives already added stay in lineMesh.
            foreach (var x in curves)
            {
                switch (x.GetCurvePrimitiveType())
                {
                    case CurvePrimitive.CurvePrimitiveType.Line:
                        if (x.TryGetLine(ref segment)) AddLine(segment);
                        break;
                    case CurvePrimitive.CurvePrimitiveType.LineString:
                        if (x.TryGetLineString(points)) AddLineString(points);
                        break;
                    case CurvePrimitive.CurvePrimitiveType.Arc:
                        if (x.TryGetArc(ref arc)) AddArc(arc);
                        break;
                    default:
                        return BentleyStatus.Error;
                }
            }

            // Success is returned only for wireframe or line-type elements. For other elements the
            // curves stay in lineMesh and Error is returned.
            return isWireFrameStyle || isElementLineType ? BentleyStatus.Success : BentleyStatus.Error;
        }

        public override BentleyStatus ProcessSolidPrimitive(SolidPrimitive primitive)
        {
            return BentleyStatus.Error;
        }

        public override bool ExpandPatterns()
        {
            return false;
        }

        public override bool WantClipping()
        {
            return true;
        }

        public override BentleyStatus ProcessSurface(MSBsplineSurface surface)
        {
            return BentleyStatus.Error;
        }

        private void AddLineString(List<DPoint3d> points)
        {
            // Each line string becomes its own Lines surface, with its points kept in order,
            // transformed and converted to storage units.
            lineMesh.InitSurface(m_mat, MeshDesc.TopologyType.Lines);
            foreach (var point in points)
            {
                DPoint3d transformedPoint = m_transform.MultiplyPoint(point.X, point.Y, point.Z);
                lineMesh.AddPoint(transformedPoint.X / uor_per_storage, transformedPoint.Y / uor_per_storage,
                    transformedPoint.Z / uor_per_storage);
            }
            lineMesh.CloseAndAddSurface();
        }

        private void AddArc(DEllipse3d arc)
        {
            // Example: a 90° sweep gives π/2 ÷ π/180 = 90 segments, so 91 points, one per degree.
            // A negative sweep gives a negative step, so the points run backwards from the start.
            // A sweep under 2° truncates to 0 or 1 segments and goes to the two-endpoint branch.
            double arcDiff   = (arc.EndAngle.Radians - arc.StartAngle.Radians);
            int    segments  = Math.Abs((int)(arcDiff / grad1Diff));
            lineMesh.InitSurface(m_mat, MeshDesc.TopologyType.Lines);

            if (segments > 1)
            {
                double angle_step = arcDiff / segments;
                // The <= includes the end angle, so segments + 1 points are added.
                for (int i = 0; i <= segments; ++i)
                {
                    var ang               = new Bentley.GeometryNET.Angle { Radians = arc.StartAngle.Radians + i * angle_step };
                    DPoint3d point          = arc.PointAtAngle(ang);
                    DPoint3d transformedPoint = m_transform.MultiplyPoint(point.X, point.Y, point.Z);
                    lineMesh.AddPoint(transformedPoint.X / uor_per_storage, transformedPoint.Y / uor_per_storage,
                        transformedPoint.Z / uor_per_storage);
                }
            }
            else
            {
                var ang                  = new Bentley.GeometryNET.Angle { Radians = arc.StartAngle.Radians };
                DPoint3d point             = arc.PointAtAngle(ang);
                DPoint3d transformedPoint1 = m_transform.MultiplyPoint(point.X, point.Y, point.Z);
                lineMesh.AddPoint(transformedPoint1.X / uor_per_storage, transformedPoint1.Y / uor_per_storage,
                    transformedPoint1.Z / uor_per_storage);
                ang   = new Bentley.GeometryNET.Angle { Radians = arc.EndAngle.Radians };
                point = arc.PointAtAngle(ang);
                DPoint3d transformedPoint2 = m_transform.MultiplyPoint(point.X, point.Y, point.Z);
                lineMesh.AddPoint(transformedPoint2.X / uor_per_storage, transformedPoint2.Y / uor_per_storage,
                    transformedPoint2.Z / uor_per_storage);
            }

            lineMesh.CloseAndAddSurface();
        }

        private void AddLine(DSegment3d segment)
        {
            // A single segment becomes a two-point Lines surface.
            lineMesh.InitSurface(m_mat, MeshDesc.TopologyType.Lines);

            var transformedPoint = m_transform.MultiplyPoint(
                segment.StartPoint.X,
                segment.StartPoint.Y,
                segment.StartPoint.Z);
            lineMesh.AddPoint(transformedPoint.X / uor_per_storage, transformedPoint.Y / uor_per_storage,
                transformedPoint.Z / uor_per_storage);

            transformedPoint = m_transform.MultiplyPoint(segment.EndPoint.X, segment.EndPoint.Y, segment.EndPoint.Z);
            lineMesh.AddPoint(transformedPoint.X / uor_per_storage, transformedPoint.Y / uor_per_storage,
                transformedPoint.Z / uor_per_storage);
            lineMesh.CloseAndAddSurface();
        }

        /// <summary>
        /// Shared-vertex path: every transformed point is appended once, and the polyface's indices
        /// are rewritten to address those vertices.
        /// </summary>
        public void ProcessFacetsOptimize(PolyfaceHeader meshData)
        {
            try
            {
                polyMesh.InitSurface(m_mat, MeshDesc.TopologyType.Faces);

                // Indices are offset by the vertices already in polyMesh from earlier polyfaces.
                // Example: with 10 existing positions, index -3 maps to 3 - 1 + 10 = 12.
                var vertex_ind_offset = polyMesh.Positions.Count;
                var transformed_points = new List<DPoint3d>();
                m_transform.MultiplyArray(transformed_points, meshData.Point);
                foreach (var pnt in transformed_points)
                {
                    polyMesh.AddPoint(new Vector3d(pnt.X / uor_per_storage, pnt.Y / uor_per_storage,
                        pnt.Z / uor_per_storage));
                }

                foreach (var id in meshData.PointIndex)
                {
                    // Zero entries separate faces and are skipped. Math.Abs drops the sign, and
                    // the 1-based index becomes 0-based.
                    if (id == 0) 
                        continue;
                    polyMesh.Indexes.Add((uint)(Math.Abs(id) - 1 + vertex_ind_offset));
                }

                polyMesh.CloseAndAddSurface();
            }
            catch (Exception exp)
            {
                // Exceptions are logged and not rethrown.
                amazon.lib.Log.Write($"On ProcessFacets exception occurred: {exp}");
            }
        }

        public override BentleyStatus ProcessFacets(PolyfaceHeader meshData, bool filled)
        {
            // Same room filter as in ProcessCurveVector.
            if (IsElementSpaceType && !Export.exportArgs.export_params.rooms) return BentleyStatus.Success;
            try
            {
                // The material is rebuilt for each polyface from the last announced display
                // parameters.
                m_mat = new MaterialDesc(_displayParams, m_element, IsElementSpaceType);
                if (!m_mat.isLevelVisible) return BentleyStatus.Success;

                bool hasUVs = meshData.ParameterIndex.Any();
                bool hasTextures = hasUVs && m_mat.HasTextures();

                // Without UVs or textures, the shared-vertex path is used and any collected UVs
                // are cleared. The per-corner path runs only while positions and indices are still
                // one-to-one.
                if (false == hasUVs || false == hasTextures || polyMesh.Positions.Count != polyMesh.Indexes.Count)
                {
                    polyMesh.UV0.Clear();
                    ProcessFacetsOptimize(meshData);
                    return BentleyStatus.Success;
                }

                var transformed_points = new List<DPoint3d>();
                m_transform.MultiplyArray(transformed_points, meshData.Point);

                polyMesh.InitSurface(m_mat, MeshDesc.TopologyType.Faces);

                // Per-corner path: each face corner gets its own vertex and a sequential index, so
                // the UVs below line up corner by corner.
                foreach (var id in meshData.PointIndex)
                {
                    if (id == 0)
                        continue;

                    var pnt = transformed_points[Math.Abs(id) - 1];
                    polyMesh.AddPoint(new Vector3d(pnt.X / uor_per_storage, pnt.Y / uor_per_storage,
                        pnt.Z / uor_per_storage));
                    polyMesh.Indexes.Add((uint)polyMesh.Indexes.Count);
                }

                // adding UVs 
                foreach (var id in meshData.ParameterIndex)
                {
                    if (id == 0) continue;
                    // Two floats are added per corner, found through the 1-based parameter index,
                    // and zero entries are skipped the same way as for points.
                    var uv = meshData.Parameter.ElementAt(Math.Abs(id) - 1);
                    polyMesh.UV0.Add(uv.X);
                    polyMesh.UV0.Add(uv.Y);
                }

                polyMesh.CloseAndAddSurface();

            }
            catch (Exception exp)
            {
                amazon.lib.Log.Write($"On ProcessFacets exception occurred: {exp}");
            }
            // Success is returned in every case, including after a caught exception.
            return BentleyStatus.Success;
        }

        /// <summary>
        /// Finishes each mesh that received points, passing the squared far-scene distance. It
        /// returns true if either mesh did, and HierarchyObject uses that to mark a leaf valid.
        /// </summary>
        public bool Close(double maxFarSceneDistSq)
        {
            var res = false;
            if (polyMesh.Positions.Count > 0)
            {
                polyMesh.End(maxFarSceneDistSq);
                res = true;
            }

            if (lineMesh.Positions.Count > 0)
            {
                lineMesh.End(maxFarSceneDistSq);
                res = true;
            }
            return res;
        }
    }
}
