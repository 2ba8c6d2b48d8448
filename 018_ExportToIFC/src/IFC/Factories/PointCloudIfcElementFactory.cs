/*
 * Turns point cloud fragments into one IFC shape representation tagged "Body"/"PointCloud". All
 * points from every fragment are first grouped by their exact 32-bit colour. Each distinct colour
 * then becomes one IfcCartesianPointList3D item with its own styled colour. For example, points
 * coloured red, red and blue yield two point list items, one holding two coordinates and one
 * holding one. The Parents dictionary and Building are the members the base factory requires.
 */
using Objects = ralveto.ProjectExtensions.Hierarchy;
using Meshes = ralveto.ProjectExtensions.Meshes;
using Fragments = ralveto.ProjectExtensions.Fragments;
using FragmentDescription = ralveto.ProjectExtensions.Fragments.Description;

using System.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using IfcEngine;
using ExportToIFC.Common;
using ExportToIFC.IFC.Defs;
using ExportToIFC.IFC.Buildings;
using ExportToIFC.IfcEngine;

namespace ExportToIFC.IFC.Factories
{
    public class PointCloudIfcElementFactory :
        BaseIfcElementFactory<Objects.PointCloudObject, Meshes.PointCloudMesh, Fragments.PointCloudFragment>
    {
        protected override Dictionary<int, Objects.CompositeObject> Parents { get; } = [];

        public PointCloudIfcElementFactory(IIfcBuilding building, IfcContext context)
            : base(context)
        {
            Building = building;
        }

        protected override IIfcBuilding Building { get; }

        protected override nint CreateShapeRepresentationInstance(nint ifcGeometricRepresentationContext, IReadOnlyList<Fragments.PointCloudFragment> fragments)
        {
            nint ifcShapeRepresentationInstance = Building.FileFactory.CreateInstance("IFCSHAPEREPRESENTATION");
            nint ifcShapeRepresentationItemsAggregate = Engine.sdaiCreateAggrBN(ifcShapeRepresentationInstance, "Items");
            Engine.sdaiPutAttrBN(ifcShapeRepresentationInstance, "RepresentationIdentifier", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("Body"));
            Engine.sdaiPutAttrBN(ifcShapeRepresentationInstance, "RepresentationType", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("PointCloud"));
            Engine.sdaiPutAttrBN(ifcShapeRepresentationInstance, "ContextOfItems", Engine.sdaiINSTANCE, ifcGeometricRepresentationContext);

            Dictionary<FragmentDescription.Color32, List<vim.Vector3d>> points = [];

            foreach (Fragments.PointCloudFragment fragment in fragments)
            {
                var fragmentColors = fragment.Colors;
                var fragmentPoints = fragment.Vertices;

                // The loop is bounded by the colour count. Vertices past that count are skipped,
                // and a vertex array shorter than the colour array throws on indexing.
                for (int index = 0; index < fragmentColors.Length; index++)
                {
                    if (points.ContainsKey(fragmentColors[index]) == false)
                        points[fragmentColors[index]] = new List<vim.Vector3d>();

                    points[fragmentColors[index]].Add(fragmentPoints[index]);
                }
            }

            // Each colour group produces its own point list entity, so the number of items equals
            // the number of distinct colours, including alpha.
            foreach ((var color, var vertices) in points)
            {
                var ifcItemExtension = Building.FileFactory.CreateInstance("IfcCartesianPointList3D");
                nint pointCloudPoints = Engine.sdaiCreateAggrBN(ifcItemExtension, "CoordList");
                foreach (vim.Vector3d point in vertices)
                {
                    // Each point is a nested three-REAL aggregate appended to CoordList as an AGGR
                    // element.
                    nint pointListAggregate = Engine.sdaiCreateAggr(ifcItemExtension, IntPtr.Zero);
                    double pointX = point.x;
                    double pointY = point.y;
                    double pointZ = point.z;

                    Engine.sdaiAppend(pointListAggregate, Engine.sdaiREAL, ref pointX);
                    Engine.sdaiAppend(pointListAggregate, Engine.sdaiREAL, ref pointY);
                    Engine.sdaiAppend(pointListAggregate, Engine.sdaiREAL, ref pointZ);
                    Engine.sdaiAppend(pointCloudPoints, Engine.sdaiAGGR, pointListAggregate);
                }

                // Converts 0–255 channels to the 0–1 range, for example 255 becomes 1.0 and 128
                // becomes about 0.502. Alpha is converted but never written, because IfcColorDef
                // only stores red, green and blue.
                var vimColor = new vim.Color()
                {
                    r = color.Red / 255.0f,
                    g = color.Green / 255.0f,
                    b = color.Blue / 255.0f,
                    a = color.Alpha / 255.0f,
                };

                // Passing the same colour as surface and diffuse lets IfcColorDef create a single
                // colour instance; transparency is fixed at 0.
                var surfaceStyle = new IfcColorDef(Building.FileFactory, vimColor, vimColor, 0);
                surfaceStyle.ApplyTo(ifcItemExtension);

                Engine.sdaiAppend(ifcShapeRepresentationItemsAggregate, Engine.sdaiINSTANCE, ifcItemExtension);
            }

            return ifcShapeRepresentationInstance;
        }
    }
}
