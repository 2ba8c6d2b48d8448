// Written for the build: the ralveto.Utils helper the AutoCAD plug-in's hierarchy nodes call to name
// drawings (041 P3D_HNode, 011 CADHierarchyBuilder: "Adds .dwg to the file name when it lacks that ending").
using System;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>line with ending appended unless it already ends with it (case-insensitive); null stays null.</summary>
        public static string EnsureLineHasEnding(string line, string ending)
        {
            if (line == null || string.IsNullOrEmpty(ending)) return line;
            return line.EndsWith(ending, StringComparison.OrdinalIgnoreCase) ? line : line + ending;
        }
    }
}
