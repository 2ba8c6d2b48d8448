/*
 * Turns regular mesh fragments into IFC shape geometry. For IFC4 output it writes tessellated face
 * sets; for any other version it writes faceted B-reps. Line-list and line-strip fragments become
 * polylines in both modes. The Instances dictionary caches each fragment's geometry item by
 * fragment Id for the whole life of the factory. A fragment met again, in this call or a later
 * one, is appended by reference without being rebuilt or restyled.
 */
using Meshes = ralveto.ProjectExtensions.Meshes;
using Objects = ralveto.ProjectExtensions.Hierarchy;
using Fragments = ralveto.ProjectExtensions.Fragments;
using Scene3Fragment3Def = vim.Scene3Fragment3Def;
using FragmentDescription = ralveto.ProjectExtensions.Fragments.Description;

using System.Text;
using System.Collections.Generic;

using IfcEngine;
using ExportToIFC.Common;
using ExportToIFC.IFC.Defs;

using ExportToIFC.IFC.Buildings;
using ExportToIFC.IfcEngine;
using ExportToIFC.IFC.Factories;

using vimObjects = vim;

namespace ExportToIFC.IFC.Factories
{
    public class RegularIfcElementFactory :
        BaseIfcElementFactory<Objects.RegularObject, Meshes.RegularMesh, Fragments.RegularFragment>
    {
        private readonly IfcRepresentationType _representationType;
        /// <summary>
        /// Maps fragment Id to the geometry item already created for it. The cache is shared across
        /// all shape representations this factory builds.
        /// </summary>
        private readonly Dictionary<int, nint> Instances;

        protected override Dictionary<int, Objects.CompositeObject> Parents { get; } = [];

        public RegularIfcElementFactory(IIfcBuilding building, IfcContext context)
            : base(context)
        {
            Building = building;
            // Only these two values are ever assigned, so the default branch of the switch below
            // is never taken.
            _representationType = context.IfcType == vimObjects.ArgsExportIFC.IFCType.IFC4
                ? IfcRepresentationType.BODY_TESSELLATION_REPRESENTATION
                : IfcRepresentationType.BODY_BREP_REPRESENTATION;
            Instances = [];
        }

        protected override IIfcBuilding Building { get; }

        protected override nint CreateShapeRepresentationInstance(nint ifcGeometricRepresentationContext, IReadOnlyList<Fragments.RegularFragment> fragments)
        {
            nint ifcShapeRepresentationInstance = Building.FileFactory.CreateInstance("IFCSHAPEREPRESENTATION");

            switch (_representationType)
            {
                case IfcRepresentationType.BODY_BREP_REPRESENTATION:
                    CreateBodyBrepRepresentation(ifcGeometricRepresentationContext, fragments, ifcShapeRepresentationInstance);
                    break;
                case IfcRepresentationType.BODY_TESSELLATION_REPRESENTATION:
                    CreateBodyTesselationRepresentation(ifcGeometricRepresentationContext, fragments, ifcShapeRepresentationInstance);
                    break;
                default:
                    break;
            }

            return ifcShapeRepresentationInstance;
        }

        private nint CreateIfcFacetedBrep(Fragments.RegularFragment fragment)
        {
            nint ifcFacetedBrep = Building.FileFactory.CreateInstance("IFCFACETEDBREP");
            nint ifcClosedShell = Building.FileFactory.CreateInstance("IFCCLOSEDSHELL");
            nint cfsFaces = Engine.sdaiCreateAggrBN(ifcClosedShell, "CfsFaces");

            // Integer division drops trailing indices that do not form a whole triangle; for
            // example, 7 indices give 2 triangles.
            for (int triIndex = 0; triIndex < fragment.Indices.Length / 3; triIndex++)
            {
                // Every triangle gets its own loop and three new Cartesian points. Vertices shared
                // between triangles are therefore written once per use.
                nint ifcPolyLoop = Building.FileFactory.CreateInstance("IFCPOLYLOOP");
                nint polyLoopPoints = Engine.sdaiCreateAggrBN(ifcPolyLoop, "Polygon");

                vim.Vector3d p0 = fragment.Vertices[fragment.Indices[triIndex * 3 + 0]];
                vim.Vector3d p1 = fragment.Vertices[fragment.Indices[triIndex * 3 + 1]];
                vim.Vector3d p2 = fragment.Vertices[fragment.Indices[triIndex * 3 + 2]];

                nint cartesianPoint0 = Building.FileFactory.CreateCartesianPointInstance(p0.x, p0.y, p0.z);
                nint cartesianPoint1 = Building.FileFactory.CreateCartesianPointInstance(p1.x, p1.y, p1.z);
                nint cartesianPoint2 = Building.FileFactory.CreateCartesianPointInstance(p2.x, p2.y, p2.z);

                Engine.sdaiAppend(polyLoopPoints, Engine.sdaiINSTANCE, cartesianPoint0);
                Engine.sdaiAppend(polyLoopPoints, Engine.sdaiINSTANCE, cartesianPoint1);
                Engine.sdaiAppend(polyLoopPoints, Engine.sdaiINSTANCE, cartesianPoint2);

                nint ifcFaceOuterBound = Building.FileFactory.CreateInstance("IFCFACEOUTERBOUND");
                Engine.sdaiPutAttrBN(ifcFaceOuterBound, "Bound", Engine.sdaiINSTANCE, ifcPolyLoop);
                // "T" keeps the loop's winding as the face orientation, so face direction follows
                // the triangle's index order.
                Engine.sdaiPutAttrBN(ifcFaceOuterBound, "Orientation", Engine.sdaiENUM, "T");

                nint ifcFace = Building.FileFactory.CreateInstance("IFCFACE");

                nint bounds = Engine.sdaiCreateAggrBN(ifcFace, "Bounds");
                Engine.sdaiAppend(bounds, Engine.sdaiINSTANCE, ifcFaceOuterBound);
                Engine.sdaiAppend(cfsFaces, Engine.sdaiINSTANCE, ifcFace);
            }

            Engine.sdaiPutAttrBN(ifcFacetedBrep, "Outer", Engine.sdaiINSTANCE, ifcClosedShell);

            return ifcFacetedBrep;
        }

        /// <summary>
        /// Uses every vertex in stored order and ignores Indices. A line list and a line strip both
        /// become one continuous polyline.
        /// </summary>
        private nint CreateIfcPolyline(Fragments.RegularFragment fragment)
        {
            nint ifcPolyline = Building.FileFactory.CreateInstance("IFCPOLYLINE");
            nint points = Engine.sdaiCreateAggrBN(ifcPolyline, "Points");

            foreach (var vertex in fragment.Vertices)
            {
                nint cartesianPoint = Building.FileFactory.CreateCartesianPointInstance(vertex.x, vertex.y, vertex.z);
                Engine.sdaiAppend(points, Engine.sdaiINSTANCE, cartesianPoint);
            }

            return ifcPolyline;
        }

        private nint CreateIfcTriangulatedFaceSet(Fragments.RegularFragment fragment)
        {
            nint face = Building.FileFactory.CreateInstance("IfcTriangulatedFaceSet");
            // Closed is written as true for every fragment, whatever its actual shape.
            Engine.sdaiPutAttrBN(face, "Closed", Engine.sdaiBOOLEAN, "T");

            nint coordinates = Building.FileFactory.CreateInstance("IfcCartesianPointList3D");
            nint points = Engine.sdaiCreateAggrBN(coordinates, "CoordList");

            // Unlike the B-rep path, each vertex is written once here, and triangles refer to it
            // by index.
            foreach (var vertex in fragment.Vertices)
            {
                nint point = Engine.sdaiCreateAggr(face, IntPtr.Zero);
                double x = vertex.x;
                double y = vertex.y;
                double z = vertex.z;

                Engine.sdaiAppend(point, Engine.sdaiREAL, ref x);
                Engine.sdaiAppend(point, Engine.sdaiREAL, ref y);
                Engine.sdaiAppend(point, Engine.sdaiREAL, ref z);
                Engine.sdaiAppend(points, Engine.sdaiAGGR, point);
            }

            Engine.sdaiPutAttrBN(face, "Coordinates", Engine.sdaiINSTANCE, coordinates);
            nint triIndices = Engine.sdaiCreateAggrBN(face, "CoordIndex");

            for (int triIndex = 0; triIndex < fragment.Indices.Length / 3; triIndex++)
            {
                nint tri = Engine.sdaiCreateAggr(face, IntPtr.Zero);

                int pointIndex = triIndex * 3;

                // IFC coordinate indices are 1-based, so zero-based fragment indices are shifted;
                // for example, triangle 0,1,2 becomes 1,2,3. They are held as long because the
                // INTEGER overload takes a 64-bit value by reference.
                long indexA = fragment.Indices[pointIndex] + 1;
                long indexB = fragment.Indices[pointIndex + 1] + 1;
                long indexC = fragment.Indices[pointIndex + 2] + 1;

                Engine.sdaiAppend(tri, Engine.sdaiINTEGER, ref indexA);
                Engine.sdaiAppend(tri, Engine.sdaiINTEGER, ref indexB);
                Engine.sdaiAppend(tri, Engine.sdaiINTEGER, ref indexC);

                Engine.sdaiAppend(triIndices, Engine.sdaiAGGR, tri);
            }

            return face;
        }

        private void CreateBodyBrepRepresentation(nint ifcGeometricRepresentationContextInstance, IEnumerable<Fragments.RegularFragment> fragments, nint ifcShapeRepresentationInstance)
        {
            nint ifcShapeRepresentationItemsAggregate = Engine.sdaiCreateAggrBN(ifcShapeRepresentationInstance, "Items");
            Engine.sdaiPutAttrBN(ifcShapeRepresentationInstance, "RepresentationIdentifier", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("Body"));
            Engine.sdaiPutAttrBN(ifcShapeRepresentationInstance, "RepresentationType", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("Brep"));
            Engine.sdaiPutAttrBN(ifcShapeRepresentationInstance, "ContextOfItems", Engine.sdaiINSTANCE, ifcGeometricRepresentationContextInstance);

            foreach (var fragment in fragments)
            {
                // A cached fragment is only appended. It is not restyled, because its styled item
                // already points at this instance.
                if (Instances.TryGetValue(fragment.Id, out nint topology))
                {
                    Engine.sdaiAppend(ifcShapeRepresentationItemsAggregate, Engine.sdaiINSTANCE, topology);
                    continue;
                }

                nint ifcRepresentation;
                switch (fragment.Topology)
                {
                    case Scene3Fragment3Def.Topology.LineList:
                    case Scene3Fragment3Def.Topology.LineStrip:
                        ifcRepresentation = CreateIfcPolyline(fragment);
                        break;
                    default:
                        ifcRepresentation = CreateIfcFacetedBrep(fragment);
                        break;
                }

                // Styling happens once per newly created item, before the item is cached.
                CreateStyle(fragment, ifcRepresentation);

                Engine.sdaiAppend(ifcShapeRepresentationItemsAggregate, Engine.sdaiINSTANCE, ifcRepresentation);
                // Caching after creation lets later fragments with the same Id, even in other
                // shape representations, reuse this item.
                Instances[fragment.Id] = ifcRepresentation;
            }
        }

        private void CreateBodyTesselationRepresentation(nint ifcGeometricRepresentationContextInstance, IEnumerable<Fragments.RegularFragment> fragments, nint ifcShapeRepresentationInstance)
        {
            nint ifcShapeRepresentationItemsAggregate = Engine.sdaiCreateAggrBN(ifcShapeRepresentationInstance, "Items");
            Engine.sdaiPutAttrBN(ifcShapeRepresentationInstance, "RepresentationIdentifier", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("Body"));
            Engine.sdaiPutAttrBN(ifcShapeRepresentationInstance, "RepresentationType", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("Tessellation"));
            Engine.sdaiPutAttrBN(ifcShapeRepresentationInstance, "ContextOfItems", Engine.sdaiINSTANCE, ifcGeometricRepresentationContextInstance);

            foreach (var fragment in fragments)
            {
                // Same cache lookup as the B-rep path; both paths share the Instances dictionary.
                if (Instances.TryGetValue(fragment.Id, out nint topology))
                {
                    Engine.sdaiAppend(ifcShapeRepresentationItemsAggregate, Engine.sdaiINSTANCE, topology);
                    continue;
                }

                nint ifcTopology;
                switch (fragment.Topology)
                {
                    case Scene3Fragment3Def.Topology.LineList:
                    case Scene3Fragment3Def.Topology.LineStrip:
                        ifcTopology = CreateIfcPolyline(fragment);
                        break;
                    default:
                        ifcTopology = CreateIfcTriangulatedFaceSet(fragment);
                        break;
                }

                CreateStyle(fragment, ifcTopology);

                Engine.sdaiAppend(ifcShapeRepresentationItemsAggregate, Engine.sdaiINSTANCE, ifcTopology);
                // Stores the new face set or polyline under the fragment Id for reuse.
                Instances[fragment.Id] = ifcTopology;
            }
        }

        private void CreateStyle(Fragments.Fragment fragment, nint instance)
        {
            var material = fragment.Material;
            // A diffuse texture's colour takes priority; the material's diffuse colour is used
            // only when there is no texture.
            vim.Color materialColor = material.diffuseTexture?.def.color ?? material.def.diffuse;

            // Each call creates a new full style chain, even when another fragment has an
            // identical material colour.
            var surfaceStyle = new IfcColorDef(Building.FileFactory, materialColor, materialColor, material.def.transparency);
            surfaceStyle.ApplyTo(instance);
        }
    }
}
