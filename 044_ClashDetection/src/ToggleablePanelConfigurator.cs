// Written from MapGridRenderer's call: the room the toggleable side panel (GUIMarkers' expected panel width) takes from the screen.
public static class ToggleablePanelConfigurator
{
    public const float PanelWidth = 256f;
    public const float PanelDeltaHeight = 0f;
}
