/*
 * Turns one Tekla grid plane into named grid lines appended to a GridDefCollection. GridsExport
 * expands the parent grid's coordinate strings with ParseGridOffsets, places line i at the running
 * total that CalculateSummOffsets returns, and pairs each line with a label. Only the X and Y
 * lists become lines. They are mapped from plane X/Y to output x/z with both signs flipped and
 * height 0. Exceptions are logged, and the lines added so far are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures;
using vim;
using amazon.lib;

namespace Evvirel
{
    static class Grids
    {
        /// <summary>
        /// Exports Grid geometry
        /// </summary>
        /// <param name="grid_plane">Grid plane</param>
        /// <param name="vim_grids">Grid defs</param>
        /// <returns>Grid definitions</returns>
        public static GridDefCollection GridsExport(GridPlane grid_plane, GridDefCollection vim_grids)
        {
            try
            {
                var unit_info = new TeklaUnitInfo();
                // Every model coordinate and length below is divided by scale.
                double scale = unit_info.Scale;
                // This stays 0, so the sideways shift of each start point and the added length of
                // twice this value are both zero.
                double grid_line_offsets = 0;

                Grid grid = grid_plane.Father;

                if (grid == null)
                    return vim_grids;

                Vector grid_co = new Vector(grid_plane.Plane.Origin);
                // Each list holds one spacing per grid line; for example, "0 2*6000 3000" gives
                // [0, 6000, 6000, 3000].
                List<double> grid_offsets_x = ParseGridOffsets(grid.CoordinateX);
                List<double> grid_offsets_y = ParseGridOffsets(grid.CoordinateY);
                List<double> grid_offsets_z = ParseGridOffsets(grid.CoordinateZ);

                var sep = new char[] { ' ' };
                List<string> x_labels = new List<string>(grid.LabelX.Split(sep, StringSplitOptions.RemoveEmptyEntries));
                List<string> y_labels = new List<string>(grid.LabelY.Split(sep, StringSplitOptions.RemoveEmptyEntries));
                List<string> z_labels = new List<string>(grid.LabelZ.Split(sep, StringSplitOptions.RemoveEmptyEntries));

                // An axis is exported only when it has exactly one label per offset, which also
                // keeps ElementAt(i) in range; on a mismatch the whole axis is skipped.
                if (grid_offsets_x.Count == x_labels.Count)
                {
                    for (int i = 0; i < grid_offsets_x.Count; i++)
                    {
                        double offset = CalculateSummOffsets(grid_offsets_x, i);

                        GridDef vimGrid = new GridDef();
                        vimGrid.name = x_labels.ElementAt(i);

                        Vector vim_start = new Vector(grid_co + (grid_plane.Plane.AxisX.GetNormal() * offset));
                        vim_start = new Vector(vim_start - (grid_plane.Plane.AxisY.GetNormal() * grid_line_offsets));

                        // Plane X becomes output x and plane Y becomes output z, both negated and
                        // divided by scale; the plane's Z is dropped and output y stays 0.
                        vimGrid.start = new Vector3()
                        {
                            x = (float)-(vim_start.X / scale),
                            y = (float)0,
                            z = (float)-(vim_start.Y / scale)
                        };

                        // Length is the absolute Y component of the AxisY vector, divided by
                        // scale; for example, AxisY (0, 20000, 0) with scale 1 gives 20000.
                        double grid_length = (float)(Math.Abs(grid_plane.Plane.AxisY.Y + (2 * grid_line_offsets)) / scale);
                        Vector3 axis_normal = new Vector3()
                        {
                            x = (float)-((Point)grid_plane.Plane.AxisY.GetNormal()).X,
                            y = (float)((Point)grid_plane.Plane.AxisY.GetNormal()).Z,
                            z = (float)-((Point)grid_plane.Plane.AxisY.GetNormal()).Y
                        };

                        // The end lies along the mapped AxisY direction; for AxisY (0, 1, 0) that
                        // direction is (0, 0, -1), so the line runs 20000 towards negative z.
                        vimGrid.end = new Vector3()
                        {
                            x = (float)(vimGrid.start.x + (axis_normal.x * grid_length)),
                            y = (float)0,
                            z = (float)(vimGrid.start.z + (axis_normal.z * grid_length))
                        };

                        vim_grids.Add(vimGrid);
                    }
                }
                // Y lines swap the axis roles: they are placed along AxisY and run along AxisX,
                // with their length taken from AxisX's X component.
                if (grid_offsets_y.Count == y_labels.Count)
                {
                    for (int i = 0; i < grid_offsets_y.Count; i++)
                    {
                        double offset = CalculateSummOffsets(grid_offsets_y, i);
                        GridDef vimGrid = new GridDef();
                        vimGrid.name = y_labels.ElementAt(i);

                        Vector vim_start = new Vector(grid_co + (grid_plane.Plane.AxisY.GetNormal() * offset));
                        vim_start = new Vector(vim_start - (grid_plane.Plane.AxisX.GetNormal() * grid_line_offsets));

                        vimGrid.start = new Vector3()
                        {
                            x = (float)-(vim_start.X / scale),
                            y = (float)0,
                            z = (float)-(vim_start.Y / scale)
                        };

                        Vector3 axis_normal = new Vector3()
                        {
                            x = (float)-((Point)grid_plane.Plane.AxisX.GetNormal()).X,
                            y = (float)((Point)grid_plane.Plane.AxisX.GetNormal()).Z,
                            z = (float)-((Point)grid_plane.Plane.AxisX.GetNormal()).Y
                        };

                        float grid_length = (float)(Math.Abs(grid_plane.Plane.AxisX.X + (2 * grid_line_offsets)) / scale);
                        
                        vimGrid.end = new Vector3()
                        {
                            x = (float)(vimGrid.start.x + (axis_normal.x * grid_length)),
                            y = (float)0,
                            z = (float)(vimGrid.start.z + (axis_normal.z * grid_length))
                        };

                        vim_grids.Add(vimGrid);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure such as a null label string is logged rather than thrown.
                Log.Write($"An exception occurred while GridsExport: {e}");
            }
            return vim_grids;
        }
        /// <summary>
        /// Sums offsets[0] through offsets[idx] inclusive; idx must be below offsets.Count.
        /// </summary>
        private static double CalculateSummOffsets(List<double> offsets, int idx)
        {
            double result = 0;
            for (; idx > -1; idx--)
            {
                result += offsets[idx];
            }
            return result;
        }
        /// <summary>
        /// A token is either a number or count*value, which adds value count times ("3*2000" adds
        /// three 2000s); numbers are parsed with the invariant culture, so the decimal mark is a
        /// dot.
        /// </summary>
        static List<double> ParseGridOffsets(string str)
        {
            List<double> result = new List<double>();
            double value = 0;
            try
            {
                foreach (string token in str.Split(' '))
                {
                    var multiplication_sep = new char[] { '*' };
                    string[] elements = token.Split(multiplication_sep);
                    // The first token that fails to parse ends the list; an empty token, from an
                    // empty string or two adjacent spaces, ends it too.
                    if (elements.Length == 1)
                    {
                        if (!System.Double.TryParse(elements[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
                            break;
                        result.Add(value);
                    }
                    else
                    {
                        // Only the first two parts are read; a zero or negative count adds nothing
                        // and parsing continues.
                        int count = 1;
                        if (!System.Int32.TryParse(elements[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out count) || !System.Double.TryParse(elements[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
                            break;
                        while (count > 0)
                        {
                            result.Add(value);
                            --count;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, such as one from a null input string, returns the values
                // collected so far.
                ;
            }
            return result;
        }
    }
}
