// Written for the build: ralveto.Matrix4, the 4x4 double matrix of the project model (_RC = row R,
// column C). The rotation basis goes in rows 1-3 (SetBasisX/Y/Z); the position sits either in the
// fourth column (_14,_24,_34) or, when row-major, in the fourth row (_41,_42,_43).
using System;
using vim;

namespace ralveto
{
    public class Matrix4
    {
        public double _11, _12, _13, _14;
        public double _21, _22, _23, _24;
        public double _31, _32, _33, _34;
        public double _41, _42, _43, _44;

        /// <summary>True when the rotation part was stored transposed (basis vectors as rows).</summary>
        public bool rotRowMajor { get; set; }

        /// <summary>True when the position was last set in the fourth row (SetPosition's rowMajor).</summary>
        public bool posRowMajor { get; set; }

        public Matrix4() : this(false) { }

        /// <summary>Starts as the identity (callers fill in a translation or basis, e.g. 012's base-point matrices);
        /// the flag says whether the rotation is stored transposed.</summary>
        public Matrix4(bool rotRowMajor)
        {
            _11 = _22 = _33 = _44 = 1;
            this.rotRowMajor = rotRowMajor;
        }

        public Matrix4(Matrix4 other)
        {
            if (other == null) { _11 = _22 = _33 = _44 = 1; return; }
            _11 = other._11; _12 = other._12; _13 = other._13; _14 = other._14;
            _21 = other._21; _22 = other._22; _23 = other._23; _24 = other._24;
            _31 = other._31; _32 = other._32; _33 = other._33; _34 = other._34;
            _41 = other._41; _42 = other._42; _43 = other._43; _44 = other._44;
            rotRowMajor = other.rotRowMajor;
            posRowMajor = other.posRowMajor;
        }

        public static Matrix4 CreateIdentity() => new Matrix4(false);
        public static Matrix4 CreateIdentity(bool rotRowMajor) => new Matrix4(rotRowMajor);

