
/*
 * Value type pairing a vim.Vector3d normal with a double dist.
 */
namespace vim
{
    public struct Plane3d
    {
        public vim.Vector3d normal;
        public double dist { get; set; }
    }
}
