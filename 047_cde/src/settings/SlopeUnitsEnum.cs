/*
 * None is -1, so OneToRatio is 0 and the default; Percentage is 4.
 */
namespace settings
{
    public enum SlopeUnitsEnum
    {
        None = -1,

        OneToRatio,
        RatioTo10,
        Rise1000,
        Degrees,
        Percentage,
    }
}
