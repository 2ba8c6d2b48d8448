/*
 * Static extension helpers that convert vectors, colors, matrices and transforms between the vim,
 * ralveto and Unity math types, and add Unity-side utilities. The utilities cover
 * matrix-to-quaternion extraction, mirror detection, tolerance-based matrix comparison,
 * per-submesh tangent generation, packed RGBA integers and enum tags stored in material names. The
 * methods are independent and pure except for a few. `CalculateTangents` writes back to the mesh,
 * `setMaterialType` renames the material, `MakeAbs` edits its argument, and the `ref` overloads of
 * `toUnity` fill their output argument. The array converters reuse the `ref` overloads element by
 * element, and both quaternion extractors share the same trace-based branching.
 */
using System;
using UnityEngine;

public static class Extension {
    public static float Abs(this float value) => Mathf.Abs(value);
    public static int Abs(this int value) => Mathf.Abs(value);

    /// <summary>
    /// Extracts a rotation from the upper-left 3x3 block and ignores translation and the bottom
    /// row. It branches on the trace so that the square root is taken of the largest quantity. For
    /// example, the identity gives t=3, mt=2, w=1, then mt=0.25, so the result is (0,0,0,1).
    /// </summary>
    public static Quaternion ToQuaternion(this Matrix4x4 m) {
        float t;
        float x, y, z, w;
        float mt;

        t = m.m00 + m.m11 + m.m22;
        if (t >= 0) {
            mt = Mathf.Sqrt(t + 1);
            w = mt * 0.5f;
            mt = 0.5f / mt;
            x = (m.m21 - m.m12) * mt;
            y = (m.m02 - m.m20) * mt;
            z = (m.m10 - m.m01) * mt;
        } else {
            // A negative trace means the rotation is beyond 90 degrees, so the branch is chosen by
            // the largest diagonal element. For example, a 180 degree turn about X has diagonal
            // (1,-1,-1), so the m00 branch gives mt=sqrt(1+2+1)=2 and x=1, yielding (1,0,0,0). If
            // diagonal values tie, the comparisons pick m00 before m11 before m22.
            var maxV = max3(m.m00, m.m11, m.m22);
            if (maxV == m.m00) {
                mt = Mathf.Sqrt(m.m00 - (m.m11 + m.m22) + 1);
                x = mt * 0.5f;
                mt = 0.5f / mt;
                y = (m.m01 + m.m10) * mt;
                z = (m.m20 + m.m02) * mt;
                w = (m.m21 - m.m12) * mt;
            } else if (maxV == m.m11) {
                mt = Mathf.Sqrt(m.m11 - (m.m22 + m.m00) + 1);
                y = mt * 0.5f;
                mt = 0.5f / mt;
                z = (m.m12 + m.m21) * mt;
                x = (m.m01 + m.m10) * mt;
                w = (m.m02 - m.m20) * mt;
            } else {
                mt = Mathf.Sqrt(m.m22 - (m.m00 + m.m11) + 1);
                z = mt * 0.5f;
                mt = 0.5f / mt;
                x = (m.m20 + m.m02) * mt;
                y = (m.m12 + m.m21) * mt;
                w = (m.m10 - m.m01) * mt;
            }
        }

        var q = new Quaternion(x, y, z, w);
        return q;
    }

    /// <summary>
    /// The triple product (X × Y)·Z is the determinant of the basis, so a negative value means the
    /// matrix mirrors space. For example, scale (-1,1,1) gives X×Y=(0,0,-1), a dot product with Z
    /// of -1, and therefore true.
    /// </summary>
    public static bool HasWrongWinding(this Matrix4x4 mat) {

        var x = mat.GetColumn(0);
        var y = mat.GetColumn(1);
        var z = mat.GetColumn(2);

        var a = Vector3.Cross(x, y);
        var b = Vector3.Dot(a, z);
        return (b < 0);
    }

