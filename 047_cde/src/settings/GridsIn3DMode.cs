/*
 * Seven grid display modes in 3D; AboveBelow is 0 and so the default.
 */
namespace settings
{
    public enum GridsIn3DMode
    {
        AboveBelow,
        Above,
        Below,
        Fixed,
        ByCameraAndPoint,
        Levels,
        LogicalPict,
    }
}
