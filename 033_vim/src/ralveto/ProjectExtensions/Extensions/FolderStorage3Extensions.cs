/*
 * Tells whether a folder storage holds a point cloud: a point-cloud record with a nonzero content
 * hash.
 */
using vim;

namespace ralveto.ProjectExtensions.Extensions
{
    public static class FolderStorage3Extensions
    {
        public static bool IsPointCloud(this FolderStorage3 storage)
        {
            return storage.scene3Def.point_cloud_js != null && storage.scene3Def.point_cloud_js.content_hash != 0;
        }
    }
}
