/*
 * Buffer view target codes as glTF numbers them, with NONE for a view that has no target.
 */
namespace ImportGLTF
{
    public enum BufferTarget : int
    {
        NONE = 0,
        ARRAY_BUFFER = 34962,
        ELEMENT_ARRAY_BUFFER = 34963,
    }
}
