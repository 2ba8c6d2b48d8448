namespace settings
{
    public enum AngularUnitsEnum
    {
        /// <summary>
        /// None is -1, so the real units start at 0.
        /// </summary>
        None = -1,

        Radians,
        Degrees
    }
}
