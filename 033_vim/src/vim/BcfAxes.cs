// Written for the build: ToBCF / FromBCF, the axis swap between the program's bind axes and the
// BCF (world, z up) axes the BCF export and import spell out in MarkerAPI: BCF (x, y, z) =
// bind (-x, -z, y), and back bind (x, y, z) = BCF (-x, z, -y). Units are left as they are.
namespace vim
{
    public static class BcfAxesExtensions
    {
        public static Vector3 ToBCF(this Vector3 v) => new Vector3(-v.x, -v.z, v.y);

        public static Vector3 FromBCF(this Vector3 v) => new Vector3(-v.x, v.z, -v.y);

        public static Vector3d ToBCF(this Vector3d v) => new Vector3d { x = -v.x, y = -v.z, z = v.y };

        public static Vector3d FromBCF(this Vector3d v) => new Vector3d { x = -v.x, y = v.z, z = -v.y };
    }
}
