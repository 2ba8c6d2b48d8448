/*
 * One point-cloud spacing preset in feet and millimeters with a format string; GetLocalized
 * formats millimeters with their short unit for every unit system but IMPERIAL, which gets feet.
 */
using PellaTia;
using vim;

namespace SharedGui.Helpers
{
    public class LocalizedPointCloud
    {
        public string Title { get; init; }
        public string LocalizationTitle { get; init; }
        public double Feets { get; init; }
        public double Millimeters { get; init; }

        public string GetLocalized(Units units)
        {
            if (units != Units.IMPERIAL)
            {
                return string.Format(LocalizationTitle, Millimeters, Resources.MillimetersShort);
            }

            return string.Format(LocalizationTitle, Feets, Resources.FeetShort);
        }
    }
}
