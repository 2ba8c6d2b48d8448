/*
 * Decodes point-cloud fragments from a storage blob into vertex and color arrays. LoadFragment
 * seeks past the fragment's tree bytes, works out the byte stride of one point from the scene's
 * attribute list, and checks that the whole block fits. It then reads each point's attributes in
 * list order. Positions are integer offsets, scaled and added to the corner of the fragment's
 * octree cell, then moved through two transforms and scaled per axis. PointCloudTree holds the
 * scene scale and bounding box, and uses TreeNode to decode a packed node address into that cell
 * by halving the root box once per level.
 */
using System.IO;
using System.Runtime.InteropServices;
using amazon.lib;
using ralveto.ProjectExtensions.Fragments;
using ralveto.ProjectExtensions.Fragments.Description;
using ralveto.Utility;
using vim;
using static ralveto.Project;
using vim_pos = vim.PointCloudJS;

namespace ralveto.ProjectExtensions.CadParts.PointCloud
{
    public class CadPartPointCloud : CadPart<PointCloudFragment, FragmentPointCloud3Def>
    {
        /// <summary>
        /// Built once per part from SceneDef and shared by every LoadFragment call for its scale,
        /// bounding box and node decoding.
        /// </summary>
        private readonly PointCloudTree _pointCloudTree;

        public CadPartPointCloud(Cad projectCad, Project.CadPart projectCadPart, FolderStorage3 storage)
            : base(projectCad, projectCadPart, storage)
        {
            _pointCloudTree = new PointCloudTree(SceneDef);
        }