        public double this[int row, int col]
        {
            get
            {
                switch (row * 4 + col)
                {
                    case 0: return _11; case 1: return _12; case 2: return _13; case 3: return _14;
                    case 4: return _21; case 5: return _22; case 6: return _23; case 7: return _24;
                    case 8: return _31; case 9: return _32; case 10: return _33; case 11: return _34;
                    case 12: return _41; case 13: return _42; case 14: return _43; case 15: return _44;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (row * 4 + col)
                {
                    case 0: _11 = value; break; case 1: _12 = value; break; case 2: _13 = value; break; case 3: _14 = value; break;
                    case 4: _21 = value; break; case 5: _22 = value; break; case 6: _23 = value; break; case 7: _24 = value; break;
                    case 8: _31 = value; break; case 9: _32 = value; break; case 10: _33 = value; break; case 11: _34 = value; break;
                    case 12: _41 = value; break; case 13: _42 = value; break; case 14: _43 = value; break; case 15: _44 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public void SetBasisX(double x, double y, double z) { _11 = x; _12 = y; _13 = z; }
        public void SetBasisY(double x, double y, double z) { _21 = x; _22 = y; _23 = z; }
        public void SetBasisZ(double x, double y, double z) { _31 = x; _32 = y; _33 = z; }

        /// <summary>The basis vectors as SetBasisX/Y/Z store them (rows 1-3).</summary>
        public Vector3d BasisX => new Vector3d(_11, _12, _13);
        public Vector3d BasisY => new Vector3d(_21, _22, _23);
        public Vector3d BasisZ => new Vector3d(_31, _32, _33);

        /// <summary>A copy whose basis vectors have length 1 (scale removed); a zero basis vector stays zero.</summary>
        public Matrix4 Normalize()
        {
            var m = new Matrix4(this);
            for (int r = 0; r < 3; r++)
            {
                double len = Math.Sqrt(m[r, 0] * m[r, 0] + m[r, 1] * m[r, 1] + m[r, 2] * m[r, 2]);
                if (len > 0)
                    for (int c = 0; c < 3; c++) m[r, c] /= len;
            }
            return m;
        }

        /// <summary>A copy with the basis and the position scaled by s (uniform change of units).</summary>
        public Matrix4 ScaleAll(double s)
        {
            var m = new Matrix4(this);
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++) m[r, c] *= s;
            m._14 *= s; m._24 *= s; m._34 *= s;
            m._41 *= s; m._42 *= s; m._43 *= s;
            return m;
        }

        public void SetPosition(Vector3d p, bool rowMajor)
        {
            if (rowMajor) { _41 = p.x; _42 = p.y; _43 = p.z; }
            else { _14 = p.x; _24 = p.y; _34 = p.z; }
            posRowMajor = rowMajor;
        }
        public void SetPosition(Vector3d p) => SetPosition(p, false);
        public Vector3d GetPosition(bool rowMajor) => rowMajor ? new Vector3d(_41, _42, _43) : new Vector3d(_14, _24, _34);
        public Vector3d GetPosition() => GetPosition(false);

        public Matrix4 transpose()
        {
            var m = new Matrix4(false);
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[c, r] = this[r, c];
            m.rotRowMajor = rotRowMajor;
            return m;
        }

        /// <summary>General 4x4 inverse (cofactors); a singular matrix gives infinities/NaN.</summary>
        public Matrix4 inverse()
        {
            var a = new double[16];
            for (int i = 0; i < 16; i++) a[i] = this[i / 4, i % 4];
            var inv = new double[16];
            inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
            inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
            inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
            inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
            inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
            inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
            inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
            inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
            inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
            inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
            inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
            inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
            inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
            inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
            inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
            inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
            double det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
            var m = new Matrix4(false) { rotRowMajor = rotRowMajor };
            for (int i = 0; i < 16; i++) m[i / 4, i % 4] = inv[i] / det;
            return m;
        }

        /// <summary>Point as a row vector through the matrix, position in the fourth row (p * M) (024's fragment transforms).</summary>
        public void Mul(ref Vector3d p)
        {
            double x = p.x, y = p.y, z = p.z;
            p = new Vector3d(x * _11 + y * _21 + z * _31 + _41, x * _12 + y * _22 + z * _32 + _42, x * _13 + y * _23 + z * _33 + _43);
        }
        public Vector3d Mul(Vector3d p) { Mul(ref p); return p; }
        /// <summary>Determinant of the 4x4 matrix.</summary>
        public double Determinant
        {
            get
            {
                double Minor(double a, double b, double c, double d, double e, double f, double g, double h, double i) => a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
                return _11 * Minor(_22, _23, _24, _32, _33, _34, _42, _43, _44) - _12 * Minor(_21, _23, _24, _31, _33, _34, _41, _43, _44)
                     + _13 * Minor(_21, _22, _24, _31, _32, _34, _41, _42, _44) - _14 * Minor(_21, _22, _23, _31, _32, _33, _41, _42, _43);
            }
        }
        /// <summary>The basis rows and the fourth-row position as a Transform_d.</summary>
        public Transform_d ToTransformD() => new Transform_d { BasisX = BasisX, BasisY = BasisY, BasisZ = BasisZ, Orig = GetPosition(true) };

        /// <summary>Point through the matrix with the position in the fourth column (M * p).</summary>
        public Vector3d TransformPoint(Vector3d p) => new Vector3d(
            _11 * p.x + _12 * p.y + _13 * p.z + _14,
            _21 * p.x + _22 * p.y + _23 * p.z + _24,
            _31 * p.x + _32 * p.y + _33 * p.z + _34);
        public Vector3d TransformVector(Vector3d v) => new Vector3d(
            _11 * v.x + _12 * v.y + _13 * v.z,
            _21 * v.x + _22 * v.y + _23 * v.z,
            _31 * v.x + _32 * v.y + _33 * v.z);

        /// <summary>Rotation turning unit direction from onto unit direction to (Rodrigues' formula).</summary>
        public static Matrix4 BuildRotation(Vector3d from, Vector3d to)
        {
            var f = new Vector3d(from).Normalise();
            var t = new Vector3d(to).Normalise();
            var axis = Vector3d.Cross(f, t);
            double s = axis.Lengh();
            double c = Vector3d.Dot(f, t);
            var m = CreateIdentity();
            if (s < 1e-12)
            {
                if (c > 0) return m;
                // opposite directions: half turn about any axis perpendicular to from
                var p = Math.Abs(f.x) < 0.9 ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0);
                axis = Vector3d.Cross(f, p).Normalise();
                s = 0; c = -1;
            }
            else axis /= s;
            double k = 1 - c, x = axis.x, y = axis.y, z = axis.z;
            m._11 = x * x * k + c; m._12 = x * y * k - z * s; m._13 = x * z * k + y * s;
            m._21 = y * x * k + z * s; m._22 = y * y * k + c; m._23 = y * z * k - x * s;
            m._31 = z * x * k - y * s; m._32 = z * y * k + x * s; m._33 = z * z * k + c;
            return m;
        }

        /// <summary>Sets the rotation part to a turn of angle radians about axis (Rodrigues' formula, same
        /// layout as the static BuildRotation); the position is left as it is (008's pits).</summary>
        public void BuildRotation(Vector3d axis, double angle)
        {
            var a = new Vector3d(axis).Normalise();
            double s = Math.Sin(angle), c = Math.Cos(angle), k = 1 - c, x = a.x, y = a.y, z = a.z;
            _11 = x * x * k + c; _12 = x * y * k - z * s; _13 = x * z * k + y * s;
            _21 = y * x * k + z * s; _22 = y * y * k + c; _23 = y * z * k - x * s;
            _31 = z * x * k - y * s; _32 = z * y * k + x * s; _33 = z * z * k + c;
        }

        public bool AlmostEqual(Matrix4 other, double eps = 1e-9)
        {
            if (other == null) return false;
            for (int i = 0; i < 16; i++)
                if (Math.Abs(this[i / 4, i % 4] - other[i / 4, i % 4]) > eps) return false;
            return true;
        }

        public static bool AlmostEqual(Matrix4 a, Matrix4 b, double eps) => a is null ? b is null : a.AlmostEqual(b, eps);

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            if (a == null) return b == null ? null : new Matrix4(b);
            if (b == null) return new Matrix4(a);
            var m = new Matrix4(false) { rotRowMajor = a.rotRowMajor };
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[r, k] * b[k, c];
                    m[r, c] = s;
                }
            return m;
        }

        /// <summary>Values compare within 1e-9; two nulls are equal.</summary>
        public static bool operator ==(Matrix4 a, Matrix4 b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            return a.AlmostEqual(b);
        }
        public static bool operator !=(Matrix4 a, Matrix4 b) => !(a == b);
        public override bool Equals(object obj) => obj is Matrix4 m && this == m;
        public override int GetHashCode() => _11.GetHashCode() ^ _22.GetHashCode() ^ _33.GetHashCode() ^ _44.GetHashCode();
    }
}
