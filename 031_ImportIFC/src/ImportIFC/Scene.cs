/*
 * Walks the IFC relationship tree from the project instance and turns each element's geometry into
 * meshes and node data on the base scene. ExportModel opens an entity for the project, writes its
 * meshes, then recursively follows aggregation, nesting and spatial containment relationships.
 * Every visited instance is wrapped in a StartEntity, PushEntity and DoneEntity sequence on the
 * shared IfcEntityExport, so meshes land under the entity that was open when they were written.
 * Levels collected through AddLevel are stored with GridDefs after the walk ends. Done must be
 * called last, because it finalizes and discards the entity export.
 */
using System.Runtime.InteropServices;
using System.Text;
using IfcEngine;
using ImportIFC.RDF;
using Evvirel;
using vimexp;
using Log = amazon.lib.Log;

namespace ImportIFC
{
    class Scene : vimexp.Scene
    {
        private readonly List<vim.LevelDef> _levelDefs;
        private readonly string _sceneName;
        /// <summary>
        /// Set by ExportModel before traversal and passed to every MeshManager that GetMeshes
        /// creates.
        /// </summary>
        private vim.LinesExportMode _linesExportMode;

        /// <summary>
        /// Shared by the whole recursion; each StartEntity that returns an id must be closed by a
        /// matching DoneEntity in nested order.
        /// </summary>
        private IfcEntityExport _entityExport;

        public Scene(vimexp.Project.SceneStorageDesc sc, IfcModel ifcModel) : base(sc, new DefaultUnitInfo())
        {
            IfcModel = ifcModel;

            vim.VimedTreeNode node = sc.node;
            // Reuses the node's bounding box, creating one if it is missing, so bbox and the tree
            // node refer to the same object.
            bbox = node.aabb ??= new vim.BoundingBoxXYZ();

            _levelDefs = new List<vim.LevelDef>();
            _entityExport = new IfcEntityExport(sc.EntityStorage);
            _sceneName = sc.node.DisplayName;

            var unit = IfcUnitInfo.Create(ifcModel);

            SetUnits(unit);
            Units = unit.UnitsCollection;

            GridDefs = new vim.GridDefCollection { grids = new List<vim.GridDef>() };
        }

        /// <summary>
        /// The cast assumes the base unit info is an IfcUnitInfo, although the constructor passes a
        /// DefaultUnitInfo to the base and then hands an IfcUnitInfo to SetUnits.
        /// </summary>
        public IfcUnitInfo UnitInfo => (IfcUnitInfo)base.UnitInfo;
        public IReadOnlyDictionary<string, global::ImportIFC.RDF.IfcUnit> Units { get; }
        public vim.GridDefCollection GridDefs { get; }
        public IfcModel IfcModel { get; }

        /// <summary>
        /// Returns true when any of the three inverse relationship aggregates exists and holds at
        /// least one member. It counts relationships, not related objects, so a relationship with
        /// an empty related list still counts as a child.
        /// </summary>
        public static bool HasChildren(nint objectPtr)
        {
            Engine.sdaiGetAttrBN(objectPtr, Encoding.Unicode.GetBytes("IsDecomposedBy"), Engine.sdaiAGGR, out IntPtr isDecomposedBy);
            Engine.sdaiGetAttrBN(objectPtr, Encoding.Unicode.GetBytes("IsNestedBy"), Engine.sdaiAGGR, out IntPtr isNestedBy);
            Engine.sdaiGetAttrBN(objectPtr, Encoding.Unicode.GetBytes("ContainsElements"), Engine.sdaiAGGR, out IntPtr containsElements);

            return isDecomposedBy != IntPtr.Zero && Engine.sdaiGetMemberCount(isDecomposedBy) > 0 ||
                isNestedBy != IntPtr.Zero && Engine.sdaiGetMemberCount(isNestedBy) > 0 ||
                containsElements != IntPtr.Zero && Engine.sdaiGetMemberCount(containsElements) > 0;
        }