    /// <summary>
    /// Returns the largest of three values using strict comparisons. On a tie between a and b it
    /// goes on to compare b with c, so the tied value is still returned.
    /// </summary>
    public static float max3(float a, float b, float c) {
        if (a > b) {
            if (a > c) {
                return a;
            } else {
                return c;
            }
        } else {
            if (b > c) {
                return b;
            } else {
                return c;
            }
        }
    }

    public static Vector2 toUnity(this vim.Vector2 v) { return new Vector2(v.x, v.y); }

    // assign version (to avoid allocations)
    public static Vector2 toUnity(this vim.Vector2 v, ref Vector2 r) { r.Set(v.x, v.y); return r; }

    public static Vector3 toUnity(this vim.Vector3 v) { return new Vector3(v.x, v.y, v.z); }

    public static Vector3 toUnity(this vim.Vector3 v, ref Vector3 r) { r.Set(v.x, v.y, v.z); return r; }

    /// <summary>
    /// Maps xyz to rgb and always sets alpha to 1, because a Vector3 carries no alpha.
    /// </summary>
    public static Color toUnity(this vim.Vector3 v, ref Color r) { r.a = 1; r.r = v.x; r.g = v.y; r.b = v.z; return r; }

    public static Vector4 toUnity(this vim.Vector4 v) { return new Vector4(v.x, v.y, v.z, v.w); }

    public static Vector4 toUnity(this vim.Vector4 v, ref Vector4 r) { r.Set(v.x, v.y, v.z, v.w); return r; }

    public static Color toUnity(this vim.Color c) { return new Color(c.r, c.g, c.b, c.a); }

    public static Color toUnity(this vim.Color v, ref Color r) { r.a = v.a; r.r = v.r; r.g = v.g; r.b = v.b; return r; }

    /// <summary>
    /// Allocates an output of the same length and fills each slot in place through the ref
    /// overload. An empty input yields an empty array, and a null input throws when Length is read.
    /// </summary>
    public static Vector2[] toUnity(this vim.Vector2[] vector) {
        var r = new Vector2[vector.Length];
        for (int i = 0; i < vector.Length; i++) {
            vector[i].toUnity(ref r[i]);
        }
        return r;
    }

    public static Vector3[] toUnity(this vim.Vector3[] vector) {
        var r = new Vector3[vector.Length];
        for (int i = 0; i < vector.Length; i++) {
            vector[i].toUnity(ref r[i]);
        }
        return r;
    }

    /// <summary>
    /// Named separately from toUnity because this overload returns Color rather than Vector3 for
    /// the same vim.Vector3[] input. Every entry gets alpha 1.
    /// </summary>
    public static Color[] toUnityColor(this vim.Vector3[] vector) {
        var r = new Color[vector.Length];
        for (int i = 0; i < vector.Length; i++) {
            vector[i].toUnity(ref r[i]);
        }
        return r;
    }

    public static Vector4[] toUnity(this vim.Vector4[] vector) {
        var r = new Vector4[vector.Length];
        for (int i = 0; i < vector.Length; i++) {
            vector[i].toUnity(ref r[i]);
        }
        return r;
    }
    public static Color[] toUnity(this vim.Color[] vector) {
        var r = new Color[vector.Length];
        for (int i = 0; i < vector.Length; i++) {
            vector[i].toUnity(ref r[i]);
        }
        return r;
    }
    internal static ralveto.Vector4d ToVector4d(in Vector4 v) { return new ralveto.Vector4d(v.x, v.y, v.z, v.w); }
    /// <summary>
    /// Places BasisX, BasisY and BasisZ as columns 0 to 2 and Orig as column 3, which is Unity's
    /// column-vector layout. Doubles are narrowed to float, so large origins lose precision.
    /// </summary>
    public static Matrix4x4 toUnity2(this vim.Transform_d t) {
        var r = new Matrix4x4();

        // assign the basis
        r.m00 = (float)t.BasisX.x; r.m01 = (float)t.BasisY.x; r.m02 = (float)t.BasisZ.x;
        r.m10 = (float)t.BasisX.y; r.m11 = (float)t.BasisY.y; r.m12 = (float)t.BasisZ.y;
        r.m20 = (float)t.BasisX.z; r.m21 = (float)t.BasisY.z; r.m22 = (float)t.BasisZ.z;

        // assign the 4th column
        r.m03 = (float)t.Orig.x; 
        r.m13 = (float)t.Orig.y; 
        r.m23 = (float)t.Orig.z;
        r.m30 = 0;
        r.m31 = 0;
        r.m32 = 0;
        r.m33 = 1;

        return r;
    }

