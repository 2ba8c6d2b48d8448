namespace Evvirel
{
    /// <summary>
    /// The MicroStation-based products the add-in tells apart by the host's application name
    /// (BentleyToEvvirel.GetMicroStationFamily compares each name with the host's).
    /// </summary>
    public enum MicroStationFamily
    {
        MicroStation,
        OpenBuildingsDesigner,
        OpenRoadsDesigner,
        OpenRailDesigner,
    }

    /// <summary>
    /// Raised by BentleyScene before the first object of a level is stored, so the level's
    /// hierarchy node is created once and only for levels that hold objects.
    /// </summary>
    public delegate void LayerCreatingDel();
}
