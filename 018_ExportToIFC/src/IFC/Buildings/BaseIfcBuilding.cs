/*
 * Builds the IFC spatial tree for one model. On construction, Init writes a site, a building
 * placed relative to the site, and the aggregation links project → site → building, keeping the
 * handles other code reads. WriteLevelsAndGrids should run before WriteObject, because GetLevel
 * only finds storeys that method has stored. It creates one building storey per level and writes
 * every grid model under each storey. WriteObject then matches each object to a storey through its
 * Layer property and passes it to the ElementFactory a derived class supplies. Grid polylines are
 * built point by point from model coordinates, converted from feet to metres and scaled per axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IfcEngine;
using ExportToIFC.Common;
using ExportToIFC.IfcEngine;
using ExportToIFC.IFC.Defs;
using ExportToIFC.IFC.Factories;
using ExportToIFC.IFC.TypeDeducing;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5;
using ralveto.ProjectExtensions.Fragments.Description;
using ralveto.ProjectExtensions.Hierarchy;
using ralveto.ProjectExtensions.Models;
using vim;

namespace ExportToIFC.IFC.Buildings
{
    /// <summary>
    /// Derived classes supply ElementFactory in their own constructors, which run after Init here
    /// has already created Handler, so they can attach model properties to the building.
    /// </summary>
    public abstract class BaseIfcBuilding : IIfcBuilding
    {
        #region Private Fields
        private readonly IfcProject _project;
        /// <summary>
        /// The IFCSITE instance from CreateSite, used as the relating object in the project → site
        /// and site → building aggregations.
        /// </summary>
        private IntPtr _siteHandler;
        /// <summary>
        /// The site's local placement. CreateBuilding places the building relative to it, so
        /// CreateSite must run first.
        /// </summary>
        private IntPtr _sitePlacementHandler;
        /// <summary>
        /// Storeys keyed by the keys of the levels dictionary given to WriteLevelsAndGrids.
        /// GetLevel compares Layer property values with these keys, so it returns null for every
        /// object until that method has run.
        /// </summary>
        private readonly Dictionary<string, IfcLevelDef> _levels = new();
        /// <summary>
        /// Passed unchanged to every ElementFactory call in WriteObject.
        /// </summary>
        private readonly BaseIfcTypeDeducer _typeDeducer;
        private readonly IfcContext _context;
        private readonly IIfcExportSettings _settings;
        /// <summary>
        /// Multiplier for the model translation in CreateBuildingTransform; WriteObject also passes
        /// it to the factory for geometry objects.
        /// </summary>
        private readonly double _scale;
        private readonly string _nodeDisplayName;
        private readonly string _sceneName;
        /// <summary>
        /// The model coordinate system, built once. AddPointToGrid maps every grid point through it
        /// before converting units.
        /// </summary>
        private readonly Transform_d _coordinatesSystem;
        #endregion
        #region Interface IIfcBuilding
        public IfcFileFactory FileFactory => _project.FileFactory;
        /// <summary>
        /// The aggregate of the building's aggregation relationship. WriteLevelsAndGrids appends
        /// each storey to it.
        /// </summary>
        public IntPtr ElementsHandler { get; private set; }
        /// <summary>
        /// The building's local placement. Every storey placement is created relative to it.
        /// </summary>
        public IntPtr PlacementHandler { get; private set; }
        public IntPtr OwnerHistory => _project.OwnerHistory;
        public IntPtr GeometricRepresentationContext => _project.GeometricRepresentationContext;
        public IntPtr DegreesUnit => _project.DegreesUnit;

        // Returns Site Location Matrix
        public Matrix4 SitePlacement { get; private set; }
        #endregion
        #region Protected Properties
        /// <summary>
        /// The IFCBUILDING instance created in Init.
        /// </summary>
        protected IntPtr Handler { get; private set; }
        /// <summary>
        /// Left to derived classes. It is still unset while this constructor runs, and Init does
        /// not use it.
        /// </summary>
        protected abstract IIfcElementFactory ElementFactory { get; }
        #endregion
        #region Constructors and Destructors
        /// <summary>
        /// Fields are assigned before Init, because Init's helpers read _scale, _settings,
        /// _context, _nodeDisplayName and _sceneName.
        /// </summary>
        protected BaseIfcBuilding(IfcProject project, BaseIfcTypeDeducer typeDeducer, double scale, IfcContext context, IModel model)
        {
            _project = project;
            _typeDeducer = typeDeducer;
            _scale = scale;
            _context = context;
            _settings = context.IfcExportSettings;
            _nodeDisplayName = model.Node.DisplayName;
            _sceneName = model.Node.SceneName;
            _coordinatesSystem = new Transform_d(model.CoordinatesSystem.Matrix, true, false);

            Init(model);
        }

        #endregion
        #region Public Methods
        // Processes global levels and global grids, gets corresponding model properties, parses them
        // Creates chains of hierarchy from top to bottom
        public void WriteLevelsAndGrids(Matrix4 modelRotation, ModelScale modelScale, Dictionary<string, LevelDef> levels, List<List<GridDef>> gridModels)
        {
            // Select is lazy, so this lambda runs only while the foreach below enumerates it, once
            // per level. That includes the _levels.Add call and the grid writing.
            var levelsPlacements = levels.Select(kvp =>
            {

                // Global levels share the same items as the root model level, so they are located at (0, 0, 0)
                var placement = new Matrix4(modelRotation).inverse();
                // The inverse model rotation cancels that rotation for the storey, and only Z is
                // set. For example, elevation 10 with modelScale.Z 0.3048 gives 3.048.
                placement._43 = kvp.Value.elevation * modelScale.Z;
                // The storey placement is relative to the building placement, so it inherits the
                // building's offset.
                var ifcLocalPlacementInstance = _project.FileFactory.CreateLocalPlacementInstance(placement, PlacementHandler);

                // Create Building Storey element
                var buildingStorey = CreateBuildingStorey(kvp.Value, modelScale, _project.OwnerHistory, ifcLocalPlacementInstance);
                // Parents of each level
                var ifcRelContainedInBuildingStorey =
                    _project.FileFactory.CreateRelContainedInSpatialStructure("BuildingStoreyContainer", "Container for Building Elements", buildingStorey,
                        _project.OwnerHistory);
                // RelatedElements is the containment relationship that WriteGrid later appends
                // grids to. Elevation repeats the scaled Z written into the placement.
                var lvl = new IfcLevelDef
                {
                    LevelInstance = buildingStorey,
                    RelatedElements = ifcRelContainedInBuildingStorey,
                    Placement = ifcLocalPlacementInstance,
                    Elevation = kvp.Value.elevation * modelScale.Z,

                };
                // Add throws on a key that is already stored, so a second call with overlapping
                // keys fails partway, after earlier storeys have been written.
                _levels.Add(kvp.Key, lvl);
                // Every grid model is written under every level, so N levels and M grid models
                // give N×M IFCGRID instances.
                WriteGrids(lvl, gridModels, modelScale);
                return buildingStorey;
            });
            foreach (var o in levelsPlacements)
            {
                // Appending to ElementsHandler makes each storey a child of the building.
                Engine.sdaiAppend(ElementsHandler, Engine.sdaiINSTANCE, o);
            }
        }

        // Gets corresponding model properties, parses them
        // Parses hierarchy to write model object 
        public void WriteObject(IObject obj)
        {
            // Search for level one time
            var levelDef = GetLevel(obj);

            // The level is looked up once before the switch, and every branch receives the same
            // nullable result.
            switch (obj.NodeType)
            {
                case HierarchyNodeType.RevitInstance:
                    // A Revit instance with no matching Layer level is skipped. With a match, its
                    // properties are attached to that storey, and no element is created for it.
                    if (levelDef != null)
                        ElementFactory.ParseProperties(obj.Properties.ToList(), levelDef.Value.LevelInstance);
                    break;
                case HierarchyNodeType.Group:
                    // Groups always become parent objects, whether or not a level was found.
                    ElementFactory.CreateParentObject(obj, _typeDeducer, levelDef);
                    break;
                // Geometry nodes that are neither RegularObject nor PointCloudObject do not match
                // here and fall to the default branch.
                case HierarchyNodeType.Geometry when obj is RegularObject or PointCloudObject:
                    ElementFactory.CreateGeometryObject(obj, _typeDeducer, levelDef, _scale);
                    break;
                default:
                {
                    // Remaining node types, including that unmatched geometry, become parent
                    // objects only when ExportHierarchy is on; otherwise nothing is written for
                    // them.
                    if (obj.NodeType != HierarchyNodeType.RevitInstance && _context.IfcExportSettings.ExportHierarchy)
                        ElementFactory.CreateParentObject(obj, _typeDeducer, levelDef);
                    break;
                }

            }
        }
        /// <summary>
        /// Returns the storey for the first property named or displayed as Layer whose non-null
        /// value, as a string, is a key in _levels. Properties with other values are passed over.
        /// Any exception is logged and treated as no level.
        /// </summary>
        private IfcLevelDef? GetLevel(IObject obj)
        {
            try
            {
                // Both the attribute name and the display name are checked, so either spelling
                // source can carry the level key.
                var level = obj.Properties.Where(p =>
                        (p.Attrib.name == "Layer" || p.Attrib.display_name == "Layer") && p.Value?.AsObject != null)
                    .Select(p => p.Value.AsObject.ToString())
                    .FirstOrDefault(k => _levels.ContainsKey(k));

                return level != null ? _levels[level] : null;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteException("On GetLevel Exception occured", ex);
            }
            return null;
        }
        #endregion
        #region Private Methods
        // Creates native building storey
        private IntPtr CreateBuildingStorey(LevelDef levelDef, ModelScale modelScale, IntPtr ifcOwnerHistoryInstance, IntPtr ifcBuildingStoreyLocalPlacementInstance)
        {
            // The placement passed in is the one WriteLevelsAndGrids made relative to the
            // building.
            var ifcBuildingStorey = _project.FileFactory.CreateInstance("IFCBUILDINGSTOREY", instance =>
            {
                Engine.sdaiPutAttrBN(instance, "GlobalId", Engine.sdaiUNICODE,
                    Encoding.Unicode.GetBytes(CompressedGuidFactory.Build()));
                Engine.sdaiPutAttrBN(instance, "OwnerHistory", Engine.sdaiINSTANCE, ifcOwnerHistoryInstance);
                Engine.sdaiPutAttrBN(instance, "Name", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(levelDef.name));
                Engine.sdaiPutAttrBN(instance, "Description", Engine.sdaiUNICODE,
                    Encoding.Unicode.GetBytes("Building Storey"));
                Engine.sdaiPutAttrBN(instance, "ObjectPlacement", Engine.sdaiINSTANCE,
                    ifcBuildingStoreyLocalPlacementInstance);
                Engine.sdaiPutAttrBN(instance, "CompositionType", Engine.sdaiENUM, "ELEMENT");
                // This is the same scaled value as the placement's Z, for example 12 × 0.3048 =
                // 3.6576.
                var elevation = levelDef.elevation * modelScale.Z;
                Engine.sdaiPutAttrBN(instance, "Elevation", Engine.sdaiREAL, ref elevation);
            });
            return ifcBuildingStorey;
        }
        private void WriteGrids(IfcLevelDef ifcLevelDef, List<List<GridDef>> gridModels, ModelScale modelScale)
        {
            // Each grid model becomes its own IFCGRID under the given storey.
            foreach (var gridModel in gridModels)
            {
                WriteGrid(ifcLevelDef, gridModel, modelScale);
            }
        }
        private void WriteGrid(IfcLevelDef ifcLevelDef, IReadOnlyList<GridDef> gridModel, ModelScale modelScale)
        {
            // Only IFC2x3 and IFC4 produce a grid. Other schema types log a warning and add
            // nothing to the level.
            switch (_context.IfcType)
            {
                case ArgsExportIFC.IFCType.IFC2x3:
                case ArgsExportIFC.IFCType.IFC4:
                {
                    var instance = FileFactory.CreateInstance("IFCGRID");
                    Engine.sdaiPutAttrBN(instance, "GlobalId", Engine.sdaiUNICODE, CompressedGuidFactory.New());
                    Engine.sdaiPutAttrBN(instance, "OwnerHistory", Engine.sdaiINSTANCE, OwnerHistory);
                    // The grid is placed at identity relative to the storey placement.
                    var locationInstance = FileFactory.CreateLocalPlacementInstance(Matrix4.CreateIdentity(false), ifcLevelDef.Placement);
                    Engine.sdaiPutAttrBN(instance, "ObjectPlacement", Engine.sdaiINSTANCE, locationInstance);

                    // The shape representation built below is appended to representations.
                    var productDefinitionShapeInstance = FileFactory.CreateProductDefinitionShape(out var representations);
                    Engine.sdaiPutAttrBN(instance, "Representation", Engine.sdaiINSTANCE, productDefinitionShapeInstance);
                    // A new Body/Model subcontext under the project's geometric context is created
                    // for each grid.
                    var geometricRepresentationContext = FileFactory.CreateInstance("IFCGEOMETRICREPRESENTATIONSUBCONTEXT");
                    Engine.sdaiPutAttrBN(geometricRepresentationContext, "ContextIdentifier", Engine.sdaiSTRING, "Body");
                    Engine.sdaiPutAttrBN(geometricRepresentationContext, "ContextType", Engine.sdaiSTRING, "Model");
                    Engine.sdaiPutAttrBN(geometricRepresentationContext, "ParentContext", Engine.sdaiINSTANCE, GeometricRepresentationContext);
                    Engine.sdaiPutAttrBN(geometricRepresentationContext, "TargetView", Engine.sdaiENUM, Engine.MODEL_VIEW);
                    var instanceInstance5 = FileFactory.CreateInstance("IFCSHAPEREPRESENTATION");
                    Engine.sdaiPutAttrBN(instanceInstance5, "ContextOfItems", Engine.sdaiINSTANCE, geometricRepresentationContext);
                    Engine.sdaiPutAttrBN(instanceInstance5, "RepresentationIdentifier", Engine.sdaiSTRING, "FootPrint");
                    Engine.sdaiPutAttrBN(instanceInstance5, "RepresentationType", Engine.sdaiSTRING, "GeometricCurveSet");
                    Engine.sdaiAppend(representations, Engine.sdaiINSTANCE, instanceInstance5);
                    // The representation's Items and the grid's UAxes are filled in parallel: each
                    // accepted curve goes into both.
                    var gridLinesRepresentations = Engine.sdaiCreateAggrBN(instanceInstance5, "Items");
                    var uCoordinatesAggregation = Engine.sdaiCreateAggrBN(instance, "UAxes");
                    var gridLines = new List<GridDef>();
                    // Processing of different vim grid lines
                    for (var index = 0; index < gridModel.Count; index++)
                    {
                        var gridModelLine = gridModel[index];
                        gridLines.Add(gridModelLine);
                        // Consecutive entries with the same name form one axis. For names A, A, B,
                        // index 0 continues, index 1 writes A from two segments, and index 2
                        // writes B alone. Equal names that are not adjacent give separate axes.
                        if ((index + 1 < gridModel.Count) && gridModel[index + 1].name == gridModelLine.name) continue;

                        var ifcCurveInstance = CreateGridLine(gridLines, modelScale);
                        // The list is cleared before the zero check, so a failed curve does not
                        // carry its segments into the next axis.
                        gridLines.Clear();
                        // A zero handle means no curve was produced, so no axis is written for
                        // that name.
                        if (ifcCurveInstance == IntPtr.Zero) continue;
                        var gridAxis = FileFactory.CreateInstance("IFCGRIDAXIS");
                        // The tag comes from the group's last segment, whose name all segments in
                        // the group share.
                        Engine.sdaiPutAttrBN(gridAxis, "AxisTag", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(gridModelLine.name));
                        Engine.sdaiPutAttrBN(gridAxis, "AxisCurve", Engine.sdaiINSTANCE, ifcCurveInstance);
                        Engine.sdaiPutAttrBN(gridAxis, "SameSense", Engine.sdaiLOGICAL, "T");
                        Engine.sdaiAppend(uCoordinatesAggregation, Engine.sdaiINSTANCE, gridAxis);
                        Engine.sdaiAppend(gridLinesRepresentations, Engine.sdaiINSTANCE, ifcCurveInstance);
                    }
                    // Appending to the storey's containment relationship makes the grid a storey
                    // element.
                    Engine.sdaiAppend(ifcLevelDef.RelatedElements, Engine.sdaiINSTANCE, instance);
                    break;
                }
                default:
                    amazon.lib.Log.Warning($"Grids export not supported yet for {_context.IfcType}");
                    break;
            }
        }
        /// <summary>
        /// Returns a polyline for IFC2x3 and IFC4. For other schema types it logs a warning and
        /// returns IntPtr.Zero, which WriteGrid skips.
        /// </summary>
        private IntPtr CreateGridLine(IReadOnlyList<GridDef> grid, ModelScale modelScale)
        {
            switch (_context.IfcType)
            {
                case ArgsExportIFC.IFCType.IFC2x3:
                case ArgsExportIFC.IFCType.IFC4:
                    return CreatePolyLineGrid(grid, modelScale);
            }

            amazon.lib.Log.Warning($"Grids export not supported yet for {_context.IfcType}");
            return IntPtr.Zero;
        }
        /// <summary>
        /// Chains one axis's segments into a single polyline, writing each shared point once within
        /// a 0.001 tolerance; segments may run in either direction. Trace (0,0)→(1,0) then
        /// (2,0)→(1,0): the first joins the next at its end, so only (0,0) is written. The last
        /// joins the previous at its end, so uninterrupted becomes false and it writes (1,0) then
        /// (2,0). An empty list returns a polyline with no points, not IntPtr.Zero.
        /// </summary>
        private IntPtr CreatePolyLineGrid(IReadOnlyList<GridDef> polyGrid, ModelScale modelScale)
        {
            var polyline = FileFactory.CreateInstance("IFCPOLYLINE");
            var points = Engine.sdaiCreateAggrBN(polyline, "Points");
            var uninterrupted = true;
            for (var index = 0; index < polyGrid.Count; index++)
            {
                var line = polyGrid[index];
                var nextLine = index + 1 < polyGrid.Count ? polyGrid[index + 1] : null;

                // A start is disconnected when the next segment neither begins nor ends there. For
                // the last segment, both flags are true.
                var isStartPointDisconnected =
                    nextLine == null || !nextLine.start.AlmostEqual(line.start, 0.001f) && !nextLine.end.AlmostEqual(line.start, 0.001f);
                var isEndPointDisconnected =
                    nextLine == null || !nextLine.start.AlmostEqual(line.end, 0.001f) && !nextLine.end.AlmostEqual(line.end, 0.001f);

                // A segment that joins its next neighbour by its start point flips the order; the
                // last segment's order follows how it joins the previous segment.
                if (isEndPointDisconnected && !isStartPointDisconnected) uninterrupted = false;
                if (nextLine == null)
                    uninterrupted = index == 0 || !polyGrid[index - 1].start.AlmostEqual(line.end, 0.001f) && !polyGrid[index - 1].end.AlmostEqual(line.end, 0.001f);

                // Forward segments write start then end, and reversed ones end then start. A point
                // shared with the next segment is left for that segment to write. A single segment
                // has index 0, so it writes start then end.
                if (isStartPointDisconnected && uninterrupted)   AddPointToGrid(points, line.start, modelScale);
                if (isEndPointDisconnected) AddPointToGrid(points, line.end, modelScale);
                if (isStartPointDisconnected && !uninterrupted)  AddPointToGrid(points, line.start, modelScale);
            }

            return polyline;
        }
        private void AddPointToGrid(IntPtr points, Vector3 point, ModelScale modelScale)
        {
            var globalPoint = _coordinatesSystem.TransformPoint(point) * 0.3048; //Translate feet to meters 
            // Model scale is applied per axis after the unit conversion. For example, a
            // transformed x of 10 with modelScale.X 1 gives 3.048.
            var pointInstance = FileFactory.CreateCartesianPointInstance(globalPoint.x * modelScale.X, globalPoint.y * modelScale.Y, globalPoint.z * modelScale.Z);
            Engine.sdaiAppend(points, Engine.sdaiINSTANCE, pointInstance);
        }

        // Fields initialisation

        private void Init(IModel model)
        {
            // The building placement starts as identity, so by default the whole offset sits on
            // the site.
            SitePlacement = CreateBuildingTransform(model.Translation); // Sets current building placement coordinates
            var buildingPlacement = Matrix4.CreateIdentity(false); // Sets building placement for siteLocation parent

            // The elevation is captured before Z may be zeroed. With UseRefElevation, the height
            // moves into the site's RefElevation and out of its placement, unless
            // DuplicateElevation keeps it in both.
            var refElevation = _settings.UseRefElevation ? SitePlacement._43 : 0; // Building elevation from parent
            if (_settings.UseRefElevation && !_settings.DuplicateElevation) SitePlacement._43 = 0; // 100% matching requirements for Navis(IFC2x3/IFC4) and Tekla(IFC2x3) exports

            // Swapping exchanges only the translation entries, moving the offset from the site to
            // the building. Translation (10, 20, 5) with _scale 2 and UseRefElevation off leaves
            // the site at the origin and puts the building at (20, 40, 10).
            if (_settings.SwapPlacementLocations)
            {
                (buildingPlacement._41, SitePlacement._41) = (SitePlacement._41, buildingPlacement._41);
                (buildingPlacement._42, SitePlacement._42) = (SitePlacement._42, buildingPlacement._42);
                (buildingPlacement._43, SitePlacement._43) = (SitePlacement._43, buildingPlacement._43);
            }

            // Create Building Location
            _siteHandler = CreateSite(SitePlacement, refElevation, out _sitePlacementHandler);

            // CreateBuilding reads _sitePlacementHandler, which is why CreateSite is called first.
            Handler = CreateBuilding(buildingPlacement, out var ifcBuildingPlacement);
            PlacementHandler = ifcBuildingPlacement;

            // This relationship's aggregate becomes ElementsHandler; storeys are appended to it
            // later.
            ElementsHandler = FileFactory.CreateRelAggregates("BuildingContainer", "BuildingContainer for BuildingStories", Handler, OwnerHistory);

            FileFactory.CreateRelAggregates("SiteContainer", "SiteContainer For Buildings", _siteHandler, Handler, OwnerHistory);

            // Links the site to the project handle, completing project → site → building.
            FileFactory.CreateRelAggregates("ProjectContainer", "ProjectContainer for Sites", _project.Handler, _siteHandler, OwnerHistory);
        }
        private IntPtr CreateSite(Matrix4 siteOrigin, double refElevation, out IntPtr sitePlacement)
        {
            var siteLocationInstance = IntPtr.Zero;

            var ifcBuildingSite = FileFactory.CreateInstance("IFCSITE", instance =>
            {
                Engine.sdaiPutAttrBN(instance, "GlobalId", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(CompressedGuidFactory.Build()));
                Engine.sdaiPutAttrBN(instance, "OwnerHistory", Engine.sdaiINSTANCE, OwnerHistory);
                Engine.sdaiPutAttrBN(instance, "Name", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("Default Site"));
                Engine.sdaiPutAttrBN(instance, "Description", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("Description of Default Site"));
                var hRelative = IntPtr.Zero;

                // The zero relative handle means the site placement is not relative to any other
                // placement.
                siteLocationInstance = FileFactory.CreateLocalPlacementInstance(siteOrigin, hRelative);
                Engine.sdaiPutAttrBN(instance, "ObjectPlacement", Engine.sdaiINSTANCE, siteLocationInstance);
                Engine.sdaiPutAttrBN(instance, "CompositionType", Engine.sdaiENUM, "ELEMENT");

                // RefLatitude and RefLongitude are each written as three zero integers, in the
                // degrees, minutes, seconds form of an IFC compound plane angle.
                var refLatitude = Engine.sdaiCreateAggrBN(instance, "RefLatitude");
                var firtsLatitude = 0L;
                var secondLatitude = 0L;
                var thirdLatitude = 0L;

                Engine.sdaiAppend(refLatitude, Engine.sdaiINTEGER, ref firtsLatitude);
                Engine.sdaiAppend(refLatitude, Engine.sdaiINTEGER, ref secondLatitude);
                Engine.sdaiAppend(refLatitude, Engine.sdaiINTEGER, ref thirdLatitude);

                var refLongitude = Engine.sdaiCreateAggrBN(instance, "RefLongitude");
                var firtsLongitude = 0L;
                var secondLongitude = 0L;
                var thirdLongitude = 0L;

                Engine.sdaiAppend(refLongitude, Engine.sdaiINTEGER, ref firtsLongitude);
                Engine.sdaiAppend(refLongitude, Engine.sdaiINTEGER, ref secondLongitude);
                Engine.sdaiAppend(refLongitude, Engine.sdaiINTEGER, ref thirdLongitude);

                // Receives the elevation Init took from the site translation, or 0 without
                // UseRefElevation.
                Engine.sdaiPutAttrBN(instance, "RefElevation", Engine.sdaiREAL, ref refElevation);
            });
            // The out value is read from the captured local after CreateInstance returns, so it
            // stays IntPtr.Zero unless the callback has run by then.
            sitePlacement = siteLocationInstance;
            return ifcBuildingSite;
        }

        private IntPtr CreateBuilding(Matrix4 placement, out IntPtr buildingPlacementHandler)
        {
            // The building's placement is relative to the site's placement.
            var ifcLocalPlacement = FileFactory.CreateLocalPlacementInstance(placement, _sitePlacementHandler);
            var ifcBuilding = FileFactory.CreateInstance("IFCBUILDING", instance =>
            {
                Engine.sdaiPutAttrBN(instance, "GlobalId", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(CompressedGuidFactory.Build()));
                Engine.sdaiPutAttrBN(instance, "OwnerHistory", Engine.sdaiINSTANCE, OwnerHistory);
                Engine.sdaiPutAttrBN(instance, "Name", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(_nodeDisplayName));
                Engine.sdaiPutAttrBN(instance, "LongName", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(_sceneName));
                Engine.sdaiPutAttrBN(instance, "Description", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(_context.ProjectTitle));
                Engine.sdaiPutAttrBN(instance, "ObjectPlacement", Engine.sdaiINSTANCE, ifcLocalPlacement);
                // This is nonzero only when SwapPlacementLocations moved a nonzero site Z onto the
                // building placement.
                var refElevation = placement._43; // Building reference elevation for child sites
                if (_settings.UseRefElevation && !_settings.DuplicateElevation) placement._43 = 0; // 100% matching requirements for Navis(IFC2x3/IFC4) and Tekla(IFC2x3) exports
                Engine.sdaiPutAttrBN(instance, "ElevationOfRefHeight", Engine.sdaiREAL, ref refElevation);
                Engine.sdaiPutAttrBN(instance, "CompositionType", Engine.sdaiENUM, "ELEMENT");
            });
            buildingPlacementHandler = ifcLocalPlacement;
            return ifcBuilding;
        }
        // Translate vim building placement to ifc building placement
        private Matrix4 CreateBuildingTransform(Vector3d translation)
        {
            // Only the listed components are set, and the translation is scaled. For example,
            // (100, 50, 10) with _scale 0.3048 gives (30.48, 15.24, 3.048).
            var matrix = new Matrix4(false)
            {
                _11 = 1,
                _12 = 0,
                _13 = 0,
                _31 = 0,
                _32 = 0,
                _33 = 1,
                _41 = translation.x * _scale,
                _42 = translation.y * _scale,
                _43 = translation.z * _scale
            };
            return matrix;
        }
        #endregion
    }
}
