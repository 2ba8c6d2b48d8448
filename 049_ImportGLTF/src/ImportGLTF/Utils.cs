/*
 * Turns a glTF node's matrix, or its rotation, scale and translation, into a Transform_d. It then
 * remaps the axes the same way Mesh.GetPoints remaps vertices, from (x, y, z) to (x, -z, y).
 * quatToMatrix builds the rotation basis from a quaternion, dividing by its squared length.
 */
using vim;

using System.Numerics;

namespace ImportGLTF
{
    class Utils
    {
        /// <summary>
        /// A matrix takes precedence over rotation, and scale and translation are applied on top of
        /// either. glTF matrices are column-major, so elements 0-2, 4-6 and 8-10 are the basis
        /// vectors and 12-14 the origin.
        /// </summary>
        public static Transform_d ToVimTransform(jNode jnode)
        {
            Transform_d transform = Transform_d.CreateIdentity();
            if (jnode.matrix != null)
            {
                transform.BasisX = new vim.Vector3d() { x = jnode.matrix[0], y = jnode.matrix[1], z = jnode.matrix[2] };
                transform.BasisY = new vim.Vector3d() { x = jnode.matrix[4], y = jnode.matrix[5], z = jnode.matrix[6] };
                transform.BasisZ = new vim.Vector3d() { x = jnode.matrix[8], y = jnode.matrix[9], z = jnode.matrix[10] };
                transform.Orig = new vim.Vector3d() { x = jnode.matrix[12], y = jnode.matrix[13], z = jnode.matrix[14] };
            }
            else if (jnode.rotation != null)
            {
                transform = quatToMatrix(new vim.Vector4() { x = (float)jnode.rotation[0], y = (float)jnode.rotation[1], z = (float)jnode.rotation[2], w = (float)jnode.rotation[3] });
            }
            if (jnode.scale != null)
            {
                transform.MultTransform(new vim.Vector3((float)jnode.scale[0], (float)jnode.scale[1], (float)jnode.scale[2]));
            }
            if (jnode.translation != null)
            {
                // The translation replaces the origin, even one taken from a matrix.
                transform.Orig = new vim.Vector3d() { x = jnode.translation[0], y = jnode.translation[1], z = jnode.translation[2] };
            }

            // Each axis and the origin go through the same (x, y, z) to (x, -z, y) swap. The old Y
            // and Z bases trade places, with Z negated, so the frame matches the converted
            // vertices; an origin of (1,2,3) becomes (1,-3,2).
            Transform_d newTransform = Transform_d.CreateIdentity();
            newTransform.BasisX = new Vector3d(transform.BasisX.x, -transform.BasisX.z, transform.BasisX.y);
            newTransform.BasisY = new Vector3d(-transform.BasisZ.x, transform.BasisZ.z, -transform.BasisZ.y);
            newTransform.BasisZ = new Vector3d(transform.BasisY.x, -transform.BasisY.z, transform.BasisY.y);
            newTransform.Orig = new Vector3d(transform.Orig.x, -transform.Orig.z, transform.Orig.y);
            return newTransform;
        }

        /// <summary>
        /// Dividing by the squared length lets an unnormalized quaternion still give a rotation.
        /// The identity (0,0,0,1) gives m00 = m11 = m22 = 1 and zero for every off-diagonal term.
        /// </summary>
        private static vim.Transform_d quatToMatrix(vim.Vector4 q) //http://www.opengl.org/wiki/Quaternion
        {
            var Q = System.Numerics.Matrix4x4.CreateFromQuaternion(new System.Numerics.Quaternion(q.x, q.y, q.z, q.w));

            var T = vim.Transform_d.CreateIdentity();
            
            double magnitude = q.w * q.w;
            double xx = q.x * q.x;
            double yy = q.y * q.y;
            double zz = q.z * q.z;
            double o = 1 / (xx + yy + zz + magnitude);
            double m00 = (xx - yy - zz + magnitude) * o;
            double m11 = (-xx + yy - zz + magnitude) * o;
            double m22 = (-xx - yy + zz + magnitude) * o;

            double xy = q.x * q.y;
            double zw = q.z * q.w;
            double s = 2 * (xy + zw) * o;

            double sn = 2 * (xy - zw) * o;
            xy = q.x * q.z;
            zw = q.y * q.w;
            double u = 2 * (xy - zw) * o;

            double h = 2 * (xy + zw) * o;
            xy = q.y * q.z;
            zw = q.x * q.w;
            double d = 2 * (xy + zw) * o;

            double e = 2 * (xy - zw) * o;
            
            T.BasisX = new vim.Vector3d(m00, s, u);
            T.BasisY = new vim.Vector3d(sn, m11, d);
            T.BasisZ = new vim.Vector3d(h, e, m22);
            return T;
        }
    }
}
