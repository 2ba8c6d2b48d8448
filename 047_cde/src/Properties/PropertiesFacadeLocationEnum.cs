// Written from its callers: the PropertiesFacadeLocationEnum values they name.
global using PropertiesFacadeLocationEnum = Properties.PropertiesFacadeLocationEnum;

namespace Properties
{
    public enum PropertiesFacadeLocationEnum
    {
        Main,
        SceneScreenMode,
    }
}
