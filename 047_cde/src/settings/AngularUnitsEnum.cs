namespace settings
{
    public enum AngularUnitsEnum
    {
        /// <summary>
        /// None is -1, so the real units start at 0.
        /// </summary>
        None = -1,

        Radians,
        Degrees,

        // The names the transform and measurement screens use for the same units.
        Radian = Radians, radian = Radians,
        Degree = Degrees, degree = Degrees, Deg = Degrees
    }
}
