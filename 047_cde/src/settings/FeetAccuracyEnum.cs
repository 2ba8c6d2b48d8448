/*
 * Foot accuracy steps with explicit values 0 to 9; FEET_1 is 0 and the inch steps follow as 1 to
 * 9, each name doubling the last one's divisor.
 */
namespace settings
{
    public enum FeetAccuracyEnum
    {
        FEET_1          = 0,
        FEET_INCH_1     = 1,
        FEET_INCH_2     = 2,
        FEET_INCH_4     = 3,
        FEET_INCH_8     = 4,
        FEET_INCH_16    = 5,
        FEET_INCH_32    = 6,
        FEET_INCH_64    = 7,
        FEET_INCH_128   = 8,
        FEET_INCH_256   = 9
    }
}
