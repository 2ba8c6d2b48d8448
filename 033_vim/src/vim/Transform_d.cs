/*
 * Represents a 3D affine transform in double precision as three basis vectors and an origin, and
 * applies it or its inverse to points, directions, normals and planes in both double and float
 * forms. The inverse operations divide by each axis's squared length, so they undo the transform
 * only when the axes are mutually orthogonal. Static helpers compose and decompose parent/child
 * transforms, convert to and from axis-angle form, and convert to and from ralveto.Matrix4; the
 * matrix layout depends on the shared static m_mode. The generated region reads and writes the
 * four vectors as protocol buffer fields 1 to 4 through SilentOrbit.ProtocolBuffers.
 */
#pragma warning disable CS1591, CS0612, CS3021
#region Designer generated code

using System;
using ralveto;
using Microsoft.IO;
using amazon.lib;
namespace vim
{
	public class Transform_d
	{
			/// <summary>
			/// Each basis vector is the image of the matching unit axis, and Orig is the
			/// translation, so a point (x,y,z) maps to BasisX*x + BasisY*y + BasisZ*z + Orig.
			/// </summary>
			public Vector3d BasisX;
			public Vector3d BasisY;
			public Vector3d BasisZ;
			public Vector3d Orig;

		#region mine
		/// <summary>
		/// Leaves all four vectors at their defaults; use CreateIdentity when a usable identity
		/// transform is needed.
		/// </summary>
		public Transform_d() { }
		public Transform_d(Transform_d other)
		{
			// A null source is treated as the identity, so the copy then holds the unit axes and a
			// zero origin.
			if(other == null) other = Transform_d.CreateIdentity();
			this.Orig = new Vector3d(other.Orig);
			this.BasisX = new Vector3d(other.BasisX);
			this.BasisY = new Vector3d(other.BasisY);
			this.BasisZ = new Vector3d(other.BasisZ);
		}
		/// <summary>
		/// Each of the four vectors is compared with the same tolerance, and the comparison stops
		/// at the first vector that differs.
		/// </summary>
		public virtual bool Equals(Transform_d other, double eps = 1e-9)
		{
			if(other == null) return false;
			return Orig.Equals(other.Orig, eps)
				&& BasisX.Equals(other.BasisX, eps)
				&& BasisY.Equals(other.BasisY, eps)
				&& BasisZ.Equals(other.BasisZ, eps);
		}
		/// <summary>
		/// Example: with unit axes and Orig (1,2,3), the point (1,1,1) maps to (2,3,4).
		/// </summary>
		public Vector3d TransformPoint(Vector3d src)
		{
			var dest = new Vector3d();
			dest.x = BasisX.x * src.x + BasisY.x * src.y + BasisZ.x * src.z + Orig.x;
			dest.y = BasisX.y * src.x + BasisY.y * src.y + BasisZ.y * src.z + Orig.y;
			dest.z = BasisX.z * src.x + BasisY.z * src.y + BasisZ.z * src.z + Orig.z;
			return dest;
		}
		/// <summary>
		/// The sums are computed in double because the fields are double, and each component is
		/// cast to float only at the end.
		/// </summary>
		public Vector3 TransformPoint(Vector3 src)
		{
			var dest = new Vector3();
			dest.x = (float)(BasisX.x * src.x + BasisY.x * src.y + BasisZ.x * src.z + Orig.x);
			dest.y = (float)(BasisX.y * src.x + BasisY.y * src.y + BasisZ.y * src.z + Orig.y);
			dest.z = (float)(BasisX.z * src.x + BasisY.z * src.y + BasisZ.z * src.z + Orig.z);
			return dest;
		}
		/// <summary>
		/// Removes the translation first and then undoes the linear part, which is the reverse of
		/// the order used by TransformPoint.
		/// </summary>
		public Vector3d TransformPointInv(Vector3d src)
		{
			var dst = new Vector3d();
			dst.x = src.x - Orig.x;
			dst.y = src.y - Orig.y;
			dst.z = src.z - Orig.z;
			return TransformVectorInv(dst);
		}
		public Vector3 TransformPointInv(Vector3 src)
		{
			var dst = new Vector3();
			dst.x = (float)(src.x - Orig.x);
			dst.y = (float)(src.y - Orig.y);
			dst.z = (float)(src.z - Orig.z);
			return TransformVectorInv(dst);
		}
		/// <summary>
		/// This is the same as TransformPoint without Orig, so it suits directions and offsets,
		/// which must not be shifted.
		/// </summary>
		public Vector3d TransformVector(Vector3d src)
		{
			var dest = new Vector3d();
			dest.x = BasisX.x * src.x + BasisY.x * src.y + BasisZ.x * src.z;
			dest.y = BasisX.y * src.x + BasisY.y * src.y + BasisZ.y * src.z;
			dest.z = BasisX.z * src.x + BasisY.z * src.y + BasisZ.z * src.z;
			return dest;
		}
		public Vector3 TransformVector(Vector3 src)
		{
			var dest = new Vector3();
			dest.x = (float)(BasisX.x * src.x + BasisY.x * src.y + BasisZ.x * src.z);
			dest.y = (float)(BasisX.y * src.x + BasisY.y * src.y + BasisZ.y * src.z);
			dest.z = (float)(BasisX.z * src.x + BasisY.z * src.y + BasisZ.z * src.z);
			return dest;
		}
		/// <summary>
		/// Maps the normal as a direction and then normalises it; this keeps it perpendicular to
		/// transformed surfaces only while the axes are orthogonal and equally scaled.
		/// </summary>
		public Vector3d TransformNormal(Vector3d src) { return TransformVector(src).Normalise(); }
		public Vector3 TransformNormal(Vector3 src) { return TransformVector(src).Normalise(); }
		public Vector3 TransformNormalInv(Vector3 src) { return TransformVectorInv(src).Normalise(); }
		public Vector3d TransformNormalInv(Vector3d src) { return TransformVectorInv(src).Normalise(); }
		/// <summary>
		/// Projects src onto each axis and divides by that axis's squared length, which inverts the
		/// linear part for orthogonal axes. Example: with BasisX (2,0,0), the input (4,0,0) gives a
		/// dot product of 8, and 8/4 = 2. A zero-length axis is logged together with the stack
		/// trace, and src is then returned unchanged.
		/// </summary>
		public Vector3d TransformVectorInv(Vector3d src)
		{
			var dst = new Vector3d();
			var lsq0 = BasisX.LenghtSq();
			var lsq1 = BasisY.LenghtSq();
			var lsq2 = BasisZ.LenghtSq();
			if (lsq0 == 0 || lsq1 == 0 || lsq2 == 0)
			{
				Log.Write($"Invalid transform. axes len: ({lsq0}, {lsq1}, {lsq2})");
				Log.Write(Environment.StackTrace);
				return src;
			}
			dst.x = BasisX.Dot(src) / lsq0;
			dst.y = BasisY.Dot(src) / lsq1;
			dst.z = BasisZ.Dot(src) / lsq2;
			return dst;
		}
		public Vector3 TransformVectorInv(Vector3 src)
		{
			var dst = new Vector3();
			var lsq0 = BasisX.LenghtSq();
			var lsq1 = BasisY.LenghtSq();
			var lsq2 = BasisZ.LenghtSq();
			if (lsq0 == 0 || lsq1 == 0 || lsq2 == 0)
			{
				Log.Write($"Invalid transform. axes len: ({lsq0}, {lsq1}, {lsq2})");
				Log.Write(Environment.StackTrace);
				return src;
			}
			dst.x = BasisX.Dot(src) / (float)lsq0;
			dst.y = BasisY.Dot(src) / (float)lsq1;
			dst.z = BasisZ.Dot(src) / (float)lsq2;
			return dst;
		}
		/// <summary>
		/// Treats the plane as the points p where dot(normal,p) + dist = 0. The method maps the
		/// point -dist*normal and the normal, then recomputes dist. Example: normal (0,0,1) with
		/// dist -2 under a translation of (0,0,3) moves the point (0,0,2) to (0,0,5), which gives
		/// dist -5.
		/// </summary>
		public SPlane5 TransformPlane(SPlane5 src)
		{
			var n = new Vector3d();
			n.x = src.normal.x;
			n.y = src.normal.y;
			n.z = src.normal.z;
			var p = n * (-src.dist);
			p = TransformPoint(p);
			n = TransformNormal(n);
			return new SPlane5 { normal = n.ToVector3(), dist = Vector3d.Dot(-p, n) };
		}
		public Plane3d TransformPlane(Plane3d src)
		{
			var n = new Vector3d();
			n.x = src.normal.x;
			n.y = src.normal.y;
			n.z = src.normal.z;
			var p = n * (-src.dist);
			p = TransformPoint(p);
			n = TransformNormal(n);
			return new Plane3d { normal = n, dist = Vector3d.Dot(-p, n) };
		}
		public Plane TransformPlane(in Plane src)
		{
			var n = new Vector3d();
			n.x = src.normal.x;
			n.y = src.normal.y;
			n.z = src.normal.z;
			var p = n * (-src.dist);
			p = TransformPoint(p);
			n = TransformNormal(n);
			return new Plane { normal = n.ToVector3(), dist = (float)Vector3d.Dot(-p, n) };
		}
		/// <summary>
		/// Mirrors TransformPlane but uses the inverse point and normal mappings, so the same
		/// orthogonal-axes precondition applies.
		/// </summary>
		public SPlane5 TransformPlaneInv(SPlane5 src)
		{
			var n = new Vector3d();
			n.x = src.normal.x;
			n.y = src.normal.y;
			n.z = src.normal.z;
			var p = n * (-src.dist);
			p = TransformPointInv(p);
			n = TransformNormalInv(n);
			return new SPlane5 { normal = n.ToVector3(), dist = Vector3d.Dot(-p, n) };
		}
		public Plane3d TransformPlaneInv(Plane3d src)
		{
			var n = new Vector3d();
			n.x = src.normal.x;
			n.y = src.normal.y;
			n.z = src.normal.z;
			var p = n * (-src.dist); // point on the original plane
			p = TransformPointInv(p);
			n = TransformNormalInv(n);
			return new Plane3d { normal = n, dist = Vector3d.Dot(-p, n) };
		}
		public Plane TransformPlaneInv(in Plane src)
		{
			var n = new Vector3d();
			n.x = src.normal.x;
			n.y = src.normal.y;
			n.z = src.normal.z;
			var p = n * (-src.dist); // point on the original plane
			p = TransformPointInv(p);
			n = TransformNormalInv(n);
			return new Plane { normal = n.ToVector3(), dist = (float)Vector3d.Dot(-p, n) };
		}
		/// <summary>
		/// The same reference, including both arguments being null, counts as equal; a single null
		/// argument is compared as the identity.
		/// </summary>
		public static bool transformsEqual(Transform_d t1, Transform_d t2, double eps = 1e-9)
		{
			if (t1 == t2) return true;
			if (t1 == null) t1 = Transform_d.CreateIdentity();
			if (t2 == null) t2 = Transform_d.CreateIdentity();
			return t1.Equals(t2, eps);
		}
		public bool IsIdentity
		{
			get
			{
				return transformsEqual(this, null);
			}
		}
		/// <summary>
		/// Compares the basis alone with the identity on a copy whose Orig is reset, so a scaled
		/// axis also counts here.
		/// </summary>
		public bool HasRotation
		{
			get
			{
				var nlRot_d = new Transform_d(this);
				nlRot_d.Orig = default;
				return !nlRot_d.IsIdentity;
			}
		}
		public static Transform_d CreateIdentity()
		{
			return new Transform_d() {
				BasisX = new Vector3d(1d, 0d, 0d),
				BasisY = new Vector3d(0d, 1d, 0d),
				BasisZ = new Vector3d(0d, 0d, 1d),
				Orig = new Vector3d(0d, 0d, 0d),
		};
		}
		/// <summary>
		/// Starts from the identity so that only the translation is set.
		/// </summary>
		public static Transform_d CreateTranslation(double x, double y, double z)
		{
			Transform_d transform = CreateIdentity();
			transform.Orig = new Vector3d(x, y, z);
			return transform;
		}
		/// <summary>
		/// Reads the rotation from the basis with m[i][j] equal to component i of axis j, because
		/// toAxis_transpose is set. The angle is acos((trace-1)/2), clamped to [-1,1] to absorb
		/// rounding. Example: the 90 degree turn about Z built by FromAxisAngle has trace 1, so the
		/// angle is pi/2.
		/// </summary>
		public void ToAxisAngle(out Vector3d rkAxis, out double rfRadians)
		{
			rkAxis = default;
			double[][] m = toAxis_transpose
				? new[] {
					new[] { BasisX.x, BasisY.x, BasisZ.x },
					new[] { BasisX.y, BasisY.y, BasisZ.y },
					new[] { BasisX.z, BasisY.z, BasisZ.z }
				}
				: new[] {
					new[] { BasisX.x, BasisX.y, BasisX.z },
					new[] { BasisY.x, BasisY.y, BasisY.z },
					new[] { BasisZ.x, BasisZ.y, BasisZ.z }
				};
			double fTrace = m[0][0] + m[1][1] + m[2][2];
			double fCos = Math.Max(-1.0, Math.Min(1.0, 0.5 * (fTrace - 1.0)));
			rfRadians = Math.Acos(fCos);
			if (rfRadians > 0.0)
			{
				if (rfRadians < Math.PI)
				{
					// Below pi the axis is proportional to the antisymmetric part of m. For the 90
					// degree Z turn this gives (0, 0, 1-(-1)) = (0,0,2).
					rkAxis.x = m[2][1] - m[1][2];
					rkAxis.y = m[0][2] - m[2][0];
					rkAxis.z = m[1][0] - m[0][1];
					rkAxis.Normalise();
				}
				else
				{
					// At exactly pi the antisymmetric part vanishes, so the axis is rebuilt from
					// the diagonal instead. The largest diagonal entry is taken under the square
					// root, which keeps the divisor away from zero. Example: diag(1,-1,-1) gives x
					// = 0.5*sqrt(4) = 1, with y and z both 0.
					double fHalfInverse;
					if (m[0][0] >= m[1][1])
					{
						if (m[0][0] >= m[2][2])
						{
							rkAxis.x = 0.5 * Math.Sqrt(m[0][0] - m[1][1] - m[2][2] + 1.0);
							fHalfInverse = 0.5 / rkAxis.x;
							rkAxis.y = fHalfInverse * m[0][1];
							rkAxis.z = fHalfInverse * m[0][2];
						}
						else
						{
							rkAxis.z = 0.5 * Math.Sqrt(m[2][2] - m[0][0] - m[1][1] + 1.0);
							fHalfInverse = 0.5 / rkAxis.z;
							rkAxis.x = fHalfInverse * m[0][2];
							rkAxis.y = fHalfInverse * m[1][2];
						}
					}
					else
					{
						if (m[1][1] >= m[2][2])
						{
							rkAxis.y = 0.5 * Math.Sqrt(m[1][1] - m[0][0] - m[2][2] + 1.0);
							fHalfInverse = 0.5 / rkAxis.y;
							rkAxis.x = fHalfInverse * m[0][1];
							rkAxis.z = fHalfInverse * m[1][2];
						}
						else
						{
							rkAxis.z = 0.5 * Math.Sqrt(m[2][2] - m[0][0] - m[1][1] + 1.0);
							fHalfInverse = 0.5 / rkAxis.z;
							rkAxis.x = fHalfInverse * m[0][2];
							rkAxis.y = fHalfInverse * m[1][2];
						}
					}
				}
			}
			else
			{
				// angle is 0 (mod 2*pi), so any axis will do
				rkAxis.x = 0.0;
				rkAxis.y = 0.0;
				rkAxis.z = 1.0;
			}
		}
		public static Transform_d FromAxisAngle(Vector3 rotationVector, double angle) => FromAxisAngle(rotationVector.x, rotationVector.y, rotationVector.z, angle);
		public static Transform_d FromAxisAngle(Vector3d rotationVector, double angle) => FromAxisAngle(rotationVector.x, rotationVector.y, rotationVector.z, angle);
		/// <summary>
		/// Builds the standard axis-angle rotation, which is a rotation only when (x,y,z) has unit
		/// length; Orig is not set. Example: axis (0,0,1) and angle pi/2 give c=0 and s=1, and m's
		/// rows are (0,-1,0), (1,0,0), (0,0,1).
		/// </summary>
		public static Transform_d FromAxisAngle(double x, double y, double z, double angle)
		{
			double c = Math.Cos(angle);
			double s = Math.Sin(angle);
			double t = 1.0 - c;
			double xy = x * y * t;
			double xz = x * z * t;
			double yz = y * z * t;
			double xs = x * s;
			double ys = y * s;
			double zs = z * s;
			const bool toNavis = true;
			if (toNavis)
			{
				var m = new Transform_d {
					BasisX = new Vector3d { x = (x * x * t) + c, y = xy - zs, z = xz + ys },
					BasisY = new Vector3d { x = xy + zs, y = (y * y * t) + c, z = yz - xs },
					BasisZ = new Vector3d { x = xz - ys, y = yz + xs, z = (z * z * t) + c }
				};
				// Returns the transpose of m, so BasisX is m's first column. In the example that
				// is (0,1,0), meaning X turns toward +Y.
				return new Transform_d {
					BasisX = new Vector3d(m.BasisX.x, m.BasisY.x, m.BasisZ.x),
					BasisY = new Vector3d(m.BasisX.y, m.BasisY.y, m.BasisZ.y),
					BasisZ = new Vector3d(m.BasisX.z, m.BasisY.z, m.BasisZ.z)
				};
			}
			else
				return new Transform_d {
					BasisX = new Vector3d { x = (x * x * t) + c, y = xy - zs, z = xz + ys },
					BasisY = new Vector3d { x = xy + zs, y = (y * y * t) + c, z = yz - xs },
					BasisZ = new Vector3d { x = xz - ys, y = yz + xs, z = (z * z * t) + c }
				};
		}
		/// <summary>
		/// Scales each axis by the matching component and leaves Orig unchanged; DivTransform
		/// divides in the same way.
		/// </summary>
		public void MultTransform(Vector3 scale)
		{
			BasisX *= scale.x;
			BasisY *= scale.y;
			BasisZ *= scale.z;
		}
		public void DivTransform(Vector3 scale)
		{
			BasisX /= scale.x;
			BasisY /= scale.y;
			BasisZ /= scale.z;
		}
		/// <summary>
		/// Splits the axis lengths from the axes. Example: BasisX (3,0,0) reports a scale of 3 and
		/// becomes (1,0,0).
		/// </summary>
		public void NormalizeRotation(out Vector3d out_scale)
		{
			var (scale0, scale1, scale2) = (BasisX.Lengh(), BasisY.Lengh(), BasisZ.Lengh());
			out_scale = new Vector3d(scale0, scale1, scale2);
			BasisX /= scale0;
			BasisY /= scale1;
			BasisZ /= scale2;
		}
		/// <summary>
		/// Composes the two transforms so that the result maps v to
		/// master.TransformPoint(slave.TransformPoint(v)). When either argument is null, the other
		/// instance itself is returned rather than a new one.
		/// </summary>
		public static Transform_d RelToAbs(Transform_d master, Transform_d slave)
		{
			if (master == null) return slave;
			if (slave == null) return master;
			var (BasisX, BasisY, BasisZ, Orig) = Transform_d.RelToAbsOnStack(master, slave);
			return new Transform_d {
				BasisX = BasisX, BasisY = BasisY, BasisZ = BasisZ, Orig = Orig
			};
		}
		/// <summary>
		/// Each new axis is master's linear part applied to the matching slave axis. Both arguments
		/// being null dereferences null.
		/// </summary>
		public static (Vector3d BasisX, Vector3d BasisY, Vector3d BasisZ, Vector3d Orig) RelToAbsOnStack(Transform_d master, Transform_d slave)
		{
			if (master == null) return (slave.BasisX, slave.BasisY, slave.BasisZ, slave.Orig);
			else if (slave == null) return (master.BasisX, master.BasisY, master.BasisZ, master.Orig);
			var BasisX = new Vector3d {
				x = slave.BasisX.x * master.BasisX.x + slave.BasisX.y * master.BasisY.x + slave.BasisX.z * master.BasisZ.x,
				y = slave.BasisX.x * master.BasisX.y + slave.BasisX.y * master.BasisY.y + slave.BasisX.z * master.BasisZ.y,
				z = slave.BasisX.x * master.BasisX.z + slave.BasisX.y * master.BasisY.z + slave.BasisX.z * master.BasisZ.z
			};
			var BasisY = new Vector3d {
				x = slave.BasisY.x * master.BasisX.x + slave.BasisY.y * master.BasisY.x + slave.BasisY.z * master.BasisZ.x,
				y = slave.BasisY.x * master.BasisX.y + slave.BasisY.y * master.BasisY.y + slave.BasisY.z * master.BasisZ.y,
				z = slave.BasisY.x * master.BasisX.z + slave.BasisY.y * master.BasisY.z + slave.BasisY.z * master.BasisZ.z
			};
			var BasisZ = new Vector3d {
				x = slave.BasisZ.x * master.BasisX.x + slave.BasisZ.y * master.BasisY.x + slave.BasisZ.z * master.BasisZ.x,
				y = slave.BasisZ.x * master.BasisX.y + slave.BasisZ.y * master.BasisY.y + slave.BasisZ.z * master.BasisZ.y,
				z = slave.BasisZ.x * master.BasisX.z + slave.BasisZ.y * master.BasisY.z + slave.BasisZ.z * master.BasisZ.z
			};
			var Orig = master.TransformPoint(slave.Orig);
			return (BasisX, BasisY, BasisZ, Orig);
		}
		/// <summary>
		/// Inverts RelToAbs for orthogonal master axes: the slave's axes and origin are expressed
		/// in master's frame. slave must be non-null whenever master is given.
		/// </summary>
		public static Transform_d AbsToRel(Transform_d master, Transform_d slave)
		{
			if (master == null) return slave;
			Transform_d dest = new Transform_d {
				BasisX = master.TransformVectorInv(slave.BasisX),
				BasisY = master.TransformVectorInv(slave.BasisY),
				BasisZ = master.TransformVectorInv(slave.BasisZ),
				Orig = master.TransformPointInv(slave.Orig),
			};
			return dest;
		}
		/// <summary>
		/// If any axis's squared length is more than 1e-3 away from 1, all three axes are reset to
		/// the unit axes. Orig is kept in every case.
		/// </summary>
		public void Validate()
		{
			if (Math.Abs(this.BasisX.LenghtSq() - 1d) > 1e-3 || Math.Abs(this.BasisY.LenghtSq() - 1d) > 1e-3
				|| Math.Abs(this.BasisZ.LenghtSq() - 1d) > 1e-3)
			{
				this.BasisX.Set(1d, 0d, 0d);
				this.BasisY.Set(0d, 1d, 0d);
				this.BasisZ.Set(0d, 0d, 1d);
			}
		}
		/// <summary>
		/// Prints "Identity", the full basis and origin when the basis is not the identity, or
		/// otherwise only the origin.
		/// </summary>
		public override string ToString()
		{
			if (Transform_d.transformsEqual(this, null)) return "Identity";
			else if (HasRotation)
			{
				return $"BasisX={BasisX}\nBasisY={BasisY}\nBasisZ={BasisZ}\nOrig={Orig}";
			}
			else
			{
				return $"Orig={Orig}";
			}
		}
		static bool toAxis_transpose = true;
		/// <summary>
		/// Shared by every instance. An odd m_mode makes rot_transposed true, and a value above 1
		/// makes pos_transposed true; for example, 3 sets both.
		/// </summary>
		public static int m_mode = 0;
		public static bool rot_transposed { get { return m_mode % 2 != 0; } }
		public static bool pos_transposed { get { return m_mode > 1; } }
		/// <summary>
		/// Remaps the axes through the converter, swapping Y and Z and negating X and the new Z.
		/// The translation is converted without any sign change.
		/// </summary>
		public Transform_d ConvertCADToViewerCS()
		{
			return new Transform_d {
				BasisX = -Vector3d.ConvertToViewer(BasisX),
				BasisY = Vector3d.ConvertToViewer(BasisZ),
				BasisZ = -Vector3d.ConvertToViewer(BasisY),
				Orig = Vector3d.ConvertToViewer(Orig)
			};
		}
		/// <summary>
		/// Uses the second converter with a different sign pattern, negating X and the new Y.
		/// </summary>
		public Transform_d ConvertViewerToCadCS()
		{
			return new Transform_d {
				BasisX = -Vector3d.ConvertToNavis(BasisX),
				BasisY = -Vector3d.ConvertToNavis(BasisZ),
				BasisZ = Vector3d.ConvertToNavis(BasisY),
				Orig = Vector3d.ConvertToNavis(Orig)
			};
		}
		/// <summary>
		/// A null matrix becomes the identity. Row-major input, or a set rot_transposed, reads the
		/// basis from rows; otherwise it is read from columns.
		/// </summary>
		public Transform_d(ralveto.Matrix4 m, bool check = true, bool rowMajorMatrix = false)
		{
			if (m == null) m = ralveto.Matrix4.CreateIdentity();
			if (rowMajorMatrix || rot_transposed)
			{
				BasisX = new Vector3d(m._11, m._12, m._13);
				BasisY = new Vector3d(m._21, m._22, m._23);
				BasisZ = new Vector3d(m._31, m._32, m._33);
			}
			else
			{
				BasisX = new Vector3d(m._11, m._21, m._31);
				BasisY = new Vector3d(m._12, m._22, m._32);
				BasisZ = new Vector3d(m._13, m._23, m._33);
			}
			Orig = new Vector3d(m.GetPosition(rowMajorMatrix));
			if (check)
			{
				// check:false stops ToMatrix4 from constructing a Transform_d that would check
				// again, which would loop. A mismatch is only logged.
				var m2 = this.ToMatrix4(check: false, rowMajor: rowMajorMatrix);
				if (m2 != m)
					Log.WriteError("ASSERT Transform_d.fromMatrix4 : m2 != m", null);
			}
		}
		/// <summary>
		/// Writes the axis components through the SetBasis calls and transposes when rot_transposed
		/// or rowMajor is set. The position layout follows posRowMajor and otherwise falls back to
		/// rowMajor.
		/// </summary>
		public ralveto.Matrix4 ToMatrix4(bool check = true, bool rowMajor = false, bool? posRowMajor = null)
		{
			var res = (Transform_d)this;
			var m = new ralveto.Matrix4(false);
			m.SetBasisX(res.BasisX.x, res.BasisY.x, res.BasisZ.x);
			m.SetBasisY(res.BasisX.y, res.BasisY.y, res.BasisZ.y);
			m.SetBasisZ(res.BasisX.z, res.BasisY.z, res.BasisZ.z);
			if (rot_transposed || rowMajor)
			{
				m = m.transpose();
				m.rotRowMajor = true;
			}
			else
				m.rotRowMajor = false;
			m.SetPosition(res.Orig, posRowMajor ?? rowMajor);
			if (check)
			{
				// Round-trips through the constructor with its check off, and logs when the result
				// differs from this transform.
				var node_tr2 = new Transform_d(m, false, rowMajor);
				if (!node_tr2.Equals(this))
					Log.WriteError("ASSERT Transform_d.ToMatrix4 : node_tr2.Equals(tr)", null);
			}
			return m;
		}
		public static ralveto.Matrix4 makeMatrix(Transform_d modelMatrix, Transform_d cad_matrix, Transform_d node_tr)
		{
			var m1 = ((Transform_d)node_tr).ToMatrix4();
			var m2 = ((Transform_d)cad_matrix).ToMatrix4();
			var m3 = ((Transform_d)modelMatrix).ToMatrix4();
			var m4 = m2 * m1;
			// Multiplies cad_matrix by node_tr, then wraps the product between the transpose of
			// modelMatrix and modelMatrix.
			var m5 = m3.transpose() * m4 * m3;
			return m5;
		}
		#endregion
		#region Generated code
		public static Transform_d Deserialize(System.IO.Stream stream)
		{
			var instance = new Transform_d();
			Transform_d.Deserialize(stream, instance);
			return instance;
		}
		public static Transform_d DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new Transform_d();
			Transform_d.DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static Transform_d DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new Transform_d();
			Transform_d.DeserializeLength(stream, length, instance);
			return instance;
		}
		public static Transform_d Deserialize(byte[] buffer)
		{
			var instance = new Transform_d();
			using (var ms = new System.IO.MemoryStream(buffer))
				Transform_d.Deserialize(ms, instance);
			return instance;
		}
		public static Transform_d Deserialize(byte[] buffer, Transform_d instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Transform_d.Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Reads until the stream ends, so the message must fill the rest of the stream. Keys 10,
		/// 18, 26 and 34 are the protocol buffer tags for fields 1 to 4 with the length-delimited
		/// wire type. Absent fields keep the instance's current values.
		/// </summary>
		public static Transform_d Deserialize(System.IO.Stream stream, Transform_d instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisX);
						continue;
					case 18:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisY);
						continue;
					case 26:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisZ);
						continue;
					case 34:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.Orig);
						continue;
					default:
						// Any other key is decoded in full; field 0 is rejected, and every other
						// field is skipped so that unknown fields are tolerated.
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		public static Transform_d DeserializeLengthDelimited(System.IO.Stream stream, Transform_d instance)
		{
			// The varint length prefix is turned into an absolute end position, which makes this
			// method rely on stream.Position. Example: a prefix of 40 read up to position 10 gives
			// a limit of 50.
			long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit = stream.Position + limit;
			while (true)
			{
				// Landing exactly on the limit ends the message, while passing it throws. Running
				// out of bytes before the limit throws EndOfStreamException.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisX);
						continue;
					case 18:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisY);
						continue;
					case 26:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisZ);
						continue;
					case 34:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.Orig);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		/// <summary>
		/// Same loop as DeserializeLengthDelimited, except the caller supplies the length instead
		/// of a prefix.
		/// </summary>
		public static Transform_d DeserializeLength(System.IO.Stream stream, int length, Transform_d instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisX);
						continue;
					case 18:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisY);
						continue;
					case 26:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.BasisZ);
						continue;
					case 34:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.Orig);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		/// <summary>
		/// All four fields are always written, each as its tag, a varint length and the vector
		/// body, in field order.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, Transform_d instance)
		{
			stream.WriteByte(10);

			// Each vector is first serialised into a pooled memory stream because its length must
			// be written before its bytes.
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Vector3d.Serialize(ms, instance.BasisX);
				uint instanceSize = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instanceSize);
				ms.WriteTo(stream);
			}
			stream.WriteByte(18);

			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Vector3d.Serialize(ms, instance.BasisY);
				uint instanceSize = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instanceSize);
				ms.WriteTo(stream);
			}
			stream.WriteByte(26);

			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Vector3d.Serialize(ms, instance.BasisZ);
				uint instanceSize = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instanceSize);
				ms.WriteTo(stream);
			}
			stream.WriteByte(34);

			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Vector3d.Serialize(ms, instance.Orig);
				uint instanceSize = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instanceSize);
				ms.WriteTo(stream);
			}
		}
		/// <summary>
		/// Produces bytes that Deserialize(byte[]) reads back, since there is no outer length
		/// prefix.
		/// </summary>
		public static byte[] SerializeToBytes(Transform_d instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Transform_d.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
}

#pragma warning restore CS1591, CS0612, CS3021
#endregion Designer generated code
