/*
 * Helpers that build guids from integers, merge guids, place a model by its positioning type, and
 * derive a starting camera that looks at a scene box from outside.
 */
using System;
using System.Linq;
using vim;
using ralveto;
using amazon.lib;

namespace vimexp {
	/// <summary>
	/// Misc
	/// </summary>
	public class Utils
	{
		public const double MaxFarSceneDistFt = 100000.0;

		public static Guid IntToGUID(uint id)
		{
			return new Guid((ulong)id, 0);
		}
		/// <summary>
		/// Casting through uint keeps the 32-bit pattern, so -1 gives 0xFFFFFFFF in the low half
		/// rather than a sign-extended 64-bit value.
		/// </summary>
		public static Guid IntToGUID(int id)
		{
			return new Guid((ulong)(uint)id, 0);
		}
		public static Guid LongToGUID(ulong lo, ulong hi = 0)
		{
			return new Guid(lo, hi);
		}

		/// <summary>
		/// XORs all guids byte by byte, so order does not matter and a repeated guid cancels out:
		/// Combine(a, b, b) equals Combine(a). An empty result throws.
		/// </summary>
		public static Guid Combine(params Guid[] guids)
		{
			byte[] dst = new byte[16];
			byte[][] arrays = guids.Select(guid => guid.ToByteArray()).ToArray();
			for (int i = 0; i < 16; i++) {
				dst[i] = arrays.Aggregate<byte[], byte>(0, (current, array) => (byte)(current ^ array[i]));
			}
			var ret = new Guid(dst);
			if (ret.IsEmpty())
				throw new ApplicationException("Guid.Combine results null guid");
			return ret;
		}

		/// <summary>
		/// TrueNorth needs no change, SurveyPoint maps from a default location to the survey point,
		/// and Origin shifts by the negated project base point; other types yield null.
		/// </summary>
		public static Transform_d GetModelAbsoluteLocation(ModelBasePoints modelBP, PositioningType posType) {
			switch (posType) {
				case PositioningType.TrueNorth:
					return Transform_d.CreateIdentity();
				case PositioningType.SurveyPoint:
					return ConvertLocationToRelative(null, modelBP.survey_point);
				case PositioningType.Origin: {
					Transform_d t = Transform_d.CreateIdentity();
					t.Orig = -modelBP.project_base_point;
					return t;
				}
				default:
					return null;
			}

		}
		/// <summary>
		/// The same reference, including two nulls, gives identity. Otherwise loc's origin is taken
		/// to world and then into baseLoc's frame, and the rotation about Z is the angle
		/// difference: pi/2 gives BasisX (0,1,0) and BasisY (-1,0,0).
		/// </summary>
		public static Transform_d ConvertLocationToRelative(SProjectLocation baseLoc, SProjectLocation loc) {
			if (baseLoc == loc)
				return Transform_d.CreateIdentity();
			if (baseLoc == null)
				baseLoc = new SProjectLocation();
			if (loc == null)
				loc = new SProjectLocation();
			Vector3d pos = new Vector3d() { x = 0, y = 0, z = 0 };
			ralveto.Utils.ConvertLocationToWorld(loc, ref pos);
			ralveto.Utils.ConvertLocationFromWorld(baseLoc, ref pos);
			var angle = -baseLoc.Angle + loc.Angle;
			double cos = Math.Cos(angle);
			double sin = Math.Sin(angle);
			return new Transform_d() {
				BasisX = new Vector3d() {
					x = cos,
					y = sin,
					z = 0
				},
				BasisY = new Vector3d() {
					x = -sin,
					y = cos,
					z = 0
				},
				BasisZ = new Vector3d() {
					x = 0,
					y = 0,
					z = 1
				},
				Orig = new Vector3d() { x = pos.x, y = pos.y, z = pos.z }
			};
		}

		public static CameraTransform5 CameraTransformFromSceneBox(vim.BoundingBoxXYZ scene_bbox, double unitScale) {
			Vector3d pos = new Vector3d() ;
			Vector3 dir = new Vector3() { x = 0, y = 0, z = 1 };
			if (scene_bbox != null) {
				var sceneExtent = scene_bbox.GetExtent();
				// A box with near-zero extent gets direction (1,0,0); negating z makes the
				// direction point downward along the box diagonal in native coordinates.
				if (sceneExtent.LenghtSq() < 1e-8)
					sceneExtent = new Vector3d() { x = 1, y = 0, z = 0 };
				else
					sceneExtent = sceneExtent.Normalise();
				sceneExtent.z = -sceneExtent.z;
				dir = sceneExtent.FromNative().ToVector3();
				var sceneCenter = scene_bbox.GetCenter();
				if (!InsertFacing(ref sceneCenter, sceneExtent, scene_bbox))
					sceneCenter = scene_bbox.maxPt;
				pos = sceneCenter.FromNative() / unitScale;
			}
			return new CameraTransform5() {
				position = pos,
				forward = dir,
				up = new Vector3() { x = 0, y = 1, z = 0 },
				viewToWorldScale = 1.0f,
				fov = 60.0f,
				type = CameraTransform5.CameraType.FieldOfView
			};
		}

		internal static bool InsertFacing(ref Vector3d v, Vector3d dir, vim.BoundingBoxXYZ box) {
			// L is the half-diagonal. Stepping back L / tan(30°) along dir makes that radius fill
			// the 60° field of view set for the camera; L = 10 gives about 17.32. A zero-size box
			// returns false, and the caller uses maxPt instead.
			double L = box.GetExtent().Lengh();
			if (L == 0.0)
				return false;
			// tan(30 deg) == 1/sqrt(3)
			double l = L / Math.Tan(Math.PI / 6.0);
			v.x -= l * dir.x; v.y -= l * dir.y; v.z -= l * dir.z;
			return true;
		}
	}
}
