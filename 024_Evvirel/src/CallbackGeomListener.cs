using Autodesk.Navisworks.Api.Interop.ComApi;
using System;
using vim;
using vim.Vimexp2;
using vimexp;
using Matrix4 = ralveto.Matrix4;

namespace Evvirel
{

	/// <summary>
	/// Class listen geometry primitives from COM API. Then AddVertex add vertex to mesh<br/> 
	/// </summary>
	public class CallbackGeomListener : InwSimplePrimitivesCB
	{
		/// <summary>
		/// Selected projection plane<br/> 
		/// </summary>
		public enum ProjectionType
		{
			/// <summary>
			/// Plane yx<br/> 
			/// </summary>
			PlaneYX,
			/// <summary>
			/// Plane_YX<br/> 
			/// </summary>
			Plane_YX,
			/// <summary>
			/// Plane zx<br/> 
			/// </summary>
			PlaneZX,
			/// <summary>
			/// Plane_ZX<br/>
			/// </summary>
			Plane_ZX,
			/// <summary>
			/// Plane zy<br/>
			/// </summary>
			PlaneZY,
			/// <summary>
			/// Plane_ZY<br/>
			/// </summary>
			Plane_ZY
		}

		/// <summary>
		/// Transform matrix<br/> 
		/// </summary>
		public Matrix4 Transform { get; set; }
		/// <summary>
		/// World scale
		/// </summary>
		public double WorldScale { get; set; }
		/// <summary>
		/// Meshes
		/// </summary>
		public vMesh[] Meshes { get; set; }
		/// <summary>
		/// vertex properties
		/// </summary>
		public nwEVertexProperty VertexProps { get; set; }
		/// <summary>
		/// Current topology
		/// </summary>
		public MeshDesc.TopologyType? Topology { get; set; }
		/// <summary>
		/// CADRef.ExportPoints options<br/> 
		/// </summary>
		public bool ExportPoints { get; set; }
		/// <summary>
		/// CADRef.OptionsExportLines<br/> 
		/// </summary>
		public bool OptionsExportLines { get; set; }
		/// <summary>
		/// CADRef.LinesExportMode<br/> 
		/// </summary>
		public LinesExportMode LinesExportMode { get; set; }

		float[] cc = new float[4];
		readonly double min_sq2;

		/// <summary>
		/// Creates callback lisnener 
		/// </summary>
		public CallbackGeomListener()
		{
			// With 0.001 this gives min_sq2 = 1e-12: the tolerance squared, then squared again.
			var mint = 0.001;
			var min_sqrt= mint * mint;
			min_sq2 = min_sqrt * min_sqrt;
		}

		/// <summary>
		/// Calculate texture coordinates<br/> 
		/// </summary>
		/// <param name="A">position</param>
		/// <param name="pt">Projection type</param>
		void CalcTexCoords(ref Vector3d A, CallbackGeomListener.ProjectionType pt)
		{
			switch (pt)
			{
			case CallbackGeomListener.ProjectionType.PlaneZX:
				A = new Vector3d(-A.x, -A.z, 0.0);
				break;
			case CallbackGeomListener.ProjectionType.Plane_ZX:
				A = new Vector3d(A.x, -A.z, 0.0);
				break;
			case CallbackGeomListener.ProjectionType.PlaneZY:
				A = new Vector3d(A.y, -A.z, 0.0);
				break;
			case CallbackGeomListener.ProjectionType.Plane_ZY:
				A = new Vector3d(-A.y, -A.z, 0.0);
				break;
			case CallbackGeomListener.ProjectionType.PlaneYX:
				A = new Vector3d(-A.x, A.y, 0.0);
				break;
			default:
				A = new Vector3d(A.x, A.y, 0.0);
				break;
			}
		}

		/// <summary>
		/// Get projection type
		/// </summary>
		/// <param name="v">vector</param>
		/// <returns></returns>
		public CallbackGeomListener.ProjectionType GetProjectionType(Vector3d v)
		{
			// The axis with the largest component wins. Ties go to y first and then x, so (1,1,0)
			// picks the ZX plane.
			if (Math.Abs(v.y) >= Math.Abs(v.x) && Math.Abs(v.y) >= Math.Abs(v.z))
			{
				if (v.y > 0.0)
				{
					return CallbackGeomListener.ProjectionType.PlaneZX;
				}
				return CallbackGeomListener.ProjectionType.Plane_ZX;
			}
			else if (Math.Abs(v.x) >= Math.Abs(v.y) && Math.Abs(v.x) >= Math.Abs(v.z))
			{
				if (v.x > 0.0)
				{
					return CallbackGeomListener.ProjectionType.PlaneZY;
				}
				return CallbackGeomListener.ProjectionType.Plane_ZY;
			}
			else
			{
				if (v.z > 0.0)
				{
					return CallbackGeomListener.ProjectionType.PlaneYX;
				}
				return CallbackGeomListener.ProjectionType.Plane_YX;
			}
		}

