/*
 * Groups the triangles of a TIN surface by the color of the elevation analysis range they fall in.
 * It then writes each color group into a mesh as its own material and surface. The ranges, the
 * point map and the surface are set up only when the surface style shows elevations, so SortFace
 * needs isUseSurfaceElevation to be true.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace Evvirel
{
	public class AnalyticsElevation
	{
		private TinSurface m_tsurface;

		private SurfaceAnalysisElevationData[] ElevationData;

		private Dictionary<Vector3d, List<Point3d>> sorted_points;

		public bool isUseSurfaceElevation = false;

		public AnalyticsElevation(TinSurface tsurface)
		{
			SurfaceStyle surfaceStyle = tsurface.StyleId.GetObject(OpenMode.ForRead) as SurfaceStyle;
			isUseSurfaceElevation = surfaceStyle.GetDisplayStyleModel(SurfaceDisplayStyleType.Elevations).Visible;
			if (isUseSurfaceElevation)
			{
				SurfaceElevationStyle elevationStyle = surfaceStyle.ElevationStyle;
				ElevationData = tsurface.Analysis.GetElevationData();
				sorted_points = new Dictionary<Vector3d, List<Point3d>>();
				m_tsurface = tsurface;
			}
		}

		public void SortFace(Point3d p1, Point3d p2, Point3d p3)
		{
			// The elevation is read from the surface at the centroid's XY. For corners (0,0,0),
			// (3,0,3) and (0,3,6) the centroid is (1,1,3), and the surface is sampled at (1,1).
			Point3d point3d = new Point3d((p1.X + p2.X + p3.X) / 3.0, (p1.Y + p2.Y + p3.Y) / 3.0, (p1.Z + p2.Z + p3.Z) / 3.0);
			double num = m_tsurface.FindElevationAtXY(point3d.X, point3d.Y);
			SurfaceAnalysisElevationData[] elevationData = ElevationData;
			// The first range that contains the elevation wins; a triangle outside every range is
			// dropped.
			foreach (SurfaceAnalysisElevationData surfaceAnalysisElevationData in elevationData)
			{
				if (num <= surfaceAnalysisElevationData.MaximumElevation && num >= surfaceAnalysisElevationData.MinimumElevation)
				{
					// The range color's RGB is the key, so ranges with the same color share one
					// group and one material.
					Vector3d key = new Vector3d(surfaceAnalysisElevationData.Scheme.ColorValue.R, surfaceAnalysisElevationData.Scheme.ColorValue.G, surfaceAnalysisElevationData.Scheme.ColorValue.B);
					if (sorted_points.TryGetValue(key, out var value))
					{
						value.Add(p1);
						value.Add(p2);
						value.Add(p3);
						break;
					}
					value = new List<Point3d>();
					value.Add(p1);
					value.Add(p2);
					value.Add(p3);
					sorted_points.Add(key, value);
					break;
				}
			}
		}

		public void PushShortedPointsIntoMesh(Cmesh mesh)
		{
			foreach (KeyValuePair<Vector3d, List<Point3d>> sorted_point in sorted_points)
			{
				MaterialDesc mat = new MaterialDesc(sorted_point.Key);
				mesh.AddMaterial(mat, vimexp.MeshDesc.TopologyType.eFillYes);
				vimexp.SurfaceDef surfaceDef = new vimexp.SurfaceDef();
				// first_face and face_count are both measured as Positions.Count / 3: with 18
				// entries before and 27 after, first_face is 6 and face_count is 3.
				surfaceDef.first_face = mesh.Positions.Count / 3;
				foreach (Point3d item in sorted_point.Value)
				{
					mesh.AddPoint(item.X, item.Y, item.Z, true);
				}
				for (int j = surfaceDef.first_face; j < mesh.Positions.Count / 3; j++)
				{
					// Each new index is the index list's current length, so indices keep rising
					// across groups and no vertex is shared.
					mesh.Indexes.Add((uint)mesh.Indexes.Count);
				}
				surfaceDef.face_count = mesh.Positions.Count / 3 - surfaceDef.first_face;
				mesh.data.surfaces.Add(surfaceDef);
			}
		}
	}
}
