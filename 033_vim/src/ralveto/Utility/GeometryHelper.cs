/*
 * Geometry and unit helpers: a 256-step sine and cosine table, feet-per-unit scale factors, a
 * squared vector length, and two builders that turn vim matrices into Matrix4 values.
 * TransformFromParent composes a child's 3x4 matrix with a parent Matrix4 whose translation is
 * held in _41.._43. Transform copies a 3x4 matrix and writes its scene-offset translation into
 * _14.._34. initSinCos256 must run before sin256 or cos256 is read, because both stay null until
 * then.
 */
using System;

namespace ralveto.Utility
{
    public static class GeometryHelper
    {
        
        public enum MeasurementUnits
	    {
	        Meters = 0,
	        Centimeters = 1,
	        Millimeters = 2,
	        Feet = 3,
	        Inches = 4,
	        Yards = 5,
	        Kilometers = 6,
	        Miles = 7,
	        Micrometers = 8,
	        Mils = 9,
	        Microinches = 10,
	    }
		
		/// <summary>
		///     Sine and Cosine function used in tesselated events.
		/// </summary>
		public static float[] sin256;
		public static float[] cos256;

		/// <summary>
		/// Fills both tables once. The null check on sin256 makes later calls return at once, and
		/// cos256 is only assigned together with it. Index i stands for the angle 2πi/256, so i =
		/// 64 gives π/2, with sin 1 and cos about 0.
		/// </summary>
		public static void initSinCos256()
		{
			if (sin256 != null) return;
			sin256 = new float[256];
			cos256 = new float[256];

			for (var i = 0; i < 256; i++)
			{
				var angle = 2.0 * Math.PI * i / 256.0;
				var cos = Math.Cos(angle);
				var sin = Math.Sin(angle);
				sin256[i] = (float)sin;
				cos256[i] = (float)cos;
			}
		}

		/**
	     * Scale factor of a units into feet (default units)
	     */
		public static double MeasurementUnitScaleFactor(MeasurementUnits units)
		{
			// Returns how many feet one unit is, so multiplying by it converts to feet: Meters
			// gives 1/0.3048 ≈ 3.2808, Inches gives 4/48 = 1/12 and Kilometers about 3280.84. Any
			// value not listed falls through to the Meters factor.
			switch (units)
			{
			    case MeasurementUnits.Centimeters:
				    return CENTIMETER;
			    case MeasurementUnits.Millimeters:
				    return MILLIMETER;
			    case MeasurementUnits.Feet:
				    return 1;
			    case MeasurementUnits.Inches:
				    return IN;
			    case MeasurementUnits.Yards:
				    return 3;
			    case MeasurementUnits.Kilometers:
				    return 1000 * METER;
			    case MeasurementUnits.Miles:
				    return 5280;
			    case MeasurementUnits.Micrometers:
				    return MICROMETER;
			    case MeasurementUnits.Mils:
				    return 0.001 * IN;
			    case MeasurementUnits.Microinches:
				    return 1e-6 * IN;
			    case MeasurementUnits.Meters:
			    default:
				    return METER;
			}
		}

		/// <summary>
		/// The metric constants divide a length in meters by 0.3048, the number of meters in one
		/// foot.
		/// </summary>
		public const double MICROMETER = 1e-6 / 0.3048;
		public const double MILLIMETER = 1e-3 / 0.3048;
		public const double CENTIMETER = 1e-2 / 0.3048;
		public const double METER = 1 / 0.3048;
		public const double IN = 4f / 48f;

		
		/**
     * Returns the squared length of the vector
     */
		public static double SquareLength(double x, double y, double z)
		{
			// Leaves out the square root; for (1, 2, 2) it gives 9 rather than the length 3.
			return x * x + y * y + z * z;
		}

