namespace vimexp
{
    /// <summary>
    /// Kind of a scene component record (Component.type, written as a varint of the value): the
    /// same order as the core's vim.ComponentType (Props, Pos, Light, Materials).
    /// </summary>
    public enum ComponentType
    {
        PROPS = 0,
        POS = 1,
        LIGHT = 2,
        MATERIALS = 3,
    }
}
