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
        Navisworks = Naviswork,
        Sketchup = SketchUp,
        Evvirel = Hybrid,
        NavisworksWalk = Naviswork,
        FIRST_PERSON = Game,
        // The camera's and the navigation manager's names for the Revit-style and hybrid modes.
        Revitizer = Revit,
        Zoompan = Revit,
        HybridUV = Hybrid,
        Target = Hybrid,

        // A rotation setting the cursor controller asks about; no mode of the list above.
        SinglePointRotationStrong = 5
    }
}