    /// <summary>
    /// Starts from identity, but all four columns, including the bottom row, are then overwritten
    /// from the source, so no identity value survives.
    /// </summary>
    public static ralveto.Matrix4x4d ToMatrix4x4d(this Matrix4x4 objMatrix) {
        var rObjMatrix = ralveto.Matrix4x4d.identity;
        var column = ToVector4d(objMatrix.GetColumn(0));
        rObjMatrix.SetColumn(0, ref column);
        column = ToVector4d(objMatrix.GetColumn(1));
        rObjMatrix.SetColumn(1, ref column);
        column = ToVector4d(objMatrix.GetColumn(2));
        rObjMatrix.SetColumn(2, ref column);
        column = ToVector4d(objMatrix.GetColumn(3));
        rObjMatrix.SetColumn(3, ref column);
        return rObjMatrix;
    }
    /// <summary>
    /// Reads columns 0 to 2 as the basis and column 3 as the origin, mirroring
    /// toUnity2(Transform_d). The bottom row is not stored.
    /// </summary>
    public static vim.Transform_d toTransform_d(this Matrix4x4 m) {
        var r = new vim.Transform_d();

        // assign the basis
        r.BasisX = new(m.m00, m.m10, m.m20);
        r.BasisY = new(m.m01, m.m11, m.m21);
        r.BasisZ = new(m.m02, m.m12, m.m22);
        r.Orig   = new(m.m03, m.m13, m.m23);

        return r;
    }

    public static Vector2 toUnity2(this vim.Vector2 v) { return new Vector2(v.x, v.y); }

