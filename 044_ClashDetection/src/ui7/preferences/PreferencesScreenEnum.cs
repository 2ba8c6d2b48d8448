// Written from its callers: the PreferencesScreenEnum values they name.
public enum PreferencesScreenEnum
{
    Background,
    Cache,
    Camera,
    Common3D,
    DisplayUnits,
    General,
    Graphics,
    Igloo,
    Navigation,
    Switchback,
}
