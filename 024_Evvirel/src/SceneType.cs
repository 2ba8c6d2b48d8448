namespace Evvirel
{
    // The source format of a Navisworks model (ClashUtils.GetModelType): decides how ids and
    // selections are taken from its items.
    public enum SceneType
    {
        Unknown,
        REVIT,
        RVT = REVIT,
        AUTOCAD,
        IFC,
        DWF,
        NWC,
        DGN,
        MDL_DGN,
        AVEVA,
        STEP,
        RHINO,
        Inventor,
    }
}