    public static Vector3 toUnity2(this vim.Vector3 v) { return new Vector3(v.x, v.y, v.z); }
    public static Vector3 toUnity2(this vim.Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public static Vector4 toUnity2(this vim.Vector3d v, float f4) { return new Vector4((float)v.x, (float)v.y, (float)v.z, f4); }

    public static Vector4 toUnity2(this vim.Vector4 v) { return new Vector4(v.x, v.y, v.z, v.w); }

    public static Color toUnity2(this vim.Color c) { return new Color(c.r, c.g, c.b, c.a); }

    /// <summary>
    /// Uses the same trace-branching extraction as ToQuaternion, applied to a vim.Matrix3x3 and
    /// using Math.Max in place of max3.
    /// </summary>
    public static Quaternion toUnity2(this vim.Matrix3x3 value) {
        Quaternion q;
        q = new Quaternion();
        var trace = value.m00 + value.m11 + value.m22;

        if (trace >= 0.0f) {
            var s = Mathf.Sqrt(trace + 1.0f);
            q.w = s * 0.5f;
            s = 0.5f / s;
            q.x = (value.m21 - value.m12) * s;
            q.y = (value.m02 - value.m20) * s;
            q.z = (value.m10 - value.m01) * s;
        } else {
            var m00 = Math.Max(Math.Max(value.m00, value.m11), value.m22);
            if (m00 == value.m00) {
                var s = Mathf.Sqrt(value.m00 - (value.m11 + value.m22) + 1f);
                q.x = s * 0.5f;
                s = 0.5f / s;
                q.y = (value.m01 + value.m10) * s;
                q.z = (value.m20 + value.m02) * s;
                q.w = (value.m21 - value.m12) * s;
            } else if (m00 == value.m11) {
                var s = Mathf.Sqrt(value.m11 - (value.m22 + value.m00) + 1f);
                q.y = s * 0.5f;
                s = 0.5f / s;
                q.z = (value.m12 + value.m21) * s;
                q.x = (value.m01 + value.m10) * s;
                q.w = (value.m02 - value.m20) * s;
            } else {
                var s = Mathf.Sqrt(value.m22 - (value.m00 + value.m11) + 1f);
                q.z = s * 0.5f;
                s = 0.5f / s;
                q.x = (value.m20 + value.m02) * s;
                q.y = (value.m12 + value.m21) * s;
                q.w = (value.m10 - value.m01) * s;
            }
        }

        return q;
    }

    /// <summary>
    /// Computes R·S and then writes pos into column 3, giving T·R·S, so scale acts along the local
    /// axes before rotation. The product's translation column is zero because neither factor
    /// translates, so overwriting it loses nothing.
    /// </summary>
    public static Matrix4x4 toUnity2(this vim.Matrix3x3 m, vim.Vector3 pos, vim.Vector3 scale) {
        Matrix4x4 mat1x1 = new Matrix4x4() {
            m00 = m.m00, m01 = m.m01, m02 = m.m02, m03 = 0,
            m10 = m.m10, m11 = m.m11, m12 = m.m12, m13 = 0,
            m20 = m.m20, m21 = m.m21, m22 = m.m22, m23 = 0,
            m30 = 0, m31 = 0, m32 = 0, m33 = 1
        };
        Matrix4x4 matScale = new Matrix4x4() {
            m00 = scale.x, m01 = 0, m02 = 0, m03 = 0,
            m10 = 0, m11 = scale.y, m12 = 0, m13 = 0,
            m20 = 0, m21 = 0, m22 = scale.z, m23 = 0,
            m30 = 0, m31 = 0, m32 = 0, m33 = 1
        };

        mat1x1 = mat1x1 * matScale;
        mat1x1.m03 = pos.x; mat1x1.m13 = pos.y; mat1x1.m23 = pos.z;
        return mat1x1;
    }

    /// <summary>
    /// Returns S⁻¹·Rᵀ·T⁻¹, the inverse of toUnity2(m, pos, scale), provided the transpose of m is
    /// its inverse. For example, with identity rotation, scale 2 and pos (1,0,0), the point (3,0,0)
    /// maps to (3-1)/2 = (1,0,0). A zero scale component produces an infinite entry.
    /// </summary>
    public static Matrix4x4 toInverseUnity2(this vim.Matrix3x3 m, vim.Vector3 pos, vim.Vector3 scale) {

        Matrix4x4 m3Transp = new Matrix4x4() {
            m00 = m.m00, m01 = m.m10, m02 = m.m20, m03 = 0,
            m10 = m.m01, m11 = m.m11, m12 = m.m21, m13 = 0,
            m20 = m.m02, m21 = m.m12, m22 = m.m22, m23 = 0,
            m30 = 0, m31 = 0, m32 = 0, m33 = 1
        };

        Matrix4x4 matScaleInv = new Matrix4x4() {
            m00 = 1f / scale.x, m01 = 0, m02 = 0, m03 = 0,
            m10 = 0, m11 = 1f / scale.y, m12 = 0, m13 = 0,
            m20 = 0, m21 = 0, m22 = 1f / scale.z, m23 = 0,
            m30 = 0, m31 = 0, m32 = 0, m33 = 1
        };

        Matrix4x4 matPosInv1 = new Matrix4x4() {
            m00 = 1f, m01 = 0, m02 = 0, m03 = -pos.x,
            m10 = 0, m11 = 1f, m12 = 0, m13 = -pos.y,
            m20 = 0, m21 = 0, m22 = 1f, m23 = -pos.z,
            m30 = 0, m31 = 0, m32 = 0, m33 = 1
        };

        return matScaleInv * m3Transp * matPosInv1;

    }

    static object dbgAlmostEqualLocker = new object();

    /// <summary>
    /// Compares in three stages: translation, lossy scale, then the three basis columns, and
    /// returns false at the first stage that differs.
    /// </summary>
    public static bool AlmostEqual(this Matrix4x4 a, in Matrix4x4 b) {

        var maxPos1 = a.GetPosition().MaxAbs();
        var maxPos2 = b.GetPosition().MaxAbs();
        var max_pos = Math.Max(maxPos1, maxPos2);

        // The position tolerance is 1e-4 absolute below 1000 and 1e-6 relative above it. For
        // example, a largest coordinate of 5000 allows a difference of 0.005 per axis.
        var precision = max_pos < 1000 ? 1e-4f : 1e-6f * max_pos;

        if (Math.Abs((a.GetPosition() - b.GetPosition()).x) > precision ||
            Math.Abs((a.GetPosition() - b.GetPosition()).y) > precision ||
            Math.Abs((a.GetPosition() - b.GetPosition()).z) > precision
        ) {
            return false;
        }

        var diffScale = a.lossyScale - b.lossyScale;
        if (Math.Abs(diffScale.x) > 1e-5f || Math.Abs(diffScale.y) > 1e-5f || Math.Abs(diffScale.z) > 1e-5f) {
            return false;
        }

        var mulEps = 1e-5f;
        // The column tolerance grows with a's largest scale, so larger basis vectors get
        // proportionally more slack. For example, a largest scale of 100 allows a column
        // difference of 0.001.
        var mulEpsScaled = mulEps * a.lossyScale.MaxAbs();

        if ((a.GetColumn(0) - b.GetColumn(0)).magnitude < mulEpsScaled &&
            (a.GetColumn(1) - b.GetColumn(1)).magnitude < mulEpsScaled &&
            (a.GetColumn(2) - b.GetColumn(2)).magnitude < mulEpsScaled) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds a ralveto.Matrix4 from a Unity matrix. In the rowMajor case the Unity columns are
    /// passed to SetBasisX/Y/Z, otherwise the Unity rows are passed. The position always comes from
    /// column 3, with posRowMajor forwarded to SetPosition.
    /// </summary>
    public static ralveto.Matrix4 dbgCreateMatrix4(this in Matrix4x4 objMatrix, bool rowMajor, bool posRowMajor = true) {
        var rev = new ralveto.Matrix4(rowMajor);

        if (rowMajor) {
            var col = objMatrix.GetColumn(0);
            rev.SetBasisX(col.x, col.y, col.z);
            col = objMatrix.GetColumn(1);
            rev.SetBasisY(col.x, col.y, col.z);
            col = objMatrix.GetColumn(2);
            rev.SetBasisZ(col.x, col.y, col.z);
            col = objMatrix.GetColumn(3);
            rev.SetPosition(new vim.Vector3d(col.x, col.y, col.z), posRowMajor);
        } else {
            var row = objMatrix.GetRow(0);
            rev.SetBasisX(row.x, row.y, row.z);
            row = objMatrix.GetRow(1);
            rev.SetBasisY(row.x, row.y, row.z);
            row = objMatrix.GetRow(2);
            rev.SetBasisZ(row.x, row.y, row.z);
            var pos = objMatrix.GetColumn(3);
            rev.SetPosition(new vim.Vector3d(pos.x, pos.y, pos.z), posRowMajor);
        }


        return rev;
    }

    /// <summary>
    /// Rebuilds a Matrix4 from the Unity matrix using rev's own layout flags and compares it with
    /// rev. It logs an error and returns false on mismatch.
    /// </summary>
    public static bool dbgCheckMats(this Matrix4x4 unity, ralveto.Matrix4 rev) {

        var posMag = unity.GetPosition().magnitude;

        // Same scheme as AlmostEqual, with a tighter relative term. For example, a position
        // magnitude of 2000 gives a tolerance of 2e-4.
        var precision = posMag < 1000 ? 1e-4f : 1e-7f * posMag;

        // check & compare here
        if (!ralveto.Matrix4.AlmostEqual(unity.dbgCreateMatrix4(rev.rotRowMajor, rev.posRowMajor), rev, precision)) {
            Debug.LogError($"CreateMatrix4(unity) != rev");
            return false;
        }

        return true;
    }

    /// <summary>
    /// The layout flag chooses the mapping. Row-major data is transposed into Unity columns, with
    /// _41.._43 becoming the translation. Otherwise the elements are copied one to one, and m33 is
    /// forced to 1 in both cases.
    /// </summary>
    public static Matrix4x4 toUnity2(this ralveto.Matrix4 m) {
        Matrix4x4 r;
        if (m.rotRowMajor) {
            r = Matrix4x4.identity;
            // SetColumn with a Vector3 converts it to a Vector4 with w=0, so the bottom row stays
            // (0,0,0), and the last column supplies the 1.
            r.SetColumn(0, new Vector3((float)m._11, (float)m._12, (float)m._13));
            r.SetColumn(1, new Vector3((float)m._21, (float)m._22, (float)m._23));
            r.SetColumn(2, new Vector3((float)m._31, (float)m._32, (float)m._33));
            r.SetColumn(3, new Vector4((float)m._41, (float)m._42, (float)m._43, 1));
        } else {
            r = new Matrix4x4() {
                m00 = (float)m._11,
                m01 = (float)m._12,
                m02 = (float)m._13,
                m03 = (float)m._14,
                m10 = (float)m._21,
                m11 = (float)m._22,
                m12 = (float)m._23,
                m13 = (float)m._24,
                m20 = (float)m._31,
                m21 = (float)m._32,
                m22 = (float)m._33,
                m23 = (float)m._34,
                m30 = (float)m._41,
                m31 = (float)m._42,
                m32 = (float)m._43,
                m33 = (float)1,
            };
        }
        return r;
    }

    /// <summary>
    /// Copies the rotation one to one but moves _41.._43 into the translation column and _14.._34
    /// into the bottom row.
    /// </summary>
    public static Matrix4x4 toUnity2Pos2(this ralveto.Matrix4 m) {
        var result = new Matrix4x4() {
            m00 = (float)m._11,
            m01 = (float)m._12,
            m02 = (float)m._13,
            m03 = (float)m._41,
            m10 = (float)m._21,
            m11 = (float)m._22,
            m12 = (float)m._23,
            m13 = (float)m._42,
            m20 = (float)m._31,
            m21 = (float)m._32,
            m22 = (float)m._33,
            m23 = (float)m._43,
            m30 = (float)m._14,
            m31 = (float)m._24,
            m32 = (float)m._34,
            m33 = (float)1,
        };
        return result;
    }
    /// <summary>
    /// Returns the transpose of toUnity2's result, so the two layouts swap.
    /// </summary>
    public static Matrix4x4 toUnity2Tr(this ralveto.Matrix4 m) { return m.toUnity2().transpose; }
    /// <summary>
    /// Each scale is the length of a row. For example, a first row of (0,3,4) gives an xScale of 5.
    /// </summary>
    public static vim.Vector3d GetScale(this ralveto.Matrix4 m) {
        // row major
        var xScale = Math.Sqrt(m._11 * m._11 + m._12 * m._12 + m._13 * m._13);
        var yScale = Math.Sqrt(m._21 * m._21 + m._22 * m._22 + m._23 * m._23);
        var zScale = Math.Sqrt(m._31 * m._31 + m._32 * m._32 + m._33 * m._33);
        return new vim.Vector3d(xScale, yScale, zScale);
    }

    /// <summary>
    /// max and min work component-wise. The ref parameter is only read and is never changed.
    /// </summary>
    public static Vector3 max(this Vector3 v, ref Vector3 other) {
        var result = v;
        if (result.x < other.x) { result.x = other.x; }
        if (result.y < other.y) { result.y = other.y; }
        if (result.z < other.z) { result.z = other.z; }
        return result;
    }
    public static Vector3 min(this Vector3 v, ref Vector3 other) {
        var result = v;
        if (result.x > other.x) { result.x = other.x; }
        if (result.y > other.y) { result.y = other.y; }
        if (result.z > other.z) { result.z = other.z; }
        return result;
    }
    public static Vector3 mul(this Vector3 v, ref Vector3 other) {
        return new Vector3() {
            x = v.x * other.x,
            y = v.y * other.y,
            z = v.z * other.z,
        };
    }
    /// <summary>
    /// Divides component-wise. A zero component in other yields infinity or NaN under IEEE float
    /// rules.
    /// </summary>
    public static Vector3 div(this Vector3 v, ref Vector3 other) {
        return new Vector3() {
            x = v.x / other.x,
            y = v.y / other.y,
            z = v.z / other.z,
        };
    }
    /// <summary>
    /// Returns 0, 1 or 2 for the largest signed component. Ties resolve to the lower index: for
    /// (1,1,0) the x&lt;y test fails, x&lt;z fails, and the result is 0.
    /// </summary>
    public static int maxAxis(this Vector3 v) {
        if (v.x < v.y) {
            if (v.y < v.z) {
                return 2;
            } else {
                return 1;
            }
        } else {
            if (v.x < v.z) { return 2; } else { return 0; }
        }
    }

    public static float MaxAbs(this in Vector3 vector3) {
        var x = Math.Abs(vector3.x);
        var y = Math.Abs(vector3.y);
        var z = Math.Abs(vector3.z);
        return Math.Max(x, Math.Max(y, z));
    }
    public static void MakeAbs(this ref Vector3 v) {
        v.x = Math.Abs(v.x);
        v.y = Math.Abs(v.y);
        v.z = Math.Abs(v.z);
    }

    /// <summary>
    /// Computes per-vertex tangents for one submesh from its triangles, positions, UVs and normals,
    /// then assigns them to mesh.tangents.
    /// </summary>
    public static void CalculateTangents(this Mesh mesh, int subMeshId) {
        // An out-of-range submesh logs a warning and leaves the mesh unchanged. A mesh without
        // normals returns silently, because the tangent is orthogonalised against the normal.
        if (mesh.subMeshCount <= subMeshId) {
            Debug.LogWarningFormat("Invalid sub mesh id({0}) for tangent calculation", subMeshId);
            return;
        }
        if (mesh.normals == null || mesh.normals.Length == 0) {
            return;
        }
        var timeTest = new System.Diagnostics.Stopwatch();
        timeTest.Start();
        var indices = mesh.GetTriangles(subMeshId);
        // Existing tangents are cloned so that vertices outside this submesh keep their values.
        // Without existing tangents, the array starts as zero vectors.
        var tangents = mesh.tangents != null && mesh.tangents.Length > 0 ? (Vector4[])mesh.tangents.Clone()
            : new Vector4[mesh.vertexCount];
        for (long i = 0; i < indices.Length; i += 3) {
            var i1 = indices[i];
            var i2 = indices[i + 1];
            var i3 = indices[i + 2];

            var e1 = mesh.vertices[i2] - mesh.vertices[i1];
            var e2 = mesh.vertices[i3] - mesh.vertices[i1];
            var deltaUV1 = mesh.uv[i2] - mesh.uv[i1];
            var deltaUV2 = mesh.uv[i3] - mesh.uv[i1];
            // Solves e1 = T·du1 + B·dv1 and e2 = T·du2 + B·dv2 for the tangent T and bitangent B.
            // The divisor is the determinant of the 2x2 UV matrix, and f to f4 are its entries
            // divided by that determinant.
            var delta = (deltaUV1.x * deltaUV2.y - deltaUV2.x * deltaUV1.y);
            float f = deltaUV1.x / delta;
            float f2 = deltaUV2.x / delta;
            float f3 = deltaUV1.y / delta;
            float f4 = deltaUV2.y / delta;

            var tangents1 = new Vector3(f4 * e1.x - f3 * e2.x, f4 * e1.y - f3 * e2.y, f4 * e1.z - f3 * e2.z);
            var tangents2 = new Vector3(f * e2.x - f2 * e1.x
                , f * e2.y - f2 * e1.y
                , f * e2.z - f2 * e1.z);


            // The handedness is -1 when N×T points against B, meaning the UVs are mirrored. It is
            // stored in w for shaders to rebuild the bitangent.
            var sign = Vector3.Dot(Vector3.Cross(mesh.normals[i1], tangents1), tangents2) < 0.0f ? -1.0f : 1.0f;
            var t = CalculateTangent(mesh.normals[i1], tangents1, sign);
            // All three corners get the same tangent, taken from the first corner's normal. A
            // vertex shared by several triangles keeps the value from the last triangle processed.
            tangents[i1] = t;
            tangents[i2] = t;
            tangents[i3] = t;
        }

        mesh.tangents = tangents;
        // The third logged value is the index count of the submesh.
        Debug.LogFormat("Calculate tangents for {0:0.000000} s, subMesh: {1}, vertex count: {2}",
            timeTest.Elapsed.TotalSeconds, subMeshId, indices.Length);
    }
    /// <summary>
    /// Packs the channels as 0xRRGGBBAA. A red value of 128 or more sets the sign bit, so
    /// (255,128,0,255) becomes 0xFF8000FF, which is the negative int -8388353.
    /// </summary>
    public static int ToHex(this Color32 color) {
        return (color.r << 24) | (color.g << 16) | (color.b << 8) | color.a;
    }

    /// <summary>
    /// Reverses ToHex. Masking each shifted byte with 0xff discards the sign extension of negative
    /// inputs.
    /// </summary>
    public static Color32 ToColor32(this int hexRgba) {
        return new Color32((byte)((hexRgba >> 24) & 0xff), (byte)((hexRgba >> 16) & 0xff),
            (byte)((hexRgba >> 8) & 0xff), (byte)(hexRgba & 0xff));
    }

    /// <summary>
    /// Unpacks the same byte order as ToColor32 but scales each channel to the range 0 to 1. For
    /// example, 0x80 becomes 128/255, about 0.502.
    /// </summary>
    public static Color ToColor(this int hexRgba) {
        return new Color((((hexRgba >> 24) & 0xff) / 255f), (((hexRgba >> 16) & 0xff) / 255f),
            (((hexRgba >> 8) & 0xff) / 255f), ((hexRgba & 0xff) / 255f));
    }

    /// <summary>
    /// Performs a Gram-Schmidt step that removes the normal's component from t and normalises the
    /// rest. If t is parallel to n, the result is a zero vector, because Vector3.normalized returns
    /// zero for tiny lengths.
    /// </summary>
    static Vector4 CalculateTangent(Vector3 n, Vector3 t, float w) {

        var tprime = (t - Vector3.Dot(n, t) * n).normalized;

        return new Vector4(tprime.x, tprime.y, tprime.z, w);
    }

    /// <summary>
    /// Bounds are inclusive on every axis. A box whose min exceeds its max on any axis contains no
    /// point.
    /// </summary>
    public static bool PointInBox(in Vector3 p, in Vector3 aabbMin, in Vector3 aabbMax) {
        if (aabbMin.x <= p.x &&
            p.x <= aabbMax.x &&
            aabbMin.y <= p.y &&
            p.y <= aabbMax.y &&
            aabbMin.z <= p.z &&
            p.z <= aabbMax.z)
            return true;

        return false;
    }
        /// <summary>
        /// Captures the word characters of the first "{MaterialType=...}" tag in a material name.
        /// </summary>
        static System.Text.RegularExpressions.Regex materialTypeExpression = new System.Text.RegularExpressions.Regex(@"{MaterialType=(?<MaterialType>\w+)}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Appends the tag after the existing name. For example, "Wall" with type Glass becomes
        /// "Wall {MaterialType=Glass}". Calling it again adds a second tag, and getMaterialType
        /// reads only the first.
        /// </summary>
        public static void setMaterialType<T>(this Material value, T type) where T:struct {
            value.name = string.Format("{1} {{MaterialType={0}}}", type, value.name);
        }

        /// <summary>
        /// Returns default(T) when there is no tag. Enum.Parse ignores case, and an unrecognised
        /// value is logged and also yields default(T).
        /// </summary>
        public static T getMaterialType<T>(this Material value) where T:struct {
            var result = default(T);
            var matchName = materialTypeExpression.Match(value.name);
            var group = matchName.Groups["MaterialType"];
            if (group.Success) {
                try {
                    result = (T)System.Enum.Parse(typeof(T), group.Value, true);
                } catch {
                    Debug.LogFormat("material type parsing error for : {0}", group.Value);
                    result = default(T);
                }

            }
            return result;
        }
}