		/// <summary>
		/// Line thickness is picked by WorldScale alone, and the length argument is not used. For
		/// example, scale 50 gives 0.1.
		/// </summary>
		double GetThickness(double length)
		{
			if (WorldScale > 300.0)
			{
				return 1.0;
			}
			if(WorldScale > 30.0)
			{
				return 0.1;
			}
			if(WorldScale >= 1.0)
			{
				return 0.05;
			}
			if(WorldScale > 0.3)
			{
				return 0.01;
			}
			return 0.001;
		}

		/// <summary>
		/// Creates line
		/// </summary>
		/// <param name="v1">vertex1</param>
		/// <param name="v2">vertex2</param>
		public void Line(InwSimpleVertex v1, InwSimpleVertex v2)
		{
			if (!OptionsExportLines)
				return;

			// Topology is set before the export-lines check is passed, and its value is used as
			// the index into Meshes.
			Topology = (LinesExportMode == LinesExportMode.Faces) ? MeshDesc.TopologyType.Faces :
							MeshDesc.TopologyType.LinesLines;
			var mesh = Meshes[(int)Topology];

			((Array)v1.coord).CopyTo(cc, 0);
			Vector3d position = new Vector3d { x = cc[0], y = cc[1], z = cc[2] };
			((Array)v2.coord).CopyTo(cc, 0);
			Vector3d position2 = new Vector3d { x = cc[0], y = cc[1], z = cc[2] };

			if (Transform != null)
			{
				Transform.Mul(ref position);
				Transform.Mul(ref position2);
			}

			if (LinesExportMode == LinesExportMode.Faces)
			{// 1 - - - 3
			 // |       |
			 // 2 - - - 4

				var dir = position2 - position;
				double thic = GetThickness(dir.LenghtSquared);

				mesh.AddLine(new Vector3d(position.x , position.y, position.z), 
							 new Vector3d(position2.x, position2.y, position2.z), thic);
			}
			else
			{
				mesh.AddPoint(new Vector3d(position.x, position.y, position.z), true);
				mesh.AddPoint(new Vector3d(position2.x, position2.y, position2.z), true);
			}
		}

		void addPoint(int topoIndex, InwSimpleVertex v1)
		{	
			var coord_src = (Array)v1.coord;
			var mesh = Meshes[topoIndex];

			// When vertices carry colour, three floats go into Colors per point to stay aligned
			// with the positions.
			if ((VertexProps & nwEVertexProperty.eCOLOR) != 0)
			{
				((Array)v1.color).CopyTo(cc, 0);
				mesh.Colors.Add(cc[0]);
				mesh.Colors.Add(cc[1]);
				mesh.Colors.Add(cc[2]);
			}

			coord_src.CopyTo(cc, 0);
			Vector3d position = new Vector3d { x = cc[0], y = cc[1], z = cc[2] };
			if (Transform != null)
			{
				Transform.Mul(ref position);
			}
			else
			{
				position = new Vector3d(position.x, position.y, position.z);
			}
			
			mesh.AddPoint(ref position, true);
		}

		/// <summary>
		/// Create point
		/// </summary>
		/// <param name="v1">vertex1</param>
		public void Point(InwSimpleVertex v1)
		{
			// Topology records the primitive type even when points are not exported.
			Topology = MeshDesc.TopologyType.Point;
			if (!ExportPoints)
			{
				return;
			}
			//1 is Point
			addPoint(1, v1);
		}

		/// <summary>
		/// Not implemented
		/// </summary>
		/// <param name="v1">vertex1</param>
		public void SnapPoint(InwSimpleVertex v1)
		{
		}
		/// <summary>
		/// Squared length of the cross product of two vectors
		/// </summary>
		public static double TriSquareSq(Vector3d u, Vector3d v)
		{
			// calc. cross product
			Vector3d vc = new Vector3d
			{
				x = u.y * v.z - u.z * v.y,
				y = u.z * v.x - u.x * v.z,
				z = u.x * v.y - u.y * v.x
			};
			return vc.LenghtSq();
		}

		/// <summary>
		/// Creates triangle
		/// </summary>
		/// <param name="v1">vertex1</param>
		/// <param name="v2">vertex2</param>
		/// <param name="v3">vertex3</param>
		public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
		{
			Topology = MeshDesc.TopologyType.Faces;

			((Array)v1.coord).CopyTo(cc, 0);
			Vector3d position = new Vector3d { x = cc[0], y = cc[1], z = cc[2] };
			((Array)v2.coord).CopyTo(cc, 0);
			Vector3d position2 = new Vector3d { x = cc[0], y = cc[1], z = cc[2] };
			((Array)v3.coord).CopyTo(cc, 0);
			Vector3d position3 = new Vector3d { x = cc[0], y = cc[1], z = cc[2] };

			if (Transform != null)
			{
				Transform.Mul(ref position);
				Transform.Mul(ref position2);
				Transform.Mul(ref position3);
			}

			// Index 0 in Meshes holds faces; every triangle is added with no check for degenerate
			// triangles.
			var tris = Meshes[0];
			tris.AddPoint(ref position,  true);
			tris.AddPoint(ref position2, true);
			tris.AddPoint(ref position3, true);
		}
	}
}
