namespace settings
{
    public enum NavigationModeEnum
    {
        /// <summary>
        /// None is -1 so that the real modes start at 0.
        /// </summary>
        None = -1,

        Game,
        Revit,
        SketchUp,
        Hybrid,
        Naviswork
    }
}
