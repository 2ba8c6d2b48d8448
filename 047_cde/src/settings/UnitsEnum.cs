namespace settings
{
    public enum UnitsEnum
    {
        /// <summary>
        /// None is -1; the real units start at 0.
        /// </summary>
        None = -1,

        Feet_And_Inches,
        Meters,
        Millimeters,
        Decimal_Feet
    }
}
