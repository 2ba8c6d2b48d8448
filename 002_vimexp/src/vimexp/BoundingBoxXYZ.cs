/*
 * Axis-aligned box that grows as points are added, keeping the minimum and maximum corner on each
 * axis and a count of the points added. It starts inverted, so it reads as invalid until the first
 * point arrives. Center, extent, containment and union are all worked out from the two corners.
 */
using vim;

namespace vimexp {
	///<summary>Boundix box like Revit's <code>BoundingBoxXYZ</code>.</summary>
	public class BoundingBoxXYZ {
		public Vector3d minPt;

		public Vector3d maxPt;

		public int NumPoints { get; private set; }

		public override string ToString() {
			if (IsValid == false)
				return "INVALID";
			return string.Format("c = {0}, e = {1}", GetCenter(), GetExtent());
		}
		/// <summary>
		/// The corners start inverted, with min at half of double.MaxValue and max at its negative,
		/// so IsValid is false and the first AddPoint sets both corners; halving keeps maxPt -
		/// minPt finite instead of overflowing to infinity.
		/// </summary>
		public BoundingBoxXYZ() {
			minPt = new Vector3d() {
				x = double.MaxValue / 2,
				y = double.MaxValue / 2,
				z = double.MaxValue / 2
			};
			maxPt = new Vector3d() {
				x = -double.MaxValue / 2,
				y = -double.MaxValue / 2,
				z = -double.MaxValue / 2
			};
		}

		public void SetFrom(BoundingBoxXYZ other) {
			minPt = other.minPt;
			maxPt = other.maxPt;
			NumPoints = other.NumPoints;
		}

		public bool PointInBox(in Vector3d p) {
			if (minPt.x <= p.x && p.x <= maxPt.x && minPt.y <= p.y && p.y <= maxPt.y && minPt.z <= p.z && p.z <= maxPt.z)
				return true;
			return false;
		}

		public bool IsValid {
			get {
				return maxPt.x >= minPt.x && maxPt.y >= minPt.y && maxPt.z >= minPt.z;
			}
		}

		public void AddPoint(Vector3d v) {
			AddPoint(v.x, v.y, v.z);
		}

		public void AddPoint(double x, double y, double z) {
			if (minPt.x > x) minPt.x = x;
			if (minPt.y > y) minPt.y = y;
			if (minPt.z > z) minPt.z = z;
			if (maxPt.x < x) maxPt.x = x;
			if (maxPt.y < y) maxPt.y = y;
			if (maxPt.z < z) maxPt.z = z;
			NumPoints++;
		}

		public Vector3d GetCenter() {
			return new Vector3d {
				x = 0.5 * (maxPt.x + minPt.x),
				y = 0.5 * (maxPt.y + minPt.y),
				z = 0.5 * (maxPt.z + minPt.z)
			};
		}

		public Vector3d GetExtent() {
			return new Vector3d {
				x = 0.5 * (maxPt.x - minPt.x),
				y = 0.5 * (maxPt.y - minPt.y),
				z = 0.5 * (maxPt.z - minPt.z)
			};
		}

		/// <summary>
		/// Moves the box by minus the offset: an offset of (1,0,0) turns a min x of 5 into 4.
		/// </summary>
		public void OffsetBy(in Vector3d offs) {
			minPt.x -= offs.x;
			minPt.y -= offs.y;
			minPt.z -= offs.z;
			maxPt.x -= offs.x;
			maxPt.y -= offs.y;
			maxPt.z -= offs.z;
		}

		/// <summary>
		/// Adds only the two corners, so NumPoints grows by 2 rather than by the other box's count;
		/// a null or invalid box changes nothing.
		/// </summary>
		public void Union(BoundingBoxXYZ other) {
			if (other == null || !other.IsValid)
				return;
			AddPoint(other.minPt);
			AddPoint(other.maxPt);
		}
	}
}
