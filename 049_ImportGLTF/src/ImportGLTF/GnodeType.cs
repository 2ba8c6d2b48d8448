/*
 * Node kinds (mesh, camera, transform or other), numbered from zero.
 */
namespace ImportGLTF
{
    public enum GnodeType : int
    {
        Mesh,
        Camera,
        Transform,
        Other
    }
}
