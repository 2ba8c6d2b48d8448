// Written from its callers: a row of the preset editor's property list.
global using IProp = Properties.IProp;

namespace Properties
{
    public interface IProp : ui6.IDrawableCustomHeight
    {
    }
}
