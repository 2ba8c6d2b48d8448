/*
 * Builds triangle, line or analytic cylinder geometry for one 12d element, from XML nodes or from
 * pit and pipe data. The constructors fill the inherited Positions, Indexes and data.surfaces, and
 * they record one material per surface in _skinMaterials, so surface i pairs with material i.
 * InitSurface opens each subpart and CloseSurface finishes it. The scene then calls CloseLocal
 * and, only when that returns true, StoreMaterials, which hands the materials over and empties the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Linq;
using vimexp;

using vim;

using vm = vim;									// shortcut
using cx  = vimexp;								// shortcut

namespace Import12d
{
	using SurfaceDef = cx.SurfaceDef;
	using SurfaceType = cx.SurfaceDef.SurfaceType;
	using CylindricSurface = cx.CylindricSurface;
	using NodeData = cx.NodeData;

	using MeshDesc = cx.MeshDesc;
	using TopologyType = cx.MeshDesc.TopologyType;


	class Mesh : vm.Vimexp2.vMesh
	{

		private double HexStringtoDouble(string hexValueInString){
			// Reads the text as a base-16 byte and widens it, so every result lies between 0 and
			// 255.
			return (Convert.ToDouble(Convert.ToByte(hexValueInString, 16)));
		}
		
		/// <summary>
		/// Holds one material per entry of data.surfaces, in the same order; InitSurface relies on
		/// equal counts to tell whether the last surface may be extended.
		/// </summary>
		readonly List<Material> _skinMaterials = new List<Material>();

		public Mesh(XmlNode trimesh_3d, Material mat)
		{
			SurfaceDef currSurface = InitSurface();

			foreach (XmlNode item in trimesh_3d.ChildNodes) {
				if (item.Name == "vertices") ParseVertices(item);
				if (item.Name == "faces") ParseFaces(item);
			}

			CloseSurface(currSurface, mat);
		}

		SurfaceDef InitSurface(TopologyType topology = TopologyType.TriangleList) {
			SurfaceDef currSurface;

			//	Mesh subparts
			if (topology == TopologyType.TriangleList) {
				// use one SurfaceDef for several 
				if (_skinMaterials.Count == data.surfaces.Count && data.surfaces.Count > 0) {
					// try to reuse the existing surface info
					currSurface = data.surfaces.Last ();
					// The last surface is reused only when it already has its material.
					// CloseSurface then recomputes its face_count from its old first_face.
					// Example: the last surface has first_face 0 and 10 triangles; 5 more are
					// added, so face_count becomes 15.
					currSurface.topology = topology;
				} else {
					// Create a new surface info
					currSurface = new SurfaceDef ();
					// first_face counts triangles of three indexes each: 30 indexes give
					// first_face 10.
					currSurface.first_face = Indexes.Count / 3;
				}
			} else {
				// Line List or Point List
				currSurface = new SurfaceDef ();
				currSurface.topology = topology;
				// Line and point subparts count vertices in Positions instead of triangles.
				currSurface.first_face = Positions.Count;

				// Create a new surface info
			}

			return currSurface;
		}



		void CloseSurface(SurfaceDef surface, Material mat = null) {

			Material newMat = mat == null ? new Material () : mat;		// Create default material is non specified

			if (surface.topology == TopologyType.TriangleList) { 
				//	Create a subpart, if faces are concerned
				surface.face_count = Indexes.Count / 3 - surface.first_face;
				// A surface is added only if it gained faces and is not the reused last surface,
				// which is already in the list. Its material is added with it, so both lists stay
				// paired.
				if (surface.face_count > 0 && (data.surfaces.Count == 0 || data.surfaces.Last( ).first_face != surface.first_face)) {
					_skinMaterials.Add(newMat);
					data.surfaces.Add (surface);
				}
			} else {
				//	Create a subpart, All not triangles are separate
				_skinMaterials.Add(newMat);
				// Line and point subparts are always added, even with zero vertices, with
				// face_count equal to the vertices added since InitSurface.
				surface.face_count = Positions.Count - surface.first_face;
				data.surfaces.Add (surface);
			}
		}

		void SetPitMesh(PitData pitData) {
			// Three values per vertex. Each value is scaled below by half the pit's Diameter,
			// Width and Heigth on x, y and z before the pit transform is applied.
			double[] boxvertex = { -1, 1, -1, 1, 1, -1, -1, -1, -1, 1, 1, -1, 
				1, -1, -1, -1, -1, -1, -1, 1, 1, -1, -1, 1, 1, 1, 1, 1, -1, 1,
				1, 1, 1, -1, -1, 1, 1, 1, -1, 1, 1, 1, 1, -1, 1, 1, 1, -1, 1, -1,
				1, 1, -1, -1, -1, 1, -1, -1, -1, 1, -1, 1, 1, -1, 1, -1, -1, -1,
				-1, -1, -1, 1, -1, -1, 1, -1, -1, -1, 1, -1, 1, 1, -1, 1, -1, -1, 
				-1, 1, -1, -1, -1, 1, 1, 1, 1, 1, -1, 1, -1, 1, 1, 1, 1, 1, -1, -1, 1, -1 };


			for (uint i = 0; i < boxvertex.Length/3; ++i) {
				Vector3d origPoint = new Vector3d(boxvertex[i*3] * pitData.Diameter/2, boxvertex[i*3+1] * pitData.Width/2, boxvertex[i*3+2] * pitData.Heigth/2);
				AddPoint(pitData.m.TransformPoint(origPoint), true);

				// Indexes count up from 0, so table vertex i is index i only while the mesh
				// started empty.
				Indexes.Add(i);
			}

			data.surfaces.Clear ();
			SurfaceDef currSurface = new SurfaceDef ();
			currSurface.first_face = 0;
			currSurface.face_count = Indexes.Count / 3;
			data.surfaces.Add (currSurface);

		}

		public Mesh(PitData pitData, Material mat)
		{
			double  w	= pitData.Width;
			double  h	= pitData.Heigth;


			// A pit with zero width becomes an analytic vertical cylinder of the pit's height,
			// centred on the transform's position; any other pit becomes a box mesh.
			if (w == 0) { //Analytical surfaces
				Vector3d rv = new Vector3d(0,0,h/2);
				Vector3d p1	= pitData.m.GetPosition() + rv;
				Vector3d p2	= pitData.m.GetPosition() - rv;
				CreateAnaliticalCylinder(p1, p2, pitData.Diameter);
			} else {
				SetPitMesh(pitData);
			}
			// Added after the geometry, so this single material pairs with the one surface that
			// either branch creates.
			_skinMaterials.Add(mat);
		}

		public Mesh(PipeData pipeData, Material mat) {
			if (pipeData.Number_of_pipes == 2) {
				// do ot forget to add normals and indicies for touching cylinders
				Vector3d pipeDir = (pipeData.Ds_point - pipeData.Us_point);
				// The two cylinders are laid side by side. Each one is shifted by one radius along
				// the horizontal direction perpendicular to the pipe, so they touch along the
				// original centreline. Example: diameter 0.6 shifts each axis 0.3 to either side.
				Vector3d rv = (pipeDir.Cross(new Vector3d(0, 0, 1))).Normalise();
				Vector3d us_point = pipeData.Us_point + rv * pipeData.Diameter / 2;
				Vector3d ds_point = pipeData.Ds_point + rv * pipeData.Diameter / 2;

				CreateAnaliticalCylinder(us_point, ds_point, pipeData.Diameter);

				_skinMaterials.Add(mat);

				us_point = pipeData.Us_point - rv * pipeData.Diameter / 2;
				ds_point = pipeData.Ds_point - rv * pipeData.Diameter / 2;

				CreateAnaliticalCylinder(us_point, ds_point, pipeData.Diameter);

				_skinMaterials.Add(mat);
			} else {
				CreateAnaliticalCylinder(pipeData.Us_point, pipeData.Ds_point, pipeData.Diameter);

				_skinMaterials.Add(mat);
			}
		}

		public Mesh(XmlNode node, XML12d_ElementType element_type, Material mat) {
			// Only a data_3d node of a StringDrainage element produces geometry, drawn with weight
			// 1 as an open path. For any other node or type the mesh stays empty and CloseLocal
			// returns false.
			switch (node.Name) {
				case "data_3d":
					switch (element_type) {
						case XML12d_ElementType.StringDrainage: {
                                // True2d keeps the points as a line list; every other mode
                                // thickens segments into triangles.
                                data.topology = Export.LinesExportMode == LinesExportMode.True2d ?
                                    MeshDesc.TopologyType.Line :
                                    MeshDesc.TopologyType.TriangleList;
                                ParseLine(node, 1, false, mat);
                                break;
                            }
					}
                    break;
			}
		}

		public Mesh(XmlNode node, XML12d_ElementType element_type) {
			// Any element type other than StringSuper yields an empty mesh.
			if (element_type != XML12d_ElementType.StringSuper) return;
			data.topology = Export.LinesExportMode == LinesExportMode.True2d ? 
				MeshDesc.TopologyType.Line : 
				MeshDesc.TopologyType.TriangleList;
			ParseString(node);
		}

		void CreateAnaliticalCylinder(Vector3d p1, Vector3d p2, double diameter) {
			SurfaceDef currSurface = new SurfaceDef ( )
			{
				type = cx.SurfaceDef.SurfaceType.ST_Cylindic
			};

			Vector3d cylMainAxis = p2 - p1;

			Vector3d XL = new Vector3d ( 0, 0, 1 );
			// The reference direction is z. When the axis is nearly parallel to z, with a cross
			// product shorter than 0.001, y is used instead.
			if (cylMainAxis.Cross(XL).Lengh() < 0.001) XL = new Vector3d ( 0, 1, 0 );

			double height = cylMainAxis.Lengh();
			Vector3d axisNormDir = cylMainAxis.Normalise();

			// The two cross products give directions perpendicular to the axis and to each other,
			// and these serve as the circle's in-plane axes.
			Vector3d axisY = (axisNormDir.Cross(XL)).Normalise();
			Vector3d axisX = (axisY.Cross(axisNormDir)).Normalise();
			// mat_index is the surface count before this surface is added, that is, its own index,
			// which matches the material the caller adds next. The surface spans 0 to height along
			// the axis and a full turn.
			CylindricSurface cylindricSurf = new CylindricSurface ( )
			{
				min_angle = 0,
				max_angle = (2*Math.PI),
				min_x = 0,
				max_x = height,
				two_sided = false,
				mat_index = data.surfaces.Count,
				divider = 1,
				orientation_matches_surface_orientation = true,
				origin = p1,
				axis = axisNormDir,
				x_dir = axisY,
				y_dir = axisX,
				radius = diameter / 2
			};

			data.surfaces.Add (currSurface);
			if (data.cylindricSurfaces == null) {
				data.cylindricSurfaces = new List<CylindricSurface> ( );
			}
			data.cylindricSurfaces.Add (cylindricSurf);

			bbox.Union (cylindricSurf.GetApproximateBBox ( ));
		}

		void ParseString(XmlNode string_node){
			double strWeight	= GetStringWeight(string_node);
			bool isClosed		= IsStringClosed(string_node);
			GetStrinData3d(string_node, strWeight, isClosed);
		}

		bool GetStrinData3d(XmlNode string_node, double weight, bool isClosed) {
			Material stringMaterial = new Material(string_node);
			// Only the first data_3d or data_2d child is used; a string with neither adds nothing
			// and returns false.
			foreach (XmlNode item in string_node) {
				if (item.Name == "data_3d") {
					ParseLine(item, weight, isClosed, stringMaterial);
					return true;
				}
				if (item.Name == "data_2d") {
					double z	= GetString_Z_coordinate(string_node);
					ParseLine2d(item, weight, z, isClosed, stringMaterial);
					return true;
				}
			}
			return false;
		}

		double GetString_Z_coordinate(XmlNode string_node) {
			double z	= 0;
			foreach (XmlNode item in string_node) {
				if (item.Name == "z") {
					// Text containing x is read as a hex byte; otherwise commas become dots before
					// parsing. A z that fails to parse leaves z at 0 and the search goes on, and
					// with no z child the result is 0.
					if (item.InnerText.ToLower().Contains("x")) {
						return HexStringtoDouble(item.InnerText);
                    }
					if (double.TryParse(item.InnerText.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out z)) {
						return z;
					}
				}
			}
			return z;
		}

		void ParseLine2d(XmlNode data2d_node, double weight, double z, bool isClosed, Material mat) {
			SurfaceDef currSurface = null;

			// Line
			if (data2d_node.ChildNodes.Count > 1) {

				// With two or more points, True2d mode stores them as a line list and repeats the
				// first point when the string is closed.
				if (Export.LinesExportMode == LinesExportMode.True2d) {
					currSurface = InitSurface (TopologyType.Line);

					for (int i = 0; i < data2d_node.ChildNodes.Count; ++i) {
						Vector3d v = ParesePoint2d (data2d_node.ChildNodes [i],z);
						AddPoint (v.x, v.y, v.z, true);
					}
					if (isClosed) {
						Vector3d v = ParesePoint2d (data2d_node.FirstChild,z);
						AddPoint (v.x, v.y, v.z, true);
					}
				} else {
					currSurface = InitSurface (TopologyType.TriangleList);

					// Each consecutive pair of points becomes a thick segment. When AddLine
					// reports success, 18 sequential indexes (six triangles) are appended,
					// numbered from the current index count.
					for (int i = 1; i < data2d_node.ChildNodes.Count; ++i) {
						Vector3d v1 = ParesePoint2d (data2d_node.ChildNodes [i - 1],z);
						Vector3d v2 = ParesePoint2d (data2d_node.ChildNodes [i],z);
						if (AddLine (v1, v2, weight)) {
							for (int j = 0; j < 6 * 3; ++j) {
								Indexes.Add ((uint)Indexes.Count);
							}
						}
					}

					// A closed string adds one more segment, between the first and the last point.
					if (isClosed) {
						Vector3d v1 = ParesePoint2d (data2d_node.FirstChild,z);
						Vector3d v2 = ParesePoint2d (data2d_node.LastChild,z);
						if (AddLine (v1, v2, weight)) {
							for (int j = 0; j < 6 * 3; ++j) {
								Indexes.Add ((uint)Indexes.Count);
							}
						}
					}
				}

				CloseSurface(currSurface, mat);

			} else { 
				currSurface = InitSurface (TopologyType.TriangleList);

				Vector3d v = ParesePoint2d (data2d_node.FirstChild,z);
				// A single point becomes a marker of four times the string weight, for example 0.4
				// for the default weight of 0.1.
				AddBigPoint (v, weight * 4);

				CloseSurface(currSurface, mat);
			}
		}

		List <Vector3d> CollectCenterlinePoints(XmlNode data3d_node, bool isClosed) {
			List <Vector3d> pPath = new List <Vector3d>();
			for (int i = 0; i < data3d_node.ChildNodes.Count; ++i) {
				Vector3d v = ParsePoint (data3d_node.ChildNodes [i]);
				pPath.Add(v);
			}
			//	If path is closed we need to insert the first point at the end of the list
			if (isClosed) {
				Vector3d v = ParsePoint (data3d_node.FirstChild);
				pPath.Add(v);
			}

			return pPath;
		}

		void ParseLine(XmlNode data3d_node, double weight, bool isClosed, Material mat) {
			SurfaceDef currSurface = null;

			// Line
			if (data3d_node.ChildNodes.Count > 1) {

				// Uses the same branches as ParseLine2d, but each point carries its own z, and the
				// one CloseSurface at the end serves all branches.
				if (Export.LinesExportMode == LinesExportMode.True2d) {
					currSurface = InitSurface (TopologyType.Line);
					if (Export.LinesExportMode == LinesExportMode.True2d){
						for (int i = 0; i < data3d_node.ChildNodes.Count; ++i) {
							Vector3d v = ParsePoint (data3d_node.ChildNodes [i]);
							AddPoint (v.x, v.y, v.z, true);
						}

						if (isClosed) {
							Vector3d v = ParsePoint (data3d_node.FirstChild);
							AddPoint (v.x, v.y, v.z, true);
						}
					};
				} else {
					currSurface = InitSurface (TopologyType.TriangleList);

					for (int i = 1; i < data3d_node.ChildNodes.Count; ++i) {
						Vector3d v1 = ParsePoint (data3d_node.ChildNodes [i - 1]);
						Vector3d v2 = ParsePoint (data3d_node.ChildNodes [i]);
						if (AddLine (v1, v2, weight)) {
							for (int j = 0; j < 6 * 3; ++j) {
								Indexes.Add ((uint)Indexes.Count);
							}
						}
					}

					if (isClosed) {
						Vector3d v1 = ParsePoint (data3d_node.FirstChild);
						Vector3d v2 = ParsePoint (data3d_node.LastChild);
						if (AddLine (v1, v2, weight)) {
							for (int j = 0; j < 6 * 3; ++j) {
								Indexes.Add ((uint)Indexes.Count);
							}
						}
					}
				}
			} else { 
				currSurface = InitSurface (TopologyType.TriangleList);

				Vector3d v = ParsePoint (data3d_node.FirstChild);
				AddBigPoint (v, weight * 4);
			}

			CloseSurface(currSurface, mat);
		}

		double GetStringWeight(XmlNode string_node) {
			// This is the default when no weight child exists. A weight child that fails to parse
			// sets weight to 0 and the search continues, so the result can be 0 instead of 0.1.
			double weight = 0.1;
			foreach (XmlNode child in string_node) {
				if (child.Name == "weight" && double.TryParse(child.InnerText.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out weight))
				{
					return weight;
				}
			}
			return weight;
		}


		bool IsStringClosed(XmlNode string_node) {
			foreach (XmlNode child in string_node) {
				if (child.Name == "closed") {
					return child.InnerText == "true" ? true : false;
				}
			}
			return false;
		}


		Vector3d ParsePoint(XmlNode point_node) {
			var points = point_node.InnerText.Split(' ');

			// Only v and p nodes with exactly three space-separated values are read, and anything
			// else yields the default vector. The hex test checks only the first value, and then
			// all three are read as hex.
			if (point_node.Name == "v" || point_node.Name == "p") {
				if (points.Length == 3) {
				
					if (points [0].ToLower().Contains("x")){
						return new Vector3d {
							x = HexStringtoDouble(points[0]),
							y = HexStringtoDouble(points[1]),
							z = HexStringtoDouble(points[2])
						};
					} else {
						// Decimal values use double.Parse with the invariant culture, like the
						// parsing used for weight and z. The text "null" becomes 0.
						return new Vector3d {
							x = points[0] == "null" ? 0 : double.Parse (points [0], CultureInfo.InvariantCulture),
							y = points[1] == "null" ? 0 : double.Parse (points [1], CultureInfo.InvariantCulture),
							z = points[2] == "null" ? 0 : double.Parse (points [2], CultureInfo.InvariantCulture)
						};
					}
				}
			}
			return default (Vector3d);
		}

		Vector3d ParesePoint2d(XmlNode point_node, double z) {
			var points = point_node.InnerText.Split(' ');

			if (point_node.Name == "v" || point_node.Name == "p") {
				if (points.Length == 2) {
					if (points[0].ToLower().Contains("x")) {
						return new Vector3d {
							x = HexStringtoDouble(points[0]),
							y = HexStringtoDouble(points[1]),
							z = z
						};
					} else {
						return new Vector3d {
							x = points[0] == "null" ? 0 : double.Parse(points[0], CultureInfo.InvariantCulture),
							y = points[1] == "null" ? 0 : double.Parse(points[1], CultureInfo.InvariantCulture),
							z = z
						};
					}
				}
			}
			return default(Vector3d);
		}

		void ParseVertices(XmlNode vertNode) {
			// Every child adds a vertex, whatever its name, so vertex k comes from the k-th child.
			foreach (XmlNode vNode in vertNode) {
				Vector3d v = ParsePoint (vNode);
				AddPoint (v.x, v.y, v.z, true);
			}
		}
					
		void ParseFaces(XmlNode faceNode) {
			foreach (XmlNode fNode in faceNode) {
				if (fNode.Name != "f")
					continue;
				var points = fNode.InnerText.Split(' ');

				if (points.Length == 3) {
					uint i1 = uint.Parse (points [0]);
					uint i2 = uint.Parse (points [1]);
					uint i3 = uint.Parse (points [2]);

					// Face numbers are 1-based in the file and become 0-based indexes. Non-f
					// children and faces without exactly three values are skipped.
					Indexes.Add(i1 - 1);
					Indexes.Add(i2 - 1);
					Indexes.Add(i3 - 1);
				}
			}
		}

		// Process Mesh after parsing finished
		public bool CloseLocal(double maxFarSceneDistSq) {
			// A mesh counts as non-empty when it has vertices or analytic cylinders; an empty mesh
			// returns false and the scene skips it.
			if (Positions.Count > 0 || (data.cylindricSurfaces != null &&  data.cylindricSurfaces.Count > 0)) {
				CheckFarMesh (maxFarSceneDistSq);
				CalculateGuid ();
				// Don't CLOSE mesh locally if not scheadule CLOSE process
				return true;
			} else {
				return false;
			}
		}

		public int StoreMaterials() {
			// Add some materials into vMaterialLinker so it will be possible to export geometry
			vim.Vimexp2.vMaterialLinker skin = new vim.Vimexp2.vMaterialLinker();

			foreach (Material mat in _skinMaterials) {
				Export.GetScene().Add(mat);
			}
			skin.SetMaterials(_skinMaterials);
			int skinId = Export.GetScene().Add(skin);

			// After clearing, the mesh holds no materials, so a second call passes an empty list.
			_skinMaterials.Clear();

			return skinId;
		}
	}
}
