// Written from its callers: which part of a styled button an element colours; a style config is picked by it (values set in the button assets).
namespace ui7
{
    public enum StyledButtonElementType
    {
    }
}
