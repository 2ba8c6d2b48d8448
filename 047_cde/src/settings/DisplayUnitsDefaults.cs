using vim;

namespace settings
{
    /// <summary>
    /// Default inner measurement units how we store values in all dataservices and then we need convert it
    /// to some other units which user preffer
    /// </summary>
    public class DisplayUnitsDefaults
    {
        /// <summary>
        /// Stored values are converted from these units for display, so changing them changes how
        /// existing data reads.
        /// </summary>
        public const UnitsEnum defaultLinear = UnitsEnum.Feet_And_Inches;
        public const AngularUnitsEnum defaultAngular = AngularUnitsEnum.Degrees;
        public const MeterAccuracyEnum defaultMeterAccuracy = MeterAccuracyEnum.METER_0001;
        public const FeetAccuracyEnum defaultFeetAccuracy = FeetAccuracyEnum.FEET_INCH_32;
        /// <summary>
        /// Separate from the default metric accuracy, for millimeter display.
        /// </summary>
        public const MeterAccuracyEnum millimeterAccuracy = MeterAccuracyEnum.METER_1;
    }
}
