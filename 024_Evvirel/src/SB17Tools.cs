/*
 * Converts Navisworks view sectioning to and from plane lists. A view's clipping state arrives as
 * a JSON string, which LitJson maps onto the NW_ClipPlan classes. An enabled oriented box becomes
 * six planes, one per face; otherwise each enabled plane is copied. GetSectionOfView returns
 * vim.Plane3d planes in Navisworks axes and units, while GetSection reads the active view and
 * returns vim.SPlane5 planes with remapped axes and distances divided by a scale.
 * ApplySectionPlanes undoes GetSection's plane conversion and writes a ClipPlaneSet back to the
 * active view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LitJson;
using vim;
using amazon.lib;
using Autodesk.Navisworks.Api;
using Matrix4 = ralveto.Matrix4;

namespace Evvirel
{
    internal class SB17Tools
    {
        #region  Type for json (NW api)
        public enum RequestType
        {
            ExportCurrentView,
            ToIssue,
            ExportViewPoint,
            NewIssue
        }

        /// <summary>
        /// LitJson fills and writes these classes by property name, so each name must match a key
        /// of the clipping JSON exactly; renaming one breaks the mapping.
        /// </summary>
        public class PlanesType
        {
            public string Type { get; set; }
            public int Version { get; set; }
            public List<double> Normal { get; set; }
            public double Distance { get; set; }
            public bool Enabled { get; set; }
        }

        public class OrientedBoxType
        {
            public string Type { get; set; }
            public int Version { get; set; }
            /// <summary>
            /// Holds the two corner points of the box, each a list of three coordinates. Rotation
            /// holds three Euler angles in degrees, which ParseBox converts to radians.
            /// </summary>
            public List<List<double>> Box { get; set; }
            public List<double> Rotation { get; set; }
        }

        /// <summary>
        /// Top-level shape of the clipping JSON: box mode uses OrientedBox and plane mode uses
        /// Planes. The parsers give OrientedBox precedence when both are present.
        /// </summary>
        public class NW_ClipPlan
        {
            public string Type { get; set; }
            public int Version { get; set; }
            public OrientedBoxType OrientedBox { get; set; }
            public List<PlanesType> Planes { get; set; }
            public bool Enabled { get; set; }
            public bool Linked { get; set; }
        }

     

        /// <summary>
        /// ApplySectionPlanes serializes this type. It has no OrientedBox, so only plane sets are
        /// ever written back.
        /// </summary>
        public class NWPlanes
        {
            public string Type { get; set; }
            public int Version { get; set; }
            public List<PlanesType> Planes { get; set; }
            public bool Enabled { get; set; }
            public bool Linked { get; set; }
 
        }

     

        #endregion

        /// <summary>
        /// Returns an empty list for a null view, an empty clipping string or a disabled set.
        /// Planes keep the Navisworks normal and distance, only cast to float and with no unit
        /// scaling. Exceptions, such as malformed JSON or short coordinate lists, are logged, and
        /// any planes added before the failure are still returned.
        /// </summary>
        public static List<Plane3d> GetSectionOfView(Autodesk.Navisworks.Api.View view)
        {
            var resultOfSections = new List<Plane3d>();
            if( view == null )
            {
                return resultOfSections;
            }
            try
            {
                var clipping_plane = view.GetClippingPlanes();
                if (string.IsNullOrEmpty(clipping_plane))
                {
                    return resultOfSections;
                }
                var planes = JsonMapper.ToObject<NW_ClipPlan>(clipping_plane);
               
                // Box mode wins: when an oriented box is present, its six faces are returned and
                // the Planes list is ignored.
                if (planes?.OrientedBox != null && planes.Enabled)
                {
                    ParseBox(planes.OrientedBox, resultOfSections);
                }
                else if (planes?.Planes != null && planes.Enabled)
                {
                    ParsePlanes(planes.Planes, resultOfSections);
                }
            
            }
            catch (Exception e)
			{
				Log.Write("During of getting section in SB17Tools the exception happened: {0}", e.ToString());
			}
            return resultOfSections;
        }
        

    /// <summary>
    /// Parses like GetSectionOfView but reads the active view of the active document, and returns
    /// an empty list when either is missing. The result is SPlane5 values whose axes and distances
    /// are converted with the given scale.
    /// </summary>
    public static  List<vim.SPlane5> GetSection(RequestType type, double scale)
                {
                  var resultOfSections = new List<vim.SPlane5>();
                  try
                  {
                       if(Autodesk.Navisworks.Api.Application.ActiveDocument == null
                          || Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView == null)
                        {
                            return resultOfSections;
                        }
                        var clipping_plane = Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.GetClippingPlanes();
                        if (string.IsNullOrEmpty(clipping_plane))
                        {
                            return resultOfSections;
                        }
 
                        var planes = JsonMapper.ToObject<NW_ClipPlan>(clipping_plane);
                        if (planes?.OrientedBox != null && planes.Enabled)
                        {
                            ParseBox(planes.OrientedBox, resultOfSections, scale);
                        }
                        else if (planes?.Planes != null && planes.Enabled)
                        {
                            // Only the plane-mode result is passed on to
                            // ViewPoints.UpdatedSectionsToBox with the same scale; box-mode planes
                            // are returned as built.
                            ParsePlanes(planes.Planes, resultOfSections, scale);
                            ViewPoints.UpdatedSectionsToBox(resultOfSections, scale);
                        } 
                  }
                  catch (Exception e)
                  {
                     Log.Write("During of getting section in SB17Tools the exception happened: {0}", e.ToString());
                  }
                return resultOfSections;

    }

	  /// <summary>
	  /// Writes planes back to the active view as a Navisworks ClipPlaneSet. A false isEnable or an
	  /// empty list writes a disabled set with no planes, which clears the view's sectioning.
	  /// Otherwise each plane is converted with the inverse of GetSection's plane mapping, using
	  /// the current units scale from NwUnitInfo.
	  /// </summary>
	  public static void ApplySectionPlanes(List<vim.SPlane5> planes, bool isEnable)
    {
		if (!isEnable || planes.Count == 0)
		{
			var planeSet = new SB17Tools.NWPlanes
			{
				Type = "ClipPlaneSet",
				Version = 1,
				Linked = false,
				Enabled = false,
				Planes = new List<SB17Tools.PlanesType>()
			};
			var planeStr = LitJson.JsonMapper.ToJson(planeSet);
			Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.TrySetClippingPlanes(planeStr);
			return;
		}
		if (planes.Count > 0)
		{
			var scale = NwUnitInfo.GetUnitsScale();
			var planeSet = new SB17Tools.NWPlanes
			{
				Type = "ClipPlaneSet",
				Version = 1,
				Linked = false,
				Enabled = true,
				Planes = new List<SB17Tools.PlanesType>(planes.Count)
			};
			foreach (var p in planes)
			{
				// This inverts the SPlane5 ParsePlanes mapping: a vim normal (x, y, z) becomes
				// Navisworks (-x, -z, y), and dist d becomes -d * scale. Example with scale 2:
				// Navisworks normal (0, 0, 1) at distance 2 reads as normal (0, 1, 0) with dist
				// -1, and writing that back gives (0, 0, 1) and 2 again.
				var nwplane = new SB17Tools.PlanesType
				{
					Type = "ClipPlane",
					Version = 1,
					Normal = new List<double>(),
					Enabled = true,
					Distance = -p.dist * scale
				};
				nwplane.Normal.Add(-p.normal.x);
				nwplane.Normal.Add(-p.normal.z);
				nwplane.Normal.Add(p.normal.y);
				planeSet.Planes.Add(nwplane);
			}
			var planeStr = LitJson.JsonMapper.ToJson(planeSet);
			Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView.TrySetClippingPlanes(planeStr);
		}
    }

        #region Helper methods

        /// <summary>
        /// Copies each enabled plane unchanged, reading the first three entries of Normal. Disabled
        /// planes are skipped, and a Normal shorter than three entries throws out to the caller's
        /// catch.
        /// </summary>
        private static void ParsePlanes(List<PlanesType> planes, List<vim.Plane3d> sections)
        {
           foreach (var p in planes)
            {
               if (p.Enabled)
					{
						var cPlane = new vim.Plane3d
                    {
                        normal = new vim.Vector3d
                        {
                            x = (float)p.Normal.ElementAt(0),
                            y = (float)p.Normal.ElementAt(1),
                            z = (float)p.Normal.ElementAt(2)
                        },
                        dist = (float)p.Distance
                    };
                    sections.Add(cPlane);
					}
             }
        }

        /// <summary>
        /// Converts each enabled Navisworks plane to SPlane5: normal (x, y, z) becomes (-x, z, -y),
        /// and dist becomes -Distance / scale. ApplySectionPlanes depends on this exact mapping to
        /// invert it.
        /// </summary>
        private static void ParsePlanes(List<PlanesType> planes, List<vim.SPlane5> sections, double scale)
        {
        foreach (var p in planes)
            {
               if (p.Enabled)
					 {
						var cPlane = new vim.SPlane5
                        {
                            normal = new  vim.Vector3
                            {
                                x = -(float)p.Normal.ElementAt(0),
                                y = (float)p.Normal.ElementAt(2),
                                z = -(float)p.Normal.ElementAt(1)
                            },
                            dist = -p.Distance / scale
                        };
                            sections.Add(cPlane);
					      }
                }
             
          }


        

      /// <summary>
      /// Turns an oriented box into six planes, two per rotated axis. The two corners are rotated
      /// about their midpoint, and each row of the rotation matrix serves as an axis. That row
      /// gives one plane through the first corner and its negation gives one through the second,
      /// with dist equal to normal dot corner in both. Nothing is added unless Box holds exactly
      /// two corners.
      /// </summary>
      private static void ParseBox(OrientedBoxType nwbox, List<vim.Plane3d> sections)
        {
            if (nwbox.Box == null || nwbox.Box.Count != 2)
                return;

            var to_rad = Math.PI / 180;
            var rot = new Autodesk.Navisworks.Api.Transform3D(
                rotation: Rotation3D.CreateFromEulerAngles(nwbox.Rotation[0] * to_rad, nwbox.Rotation[1] * to_rad, nwbox.Rotation[2] * to_rad)
                );

            var pt1 = new vim.Vector3d(nwbox.Box.ElementAt(0).ElementAt(0), nwbox.Box.ElementAt(0).ElementAt(1), nwbox.Box.ElementAt(0).ElementAt(2));
            var pt2 = new vim.Vector3d(nwbox.Box.ElementAt(1).ElementAt(0), nwbox.Box.ElementAt(1).ElementAt(1), nwbox.Box.ElementAt(1).ElementAt(2));
            var mid = new vim.Vector3d(
                x: (pt1.x + pt2.x) / 2.0,
                y: (pt1.y + pt2.y) / 2.0,
                z: (pt1.z + pt2.z) / 2.0
            );

            var pt1m = new vim.Vector3d(x: pt1.x - mid.x, y: pt1.y - mid.y, z: pt1.z - mid.z);
            var pt2m = new vim.Vector3d(x: pt2.x - mid.x, y: pt2.y - mid.y, z: pt2.z - mid.z);

            var mm = new Matrix4
            {
                _11 = rot.Linear.Get(0, 0),
                _12 = rot.Linear.Get(0, 1),
                _13 = rot.Linear.Get(0, 2),
                _21 = rot.Linear.Get(1, 0),
                _22 = rot.Linear.Get(1, 1),
                _23 = rot.Linear.Get(1, 2),
                _31 = rot.Linear.Get(2, 0),
                _32 = rot.Linear.Get(2, 1),
                _33 = rot.Linear.Get(2, 2)
            };

            // Corners are offset by the midpoint before Mul and moved back afterwards, so the
            // rotation pivots on the box centre rather than the origin.
            pt1m = mm.Mul(pt1m);
            pt2m = mm.Mul(pt2m);

            pt1 = new vim.Vector3d(mid.x + pt1m.x, mid.y + pt1m.y, mid.z + pt1m.z);
            pt2 = new vim.Vector3d(mid.x + pt2m.x, mid.y + pt2m.y, mid.z + pt2m.z);

            vim.Plane3d p;
            // Example with zero rotation (identity matrix) and corners (0,0,0) and (2,4,6): the x
            // faces are normal (1,0,0) with dist 0 and normal (-1,0,0) with dist -2. The y and z
            // faces give dists 0 and -4, and 0 and -6, in the same way.
            p = new vim.Plane3d { normal = new vim.Vector3d { x = mm._11, y = mm._12, z = mm._13 } };
            vim.Vector3d ps = new vim.Vector3d(-mm._11, -mm._12, -mm._13);
            p.dist = -ps.Dot(new vim.Vector3d(pt1.x, pt1.y, pt1.z));
            sections.Add(p);

            p = new vim.Plane3d { normal = new vim.Vector3d { x = -mm._11, y = -mm._12, z = -mm._13, } };
            ps = new vim.Vector3d(mm._11, mm._12, mm._13);
            p.dist = -ps.Dot(new vim.Vector3d(pt2.x, pt2.y, pt2.z));
            sections.Add(p);

            p = new vim.Plane3d { normal = new vim.Vector3d { x = mm._21, y = mm._22, z = mm._23 }};
            ps = new vim.Vector3d(-mm._21, -mm._22, -mm._23);
            p.dist = -ps.Dot(new vim.Vector3d(pt1.x, pt1.y, pt1.z));
            sections.Add(p);

            p = new vim.Plane3d { normal = new vim.Vector3d { x = -mm._21, y = -mm._22, z = -mm._23, } };
            ps = new vim.Vector3d(mm._21, mm._22, mm._23);
            p.dist = -ps.Dot(new vim.Vector3d(pt2.x, pt2.y, pt2.z));
            sections.Add(p);

            p = new vim.Plane3d { normal = new vim.Vector3d { x = mm._31, y = mm._32, z = mm._33 } };
            ps = new vim.Vector3d(-mm._31, -mm._32, -mm._33);
            p.dist = -ps.Dot(new vim.Vector3d(pt1.x, pt1.y, pt1.z));
            sections.Add(p);

            p = new vim.Plane3d { normal = new vim.Vector3d { x = -mm._31, y = -mm._32, z = -mm._33, } };
            ps = new vim.Vector3d(mm._31, mm._32, mm._33);
            p.dist = -ps.Dot(new vim.Vector3d(pt2.x, pt2.y, pt2.z));
            sections.Add(p);
        }

        /// <summary>
        /// Builds the box exactly as the Plane3d overload does, then sends each face through the
        /// plane-mode SPlane5 conversion. The normal (x, y, z) becomes (-x, z, -y), and dist
        /// becomes minus (Navisworks normal dot corner) divided by scale.
        /// </summary>
        private static void ParseBox(OrientedBoxType nwbox, List<vim.SPlane5> sections, double scale)
        {
            if (nwbox.Box == null || nwbox.Box.Count != 2)
            {
                return;
            }

            var to_rad = Math.PI / 180;
            var rot = new Autodesk.Navisworks.Api.Transform3D(
                rotation: Rotation3D.CreateFromEulerAngles(nwbox.Rotation[0] * to_rad, nwbox.Rotation[1] * to_rad, nwbox.Rotation[2] * to_rad)
                );

            var pt1 = new vim.Vector3d(nwbox.Box.ElementAt(0).ElementAt(0), nwbox.Box.ElementAt(0).ElementAt(1), nwbox.Box.ElementAt(0).ElementAt(2));
            var pt2 = new vim.Vector3d(nwbox.Box.ElementAt(1).ElementAt(0), nwbox.Box.ElementAt(1).ElementAt(1), nwbox.Box.ElementAt(1).ElementAt(2));
            var mid = new vim.Vector3d(
                x: (pt1.x + pt2.x) / 2.0,
                y: (pt1.y + pt2.y) / 2.0,
                z: (pt1.z + pt2.z) / 2.0
            );

            var pt1m = new vim.Vector3d(x: pt1.x - mid.x, y: pt1.y - mid.y, z: pt1.z - mid.z);
            var pt2m = new vim.Vector3d(x: pt2.x - mid.x, y: pt2.y - mid.y, z: pt2.z - mid.z);

            var mm = new Matrix4
            {
                _11 = rot.Linear.Get(0, 0),
                _12 = rot.Linear.Get(0, 1),
                _13 = rot.Linear.Get(0, 2),
                _21 = rot.Linear.Get(1, 0),
                _22 = rot.Linear.Get(1, 1),
                _23 = rot.Linear.Get(1, 2),
                _31 = rot.Linear.Get(2, 0),
                _32 = rot.Linear.Get(2, 1),
                _33 = rot.Linear.Get(2, 2)
            };

            pt1m = mm.Mul(pt1m);
            pt2m = mm.Mul(pt2m);

            pt1 = new vim.Vector3d(mid.x + pt1m.x, mid.y + pt1m.y, mid.z + pt1m.z);
            pt2 = new vim.Vector3d(mid.x + pt2m.x, mid.y + pt2m.y, mid.z + pt2m.z);

            vim.SPlane5 p;
            // Here dist is -(row · pt1) / scale, which is what ParsePlanes would produce for a
            // Navisworks plane with this normal through pt1.
            p = new vim.SPlane5
            {
                normal = new vim.Vector3 { x = -(float)mm._11, y = (float)mm._13, z = -(float)mm._12 },
                dist = -new Autodesk.Navisworks.Api.Vector3D(mm._11, mm._12, mm._13).Dot(
                        new Autodesk.Navisworks.Api.Vector3D(pt1.x, pt1.y, pt1.z)) / scale
            };
            sections.Add(p);

            // This is the opposite face through pt2: the negated row gives Navisworks distance
            // -(row · pt2), so the converted dist is +(row · pt2) / scale.
            p = new vim.SPlane5
            {
                normal = new vim.Vector3 { x = (float)mm._11, y = -(float)mm._13, z = (float)mm._12 },
                dist = new Autodesk.Navisworks.Api.Vector3D(mm._11, mm._12, mm._13).Dot(
                        new Autodesk.Navisworks.Api.Vector3D(pt2.x, pt2.y, pt2.z)) / scale
            };
            sections.Add(p);

            // For the second axis the negation sits inside the vector instead of in a leading
            // sign, giving the same -(row · pt1) / scale.
            p = new vim.SPlane5
            {
                normal = new vim.Vector3 { x = -(float)mm._21, y = (float)mm._23, z = -(float)mm._22 },
                dist = new Autodesk.Navisworks.Api.Vector3D(-mm._21, -mm._22, -mm._23).Dot(
                        new Autodesk.Navisworks.Api.Vector3D(pt1.x, pt1.y, pt1.z)) / scale
            };
            sections.Add(p);

            p = new vim.SPlane5
            {
                normal = new vim.Vector3 { x = (float)mm._21, y = -(float)mm._23, z = (float)mm._22 },
                dist = new Autodesk.Navisworks.Api.Vector3D(mm._21, mm._22, mm._23).Dot(
                        new Autodesk.Navisworks.Api.Vector3D(pt2.x, pt2.y, pt2.z)) / scale
            };
            sections.Add(p);

            p = new vim.SPlane5
            {
                normal = new vim.Vector3 { x = -(float)mm._31, y = (float)mm._33, z = -(float)mm._32 },
                dist = new Autodesk.Navisworks.Api.Vector3D(-mm._31, -mm._32, -mm._33).Dot(
                        new Autodesk.Navisworks.Api.Vector3D(pt1.x, pt1.y, pt1.z)) / scale
            };
            sections.Add(p);

            // Here both the vector and the leading sign are negated; they cancel to +(row · pt2) /
            // scale, as for the other second-corner faces.
            p = new vim.SPlane5
            {
                normal = new vim.Vector3 { x = (float)mm._31, y = -(float)mm._33, z = (float)mm._32 },
                dist = -new Autodesk.Navisworks.Api.Vector3D(-mm._31, -mm._32, -mm._33).Dot(
                        new Autodesk.Navisworks.Api.Vector3D(pt2.x, pt2.y, pt2.z)) / scale
            };
            sections.Add(p);
        }

        #endregion
    }
}
