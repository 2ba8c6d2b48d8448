/*
 * Accumulates one or more RVM parts into a single mesh. Each part's index list is expanded into
 * fresh vertices, so Indexes always runs 0, 1, 2 and so on. Every part adds one material and one
 * triangle surface, and _skinMaterials is kept parallel to the surfaces by removing the material
 * when no surface was added. Part lines are either collected into a separate LineMesh, later
 * turned into its own lines mesh, or added to this mesh as triangles, depending on
 * Export.LinesTopology. CloseMesh must run after the last part, and StoreMaterials then writes the
 * material list out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using vim;
using vim.Vimexp2;
using vimexp;


namespace ImportRVM
{
    public class Mesh : vMesh
    {
        readonly List<Material> _skinMaterials = new List<Material>();
        public LineMesh m_LineMesh = new LineMesh();

        /// <summary>
        /// Assumes an empty mesh, so the first triangle surface starts at face 0.
        /// </summary>
        public Mesh(double[] _points, int[] _indexes, double[] colors, double[] lines)
        {
            var material = new Material(colors);
            _skinMaterials.Add(material);

            AddTriangles(_points, _indexes, 0);

            if (lines.Count() > 0)
            {
                m_LineMesh.m_linesMaterials.Add(material);
                AddLines(lines);
            }

            // The material stays only when this part added its own triangle surface.
            if (data.surfaces.Count == 0)
                _skinMaterials.RemoveAt(_skinMaterials.Count - 1);
        }

        /// <summary>
        /// Builds a lines-topology mesh from the collected line points, using the line surfaces and
        /// materials in the order they were gathered.
        /// </summary>
        public Mesh(LineMesh lineMesh, double maxFarSceneDistSq)
        {
            data.topology = MeshDesc.TopologyType.lines;

            foreach (var p in lineMesh.m_points)
                AddPoint(p, true);

            foreach (var surface in lineMesh.m_lineSurfaces)
                data.surfaces.Add(surface);

            foreach (var m in lineMesh.m_linesMaterials)
                _skinMaterials.Add(m);
        }

        /// <summary>
        /// Returns null when no line points were collected, which is always the case when lines are
        /// added as triangles instead.
        /// </summary>
        public Mesh GetLinesMesh(double maxFarSceneDistSq)
        {
            if (m_LineMesh.m_points.Count > 0)
                return new Mesh(m_LineMesh, maxFarSceneDistSq);
            return null;
        }

        /// <summary>
        /// The first face of the new part is the current triangle count. For example, after one
        /// part with 6 indexes it is 2.
        /// </summary>
        public void AddPartMesh(double[] _points, int[] _indexes, double[] colors, double[] lines)
        {
            var material = new Material(colors);
            _skinMaterials.Add(material);
            int surfaceCount = data.surfaces.Count;

            AddTriangles(_points, _indexes, Indexes.Count/3);

            if(lines.Count() > 0)
            {
                m_LineMesh.m_linesMaterials.Add(material);
                AddLines(lines);
            }

            // The material stays only when this part added its own triangle surface.
            if (data.surfaces.Count == surfaceCount)
                _skinMaterials.RemoveAt(_skinMaterials.Count - 1);
        }

        /// <summary>
        /// Runs the far-distance check with the squared distance before computing the Guid, so the
        /// Guid reflects the final mesh.
        /// </summary>
        public void CloseMesh(double maxFarSceneDistSq)
        {
            CheckFarMesh(maxFarSceneDistSq);
            CalculateGuid(0);
        }

        /// <summary>
        /// For triangles, the last surface is reused when every material already has a surface, so
        /// a part's line triangles merge into that part's surface. Otherwise a new surface starts
        /// at NumPoints / 3. For lines, the surface starts at the current line point count.
        /// </summary>
        private SurfaceDef InitSurface(MeshDesc.TopologyType topology = MeshDesc.TopologyType.triangles)
        {
            SurfaceDef surface = null;
            if (topology == MeshDesc.TopologyType.triangles)
            {
                if (_skinMaterials.Count == data.surfaces.Count && data.surfaces.Count > 0)
                {
                    surface = data.surfaces.Last();
                    surface.topology = topology;
                }
                else
                {
                    surface = new SurfaceDef();
                    surface.topology = topology;
                    surface.first_face = NumPoints / 3;
                }
            }
            else
            {
                surface = new SurfaceDef();
                surface.topology = topology;
                surface.first_face = m_LineMesh.m_points.Count;
            }
            return surface;
        }

        /// <summary>
        /// A triangle surface is added only when it gained faces and does not start where the last
        /// surface starts, which keeps a reused surface from being added twice. Line surfaces are
        /// always recorded.
        /// </summary>
        private void CloseSurface(SurfaceDef surface)
        {
            if (surface.topology == MeshDesc.TopologyType.triangles)
            {
                surface.face_count = NumPoints / 3 - surface.first_face;
                if (surface.face_count > 0 && (data.surfaces.Count == 0 || data.surfaces.Last().first_face != surface.first_face))
                    data.surfaces.Add(surface);
            }
            else
            {
                surface.face_count = m_LineMesh.m_points.Count - surface.first_face;
                m_LineMesh.m_lineSurfaces.Add(surface);
            }
        }

        /// <summary>
        /// The part is skipped entirely when either array is empty or any index falls outside the
        /// vertex range. Otherwise each index copies its vertex as a new point, so indexes
        /// {0,1,2,2,1,3} over 4 vertices give 6 points and 2 faces.
        /// </summary>
        private void AddTriangles(double[] _points, int[] _indexes, int first_face)
        {
            if (_indexes.Length == 0 || _points.Length == 0)
                return;

            int vertexCount = _points.Length / 3;
            foreach (var v_index in _indexes)
            {
                if (v_index < 0 || v_index >= vertexCount)
                    return;
            }

            SurfaceDef surface;
            foreach (var v_index in _indexes)
            {
                Indexes.Add((uint)Indexes.Count);
                AddPoint(_points[v_index*3], _points[v_index*3+1], _points[v_index * 3 + 2], true);
            }

            surface = new SurfaceDef();
            surface.first_face = first_face;
            surface.face_count = Indexes.Count / 3 - first_face;
            data.surfaces.Add(surface);
        }

        /// <summary>
        /// The tolerance is passed to AddLine. In lines mode each 3 doubles form one point.
        /// Otherwise each 6 doubles form a segment, and any leftover doubles are ignored by the
        /// integer division.
        /// </summary>
        private void AddLines(double[] lines)
        {
            if (lines.Count() > 0)
            {
                SurfaceDef surface = null;
                double tolerants = 0.01;
                if(Export.LinesTopology == MeshDesc.TopologyType.lines)
                {
                    surface = InitSurface(MeshDesc.TopologyType.lines);
                    for (var j = 0; j < lines.Count()/3; ++j)
                    {
                        var p = new Vector3d(lines[j*3], lines[j * 3 + 1], lines[j * 3 + 2]);
                        m_LineMesh.m_points.Add(p);
                    }   
                }
                else
                {
                    surface = InitSurface(MeshDesc.TopologyType.triangles);
                    for (var j = 0; j < lines.Count()/6; ++j)
                    {
                        var p1 = new Vector3d(lines[j * 6], lines[j * 6 + 1], lines[j * 6 + 2]);
                        var p2 = new Vector3d(lines[j * 6 + 3], lines[j * 6 + 4], lines[j * 6 + 5]);

                        // When AddLine accepts a segment, 18 sequential indexes, six triangles'
                        // worth, are appended so Indexes keeps its running order.
                        if (AddLine(p1, p2, tolerants))
                            for (var i = 0; i < 2 * 9; ++i)
                                Indexes.Add((uint)Indexes.Count);
                    }
                }
                
                CloseSurface(surface);
            }
        }

        /// <summary>
        /// Line data collected across parts: the points, one material per part that had lines, and
        /// one surface per such part.
        /// </summary>
        public class LineMesh
        {
            public List<Vector3d> m_points = new List<Vector3d>();
            public List<Material> m_linesMaterials = new List<Material>();
            public List<SurfaceDef> m_lineSurfaces = new List<SurfaceDef>();
        }

        /// <summary>
        /// Each material is added to the current scene part before the linker that lists them. The
        /// linker's store id is returned and the list is cleared afterwards.
        /// </summary>
        public int StoreMaterials()
        {
            var additional_materials = new vMaterialLinker();
            foreach (var mat in _skinMaterials)
            {
                Export.CurrentScenePart.Add(mat);
            }

            additional_materials.SetMaterials(_skinMaterials);
            int store_id = Export.CurrentScenePart.Add(additional_materials);
            _skinMaterials.Clear();
            return store_id;
        }
    }
}