        protected override PointCloudFragment LoadFragment(
            int id
            , FragmentPointCloud3Def fragmentDef
            , CoordinatesSystem coordinatesSystem
            , Matrix4 rotation
            , ModelScale modelScale)
        {
            string blobPath = GetBlobPath(fragmentDef.storage.blob_index);
            using (Stream stream = Storage.OpenEntry(blobPath))
            using (BinaryReader br = new BinaryReader(stream))
            {
                // Skips the node's tree bytes so the reader starts at the first point record.
                stream.Position = fragmentDef.storage.offset + fragmentDef.tree_len;
                PointCloudFragment fragment = new PointCloudFragment(id);
                // Other formats give a fragment with no vertices or colors set.
                if (fragmentDef.storage.format != (byte)FragmentFormat.Vim4_PointCloud)
                    return fragment;

                TreeNode node = _pointCloudTree.GetNode(fragmentDef.node_address);
                // Only the cell's minimum corner is used, because stored positions are integer
                // offsets from it.
                _pointCloudTree.GetNodeAABB(node, out Vector3 min, out Vector3 _);
                Transform_d trf = new Transform_d(coordinatesSystem.Matrix, true, true);
                Transform_d trfHow = new Transform_d(rotation, true, true);
                var pointAttributes = SceneDef.point_cloud_js.pointAttributes;

                int verticesCount = fragmentDef.verticesCount;
                // Bytes per point record, from the scene's attributes: 12 for three Int32
                // coordinates, 4 for packed RGBA and 2 for intensity. Attributes not listed here
                // add nothing. Position plus color gives 16, so 1,000 points need 16,000 bytes
                // left in the stream.
                int bytesPerPoint = 0;
                foreach (var attribute in pointAttributes)
                {
                    switch (attribute)
                    {
                        case vim_pos.PointAttribute.POSITION_CARTESIAN:
                            bytesPerPoint += 12;
                            break;
                        case vim_pos.PointAttribute.COLOR_PACKED:
                            bytesPerPoint += 4;
                            break;
                        case vim_pos.PointAttribute.INTENSITY:
                            bytesPerPoint += 2;
                            break;
                    }
                }
                // Checks that the whole point block fits before the arrays are allocated and read.
                EnsureRemaining(stream, verticesCount, bytesPerPoint);
                double scale = _pointCloudTree.Scale;
                Vector3d[] vertices = new Vector3d[verticesCount];
                Color32[] colors = new Color32[verticesCount];
                var box = SceneDef.scene_box;
                double scaleFactorX = 0.3048 * modelScale.X;
                double scaleFactorY = 0.3048 * modelScale.Y;
                double scaleFactorZ = 0.3048 * modelScale.Z;
                // Each point's attributes are read interleaved, in the same order as
                // pointAttributes, so that order must match the blob layout.
                for (int i = 0; i < verticesCount; i++)
                {
                    foreach (var attribute in pointAttributes)
                    {
                        switch (attribute)
                        {
                            case vim_pos.PointAttribute.POSITION_CARTESIAN:

                                // Offset times the tree scale plus the cell corner, computed in
                                // float. With scale 0.001, raw value 2500 and min.x 10, x is 12.5.
                                float x = br.ReadInt32() * (float)scale + min.x;
                                float y = br.ReadInt32() * (float)scale + min.y;
                                float z = br.ReadInt32() * (float)scale + min.z;

                                var v1 = new Vector3d(x, y, z);
                                // The order matters: first the coordinate-system transform, then
                                // the scene_box offset, then the rotation transform, then per-axis
                                // scaling by 0.3048 times the model scale, e.g. 0.6096 for a model
                                // scale of 2.
                                var v2 = trf.TransformPointInv(v1);
                                v2.x += box[0];
                                v2.y += box[1];
                                v2.z += box[2];

                                var v3 = trfHow.TransformPointInv(v2);
                                v3.x *= scaleFactorX;
                                v3.y *= scaleFactorY;
                                v3.z *= scaleFactorZ;

                                vertices[i] = new Vector3d(v3.x, v3.y, v3.z);

                                break;
                            case vim_pos.PointAttribute.COLOR_PACKED:
                                byte red = br.ReadByte();
                                byte green = br.ReadByte();
                                byte blue = br.ReadByte();
                                byte alpha = br.ReadByte();
                                // If a point has both color and intensity, whichever comes later
                                // in the attribute list sets its color.
                                colors[i] = new Color32(red, green, blue, alpha);
                                break;
                            case vim_pos.PointAttribute.INTENSITY:
                                ushort intensity = br.ReadUInt16();
                                // Integer math maps intensity 0 to 4095 onto grey 0 to 255. For
                                // example, 2048 gives 2048 * 256 / 4096 = 128.
                                byte red_or_green_or_blue = (byte)(intensity * 256 / 4096);
                                colors[i] = new Color32(red_or_green_or_blue, red_or_green_or_blue, red_or_green_or_blue, 255);
                                break;
                            default:
                                // Logged once per point and attribute, and no bytes are consumed
                                // for it.
                                Log.Write($"Unknown fragment {nameof(vim_pos.PointAttribute)}: {attribute}");
                                break;
                        }
                    }
                }

                fragment.Vertices = vertices;
                fragment.Colors = colors;

                return fragment;
            }
        }

        protected override void OnFragmentLoaded(ProgressWrapper progress)
        {
            progress.OnFragment();
        }

        private static void EnsureRemaining(Stream stream, long count, int bytesPerItem)
        {
            // count is a long, so count * bytesPerItem is computed in 64 bits and large counts do
            // not wrap. Negative counts always throw, and a zero stride skips the size test.
            if (count < 0 || (bytesPerItem > 0 && count * bytesPerItem > stream.Length - stream.Position))
                throw new InvalidDataException("Fragment element count exceeds the blob data size.");
        }
    }

    public class PointCloudTree
    {
        public double Scale { get; }

        private readonly int _maxNodeLevels;
        private readonly Vector3 _aabbMin;
        private readonly Vector3 _aabbMax;

        public PointCloudTree(Scene3Def sceneDef)
        {
            var pointCloudJs = sceneDef.point_cloud_js;

            Scale = pointCloudJs.scale;

            // boundingBox holds the root minimum corner in entries 0 to 2 and the maximum corner
            // in entries 3 to 5.
            _aabbMin = new Vector3((float)pointCloudJs.boundingBox[0],
                (float)pointCloudJs.boundingBox[1],
                (float)pointCloudJs.boundingBox[2]);
            _aabbMax = new Vector3((float)pointCloudJs.boundingBox[3],
                (float)pointCloudJs.boundingBox[4],
                (float)pointCloudJs.boundingBox[5]);


            // A scene with a version field uses 8 address levels and one without uses 7. This
            // count fixes where TreeNode finds the level field and the root bit.
            if (pointCloudJs.version != null)
            {
                _maxNodeLevels = 8;
                Log.Write($"{nameof(PointCloudTree)} max node level is {_maxNodeLevels}");
            }
            else
            {
                _maxNodeLevels = 7;
                Log.Write($"Using old scene ({nameof(PointCloudTree)} max node level is {_maxNodeLevels})");
            }
        }

