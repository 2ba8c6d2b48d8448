/*
 * Mirrors glTF JSON records as plain classes and builds the GNode tree used for export. Each GNode
 * constructor classifies its node, picks a display name, converts its transform and mesh, and
 * recursively builds child GNodes from the current scene part's node list. UpdateChildrens later
 * links children from the parser's gnodes map and flags the adopted ones as removed.
 */
using System.Collections.Generic;

namespace ImportGLTF
{
    public class jNode
    {
        public string name;
        public int? mesh;
        public int? camera;
        public int[] children;
        public double[] matrix;
        public double[] rotation;
        public double[] translation;
        public double[] scale;
    }

    public class jScene
    {
        public string name;
        public int[] nodes;
    }

    public class jTexture
    {
        public int index;
    }
    public class jTexSource
    {
        public int source;
    }

    public class jAttributes
    {
        public int NORMAL;
        public int POSITION;
        public int TEXCOORD_0;
        public int TANGENT;
    }

    public class jPrimitive
    {
        public jAttributes attributes;
        public int? indices;
        public int mode;
        public int? material;
    }

    public class jMesh
    {
        public jPrimitive[] primitives;
        public string name;
    }

    public class jBuffer
    {
        public int byteLength;
        public string uri;
    }

    /// <summary>
    /// Byte offsets and lengths into the buffer named by buffer; CreateTexture reads embedded GLB
    /// images through these.
    /// </summary>
    public class JBufferView
    {
        public int buffer;
        public uint byteOffset;
        public uint byteLength;
        public uint byteStride;
        public BufferTarget target;
    }

    public class jAccessor
    {
        public int bufferView;
        public uint byteOffset;
        public uint count;
        public ComponentType componentType;
        public double[] max;
        public double[] min;
        public string type;
    }

    public class jPbrMetallicRoughness
    {
        public double[] baseColorFactor;
        public double metallicFactor;
        public jTexture baseColorTexture;
        public jTexture metallicRoughnessTexture;
    }

    public class KHR_materials_volume
    {
        public double[] attenuationColor;
        public double attenuationDistance;
        public double thicknessFactor;
    }

    /// <summary>
    /// Material treats an alphaCutoff of 0 as unset and uses 0.5 instead.
    /// </summary>
    public class jMaterial
    {
        public jPbrMetallicRoughness pbrMetallicRoughness;
        public jTexture normalTexture;
        public jTexture occlusionTexture;
        public jTexture emissiveTexture;
        public KHR_materials_volume khr_mat_volume;
        public string alphaMode;
        public double alphaCutoff;
        public double[] emissiveFactor;
        public string name;
    }

    /// <summary>
    /// Either uri, which is a file path or a base64 data URI, or bufferView for GLB locates the
    /// image; mimeType picks the extension.
    /// </summary>
    public class jImage
    {
        public string uri;
        public string mimeType;
        public int bufferView;
    }

    public class GNode
    {
        public string name;
        public Mesh mesh;
        public List<GNode> children = new List<GNode>();
        public GnodeType gtype = GnodeType.Other;
        public vim.Transform_d transform;
        /// <summary>
        /// Raw child node indices, kept for UpdateChildrens.
        /// </summary>
        private int[] chld;
        /// <summary>
        /// Set when another node adopts this one in UpdateChildrens; a removed node skips its own
        /// relinking.
        /// </summary>
        public bool isRemoved;
        public int index;

        public GNode(jNode node, int idx, double maxFarSceneDistSq)
        {
            index = idx;
            if (node != null)
            {
                // The order of checks is mesh, then camera, then any non-empty transform
                // component; a node with none of these is Other.
                gtype = (node.mesh is not null) ? GnodeType.Mesh :
                    (node.camera is not null) ? GnodeType.Camera :
                    (node.scale?.Length > 0) ? GnodeType.Transform :
                    (node.matrix?.Length > 0) ? GnodeType.Transform :
                    (node.rotation?.Length > 0) ? GnodeType.Transform :
                    (node.translation?.Length > 0) ? GnodeType.Transform : GnodeType.Other;
            }
            else gtype = GnodeType.Other;

            jMesh jmesh = (node.mesh is not null) ? Parser.CurrentScenePart.meshes[(int)node.mesh] : null;

            // The node name wins, then the mesh name, then the type name, so an unnamed camera
            // without a mesh becomes "Camera".
            if (string.IsNullOrEmpty(node.name))
            {
                if (jmesh is null || string.IsNullOrEmpty(jmesh.name)) name = gtype.ToString();
                else name = jmesh.name;
            }
            else name = node.name;

            vim.Transform_d transform = Utils.ToVimTransform(node);
            chld = node.children;
            isRemoved = false;
            this.transform = transform;

            mesh = jmesh is null ? null : new Mesh(jmesh, Parser.CurrentScenePart.materials, maxFarSceneDistSq);

            if (node.children is not null)
            {
                foreach (int item in node.children)
                {
                    // The recursion builds the whole subtree, and each child stores its position
                    // in jnodes as its index.
                    GNode gnode = new(Parser.CurrentScenePart.jnodes[item], item, maxFarSceneDistSq);
                    children.Add(gnode);
                }
            }
        }

        /// <summary>
        /// Looks up each raw child index in Parser.CurrentScenePart.gnodes and skips ones that are
        /// missing. Deeper levels are linked first; then the child is flagged isRemoved and
        /// appended to children.
        /// </summary>
        public void UpdateChildrens(Dictionary<int, GNode> gnodes)
        {
            if (children is null || isRemoved) return;

            foreach (int index in chld)
            {
                GNode item;
                bool finded = Parser.CurrentScenePart.gnodes.TryGetValue(index, out item);
                if (!finded) continue;

                if (item.children is not null)
                {
                    item.UpdateChildrens(gnodes);
                }

                Parser.CurrentScenePart.gnodes[index].isRemoved = true;
                children.Add(item);
            }
        }
    }
}