        /// <summary>
        /// Sums the related objects over every relationship in the three aggregates. For example,
        /// one IfcRelAggregates with 2 objects plus one IfcRelContainedInSpatialStructure with 3
        /// elements gives 5.
        /// </summary>
        public static long GetChildrenCount(nint objectPtr)
        {
            long childrenCount = 0;

            Engine.sdaiGetAttrBN(objectPtr, Encoding.Unicode.GetBytes("IsDecomposedBy"), Engine.sdaiAGGR, out IntPtr decomposedAggr);
            if (decomposedAggr != IntPtr.Zero)
            {
                long objectsCount = Engine.sdaiGetMemberCount(decomposedAggr);
                for (long i = 0; i < objectsCount; i++)
                {
                    Engine.engiGetAggrElement(decomposedAggr, i, Engine.sdaiINSTANCE, out IntPtr relObject);
                    Engine.sdaiGetAttrBN(relObject, Encoding.Unicode.GetBytes("RelatedObjects"), Engine.sdaiAGGR, out var ifcRelatedObjects);
                    childrenCount += Engine.sdaiGetMemberCount(ifcRelatedObjects);
                }
            }

            long nestsCount = 0;

            Engine.sdaiGetAttrBN(objectPtr, Encoding.Unicode.GetBytes("IsNestedBy"), Engine.sdaiAGGR, out IntPtr nestedByAggr);
            if (nestedByAggr != IntPtr.Zero)
            {
                long objectsCount = Engine.sdaiGetMemberCount(nestedByAggr);
                for (long i = 0; i < objectsCount; i++)
                {
                    Engine.engiGetAggrElement(nestedByAggr, i, Engine.sdaiINSTANCE, out IntPtr relObject);
                    Engine.sdaiGetAttrBN(relObject, Encoding.Unicode.GetBytes("RelatedObjects"), Engine.sdaiAGGR, out var ifcRelatedObjects);
                    nestsCount += Engine.sdaiGetMemberCount(ifcRelatedObjects);
                }
            }

            long containsCount = 0;

            Engine.sdaiGetAttrBN(objectPtr, Encoding.Unicode.GetBytes("ContainsElements"), Engine.sdaiAGGR, out IntPtr containsElementsAggr);
            if (containsElementsAggr != IntPtr.Zero)
            {
                long objectsCount = Engine.sdaiGetMemberCount(containsElementsAggr);
                for (long i = 0; i < objectsCount; i++)
                {
                    Engine.engiGetAggrElement(containsElementsAggr, i, Engine.sdaiINSTANCE, out IntPtr relObject);
                    Engine.sdaiGetAttrBN(relObject, Encoding.Unicode.GetBytes("RelatedElements"), Engine.sdaiAGGR, out var ifcRelatedObjects);
                    containsCount += Engine.sdaiGetMemberCount(ifcRelatedObjects);
                }
            }

            return childrenCount + nestsCount + containsCount;
        }

        public void ExportModel(IProgressBar exportProgress, vim.LinesExportMode linesExportMode)
        {
            _linesExportMode = linesExportMode;

            // The first IfcProject instance in the model is the root of the traversal.
            Engine.engiGetAggrElement(Engine.sdaiGetEntityExtentBN(IfcModel.ModelPtr, Encoding.Unicode.GetBytes("IfcProject")), 0, Engine.sdaiINSTANCE, out IntPtr projectPtr);

            int nEntity = _entityExport.StartEntity(projectPtr, IfcModel);
            // An id of -1 means no entity was started, so nothing is pushed and DoneEntity is
            // skipped. Every caller below keeps the same pairing.
            if (nEntity != -1) PushEntity();

            // The project's own geometry is written before its children, while the project entity
            // is still open.
            ParseMeshes(projectPtr, nEntity, exportProgress);
            TraverseChildren(projectPtr, exportProgress);

            if (nEntity != -1) _entityExport.DoneEntity();

            vim.LevelDefCollection levelCollection = new()
            {
                levels = _levelDefs
            };

            // Levels gathered through AddLevel during the traversal are stored together with
            // GridDefs only once the whole tree is done.
            _entityExport.StoreLevels(_sceneName, levelCollection, GridDefs);
        }

        public void AddLevel(vim.LevelDef level) => _levelDefs.Add(level);

        /// <summary>
        /// A storey counts as empty when it has no children, or exactly one child that is an
        /// IfcGrid; in that case the grid is parsed here as a side effect. Non-storeys and storeys
        /// with two or more children are never empty. The single child is looked up through the
        /// first ContainsElements relationship.
        /// </summary>
        private bool LevelIsEmpty(nint levelPtr)
        {
            if (!IsInstanceOf(levelPtr, "IfcBuildingStorey"))
                return false;

            var childrenCount = GetChildrenCount(levelPtr);
            if (childrenCount > 1)
                return false;

            if (childrenCount == 0)
                return true;

            Engine.sdaiGetAttrBN(levelPtr, Encoding.Unicode.GetBytes("ContainsElements"), Engine.sdaiAGGR, out var tmp);
            Engine.engiGetAggrElement(tmp, 0, Engine.sdaiINSTANCE, out var relContainedInSpatialStructure);
            Engine.sdaiGetAttrBN(relContainedInSpatialStructure, Encoding.Unicode.GetBytes("RelatedElements"), Engine.sdaiAGGR, out var ifcRelatedObjects);
            Engine.engiGetAggrElement(ifcRelatedObjects, 0, Engine.sdaiINSTANCE, out var child);

            var isGrid = IsInstanceOf(child, "IfcGrid");
            if (isGrid) Grids.ParseGrids(IfcModel.ModelPtr, child);

            return isGrid;
        }

