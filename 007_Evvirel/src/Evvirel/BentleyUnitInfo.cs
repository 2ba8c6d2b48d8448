/*
 * Pairs the model's storage unit with its UOR-per-storage-unit factor, both read from the model's
 * ModelInfo by Create.
 */
using vim;
using vimexp;

using Bentley.DgnPlatformNET;

namespace Evvirel
{
    public sealed class BentleyUnitInfo : UnitInfo
    {
        /// <summary>
        /// UORs per storage unit; BentleyScene divides point-cloud coordinates by this value.
        /// </summary>
        public double UorPerStorage { get; }

        public BentleyUnitInfo(Units units, double uorPerStorage) : base(units)
        {
            UorPerStorage = uorPerStorage;
        }

        public static BentleyUnitInfo Create(DgnModel model)
        {
            var modelInfo = model.GetModelInfo();
            Units units = GetUnits(modelInfo);
            double uorPerStorage = modelInfo.UorPerStorage;
            return new BentleyUnitInfo(units, uorPerStorage);
        }

        private static Units GetUnits(ModelInfo modelInfo)
        {
            UnitDefinition unit = modelInfo.GetStorageUnit();
            // Four standard-unit values map to mm, in, ft and cm; every other value falls back to
            // metres.
            switch (unit.IsStandardUnit)
            {
                case (StandardUnit)2075: return Units.mm;
                case (StandardUnit)2100: return Units.in_;
                case (StandardUnit)2125: return Units.ft;
                case (StandardUnit)1125: return Units.cm;
                default: return Units.m;
            }
        }
    }
}
