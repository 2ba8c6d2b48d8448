/*
 * Turns a Rhino Brep, Extrusion or Mesh into one triangle list for export. Create gathers
 * positions into the base position list and triangle indices plus per-corner UVs into Indexes and
 * UV0, then describes them as a single surface and lets the base class run its far-mesh check and
 * compute the Guid. Two static counters record how many geometries and Breps were processed across
 * all calls.
 */
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using vim;
using amazon.lib;


namespace Evvirel
{
	/// <summary>
	/// all_meshes - how many meshes have been extracted since a start
	/// Brep_meshes - how many brep meshes have been extracted since a start
	/// </summary>

	class MeshComponent : vim.Vimexp2.vMesh
	{
		public static int all_meshes = 0;
		public static int Brep_meshes = 0;

		public MeshComponent()
		{
		}

		public bool Create(Rhino.Geometry.GeometryBase gb, Rhino.Geometry.MeshType mesh_type, double maxFarSceneDistSq)
		{
			try
			{
				if (gb != null)
				{
					all_meshes++;
					List<vim.Vector3d> positions = base.MutablePositions();
					uint offset = 0;
					ComponentIndex id = gb.ComponentIndex();
					if (gb is Rhino.Geometry.Brep)
					{
						Brep_meshes++;

						// If any face fails to mesh with the requested type, the whole Brep is
						// meshed again with Render meshes. What the failed attempt added is
						// dropped first.
						if (!AddFaces(((Rhino.Geometry.Brep)gb).Faces, positions, mesh_type))
						{
							positions.Clear();
							Indexes.Clear();
							UV0.Clear();
							// If a face also has no Render mesh, the faces meshed before it are
							// kept.
							AddFaces(((Rhino.Geometry.Brep)gb).Faces, positions, MeshType.Render);
						}
					}
					else if (gb is Rhino.Geometry.Extrusion)
					{
						Rhino.Geometry.Mesh rmesh = ((Rhino.Geometry.Extrusion)gb).GetMesh(mesh_type);
						if (rmesh != null)
						{
							AddVercies(positions, rmesh);
							AddIndexesAndUVs(rmesh, offset);
						}
					}
					else if (gb is Rhino.Geometry.Mesh)
					{
						Rhino.Geometry.Mesh rmesh = (Rhino.Geometry.Mesh)gb;
						AddVercies(positions, rmesh);
						AddIndexesAndUVs(rmesh, offset);
					}


					// Any other geometry type, or an Extrusion that yields no mesh, leaves
					// positions empty, and Create returns false without adding a surface.
					if (positions.Count > 0)
					{
						vimexp.SurfaceDef surface = new vimexp.SurfaceDef();
						surface.first_face = 0;
						// Every three indices make one triangle, so 12 indices give face_count 4;
						// the one surface spans all triangles from index 0.
						surface.face_count = Indexes.Count / 3;
						this.data.surfaces.Add(surface);
						base.CheckFarMesh(maxFarSceneDistSq);
						base.CalculateGuid((int)0);
						return true;
					}
				}

			}
			catch (System.Exception ex)
			{
				// Exceptions are logged and end in a false return, the same result as empty
				// geometry.
				Log.Write($"Exception occurred during Create MeshComponentt: {ex.ToString()}");
			}

			return false;
		}

		private void AddVercies(List<vim.Vector3d> positions, Rhino.Geometry.Mesh rmesh)
		{
			Rhino.Geometry.Point3d[] vertices = rmesh.Vertices.ToPoint3dArray();
			vim.Vector3d vec = new vim.Vector3d();
			foreach (Point3d vertex in vertices)
			{
				vec.Set(vertex.X, vertex.Y, vertex.Z);
				positions.Add(vec); 
			}
		}


		bool AddFaces(Rhino.Geometry.Collections.BrepFaceList bfaces, List<vim.Vector3d> positions, MeshType mesh_type)
		{
			foreach (Rhino.Geometry.BrepFace face in bfaces)
			{
				// Each face's vertices are appended after earlier ones, so its local indices are
				// shifted by the count so far: if the first face has 4 vertices, index 0 of the
				// second face becomes 4.
				uint new_offset = (uint)positions.Count;

				Rhino.Geometry.Mesh rmesh = face.GetMesh(mesh_type);
				// A face with no mesh of the requested type stops the loop and reports false to
				// Create.
				if (rmesh == null)
					return false;

				AddVercies(positions, rmesh);
				AddIndexesAndUVs(rmesh, new_offset);
			}
			return true;
		}


		private void AddIndexesAndUVs(Rhino.Geometry.Mesh rmesh, UInt32 offset)
		{
			Rhino.Geometry.BoundingBox boundingBox = rmesh.GetBoundingBox(false);
			foreach (Rhino.Geometry.MeshFace face in rmesh.Faces)
			{
				if (face.IsTriangle)
				{
					Indexes.Add((UInt32)face.A + offset);
					Indexes.Add((UInt32)face.B + offset);
					Indexes.Add((UInt32)face.C + offset);

					// UVs are stored per triangle corner, not per vertex: six values per triangle,
					// read for each corner index; a mesh without texture coordinates adds none.
					if (rmesh.TextureCoordinates.Count > 0)
					{
						UV0.Add((double)rmesh.TextureCoordinates[face.A].X);
						UV0.Add((double)rmesh.TextureCoordinates[face.A].Y);
						UV0.Add((double)rmesh.TextureCoordinates[face.B].X);
						UV0.Add((double)rmesh.TextureCoordinates[face.B].Y);
						UV0.Add((double)rmesh.TextureCoordinates[face.C].X);
						UV0.Add((double)rmesh.TextureCoordinates[face.C].Y);
					}
				}
				else
				{
					// A quad A,B,C,D is split along the A–C diagonal into triangles ABC and ACD;
					// with offset 4, corners 0,1,2,3 give 4,5,6 and 4,6,7.
					Indexes.Add((UInt32)face.A + offset);
					Indexes.Add((UInt32)face.B + offset);
					Indexes.Add((UInt32)face.C + offset);

					Indexes.Add((UInt32)face.A + offset);
					Indexes.Add((UInt32)face.C + offset);
					Indexes.Add((UInt32)face.D + offset);

					if (rmesh.TextureCoordinates.Count > 0)
					{
						UV0.Add((double)rmesh.TextureCoordinates[face.A].X);
						UV0.Add((double)rmesh.TextureCoordinates[face.A].Y);
						UV0.Add((double)rmesh.TextureCoordinates[face.B].X);
						UV0.Add((double)rmesh.TextureCoordinates[face.B].Y);
						UV0.Add((double)rmesh.TextureCoordinates[face.C].X);
						UV0.Add((double)rmesh.TextureCoordinates[face.C].Y);

						UV0.Add((double)rmesh.TextureCoordinates[face.A].X);
						UV0.Add((double)rmesh.TextureCoordinates[face.A].Y);
						UV0.Add((double)rmesh.TextureCoordinates[face.C].X);
						UV0.Add((double)rmesh.TextureCoordinates[face.C].Y);
						UV0.Add((double)rmesh.TextureCoordinates[face.D].X);
						UV0.Add((double)rmesh.TextureCoordinates[face.D].Y);
					}
				}
			}
		}
	}

}
