using FbxWrapper;
using vim;
using vimexp;

namespace ImportFBX
{
    class Utils
    {
        /// <summary>
        /// Gets node transform
        /// </summary>
        /// <param name="node"></param>
        /// <param name="isGeometryTransform">It is useful to get it for getting geometry transform - more understandable way to use this method</param>
        /// <returns></returns>
        public static Transform_d  GetTransform(SceneNode node, bool isGeometryTransform = false)
        {
            // Copies rows 0 to 2 as basis vectors and row 3 as origin, so rows are axes and
            // translation is in the bottom row.
            Matrix4 transform;
            
            if(isGeometryTransform)
                transform = node.GeometryTransform3D;
            else
                transform = node.Transform3D;
            
            return new Transform_d()
            {
                BasisX = new Vector3d { x = transform.m00, y = transform.m01, z = transform.m02 },
                BasisY = new Vector3d { x = transform.m10, y = transform.m11, z = transform.m12 },
                BasisZ = new Vector3d { x = transform.m20, y = transform.m21, z = transform.m22 },
                Orig = new Vector3d { x = transform.m30, y = transform.m31, z = transform.m32 },
            };
        }

        /// <summary>
        /// Gets node transform
        /// </summary>
        /// <param name="node"></param>
        /// <param name="isGeometryTransform">It is useful to get it for getting geometry transform - more understandable way to use this method</param>
        /// <returns></returns>
        public static ralveto.Matrix4  GetMatrix(SceneNode node, bool isGeometryTransform = false)
        {
            Matrix4 transform;
            
            if(isGeometryTransform)
                transform = node.GeometryTransform3D;
            else
                transform = node.Transform3D;


            // Copies the same values into row-major _11.._43; the projective column is left to the
            // constructor.
            return new ralveto.Matrix4(false) {
                _11 = transform.m00,
                _12 = transform.m01,
                _13 = transform.m02,
                _21 = transform.m10,
                _22 = transform.m11,
                _23 = transform.m12,
                _31 = transform.m20,
                _32 = transform.m21,
                _33 = transform.m22,
                _41 = transform.m30,
                _42 = transform.m31,
                _43 = transform.m32
            };
        }

        internal static Transform_d GetTransform(SceneNode node, Vector3d offset, bool isGeometryTransform = false)
        {
            var trasl = Transform_d.CreateTranslation(offset.x, offset.y, offset.z);
            var mat = GetTransform(node, isGeometryTransform);
            // With an identity or missing node transform, the offset translation is returned
            // alone.
            if (mat == null || mat.IsIdentity)
                return trasl;
            // The offset translation is applied before the node transform.
            return Transform_d.RelToAbs(trasl, mat);
        }
    }
}
