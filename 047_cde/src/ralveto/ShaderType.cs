/*
 * Lists shader choices with implicit values counting from zero in declaration order, so inserting
 * or reordering members changes every later member's number.
 */
namespace ralveto
{
    public enum ShaderType
    {
        Default,
        Specular,
        TransparecySpecular,
        BumpedSpecular,
        AlphaTest,
        Skybox,
        SelfIluminated,
        Billboard,
        Billboard16,
        /// <summary>
        /// The clash and point-cloud clash entries come as plain and _select pairs.
        /// </summary>
        ClashOpaque,
        ClashOpaque_select,
        ClashTransparent,
        ClashTransparent_select,
        WriteDepth,
        PointCloud,
        PointCloudClashOpaque,
        PointCloudClashOpaque_select,
        PointCloudClashTransparent,
        PointCloudClashTransparent_select,
        Marker,
        Eraser
    }
}
