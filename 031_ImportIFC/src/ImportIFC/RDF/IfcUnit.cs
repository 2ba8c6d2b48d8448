// Written from its callers (IfcUnitInfo.GetUnits, Scene.Units): the units of an IFC project, read through the
// IFC engine from the project's IfcUnitAssignment. Keyed by unit type ("LENGTHUNIT", "AREAUNIT", ...);
// SI units give their prefix ("MILLI") and name ("METRE", "SQUARE METRE": underscores read as spaces),
// conversion-based units their name ("FOOT", "SQUARE FOOT").
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using IfcEngine;

namespace ImportIFC.RDF
{
    public class IfcUnit
    {
        public string Type { get; private set; }
        public string Prefix { get; private set; }
        public string Name { get; private set; }

        public static IReadOnlyDictionary<string, IfcUnit> LoadUnits(IntPtr model, IntPtr ifcProject)
        {
            var units = new Dictionary<string, IfcUnit>();
            if (ifcProject == IntPtr.Zero)
                return units;

            Engine.sdaiGetAttrBN(ifcProject, Encoding.Unicode.GetBytes("UnitsInContext"), Engine.sdaiINSTANCE, out IntPtr assignment);
            Engine.sdaiGetAttrBN(assignment, Encoding.Unicode.GetBytes("Units"), Engine.sdaiAGGR, out IntPtr list);
            var count = Engine.sdaiGetMemberCount(list);
            for (long i = 0; i < count; i++)
            {
                Engine.engiGetAggrElement(list, i, Engine.sdaiINSTANCE, out IntPtr unit);
                var type = Read(unit, "UnitType");
                // The first unit of a type wins, as the assignment lists one unit a type.
                if (string.IsNullOrEmpty(type) || units.ContainsKey(type))
                    continue;
                units[type] = new IfcUnit
                {
                    Type = type,
                    Prefix = Read(unit, "Prefix"),
                    Name = Read(unit, "Name")?.Replace('_', ' ').ToUpperInvariant(),
                };
            }
            return units;
        }

        static string Read(IntPtr instance, string attribute)
        {
            Engine.sdaiGetAttrBN(instance, Encoding.Unicode.GetBytes(attribute), Engine.sdaiUNICODE, out IntPtr value);
            return Marshal.PtrToStringUni(value);
        }
    }
}
