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
        Naviswork,

        // The names the navigation mode screen (ViewerData.GUI_5.NavigationMode) uses for the same modes.
        HYBRID = Hybrid,
        GAME = Game,
        REVIT = Revit,
        Navisworks = Naviswork
    }
}
