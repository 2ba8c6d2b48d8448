/*
 * Stores a 3x3 double matrix that starts as the identity and can be inverted or used to transform
 * vectors.
 */
namespace ralveto
{
	public class Matrix3x3d
	{
		public double _11, _12, _13;
		public double _21, _22, _23;
		public double _31, _32, _33;

		/// <summary>
		/// Only the diagonal is set to 1, so a new matrix is the identity.
		/// </summary>
		public Matrix3x3d()
		{
			_33 = _22 = _11 = 1;
		}

		public Matrix3x3d Inverse()
		{
			var res = new Matrix3x3d();

			double det = _11 * (_22 * _33 - _32 * _23) -
					 _12 * (_21 * _33 - _23 * _31) +
					 _13 * (_21 * _32 - _22 * _31);

			// A zero determinant makes invdet infinite, so the entries become infinite or NaN
			// rather than an exception being thrown.
			double invdet = 1 / det;

			res._11 = (_22 * _33 - _32 * _23) * invdet;
			res._12 = (_13 * _32 - _12 * _33) * invdet;
			res._13 = (_12 * _23 - _13 * _22) * invdet;
			res._21 = (_23 * _31 - _21 * _33) * invdet;
			res._22 = (_11 * _33 - _13 * _31) * invdet;
			res._23 = (_21 * _13 - _11 * _23) * invdet;
			res._31 = (_21 * _32 - _31 * _22) * invdet;
			res._32 = (_31 * _12 - _11 * _32) * invdet;
			res._33 = (_11 * _22 - _21 * _12) * invdet;

			return res;
		}

		/// <summary>
		/// Multiplies v as a row vector on the left, so x sums the first column (_11, _21, _31).
		/// </summary>
		public vim.Vector3d transformVector(vim.Vector3d v)
		{
			return new vim.Vector3d() { x = _11 * v.x + _21 * v.y + _31 * v.z,
										y = _12 * v.x + _22 * v.y + _32 * v.z,
										z = _13 * v.x + _23 * v.y + _33 * v.z };
		}
	}
}
