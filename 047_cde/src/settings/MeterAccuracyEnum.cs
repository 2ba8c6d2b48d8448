/*
 * Meter accuracy steps with explicit values 0 to 6; METER_1 is 0 and each later name adds one more
 * zero.
 */
namespace settings
{
    public enum MeterAccuracyEnum
    {
        METER_1        = 0,
        METER_01       = 1,
        METER_001      = 2,
        METER_0001     = 3,
        METER_00001    = 4,
        METER_000001   = 5,
        METER_0000001  = 6
    }
}
