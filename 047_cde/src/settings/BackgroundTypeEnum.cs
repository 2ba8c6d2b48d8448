/*
 * Default names the same value as HorizonTime, 0; HorizonNight is 1 and SolidColor 2.
 */
namespace settings
{
    public enum BackgroundTypeEnum
    {
        Default = HorizonTime,
        HorizonTime = 0,
        HorizonNight,
        SolidColor,
    }
}
