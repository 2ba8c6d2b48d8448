/*
 * Collects the current document's grids as line segments in a remapped axis frame and logs how
 * many it found. A straight grid becomes one segment, and any other curve is tessellated into
 * consecutive point pairs.
 */
using System.Collections.Generic;
using amazon.lib;
using Autodesk.Revit.DB;
using vim;

namespace GarveNia
{
    internal static class Grids
    {
        /// <summary>
        /// For example, (1, 2, 3) becomes (-1, 3, -2), so Revit's Z axis turns into y.
        /// </summary>
        private static Vector3 ToVector3(XYZ inVec)
        {
            // -x, z, -y
            return new Vector3 { x = -(float)inVec.X, y = (float)inVec.Z, z = -(float)inVec.Y };
        }

        public static List<GridDef> GetFromScene(Scene scene)
        {
            // Stays null when the document has no grids, so callers get null rather than an empty
            // list.
            List<GridDef> res = null;
            
            var doc = DocumentStack.GetCurrentDocument();
            var elements = new FilteredElementCollector(doc).OfClass(typeof(Grid));
            foreach (var el in elements)
            {
                var grid = el as Grid;
                if (grid == null) continue;

                if (grid.Curve is Line line)
                {
                    var start = ToVector3(line.Origin);
                    // Direction is scaled by length, so the end is origin plus the full line
                    // vector; the axis mapping is linear, so adding mapped vectors still works.
                    var rev = ToVector3(line.Direction * line.Length);

                    (res ??= new List<GridDef>()).Add(new GridDef()
                    {
                        name = grid.Name,
                        start = start,
                        end = start + rev
                    });
                    // == Tessellate arc grid
                } else
                {
                    var pts = grid.Curve.Tessellate();
                    // n tessellated points yield n-1 segments, each carrying the grid's name.
                    for (var i = 0; i < pts.Count - 1; i++)
                    {
                        (res ??= new List<GridDef>()).Add(new GridDef()
                        {
                            name = grid.Name,
                            start = ToVector3(pts[i]),
                            end = ToVector3(pts[i + 1])
                        });
                    }
                }
            }

            Log.Write($"{res?.Count ?? 0} grids");
            return res;
        }
    }
}
