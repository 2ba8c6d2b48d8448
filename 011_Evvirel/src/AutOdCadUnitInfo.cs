/*
 * Maps the drawing's length units to vim unit values and passes the result to the base UnitInfo
 * constructor. GetUnits uses millimeters for Advance Steel. For other products it reads INSUNITS
 * from the active document's database. When that value is undefined in Civil 3D, GetAECUnis reads
 * the linear unit from the AEC drawing setup instead. An undefined or unmapped unit, or a failed
 * AEC read, yields feet.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.ApplicationServices;
using amazon.lib;

namespace Evvirel
{
    internal sealed class AutodCadUnitInfo : vimexp.UnitInfo
    {
        public static vim.Units GetUnits()
        {
            UnitsValue unitsValue;
            // Advance Steel never reads the database, so it always reports millimeters whatever
            // INSUNITS holds.
            if (Export.CadFamily == CadFamily.AdvanceSteel)
                unitsValue = UnitsValue.Millimeters;
            else
                unitsValue = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.Insunits;
            // Only Civil 3D gets the AEC lookup here. Other products carry Undefined into the
            // switch, where it maps to feet.
            if (unitsValue == UnitsValue.Undefined)
            {
                Log.Write("UnitsValue is Undefined");
                if (Export.CadFamily == CadFamily.Civil3D)
                    return GetAECUnis();
            }
            switch (unitsValue)
            {
                case UnitsValue.Undefined:
                    return vim.Units.FEET;
                case UnitsValue.Inches:
                    return vim.Units.INCH;
                case UnitsValue.Feet:
                    return vim.Units.FEET;
                case UnitsValue.Yards:
                    return vim.Units.YARD;
                case UnitsValue.Miles:
                    return vim.Units.MILE;
                case UnitsValue.Millimeters:
                    return vim.Units.MILLIMETER;
                case UnitsValue.Centimeters:
                    return vim.Units.CENTIMETER;
                case UnitsValue.Meters:
                    return vim.Units.METER;
                case UnitsValue.Kilometers:
                    return vim.Units.KILOMETER;
                case UnitsValue.MicroInches:
                    return vim.Units.MICROINCH;
                case UnitsValue.Mils:
                    return vim.Units.MIL;
                case UnitsValue.Microns:
                    return vim.Units.MICROMETER;
                // Any UnitsValue not listed above, such as decimeters, falls back to feet.
                default:
                    return vim.Units.FEET;
            }
        }

        /// <summary>
        /// Units are resolved once, when the object is built, from whichever document is active
        /// then.
        /// </summary>
        public AutodCadUnitInfo() : base(GetUnits())
        {
            
        }

        /// <summary>
        /// Reads the drawing setup object inside its own transaction, only for reading, and maps
        /// its linear unit the same way GetUnits maps INSUNITS. Unlisted AEC units map to feet.
        /// </summary>
        private static vim.Units GetAECUnis()
        {
            try
            {
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var id = DrawingSetupVariables.GetInstance(db, false);
                    var imperial = (DrawingSetupVariables) tr.GetObject(id, OpenMode.ForRead);
                    Log.Write("AEC units is: {0}", imperial.LinearUnit);
                    switch (imperial.LinearUnit)
                    {
                        case Autodesk.Aec.BuiltInUnit.Inches:
                            return vim.Units.INCH;
                        case Autodesk.Aec.BuiltInUnit.Feet:
                            return vim.Units.FEET;
                        case Autodesk.Aec.BuiltInUnit.Yards:
                            return vim.Units.YARD;
                        case Autodesk.Aec.BuiltInUnit.Miles:
                            return vim.Units.MILE;
                        case Autodesk.Aec.BuiltInUnit.Millimeters:
                            return vim.Units.MILLIMETER;
                        case Autodesk.Aec.BuiltInUnit.Centimeters:
                            return vim.Units.CENTIMETER;
                        case Autodesk.Aec.BuiltInUnit.Meters:
                            return vim.Units.METER;
                        case Autodesk.Aec.BuiltInUnit.Kilometers:
                            return vim.Units.KILOMETER;
                        case Autodesk.Aec.BuiltInUnit.Micrometers:
                            return vim.Units.MICROMETER;
                        default:
                            return vim.Units.FEET;
                    }
                }
            }
            catch(Exception ex)
            {
                // The exception is logged, not rethrown, so control reaches the feet fallback
                // below.
                Log.Write(string.Format("Exception occurred in GetAECUnis() : {0}. Using FEET as default value", ex));
            }

            return vim.Units.FEET;
        }
    }
}
