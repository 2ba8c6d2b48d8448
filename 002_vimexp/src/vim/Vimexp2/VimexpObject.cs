using System.IO;

namespace vim.Vimexp2 {
    /// <summary>
    /// Kind of a chunk in a scene file. The saver counts chunks per kind and writes one
    /// (type, version) pair per value, so the values run contiguously from HEADER.
    /// </summary>
    public enum VIMEXP_TYPE : ushort {
        HEADER = 0,
        MESH,
        MATERIAL,
        MATERIAL_LINKER,
        TEXTURE,
    }

    /// <summary>
    /// An object the saver writes as one chunk of the scene file.
    /// </summary>
    public interface IVIMEXP_Object {
        VIMEXP_TYPE VIMEXP_object_type { get; }
        bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef);
    }
}
