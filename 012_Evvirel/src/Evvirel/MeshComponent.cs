/*
 * Builds meshes from a Tekla solid's faces, a beam's axis or a rebar's polyline, appending to the
 * inherited Positions and Indexes. AddSolid triangulates solids face by face. Beams become either
 * a two-point line or two thin strips, depending on Export.LinesExportMode. Rebar uses its own
 * solid when that solid is valid, and otherwise builds square tubes per segment. Triangle paths
 * end by adding one surface spanning all triangles, setting isValid only when that surface has at
 * least one triangle, and computing the Id with CalculateGuid.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Solid;
using vim;
using vimexp;
using Tekla.Structures.Datatype;

namespace Evvirel
{
    class MeshComponent : vim.Vimexp2.vMesh
    {
        /// <summary>
        /// Set to true only together with adding a surface; a failed or empty build leaves it
        /// false.
        /// </summary>
        public bool isValid = false;
        /// <summary>
        /// Static, so one set is shared by every instance, and AddSolid clears it per face. Because
        /// ComparePoints uses a constant hash, each Add compares against every stored position.
        /// </summary>
        static HashSet<Vector> _vertexes = new HashSet<Vector>(new ComparePoints());
        /// <summary>
        /// Beam strip width in the current model unit: 20 mm expressed as 2 cm, 0.02 m, about 0.787
        /// in or about 0.0656 ft. FOOT and any unlisted unit get the foot value.
        /// </summary>
        double GetThickness()
        {
            double scale = 20;
            switch(Distance.CurrentUnitType)
            {
                case Distance.UnitType.MILLIMETER:
                    scale = 20;
                    break;
                case Distance.UnitType.CENTIMETER:
                    scale = 2;
                    break;
                case Distance.UnitType.METER:
                    scale = 0.02;
                    break;
                case Distance.UnitType.INCH:
                    scale =  0.787402;
                    break;
                case Distance.UnitType.FOOT:
                default:
                    scale = 0.0656168;
                    break;
            }
           return scale;
        }
        private void AddSolid(Solid solid)
        {
            try
            {
                var vec_3 = MutablePositions();
                FaceEnumerator fenum = solid.GetFaceEnumerator();
                while (fenum.MoveNext())
                {
                    if (fenum.Current != null)
                    {
                        // Within one face only the first occurrence of a position, in any loop, is
                        // kept; the next face starts fresh.
                        _vertexes.Clear();
                        LoopEnumerator loopEnum = fenum.Current.GetLoopEnumerator();
                        var loops = new List<List<Vector>>();
                        while (loopEnum.MoveNext())
                        {
                            var loop = loopEnum.Current;
                            if (loop != null)
                            {
                                VertexEnumerator vertexEnum = loop.GetVertexEnumerator();
                                var vectors = new List<Vector>();
                                while (vertexEnum.MoveNext())
                                {
                                    var vertex = vertexEnum.Current;
                                    if (vertex != null)
                                        //check on duplicate position vertexes
                   						if(_vertexes.Add(new Vector(vertex)))
                                        	vectors.Add(new Vector(vertex));
                                }
                                // Loops left with fewer than three distinct vertices are dropped
                                // before triangulation.
                                if (vectors.Count > 2)
                                    loops.Add(vectors);
                            }
                        }

                        List<Vector> vertices_out = new List<Vector>();
                        // Triangulate fills vertices_out and returns indices into it; a null
                        // result adds nothing for this face.
                        int[] indexes_out = Utils.Triangulate(loops, ref vertices_out);
                        //now append the positions, indexes and surface to the current mesh.

                        if (indexes_out != null)
                        {
                            // Triangulate's indices start at 0 for each face, so they are shifted
                            // past the positions already stored; with 12 positions stored, local
                            // index 3 becomes 15.
                            var start_idx = (uint)Positions.Count;

                            Vector3d v3d = new Vector3d();
                            foreach (var vec in vertices_out)
                            {
                                v3d.Set(vec.X, vec.Y, vec.Z);
                                vec_3.Add(v3d);
                            }

                            foreach (var idx in indexes_out)
                            {
                                Indexes.Add((uint)idx + start_idx);
                            }
                        }
                    }
                }

                // A single surface spans the triangles of every face; for example, 36 indices give
                // a face_count of 12.
                var face_def = new SurfaceDef();
                face_def.first_face = 0;
                face_def.face_count = Indexes.Count / 3;
                if (face_def.face_count > 0)
                {
                    data.surfaces.Add(face_def);
                    isValid = true;
                }

                // CalculateGuid runs even when no surface was added.
                CalculateGuid();

            }
            catch (Exception e)
            {
                // A failure partway keeps the faces already appended, leaves isValid false and
                // skips CalculateGuid.
                amazon.lib.Log.Write($"On Meshing: Solid exception: {e}");
            }
        }

        public MeshComponent(Solid solid)
        {
            AddSolid(solid);
        }

        /// <summary>
        /// Only the beam's axis is used; the profile is ignored.
        /// </summary>
        public MeshComponent(Beam beam, double maxFarSceneDistSq)
        {
            double l_dThinkness = GetThickness();
            // If the end points compare equal under Point's != operator, nothing is built: there
            // is no surface, no Id, and isValid stays false.
            if (beam.StartPoint != beam.EndPoint)
            {
                // Native mode stores only the two end points as a line list, with a surface whose
                // face_count is 2, and marks the mesh valid.
                if (Export.LinesExportMode == vim.LinesExportMode.Native)
                {
                    data.topology = vimexp.MeshDesc.TopologyType.LineList;
                    AddPoint(beam.StartPoint.X, beam.StartPoint.Y, beam.StartPoint.Z, true);
                    AddPoint(beam.EndPoint.X, beam.EndPoint.Y, beam.EndPoint.Z, true);

                    var face_def = new SurfaceDef();
                    face_def.topology = MeshDesc.TopologyType.LineList;
                    face_def.first_face = 0;
                    face_def.face_count = 2;
                    data.surfaces.Add(face_def);

                    isValid = true;
                }
                else
                {
                    data.topology = vimexp.MeshDesc.TopologyType.TriangleList;
                    List<vim.Vector3d> verts = MutablePositions();

                    Vector l_vNormal;
                    // The axis difference is not normalized, so this tests the raw Z difference: a
                    // |dZ| above 0.8 model units picks Y as the reference, otherwise Z. A
                    // horizontal beam (dZ 0) uses Z; a column 3000 high uses Y.
                    if (1 - Math.Abs(new Vector(beam.StartPoint - beam.EndPoint).Dot(new Vector(0, 0, 1))) < 0.2)
                        l_vNormal = new Vector(0, 1, 0);
                    else
                        l_vNormal = new Vector(0, 0, 1);

                    // Width direction, perpendicular to both the axis and the reference vector.
                    Vector l_vXvec = new Vector(beam.StartPoint - beam.EndPoint).Cross(l_vNormal);
                    l_vXvec.Normalize();

                    Point pt0 = beam.StartPoint;
                    // The strip lies to one side of the axis rather than centred on it; vertices
                    // 0-3 are start, start+width, end and end+width.
                    Point pt01 = pt0 + (Point)(l_vXvec * l_dThinkness);
                    Point pt1 = beam.EndPoint;
                    Point pt11 = pt1 + (Point)(l_vXvec * l_dThinkness);

                    verts.Add(new Vector3d(pt0.X, pt0.Y, pt0.Z));
                    verts.Add(new Vector3d(pt01.X, pt01.Y, pt01.Z));
                    verts.Add(new Vector3d(pt1.X, pt1.Y, pt1.Z));
                    verts.Add(new Vector3d(pt11.X, pt11.Y, pt11.Z));

                    // Triangles (0,1,2) and (2,3,0) each appear again with reversed winding, so
                    // the strip has faces pointing both ways.
                    Indexes.Add((uint)0);
                    Indexes.Add((uint)1);
                    Indexes.Add((uint)2);

                    Indexes.Add((uint)2);
                    Indexes.Add((uint)3);
                    Indexes.Add((uint)0);

                    Indexes.Add((uint)1);
                    Indexes.Add((uint)0);
                    Indexes.Add((uint)2);

                    Indexes.Add((uint)3);
                    Indexes.Add((uint)2);
                    Indexes.Add((uint)0);

                    // The second strip's width direction is perpendicular to both the axis and the
                    // first width, so the two strips meet along the axis at a right angle; its
                    // vertices are 4-7 in the same layout.
                    l_vXvec = new Vector(beam.StartPoint - beam.EndPoint).Cross(l_vXvec);
                    l_vXvec.Normalize();

                    pt0 = beam.StartPoint;
                    pt01 = pt0 + (Point)(l_vXvec * l_dThinkness);
                    pt1 = beam.EndPoint;
                    pt11 = pt1 + (Point)(l_vXvec * l_dThinkness);

                    verts.Add(new Vector3d(pt0.X, pt0.Y, pt0.Z));
                    verts.Add(new Vector3d(pt01.X, pt01.Y, pt01.Z));
                    verts.Add(new Vector3d(pt1.X, pt1.Y, pt1.Z));
                    verts.Add(new Vector3d(pt11.X, pt11.Y, pt11.Z));

                    Indexes.Add((uint)4);
                    Indexes.Add((uint)5);
                    Indexes.Add((uint)6);

                    Indexes.Add((uint)6);
                    Indexes.Add((uint)7);
                    Indexes.Add((uint)4);

                    Indexes.Add((uint)5);
                    Indexes.Add((uint)4);
                    Indexes.Add((uint)6);

                    Indexes.Add((uint)7);
                    Indexes.Add((uint)6);
                    Indexes.Add((uint)4);

                    var face_def = new SurfaceDef();
                    face_def.first_face = 0;
                    face_def.face_count = Indexes.Count / 3;
                    if (face_def.face_count > 0)
                    {
                        data.surfaces.Add(face_def);
                        isValid = true;
                    }
                }

                // Called in both modes once the vertices exist.
                CheckFarMesh(maxFarSceneDistSq);

                CalculateGuid();
            }
        }

        public MeshComponent(Reinforcement reinforcement)
        {
            try
            {
                var infoUnit = new TeklaUnitInfo();
                double k = infoUnit.Scale;
                var geoms = reinforcement.GetRebarGeometries(false);
                List<vim.Vector3d> verts = MutablePositions();
                //Show rebar as a object, not curve
                Solid sld = reinforcement.GetSolid();
                // A valid solid goes through AddSolid, which sets isValid and the Id, and the
                // polyline path is skipped.
                if ((sld != null) && sld.IsValid())
                {
                    AddSolid(sld);
                    return;
                }

                foreach (RebarGeometry g in geoms)
                {
                    // Segment i's eight vertices start at start_idx + i * 8.
                    uint start_idx = (uint)verts.Count;

                    // Half-side of the square cross-section; for example, diameter 16 puts the
                    // corners 8 units off the segment along each side direction.
                    double r = g.Diameter / 2.0;
                    //Create envelope for each shape point
                    if (g.Shape.Points.Count > 1)
                    {
                        for (int i = 0; i < g.Shape.Points.Count - 1; i++)
                        {
                            Point p1 = g.Shape.Points[i] as Point;
                            Point p2 = g.Shape.Points[i + 1] as Point;

                            if ((p1 != null) && (p2 != null))
                            {
                                // Near-vertical segments (|unit direction · Z| > 0.9) take Y as
                                // the first side direction. Otherwise that direction is the raw
                                // difference with X and Y swapped; for example, (1000, 0, 0) gives
                                // (0, 1000, 0), normalized to (0, 1, 0).
                                Vector nrm = new Vector(p1 - p2).GetNormal();
                                //Calc system Coordinates
                                if (Math.Abs(new Vector(p1 - p2).GetNormal().Dot(new Vector(0, 0, 1))) > 0.9)
                                    nrm = new Vector(0, 1, 0);
                                else nrm = new Vector(p1.Y - p2.Y, p1.X - p2.X, p1.Z - p2.Z);

                                nrm.Normalize();


                                // For that example, (1000, 0, 0) × (0, 1, 0) normalized gives (0,
                                // 0, 1).
                                Vector nrm2 = new Vector(p1 - p2).Cross(nrm).GetNormal();

                                // Corners take the signs (+,+), (+,-), (-,-), (-,+) on the two
                                // side directions, so vertices 0-3 circle p1 and 4-7 circle p2 in
                                // matching order.
                                Point p1_1 = p1 + (Point)(nrm * r) + (Point)(nrm2 * r);
                                Point p1_2 = p1 + (Point)(nrm * r) - (Point)(nrm2 * r);
                                Point p1_3 = p1 - (Point)(nrm * r) - (Point)(nrm2 * r);
                                Point p1_4 = p1 - (Point)(nrm * r) + (Point)(nrm2 * r);

                                Point p2_1 = p2 + (Point)(nrm * r) + (Point)(nrm2 * r);
                                Point p2_2 = p2 + (Point)(nrm * r) - (Point)(nrm2 * r);
                                Point p2_3 = p2 - (Point)(nrm * r) - (Point)(nrm2 * r);
                                Point p2_4 = p2 - (Point)(nrm * r) + (Point)(nrm2 * r);

                                verts.Add(new Vector3d(p1_1.X, p1_1.Y, p1_1.Z));
                                verts.Add(new Vector3d(p1_2.X, p1_2.Y, p1_2.Z));
                                verts.Add(new Vector3d(p1_3.X, p1_3.Y, p1_3.Z));
                                verts.Add(new Vector3d(p1_4.X, p1_4.Y, p1_4.Z));
                                verts.Add(new Vector3d(p2_1.X, p2_1.Y, p2_1.Z));
                                verts.Add(new Vector3d(p2_2.X, p2_2.Y, p2_2.Z));
                                verts.Add(new Vector3d(p2_3.X, p2_3.Y, p2_3.Z));
                                verts.Add(new Vector3d(p2_4.X, p2_4.Y, p2_4.Z));

                                // Eight triangles form the four sides, two between each of the
                                // corner pairs 0-1, 1-2, 2-3 and 3-0; the tube ends stay open.
                                Indexes.Add(start_idx + (uint)(i * 8) + 4u);//4
                                Indexes.Add(start_idx + (uint)(i * 8) + 0u);// 0
                                Indexes.Add(start_idx + (uint)(i * 8) + 1u);// 1

                                Indexes.Add(start_idx + (uint)(i * 8) + 4u);//4
                                Indexes.Add(start_idx + (uint)(i * 8) + 1u);// 1
                                Indexes.Add(start_idx + (uint)(i * 8) + 5u);// 5

                                Indexes.Add(start_idx + (uint)(i * 8) + 5u);// 5
                                Indexes.Add(start_idx + (uint)(i * 8) + 1u);//1
                                Indexes.Add(start_idx + (uint)(i * 8) + 6u);//6

                                Indexes.Add(start_idx + (uint)(i * 8) + 6u);//6
                                Indexes.Add(start_idx + (uint)(i * 8) + 1u);//1
                                Indexes.Add(start_idx + (uint)(i * 8) + 2u);//2

                                Indexes.Add(start_idx + (uint)(i * 8) + 6u);//6
                                Indexes.Add(start_idx + (uint)(i * 8) + 2u);//2
                                Indexes.Add(start_idx + (uint)(i * 8) + 3u);//3

                                Indexes.Add(start_idx + (uint)(i * 8) + 3u);//3
                                Indexes.Add(start_idx + (uint)(i * 8) + 7u);//7
                                Indexes.Add(start_idx + (uint)(i * 8) + 6u);//6

                                Indexes.Add(start_idx + (uint)(i * 8) + 7u);//7
                                Indexes.Add(start_idx + (uint)(i * 8) + 3u);//3
                                Indexes.Add(start_idx + (uint)(i * 8) + 0u);//0

                                Indexes.Add(start_idx + (uint)(i * 8) + 0u);// 0
                                Indexes.Add(start_idx + (uint)(i * 8) + 4u);//4
                                Indexes.Add(start_idx + (uint)(i * 8) + 7u);//7
                            }
                        }
                    }
                }

                // A polyline with fewer than two points contributes no triangles, so with no other
                // geometry there is no surface and isValid stays false.
                var face_def = new SurfaceDef();
                face_def.first_face = 0;
                face_def.face_count = Indexes.Count / 3;
                if (face_def.face_count > 0)
                {
                    data.surfaces.Add(face_def);
                    isValid = true;
                }

                CalculateGuid();

            }
            catch (Exception e)
            {
                // Errors are logged; anything appended earlier remains, and isValid stays false.
                amazon.lib.Log.Write($"On Meshing Reinforcement exception: {e}");
            }
        }
    }
}
