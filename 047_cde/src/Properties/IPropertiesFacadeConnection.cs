// Written from its callers: the layout and button settings a properties-panel host hands the panel.
global using IPropertiesFacadeConnection = Properties.IPropertiesFacadeConnection;

namespace Properties
{
    public interface IPropertiesFacadeConnection
    {
        int width { get; }
        int offsetTop { get; }
        int offsetBot { get; }
        bool hideLastInteractedButton { get; }
        bool isManagerCustomPropertiesDisabled { get; }
        bool disableFindObjectsButton { get; }
    }
}