        /// <summary>
        /// Fetches counts only for instances found in the model's item map, and skips items without
        /// vertices. An instance that has children gets one write under its own pushed entity.
        /// Otherwise the first write goes under entityId, and further parts are written while
        /// NextIndex stays positive, each under a pushed entity. The finally block frees the index
        /// buffers and engine memory even on cancel or exception.
        /// </summary>
        private void ParseMeshes(IntPtr objectPtr, int entityId, IProgressBar progress)
        {
            if (IfcModel.Items.TryGetValue(objectPtr, out var ifcItem))
                IfcModel.RetrieveVerticesAndIndicesCount(ifcItem);

            if (ifcItem is not { HasGeometry: true })
                return;

            try
            {
                if (HasChildren(objectPtr))
                {
                    WriteMeshes(ifcItem, entityId, progress, true);
                    return;
                }

                WriteMeshes(ifcItem, entityId, progress);
                if (progress.isCanceled)
                    return;

                var i = 0;
                while (ifcItem.NextIndex > 0)
                {
                    i++;
                    Log.Write($"Part mesh num {i}");
                    WriteMeshes(ifcItem, entityId, progress, true);
                    if (progress.isCanceled)
                        return;
                }
            }
            finally
            {
                ifcItem.Clear();
                Engine.cleanMemory(IfcModel.ModelPtr, 0);
            }
        }

        /// <summary>
        /// Items below the trimming threshold go through plain GetMeshes. Larger items use
        /// GetSplitMeshes on the first pass, when NextIndex is not positive, and the continuation
        /// form of GetMeshes on later passes.
        /// </summary>
        private IReadOnlyList<Mesh> GetMeshes(IfcItem ifcItem, IProgressBar progress)
        {
            var meshManager = new MeshManager(ifcItem, _linesExportMode);
            if (!ifcItem.MustBeTrimmed)
                return meshManager.GetMeshes(progress).ToList();

            return ifcItem.NextIndex <= 0
                ? meshManager.GetSplitMeshes(progress).ToList()
                : meshManager.GetMeshes(progress, true).ToList();
        }

        /// <summary>
        /// Adds each mesh to the scene and records one node for the batch, using the first mesh's
        /// materials and its offset as the geometry translation. When no meshes come back, it only
        /// logs a warning with the object's GlobalID.
        /// </summary>
        private void WriteMeshes(IfcItem item, int entityId, IProgressBar progress, bool pushEntity = false)
        {
            progress.PerformStep(item.IfcType);

            IReadOnlyList<Mesh> meshes = GetMeshes(item, progress);

            if (!meshes.Any())
            {
                Engine.sdaiGetAttrBN(item.Instance, Encoding.Unicode.GetBytes("GlobalID"), Engine.sdaiUNICODE, out var ifcGuidPtr);
                var ifcGuid = Marshal.PtrToStringUni(ifcGuidPtr);
                
                Log.Warning($"Unable to extract meshes for object [IFCGUID={ifcGuid}]");
                
                return;
            }

            if (progress.isCanceled)
                return;

            var nEntity = pushEntity ? _entityExport.StartEntity(item.Instance, IfcModel, true) : -1;
            if (pushEntity && nEntity != -1) PushEntity();

            // ToList forces Add to run for every mesh, not only the first; the node keeps the
            // first returned index together with meshCount.
            int meshIndex = meshes.Select(m => Add(m)).ToList().First();
            Mesh mesh = meshes.First();
            vimexp.NodeData nd = new()
            {
                meshId = meshIndex,
                meshCount = meshes.Count,
                skinId = mesh.StoreMaterials(),
                geometryTransform = vim.Transform_d.CreateTranslation(mesh.vOffset.x, mesh.vOffset.y, mesh.vOffset.z),
                transform = vim.Transform_d.CreateIdentity()
            };
            // The node key comes from the first mesh's Id hash. An entity pushed by this call
            // takes precedence over the caller's entityId.
            AddNodeData(mesh.Id.GetHashCode(), pushEntity ? nEntity : entityId, nd);

            AddBBoxPoint(mesh, nd.transform);

            // Closes only the entity that this call opened.
            if (pushEntity && nEntity != -1)
                _entityExport.DoneEntity();
        }