		/// <summary>
		/// https://bimp.stanford.edu/wiki/index.php/Coordinate_System_Transformation_in_Revit
		/// </summary>
		public static Matrix4 TransformFromParent(vim.Object3Def objDef, Matrix4 parentLoc)
		{
			var pM = objDef.matrix;
			// N.B: Child Matrix params inverted
			var preM = new Matrix3x3d
			{
				_11 = pM.m00, _12 = pM.m01, _13 = pM.m02,
				_21 = pM.m10, _22 = pM.m11, _23 = pM.m12,
				_31 = pM.m20, _32 = pM.m21, _33 = pM.m22,
			};
			// The child's translation comes from the fourth column of its 3x4 matrix, while the
			// parent's comes from the fourth row (_41, _42, _43) of the Matrix4.
			var preT = new vim.Vector3d(pM.m03, pM.m13, pM.m23);
			var parM = new Matrix3x3d
			{
				_11 = parentLoc._11, _12 = parentLoc._12, _13 = parentLoc._13,
				_21 = parentLoc._21, _22 = parentLoc._22, _23 = parentLoc._23,
				_31 = parentLoc._31, _32 = parentLoc._32, _33 = parentLoc._33,
			};
			var parT = new vim.Vector3d(parentLoc._41, parentLoc._42, parentLoc._43);

			// The Inverse() calculation disappears because the preM matrix perpendicular)
			var res = new Matrix3x3d
			{
				_11 = parM._11 * preM._11 + parM._12 * preM._21 + parM._13 * preM._31,
				_21 = parM._21 * preM._11 + parM._22 * preM._21 + parM._23 * preM._31,
				_31 = parM._31 * preM._11 + parM._32 * preM._21 + parM._33 * preM._31,

				_12 = parM._11 * preM._12 + parM._12 * preM._22 + parM._13 * preM._32,
				_22 = parM._21 * preM._12 + parM._22 * preM._22 + parM._23 * preM._32,
				_32 = parM._31 * preM._12 + parM._32 * preM._22 + parM._33 * preM._32,

				_13 = parM._11 * preM._13 + parM._12 * preM._23 + parM._13 * preM._33,
				_23 = parM._21 * preM._13 + parM._22 * preM._23 + parM._23 * preM._33,
				_33 = parM._31 * preM._13 + parM._32 * preM._23 + parM._33 * preM._33,
			};
			// The child translation is rotated by the parent's 3x3 block and then shifted by the
			// parent translation.
			var resT = new vim.Vector3d
			{
				x = preT.x * parM._11 + preT.y * parM._12 + preT.z * parM._13 + parT.x,
				y = preT.x * parM._21 + preT.y * parM._22 + preT.z * parM._23 + parT.y,
				z = preT.x * parM._31 + preT.y * parM._32 + preT.z * parM._33 + parT.z,
			};

			return new Matrix4(false)
			{
				_11 = res._11, _12 = res._12, _13 = res._13,
				_21 = res._21, _22 = res._22, _23 = res._23,
				_31 = res._31, _32 = res._32, _33 = res._33,

				_41 = resT.x, _42 = resT.y, _43 = resT.z,
				_14 = 0, _24 = 0, _34 = 0, _44 = 1,
			};
		}

		/// <summary>
		/// Append fractional matrix 3 to translation 3
		/// </summary>
		public static Matrix4 Transform(vim.Matrix4_3 objMatrix, vim.Vector3d sceneCenter)
		{
			// For example, m03 = 2 with sceneCenter.x = 10 gives _14 = 12. The bottom row is set
			// to 0, 0, 0, 1.
			return new Matrix4(false)
			{
				_11 = objMatrix.m00, _12 = objMatrix.m01, _13 = objMatrix.m02,
				_21 = objMatrix.m10, _22 = objMatrix.m11, _23 = objMatrix.m12,
				_31 = objMatrix.m20, _32 = objMatrix.m21, _33 = objMatrix.m22,

				_14 = objMatrix.m03 + sceneCenter.x,
				_24 = objMatrix.m13 + sceneCenter.y,
				_34 = objMatrix.m23 + sceneCenter.z,
				_41 = 0, _42 = 0, _43 = 0, _44 = 1,
			};
		}
	}

}
