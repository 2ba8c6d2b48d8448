/*
 * Maps a Revit-style category name to a bit mask of the disciplines whose category lists contain
 * it. GetDicsipline checks the name against each of the five string arrays through hasCategory and
 * ORs in the flag of every discipline that lists it. A category shared by several disciplines
 * therefore yields several bits, and a name found in none yields zero.
 */
using System;

namespace Evvirel
{
    static class Disciplines
    {
        /// <summary>
        /// Each member other than NONE is a distinct power of two, so values combine with bitwise
        /// OR without overlapping; all five together give 0x1F, which is 31.
        /// </summary>
        public enum discipline_type
        {
            NONE = 0,
            ARCHITECTURE = 0x1,
            STRUCTURE = 0x2,
            MECHANICAL = 0x4,
            ELECTRICAL = 0x8,
            PIPES = 0x10,
        };

        /// <summary>
        /// Category names for the architecture discipline. The five arrays overlap, and a name
        /// present in several of them sets the bit of each.
        /// </summary>
        static string[] architecture = {"Areas",
            "Casework",
            "Ceilings",
            "Columns",
            "Curtain Panels",
            "Curtain Systems",
            "Curtain Wall Mullions",
            "Detail Items",
            "Doors",
            "Electrical Equipment",
            "Electrical Fixtures",
            "Entourage",
            "Floors",
            "Furniture",
            "Furniture Systems",
            "Generic Models",
            "Lighting Fixtures",
            "Lines",
            "Mass",
            "Mechanical Equipment",
            "Parking",
            "Parts",
            "Planting",
            "Plumbing Fixtures",
            "Railings",
            "Ramps",
            "RasterImages",
            "Roads",
            "Roofs",
            "Shaft Openings",
            "Site",
            "Speciality Equipment",
            "Stairs",
            "Structural Beam Systems",
            "Structural Columns",
            "Structural Foundation",
            "Structural Framing",
            "Topography",
            "Walls",
            "Windows",
            "Stairs Landings",
            "Stairs Runs",
            "Building Pads",
            "Gutter",
            "Fascia"};
        static string[] structure = new string[]{
            "Columns",
            "Detail Items",
            "Floors",
            "Generic Models",
            "Lines",
            "Mass",
            "Parts",
            "Ramps",
            "Rater Images",
            "Roofs",
            "Shaft Openings",
            "Stairs",
            "Structural Area Reinforcement",
            "Structural Beam Systems",
            "Structural Columns",
            "Structural Connections",
            "Structural Fabric Areas",
            " Structural Fabric Reinforcement",
            "Structural Foundations",
            "Structural Framing",
            "Structural Path Reinforcement",
            "Structural Rebar",
            "Structural Stiffeners",
            "Structural Trusses",
            "Walls",
            "Building Pads"};
        static string[] mechanical = new string[] {
            "Air Terminals",
            "Areas",
            "Detail Items",
            "Duct Accessories",
            "Duct Fittings",
            "Duct Insulations",
            "Duct Linings",
            "Duct PlaceHolders",
            "Ducts",
            "Flex Ducts",
            "Generic Models",
            "Lines",
            "Mass",
            "Mechanical Equipment",
            "Parts",
            "Raster Images",
            "Duct Terminals"};
        static string[] electrical = new string[]{
            "Areas",
            "Cable Tray Fittings",
            "Communication Devices",
            "Conduit Fittings",
            "Conduits",
            "Data Devices",
            "Electrical Equipment",
            "Electrical Fixtures",
            "Fire Alarm Devices",
            "Generic Models",
            "Lighting Devices",
            "Lighting Fixtures",
            "Lines",
            "Mass",
            "Nurse Call Devices",
            "Parts",
            "Raster Images",
            "Security Devices",
            "Telephone Devices",
            "Wires"};
        static string[] pipes = new string[] {
            "Areas",
            "Detail Items",
            "Flex Pipes",
            "Generic Models",
            "Lines",
            "Mass",
            "Mechanical Equipment",
            "Parts",
            "Pipe Accessories",
            "Pipe Fittings",
            "Pipe Insulations",
            "pipe PlaceHolders",
            "RasterImages",
            "Sprinklers",
            "Pipes"};


        /// <summary>
        /// Linear scan with exact, case-sensitive string equality, so letter case and any leading
        /// or trailing spaces must match the array entry.
        /// </summary>
        static private bool hasCategory(string[] cats, string category)
        {
            foreach (var cat in cats)
            {
                if (cat == category)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns NONE (0) for a null or empty name or for a name in no list. Example: Columns is
        /// in the architecture and structure lists, giving 0x1 | 0x2 = 3. Ducts is only in the
        /// mechanical list, giving 4, and Generic Models is in all five lists, giving 31.
        /// </summary>
        static public int GetDicsipline(string category)
        {
            // The mask is built as an int because a combined value such as 3 matches no single
            // discipline_type member.
            int disc = (int)discipline_type.NONE;
            if (String.IsNullOrEmpty(category))
                return disc;

            if (hasCategory(architecture, category))
                disc |= (int)discipline_type.ARCHITECTURE;

            if (hasCategory(structure, category))
                disc |= (int)discipline_type.STRUCTURE;

            if (hasCategory(mechanical, category))
                disc |= (int)discipline_type.MECHANICAL;

            if (hasCategory(electrical, category))
                disc |= (int)discipline_type.ELECTRICAL;

            if (hasCategory(pipes, category))
                disc |= (int)discipline_type.PIPES;

            return disc;
        }
    }
}
