/*
 * Tests a ray against one point-cloud fragment. It maps the fragment's blob file and packs the
 * ray, the per-point size and the storage location into an IntersectFragmentArgs block. A pointer
 * to that block goes to the native SceneBuilder_IntersectPointCloudFragment. On a non-negative
 * result, the values the native side writes back into f0..f2 are copied into data.vert0. The file
 * map is released before returning, and -1 is returned when the file cannot be mapped.
 */
using System;

using vim;

using Debug = amazon.lib.Log;
using ralveto.ProjectExtensions.CadParts;

public sealed partial class SceneBuilder
{
    private partial class FragmentPointCloud : Fragment
    {
        public unsafe override float Intersect(CadPart cadPart, ref IntersectData data)
        {
            string fileName = cadPart.getEntryFullFileName(def.storage.blob_index);
            var fm = SceneBuilder.THIS.fileMapManager.Use(fileName);
            if (fm != null)
            {
                var args = new IntersectFragmentArgs();
                args.mem = fm.basePtr;
                args.offset = (long)fm.baseOffset + def.storage.offset;
                args.tree_len = def.tree_len;
                args.verticesCount = def.verticesCount;

                var attributesdef = (cadPart as CadPartPointCloud).sceneDef.point_cloud_js.pointAttributes;

                // Per-point size is summed over the attribute list: position counts 3*4 = 12,
                // packed color 4 and classification 2, so position plus color gives 16. Any other
                // attribute throws.
                var indicesCount = 0;
                foreach (var ad in attributesdef)
                {
                    switch (ad)
                    {
                        case vim.PointCloudJS.PointAttribute.POSITION_CARTESIAN:
                            indicesCount += 3 * 4;
                            break;
                        case vim.PointCloudJS.PointAttribute.COLOR_PACKED:
                            indicesCount += 4;
                            break;
                        case vim.PointCloudJS.PointAttribute.CLASSIFICATION:
                            indicesCount += 2;
                            break;
                        default:
                            throw new Exception($"Unknown fragment PointAttribute {ad}");
                    }
                }

                args.indicesCount = indicesCount;

                args.format = def.storage.format;
                args.lenght = (int)def.storage.lenght;
                // f0..f5 carry the ray source and target, and f6..f7 the normal's x and y; after
                // the call f0..f2 are read back as the result point.
                args.f0 = data.raySource.x;
                args.f1 = data.raySource.y;
                args.f2 = data.raySource.z;
                args.f3 = data.rayTarget.x;
                args.f4 = data.rayTarget.y;
                args.f5 = data.rayTarget.z;
                args.f6 = data.normal.x;
                args.f7 = data.normal.y;

                float ret = SceneBuilder.SceneBuilder_IntersectPointCloudFragment(
                    new IntPtr(&args)
                    );
                if (ret >= 0.0f)
                {
                    data.vert0.Set(args.f0, args.f1, args.f2);
                }

                fm.UnUse();

                return ret;
            }

            return -1.0f;
        }

    }

}