        /// <summary>
        /// Writes the geometry of each opening that voids this instance, each under its own entity.
        /// It skips relationships with no opening and openings missing from the item map. An
        /// exception is logged and swallowed, which ends the remaining openings of this parent
        /// without aborting the traversal.
        /// </summary>
        private void ExportOpenings(IntPtr iParentInstance, IProgressBar progress)
        {
            try
            {
                Engine.sdaiGetAttrBN(iParentInstance, Encoding.Unicode.GetBytes("HasOpenings"), Engine.sdaiAGGR, out var hasOpenings);
                if (hasOpenings == IntPtr.Zero)
                    return;

                var size = Engine.sdaiGetMemberCount(hasOpenings);
                if (size <= 0)
                    return;

                for (long i = 0; i < size; i++)
                {
                    Engine.engiGetAggrElement(hasOpenings, i, Engine.sdaiINSTANCE, out var ifcRelVoidsElement);
                    if (ifcRelVoidsElement == IntPtr.Zero)
                        continue;

                    Engine.sdaiGetAttrBN(ifcRelVoidsElement, Encoding.Unicode.GetBytes("RelatedOpeningElement"), Engine.sdaiINSTANCE, out var relatedObjectElement);
                    if (relatedObjectElement == IntPtr.Zero || !IfcModel.Items.ContainsKey(relatedObjectElement))
                        continue;

                    var nEntity = _entityExport.StartEntity(relatedObjectElement, IfcModel, true);
                    if (nEntity != -1) PushEntity();

                    ParseMeshes(relatedObjectElement, nEntity, progress);

                    if (nEntity != -1)
                        _entityExport.DoneEntity();
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occured in method ExportOpenings", ex);
            }
        }

        /// <summary>
        /// The three passes run in this fixed order, so aggregated children are written before
        /// nested ones, and those before spatially contained ones.
        /// </summary>
        private void TraverseChildren(IntPtr objectPtr, IProgressBar progress, bool pushEntity = true)
        {
            TraverseOverAggregateProperty(objectPtr, TraverseType.Aggregation, progress, pushEntity);
            TraverseOverAggregateProperty(objectPtr, TraverseType.Nesting, progress, pushEntity);
            TraverseOverAggregateProperty(objectPtr, TraverseType.Spatial, progress, pushEntity);
        }

        /// <summary>
        /// Chooses the inverse attribute, the relationship entity and the related-list attribute
        /// for the pass; any other TraverseType throws from the switch. For IFC2x3 the nesting pass
        /// reads IsDecomposedBy and keeps only IFCRELNESTS, while the aggregation pass keeps only
        /// IFCRELAGGREGATES from the same aggregate.
        /// </summary>
        private void TraverseOverAggregateProperty(IntPtr iParentInstance, TraverseType traverseType, IProgressBar progress, bool pushEntity)
        {
            (string forIfcSchemaDefinition, string usesEntityName, string ifcAggregatePropertyName) = traverseType switch
            {
                TraverseType.Aggregation => ("IsDecomposedBy", "IFCRELAGGREGATES", "RelatedObjects"),
                TraverseType.Nesting => IfcModel.Version == IfcVersion.Ifc2x3 ? ("IsDecomposedBy", "IFCRELNESTS", "RelatedObjects") : ("IsNestedBy", "IFCRELNESTS", "RelatedObjects"),
                TraverseType.Spatial => ("ContainsElements", "IFCRELCONTAINEDINSPATIALSTRUCTURE", "RelatedElements")
            };

            Engine.sdaiGetAttrBN(iParentInstance, Encoding.Unicode.GetBytes(forIfcSchemaDefinition), Engine.sdaiAGGR, out var isDefinedBy);
            if (isDefinedBy == IntPtr.Zero)
                return;

            var size = Engine.sdaiGetMemberCount(isDefinedBy);
            // Openings are exported once per parent, before its contained elements, whenever it
            // has spatial containment relationships.
            if (traverseType is TraverseType.Spatial && size > 0)
                ExportOpenings(iParentInstance, progress);

            for (long i = 0; i < size; i++)
            {
                Engine.engiGetAggrElement(isDefinedBy, i, Engine.sdaiINSTANCE, out var iRelationshipInstance);

                // The inverse aggregate can hold other relationship types, such as aggregation
                // relationships during the IFC2x3 nesting pass, and these are skipped.
                if (!IsInstanceOf(iRelationshipInstance, usesEntityName)) continue;

                Engine.sdaiGetAttrBN(iRelationshipInstance, Encoding.Unicode.GetBytes(ifcAggregatePropertyName), Engine.sdaiAGGR, out var relatedObjects);

                var pTypelessObject = SortByTypes(relatedObjects);
                var spaces = new List<nint>();

                // A group entity per type is opened only when there is more than one related
                // object in total and the caller allows pushing. One wall gives no grouping; two
                // walls, or a wall and a slab, do. A set ReImport turns grouping off.
                var multipleEntities = !(pTypelessObject.Values.Count == 1 && pTypelessObject.Values.ElementAt(0).Count == 1) && pushEntity;
                if (IfcEntityExport.ReImport is not null)
                    multipleEntities = false;

                foreach (var (type, instances) in pTypelessObject)
                {
                    if (progress.isCanceled)
                        return;

                    if (multipleEntities)
                    {
                        _entityExport.StartEntity(type);
                        PushEntity();
                    }

                    foreach (var instance in instances)
                    {
                        switch (type)
                        {
                            // Spaces get their own entity and geometry but no recursion here;
                            // their children are traversed afterwards under one shared entity.
                            case "IfcSpace":
                                {
                                    var entityId = _entityExport.StartEntity(instance, IfcModel, false);
                                    if (entityId != -1) PushEntity();
                                    ParseMeshes(instance, entityId, progress);
                                    if (entityId != -1) _entityExport.DoneEntity();
                                    spaces.Add(instance);

                                    continue;
                                }
                            // Grids are parsed without opening an entity.
                            case "IfcGrid":
                                Grids.ParseGrids(IfcModel.ModelPtr, instance);
                                continue;
                            // An empty storey is still exported as a level, with -1 as its entity
                            // and no traversal, and the active level is then reset.
                            case "IfcBuildingStorey" when LevelIsEmpty(instance):
                                _entityExport.ExportLevel(instance, -1, null);
                                _entityExport.ResetActiveLevel();
                                continue;
                        }

                        var nEntity = _entityExport.StartEntity(instance, IfcModel);
                        if (nEntity != -1) PushEntity();

                        ParseMeshes(instance, nEntity, progress);

                        // Below an IfcElementAssembly, pushEntity is false, so no per-type group
                        // entities are created under it.
                        TraverseChildren(instance, progress, type != "IfcElementAssembly");

                        if (nEntity != -1)
                            _entityExport.DoneEntity();

                        // Resets the active level once the storey's whole subtree has been
                        // written.
                        if (type == "IfcBuildingStorey")
                            _entityExport.ResetActiveLevel();
                    }

                    if (multipleEntities)
                        _entityExport.DoneEntity();
                }

                // Space children are traversed only after every type group, inside one "Related
                // Spaces" entity. With ReImport set, they are not traversed at all.
                if (spaces.Count > 0 && IfcEntityExport.ReImport is null)
                {
                    _entityExport.StartEntity("Related Spaces");
                    PushEntity();

                    foreach (var space in spaces)
                        TraverseChildren(space, progress);

                    _entityExport.DoneEntity();
                }
            }
        }

        /// <summary>
        /// Groups related objects by entity name and keeps the order they are met within each list.
        /// Instances with no type or no readable name are dropped.
        /// </summary>
        private static Dictionary<string, List<nint>> SortByTypes(nint aggregatePtr)
        {
            Dictionary<string, List<nint>> sortMap = new();

            var objectsCount = Engine.sdaiGetMemberCount(aggregatePtr);
            for (long j = 0; j < objectsCount; j++)
            {
                Engine.engiGetAggrElement(aggregatePtr, j, Engine.sdaiINSTANCE, out nint relObject);
                var entityType = Engine.sdaiGetInstanceType(relObject);
                if (entityType == IntPtr.Zero)
                    continue;

                Engine.engiGetEntityName(entityType, Engine.sdaiUNICODE, out var name);
                var type = Marshal.PtrToStringUni(name);

                if (type is null)
                    continue;

                if (!sortMap.TryGetValue(type, out var list))
                    sortMap.Add(type, new List<IntPtr> { relObject });
                else
                    list.Add(relObject);
            }

            return sortMap;
        }

        /// <summary>
        /// Matches the exact entity only, so an instance of a subtype does not count; the entity is
        /// looked up by name on every call.
        /// </summary>
        private bool IsInstanceOf(IntPtr iInstance, string checkType) => Engine.sdaiGetInstanceType(iInstance) == Engine.sdaiGetEntity(IfcModel.ModelPtr, Encoding.Unicode.GetBytes(checkType));

        /// <summary>
        /// Must be the final call: afterwards _entityExport is null, and any export method that
        /// uses it would throw.
        /// </summary>
        public void Done()
        {
            _entityExport.Done();
            _entityExport = null;
        }
    }
}
