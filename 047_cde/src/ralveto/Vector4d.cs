// Written from its callers (Extension.ToVector4d, Matrix4x4d columns): a double-precision 4-vector.
namespace ralveto
{
    public struct Vector4d
    {
        public double x, y, z, w;

        public Vector4d(double x, double y, double z, double w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }
    }
}
