namespace GarveNia
{
    /// <summary>Constants for Revit's internal units, which are feet.</summary>
    internal static class SharedRevitHelper
    {
        /// <summary>Millimetres in one foot, Revit's internal length unit.</summary>
        public const double OneFootMillimeters = 304.8;
    }
}
