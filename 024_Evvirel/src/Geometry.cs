/*
 * Math helpers for Navisworks rotations and vectors. They convert a rotation matrix to a
 * quaternion, multiply quaternions, derive camera forward and up vectors from a view rotation, and
 * turn Navisworks vectors into vim float vectors.
 */
using Autodesk.Navisworks.Api;
using System;

namespace Evvirel
{
	public static class Geometry
	{
		public struct Matrix3x3
		{
			public double m00, m01, m02;
			public double m10, m11, m12;
			public double m20, m21, m22;
		};

		/// <summary>
		/// Always returns one of its three inputs unchanged, so ToQuaternion can find the largest
		/// diagonal entry by exact equality. On a tie, the later argument wins.
		/// </summary>
		public static double max3(double a, double b, double c)
		{
			if (a > b)
				if (a > c)
					return a;
				else
					return c;
			else if (b > c)
				return b;
			else
				return c;
		}
		public static Rotation3D ToQuaternion(Matrix3x3 m)
		{
			double x, y, z, w;
			double s;

			var t = m.m00 + m.m11 + m.m22;
			// With a non-negative trace, w is safe to divide by. For example, the identity matrix
			// gives t = 3, r = 2, w = 1 and x = y = z = 0.
			if (t >= 0.0)
			{
				var r = Math.Sqrt(1.0 + t);
				w = 0.5 * r;
				r = 0.5 / r;
				x = (m.m21 - m.m12) * r;
				y = (m.m02 - m.m20) * r;
				z = (m.m10 - m.m01) * r;
			}
			else
			{
				// Otherwise the component for the largest diagonal entry is computed first, which
				// keeps the divisor away from zero.
				s = max3(m.m00, m.m11, m.m22);
				if (s == m.m00)
				{
					var r = Math.Sqrt(m.m00 - (m.m11 + m.m22) + 1.0);
					x = r * 0.5;
					r = 0.5 / r;
					y = (m.m01 + m.m10) * r;
					z = (m.m20 + m.m02) * r;
					w = (m.m21 - m.m12) * r;
				}
				else if (s == m.m11)
				{
					var r = Math.Sqrt(m.m11 - (m.m22 + m.m00) + 1.0);
					y = r * 0.5;
					r = 0.5 / r;
					z = (m.m12 + m.m21) * r;
					x = (m.m01 + m.m10) * r;
					w = (m.m02 - m.m20) * r;
				}
				else
				{
					var r = Math.Sqrt(m.m22 - (m.m00 + m.m11) + 1.0);
					z = r * 0.5;
					r = 0.5 / r;
					x = (m.m20 + m.m02) * r;
					y = (m.m12 + m.m21) * r;
					w = (m.m10 - m.m01) * r;
				}
			}
			return new Rotation3D(x, y, z, w);
		}

		public static void GetCameraVectors(Rotation3D oRot, out Vector3D Forward, out Vector3D Up)
		{
			// Rotates the default view direction (0,0,-1) by q·v·q⁻¹, and the vector part of the
			// result becomes Forward.
			var r1 = MultiplyRotation3D(new Rotation3D(0, 0, -1, 0), oRot.Invert());
			var r2 = MultiplyRotation3D(oRot, r1);
			Forward = new Vector3D(r2.A, r2.B, r2.C);

			// based on http://www.opengl.org/resources/faq/technical/viewing.htm#view0050
			// z at the horizon
			Up = new Vector3D(Forward.X, Forward.Y, 0);
			// The horizontal part of Forward is turned a quarter turn in the XY plane and then
			// crossed with Forward. For example, Forward (1,0,0) gives (0,-1,0), and then Up
			// (0,0,1).
			Up = Up.Normalize();
			Up = new Vector3D(Up.Y, -Up.X, 0);
			Up = Up.Cross(Forward);
			Up = Up.Normalize();
		}

		public static Rotation3D MultiplyRotation3D(Rotation3D r2, Rotation3D r1)
		{
			// This is the Hamilton product r2·r1 with D as the scalar part, so r1 is applied
			// first.
			var product = new Rotation3D(
				r2.D * r1.A + r2.A * r1.D + r2.B * r1.C - r2.C * r1.B,
				r2.D * r1.B + r2.B * r1.D + r2.C * r1.A - r2.A * r1.C,
				r2.D * r1.C + r2.C * r1.D + r2.A * r1.B - r2.B * r1.A,
				r2.D * r1.D - r2.A * r1.A - r2.B * r1.B - r2.C * r1.C);
			product.Normalize();
			return product;
		}

		public static vim.Vector3 toSVector3(Vector3D xyz)
		{
			// Swaps Y and Z and negates two axes, so (1,2,3) becomes (-1,3,-2).
			return new vim.Vector3
			{
				x = -(float)xyz.X,
				y = (float)xyz.Z,
				z = -(float)xyz.Y
			};
		}

		public static vim.Vector3 ToVector3(this UnitVector3D xyz)
		{
			return new vim.Vector3
			{
				x = (float)xyz.X,
				y = (float)xyz.Y,
				z = (float)xyz.Z
			};
		}
	}
}
