/*
 * Builds vim grid definitions from every Grid in the current document and converts their
 * coordinates to vim axes. A straight grid gives one segment, and any other curve is tessellated
 * into one segment per adjacent point pair. Returns null when no segment is produced.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using amazon.lib;

namespace GarveNia;

internal static class Grids
{
    static vim.Vector3 ToVector3(XYZ inVec)
    {
        // Swaps Y and Z and negates X and the old Y, so (1,2,3) becomes (-1,3,-2).
        return new vim.Vector3 { x = -(float)inVec.X, y = (float)inVec.Z, z = -(float)inVec.Y };
    }

    public static List<vim.GridDef> GetFromScene(Scene scene)
    {
        var gridEnum = new FilteredElementCollector(DocumentStack.GetCurrentDocument())
            .OfClass(typeof(Grid));

        List<vim.GridDef> res = null;
        foreach (var elem in gridEnum)
        {
            if (elem is not Grid grid) continue;

            if (grid.Curve is Line line)
            {
                var start = ToVector3(line.Origin);
                var dir = ToVector3(line.Direction * line.Length);

                var gridDef = new vim.GridDef { name = grid.Name, start = start, end = start + dir };
                (res ??= new List<vim.GridDef>()).Add(gridDef);
            }
            else
            {
                var polyLine = grid.Curve.Tessellate();

                // A tessellation of n points gives n-1 segments.
                for (var i = 0; i < polyLine.Count - 1; i++)
                {
                    var gridDef =
                        new vim.GridDef { name = grid.Name, start = ToVector3(polyLine[i]), end = ToVector3(polyLine[i + 1]) };
                    (res ??= new List<vim.GridDef>()).Add(gridDef);
                }
            }
        }

        Log.Write($"{res?.Count ?? 0} grids");
        return res;
    }
}
