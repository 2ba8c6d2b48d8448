/*
 * glTF accessor component type codes for unsigned byte, unsigned short, unsigned int and float
 * data.
 */
namespace ImportGLTF
{
    public enum ComponentType : int
    {
        UNSIGNED_BYTE = 5121,
        UNSIGNED_SHORT = 5123,
        UNSIGNED_INT = 5125,
        FLOAT = 5126,
    }
}
