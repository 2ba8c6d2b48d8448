// Written from its caller SceneBuilder.setSkyboxColor: the named sky presets (any other value gives the dark sky).
public enum skyBoxColorType
{
    Default,
    AutocadTwinMotion,
}