        public TreeNode GetNode(uint nodeAddress)
        {
            return new TreeNode(nodeAddress, _maxNodeLevels);
        }

        /// <summary>
        /// Starts from the root box and halves it once per level, from 0 through the node's level,
        /// choosing the octant from that level's index. With a root box from 0 to 8 on each axis,
        /// level 0 and index 5 give min (4, 0, 4) and max (8, 4, 8).
        /// </summary>
        public void GetNodeAABB(TreeNode node, out Vector3 min, out Vector3 max)
        {
            min = _aabbMin;
            max = _aabbMax;

            // A root address returns the whole scene box without reading any index bits.
            if (node.IsRoot())
                return;

            int nodeLevel = node.GetLevel();
            for (int level = 0; level <= nodeLevel; level++)
            {
                int index = node.GetIndexAtLevel(level);
                Vector3 aabbMin = min;
                Vector3 aabbMax = max;
                // The size is taken from the box before this level's split, so each pass halves
                // the previous result.
                Vector3 aabbSize = aabbMax - aabbMin;
                TreeNode.GetChildAABB(ref aabbMin, ref aabbMax, ref aabbSize, index, out min, out max);
            }
        }
    }

    public class TreeNode
    {
        /// <summary>
        /// Address layout: 3 bits of octant index per level starting at bit 0, then a 3-bit level
        /// field at bit 3 * maxNodeLevel, then the root flag just above it.
        /// </summary>
        private const int NodeAddressBits = 3;
        private const int NodeLevelsBits = 3;
        private const int NodeLevelMask = (1 << NodeLevelsBits) - 1;

        private readonly uint _nodeAddress;
        private readonly int _maxNodeLevel;
        private readonly int _rootNodeBit;

        public TreeNode(uint nodeAddress, int maxNodeLevel)
        {
            _nodeAddress = nodeAddress;
            _maxNodeLevel = maxNodeLevel;
            // With 8 levels the root flag is bit 27 and the level field is bits 24 to 26. With 7
            // levels they are bit 24 and bits 21 to 23.
            _rootNodeBit = NodeAddressBits * maxNodeLevel + NodeLevelsBits;
        }

        public bool IsRoot()
        {
            // << binds tighter than &, so this tests the single root bit in the address.
            return ((uint)1 << _rootNodeBit & _nodeAddress) > 0;
        }


        public int GetLevel()
        {
            // The level field is masked to 3 bits, so levels range from 0 to 7.
            return NodeLevelMask & (int)(_nodeAddress >> (NodeAddressBits * _maxNodeLevel));
        }

        public int GetIndexAtLevel(int level)
        {
            // * binds tighter than >>, so level n reads bits 3n to 3n + 2.
            return NodeLevelMask & (int)(_nodeAddress >> level * NodeLevelsBits);
        }

        /// <summary>
        /// The ref parameters are only read, and the caller supplies aabbSize already computed.
        /// </summary>
        public static void GetChildAABB(ref Vector3 aabbMin, ref Vector3 aabbMax, ref Vector3 aabbSize,
            int index, out Vector3 min, out Vector3 max)
        {
            min = aabbMin;
            max = aabbMax;
            // Bit 1 picks the z half, bit 2 the y half and bit 4 the x half. A set bit keeps the
            // upper half and a clear bit the lower half.
            if ((index & 1) > 0)
            {
                min.z += aabbSize.z / 2;
            }
            else
            {
                max.z -= aabbSize.z / 2;
            }

            if ((index & 2) > 0)
            {
                min.y += aabbSize.y / 2;
            }
            else
            {
                max.y -= aabbSize.y / 2;
            }

            if ((index & 4) > 0)
            {
                min.x += aabbSize.x / 2;
            }
            else
            {
                max.x -= aabbSize.x / 2;
            }
        }
    }
}
