/*
 * Turns an IfcGrid's axes into grid lines for the current scene. ParseGrids reads the grid
 * placement and the scene's length scale. For each of the U, W and V axis lists, CreateVimGrid
 * follows every axis curve to its points. GetGridsFromPointList turns consecutive points into
 * GridDef segments named by the axis tag, and RetrievePoint converts each point through the
 * placement and scale. Absent axis lists are skipped. An error stops the rest of its own list but
 * not the other lists.
 */
using System.Text;

using amazon.lib;

using IfcEngine;

using vim;
using vimexp;

namespace ImportIFC;
public static class Grids
{
    private static readonly IReadOnlyList<string> Props = new List<string> { "UAxes", "WAxes", "VAxes" };

    public static void ParseGrids(nint model, nint ifcGridPtr)
    {
        var placement = Utils.GetObjectPlacement(model, ifcGridPtr);
        var scene = Export.GetScene();
        double scale = scene.UnitInfo.Scale;
        vim.GridDefCollection grids = scene.GridDefs!;
        foreach (var prop in Props)
        {
            if (IfcEngine.Engine.sdaiGetAttrBN(ifcGridPtr, System.Text.Encoding.Unicode.GetBytes(prop), IfcEngine.Engine.sdaiAGGR, out var axis) != IntPtr.Zero)
            {
                CreateVimGrid(axis, placement, grids, scale);
            }
        }
    }

    private static void CreateVimGrid(nint axis, vim.Transform_d placement, vim.GridDefCollection grids, double scale)
    {
        try
        {
            long memberCount = IfcEngine.Engine.sdaiGetMemberCount(axis);

            for (int i = 0; i < memberCount; i++)
            {
                IfcEngine.Engine.engiGetAggrElement(axis, i, IfcEngine.Engine.sdaiINSTANCE, out var ifcGridAxisPtr);

                // A missing AxisTag gives an empty name.
                string gridName = IfcEngine.Engine.sdaiGetAttrBN(ifcGridAxisPtr, System.Text.Encoding.Unicode.GetBytes("AxisTag"), IfcEngine.Engine.sdaiUNICODE, out var axisTag) != IntPtr.Zero ? System.Runtime.InteropServices.Marshal.PtrToStringUni(axisTag) : string.Empty;

                // Axes without an AxisCurve are skipped.
                if (IfcEngine.Engine.sdaiGetAttrBN(ifcGridAxisPtr, System.Text.Encoding.Unicode.GetBytes("AxisCurve"), IfcEngine.Engine.sdaiINSTANCE, out var axisCurve) != IntPtr.Zero)
                {
                    // When Points reads as an aggregate, it is a list of point instances.
                    if (IfcEngine.Engine.sdaiGetAttrBN(axisCurve, System.Text.Encoding.Unicode.GetBytes("Points"), IfcEngine.Engine.sdaiAGGR, out var pointList) != IntPtr.Zero)
                    {
                        GetGridsFromPointList(placement, grids, scale, pointList, gridName);
                    }
                    else
                    {
                        // Otherwise Points is read as an instance whose CoordList holds the
                        // coordinates, and both reads must succeed.
                        nint result = IfcEngine.Engine.sdaiGetAttrBN(axisCurve, System.Text.Encoding.Unicode.GetBytes("Points"), IfcEngine.Engine.sdaiINSTANCE, out var pointList2);

                        nint memberResult = IfcEngine.Engine.sdaiGetAttrBN(pointList2, System.Text.Encoding.Unicode.GetBytes("CoordList"), IfcEngine.Engine.sdaiAGGR, out var points);

                        if (result != IntPtr.Zero && memberResult != IntPtr.Zero)
                        {
                            GetGridsFromPointList(placement, grids, scale, points, gridName);
                        }
                        else
                        {
                            IfcEngine.Engine.engiGetEntityName(IfcEngine.Engine.sdaiGetInstanceType(axisCurve), IfcEngine.Engine.sdaiUNICODE, out IntPtr name);
                            string nameString = System.Runtime.InteropServices.Marshal.PtrToStringUni(name);

                            // Any other curve type is logged through WriteOnce and adds no lines.
                            Log.WriteOnce("Unknown grid curve type: " + nameString);
                        }
                    }
                }
            }
        }
        catch (Exception? ex)
        {
            Log.WriteException(nameof(CreateVimGrid), ex, suppressDuplicates: true);
        }
    }

    private static void GetGridsFromPointList(vim.Transform_d placement, vim.GridDefCollection grids, double scale, nint pointslist, string gridName)
    {
        long l = IfcEngine.Engine.sdaiGetMemberCount(pointslist);

        vim.Vector3? p1 = RetrievePoint(0, pointslist, placement, scale);

        // Each consecutive pair of points becomes one segment: 3 points give 2 GridDefs, and fewer
        // than 2 give none. An unreadable point is null, which drops both segments that touch it.
        for (int i = 1; i < l; i++)
        {
            vim.Vector3? p2 = RetrievePoint(i, pointslist, placement, scale);
            if (p1.HasValue && p2.HasValue)
            {
                vim.GridDef grid = new vim.GridDef
                {
                    name = gridName,
                    start = p1.Value,
                    end = p2.Value
                };

                grids.Add(grid);
            }
            p1 = p2;
        }
    }

    private static vim.Vector3? RetrievePoint(long index, nint pointsAggregate, vim.Transform_d placement, double scale)
    {
        // IfcCartesianPointList is either AggredatePointList nor PointListInstance.
        // Before IFC2x2, IfcCartesianPoint is implemented inline; after IFC2x2, IfcCartesianPoint becomes an entity.
        IfcEngine.Engine.engiGetAggrElement(pointsAggregate, index, Engine.sdaiINSTANCE, out nint pointInstance);
        nint pointCoordsList = RetrieveCoordinates(index, pointsAggregate, pointInstance);

        if (pointCoordsList == IntPtr.Zero)
            return null;

        long count2 = IfcEngine.Engine.sdaiGetMemberCount(pointCoordsList);
        IfcEngine.Engine.engiGetAggrElement(pointCoordsList, 0, Engine.sdaiREAL, out double xCoord);
        IfcEngine.Engine.engiGetAggrElement(pointCoordsList, 1, Engine.sdaiREAL, out double yCoord);
        // 2D points get z = 0; z is read only when there are exactly three coordinates.
        double zCoord = 0;
        if (count2 == 3)
            IfcEngine.Engine.engiGetAggrElement(pointCoordsList, 2, Engine.sdaiREAL, out zCoord);

        vim.Vector3 point = new((float)xCoord, (float)yCoord, (float)zCoord);
        // Example: with an identity placement and scale 1000, (1000, 0, 0) becomes (1, 0, 0)
        // before FromBCF.
        vim.Vector3 worldPoint = placement.TransformPoint(point) / (float)scale;

        return worldPoint.FromBCF();
    }

    private static nint RetrieveCoordinates(long index, nint pointsAggregate, nint pointInstance)
    {
        switch (pointInstance)
        {
            // A point instance supplies its coordinates through the Coordinates attribute. A zero
            // instance means the element is itself a coordinate list, so it is read again as an
            // aggregate.
            case nint v when v != IntPtr.Zero:
                Engine.sdaiGetAttrBN(pointInstance, Encoding.Unicode.GetBytes("Coordinates"), Engine.sdaiAGGR, out nint pointCoordsInstance);
                return pointCoordsInstance;
        }
        Engine.engiGetAggrElement(pointsAggregate, index, Engine.sdaiAGGR, out nint pointCoordsDirect);
        return pointCoordsDirect;
    }
}
