/*
 * GLB header and chunk type tags, plus GLTF and GLB values that the parser uses as file-type
 * markers.
 */
namespace ImportGLTF
{
    public enum ChunkType : uint
    {
        MAGIC = 0x46546C67, //glTF
        JSON = 0x4E4F534A,  //JSON
        BIN = 0x004E4942,  //BIN
        GLTF = 0,
        GLB = 1,
    }
}
