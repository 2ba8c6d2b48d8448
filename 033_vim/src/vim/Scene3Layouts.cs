// Written for the build: the fixed-size native records of a scene's storage blocks, read with
// MemoryMappedViewAccessor.Read / Marshal.SizeOf (CadPart, 047's SceneBuilder): Texture3Def,
// Material3Def, Fragment3Def, the topology enum Scene3Fragment3Def.Topology and vim.Vector4
// (fragment tangents). Fields are the ones the readers use, Pack = 4 like the other *3Def records.
using System;
using System.Runtime.InteropServices;

namespace vim
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public override string ToString() => $"({x}, {y}, {z}, {w})";
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Vector2f
    {
        public float x;
        public float y;
    }

    public static class Scene3Fragment3Def
    {
        /// <summary>How a fragment's indices join its vertices.</summary>
        public enum Topology
        {
            Triangles = 0,
            TriangleStrip = 1,
            Lines = 2,
            LineStrip = 3,
            Points = 4,
            LineList = 5,
        }
    }

    /// <summary>One texture of a scene: where its pixels are stored, size and mapping.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Texture3Def
    {
        public Storage3Def storage;
        public int width;
        public int height;
        /// <summary>Mean colour of the texture, used when textures are off.</summary>
        public Color color;
    }

    /// <summary>One material of a scene; texture indices are -1 when the material has none.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Material3Def
    {
        public enum MaterialType
        {
            kMaterialTypeStandard = 0,
            kMaterialTypeMarker = 1,
            kMaterialTypeEraser = 2,
        }

        public enum Cull
        {
            Back = 0,
            Front = 1,
            None = 2,
        }

        /// <summary>Flag bits: 1 specular, 2 alpha test, then the cull mode.</summary>
        public const int FlagShiftCull = 2;
        public const int FlagMaskCull = 3 << FlagShiftCull;

        public int materialType;
        public int flags;
        public Color diffuse;
        public Color specular;
        public float transparency;
        public float glossness;
        public float emission;
        public float alphaTestValue;
        public float bumpAmount;
        public float angle;
        public Vector2f offset;
        public Vector2f scale;
        public int diffuseMap_index;
        public int normalMap_index;

        public Cull CullMode => (Cull)((flags & FlagMaskCull) >> FlagShiftCull);
    }

    /// <summary>One mesh fragment: where its tree and vertex data are stored and what they hold.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Fragment3Def
    {
        [Flags]
        public enum Exist
        {
            Normals = 1,
            Colors = 2,
            Uv1 = 4,
            Uv2 = 8,
            Tangents = 16,
        }

        public Storage3Def storage;
        public int tree_len;
        public int verticesCount;
        public int indicesCount;
        public int material_index;
        public int topology;
        /// <summary>Which vertex streams follow the positions (<see cref="Exist"/> bits).</summary>
        public int exist;
        public uint node_address;

        public bool exist_normals => (exist & (int)Exist.Normals) != 0;
        public bool exist_colors => (exist & (int)Exist.Colors) != 0;
        public bool exist_uv1 => (exist & (int)Exist.Uv1) != 0;
        public bool exist_uv2 => (exist & (int)Exist.Uv2) != 0;
        public bool exist_tangents => (exist & (int)Exist.Tangents) != 0;
    }
}
