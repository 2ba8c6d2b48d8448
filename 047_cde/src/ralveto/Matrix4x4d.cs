// Written from its callers (Extension.ToMatrix4x4d, SceneBuilder's clash narrow phase): a double-precision 4x4
// matrix in Unity's column-vector convention (columns 0..2 are the basis, column 3 the position).
using vim;

namespace ralveto
{
    public struct Matrix4x4d
    {
        public double m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4x4d identity => new Matrix4x4d { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        public double this[int row, int col]
        {
            get
            {
                switch (row * 4 + col)
                {
                    case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03;
                    case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13;
                    case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23;
                    case 12: return m30; case 13: return m31; case 14: return m32; default: return m33;
                }
            }
            set
            {
                switch (row * 4 + col)
                {
                    case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
                    case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
                    case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
                    case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; default: m33 = value; break;
                }
            }
        }

        public Vector4d GetColumn(int i) => new Vector4d(this[0, i], this[1, i], this[2, i], this[3, i]);

        public void SetColumn(int i, ref Vector4d v)
        {
            this[0, i] = v.x; this[1, i] = v.y; this[2, i] = v.z; this[3, i] = v.w;
        }

        public void SetBasisX(double x, double y, double z) { m00 = x; m10 = y; m20 = z; }
        public void SetBasisY(double x, double y, double z) { m01 = x; m11 = y; m21 = z; }
        public void SetBasisZ(double x, double y, double z) { m02 = x; m12 = y; m22 = z; }

        public Vector3d Position => new Vector3d(m03, m13, m23);

        /// <summary>Length of each basis column.</summary>
        public Vector3d Scale => new Vector3d(
            System.Math.Sqrt(m00 * m00 + m10 * m10 + m20 * m20),
            System.Math.Sqrt(m01 * m01 + m11 * m11 + m21 * m21),
            System.Math.Sqrt(m02 * m02 + m12 * m12 + m22 * m22));

        public Matrix4x4d transpose
        {
            get
            {
                var r = new Matrix4x4d();
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++)
                        r[i, j] = this[j, i];
                return r;
            }
        }

        /// <summary>Scales the three basis columns; position and bottom row stay.</summary>
        public Matrix4x4d MakeRotationScaled(ref Vector3d scale)
        {
            var r = this;
            r.m00 *= scale.x; r.m10 *= scale.x; r.m20 *= scale.x;
            r.m01 *= scale.y; r.m11 *= scale.y; r.m21 *= scale.y;
            r.m02 *= scale.z; r.m12 *= scale.z; r.m22 *= scale.z;
            return r;
        }

        public static Matrix4x4d FromTransform(ref Transform_d t)
        {
            var r = identity;
            r.SetBasisX(t.BasisX.x, t.BasisX.y, t.BasisX.z);
            r.SetBasisY(t.BasisY.x, t.BasisY.y, t.BasisY.z);
            r.SetBasisZ(t.BasisZ.x, t.BasisZ.y, t.BasisZ.z);
            r.m03 = t.Orig.x; r.m13 = t.Orig.y; r.m23 = t.Orig.z;
            return r;
        }

        public Transform_d ToTransform()
        {
            var t = new Transform_d();
            t.BasisX = new Vector3d(m00, m10, m20);
            t.BasisY = new Vector3d(m01, m11, m21);
            t.BasisZ = new Vector3d(m02, m12, m22);
            t.Orig = new Vector3d(m03, m13, m23);
            return t;
        }

        public static Matrix4x4d operator *(Matrix4x4d a, Matrix4x4d b)
        {
            var r = new Matrix4x4d();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }
    }
}
