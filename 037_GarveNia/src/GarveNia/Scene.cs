/*
 * Builds an export scene from Revit elements. Each element becomes an entity in the entity
 * storage. Elements are grouped under level, category, family and type nodes, which are created
 * the first time they are seen and reused afterwards through nested caches held by LevelInfo.
 * Callers push the hierarchy in order: TryAddLevel, TryAddCategory, TryAddFamily and TryAddType
 * each push a node onto the ElementInfo and mark whether it is new, and StartElement then opens
 * the element's own entity. Geometry goes through ProcessGeomElement into GeomVisitor, which turns
 * solids into triangle surfaces and curves into line surfaces. Rooms, areas and spaces take their
 * own path through CreateSpatialElementGeometry. The IFC seed map and the current element and
 * category are shared across calls, and Cleanup and OnLinkEnd reset the seed map.
 */
using Autodesk.Revit.DB;
using vimexp;
using static vimexp.Project;
using ralveto.db;
using static ralveto.Utils;
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using vim.Vimexp2;

namespace GarveNia
{
    /// <summary>
    /// Scene specialised for Revit that keeps the per-level hierarchy caches, the IFC seed map and
    /// the Revit statistics alongside the base scene state.
    /// </summary>
    class Scene : vimexp.Scene
    {
        /// <summary>
        /// When true, GetColor returns null for graphics styles in the lighting fixture source
        /// category, so GeomVisitor drops those curves and polylines.
        /// </summary>
        static bool SkipLightingFixtureSource = true;

        /// <summary>
        /// Hash of SceneId, combined with the hash of the id string in MakeGuid so the same id
        /// string gives different guids in different scenes.
        /// </summary>
        readonly ulong _sceneIdHash;
        readonly RevitEntityExport _revitEntityExport;
        /// <summary>
        /// Keyed by NoMeshInstanceId; each list holds the instance-local meshes already seen for
        /// that id, searched and extended by CheckInstanceMesh.
        /// </summary>
        readonly Dictionary<ElementId, List<MeshSource>> _noMeshInstances = new Dictionary<ElementId, List<MeshSource>>();
        /// <summary>
        /// Keyed by the level's integer element id; each LevelInfo holds its Categories, which hold
        /// Families, which hold Types, so these caches mirror the exported tree.
        /// </summary>
        readonly Dictionary<int, LevelInfo> _levelInfos = new Dictionary<int, LevelInfo>();
        /// <summary>
        /// Returned by TryAddLevel when the Level tree flag is off, so categories are then cached
        /// on this one shared instance.
        /// </summary>
        readonly LevelInfo _defaultLevelInfo = new LevelInfo();
        public bool IsLinkedIfcModel { get; private set; }
        readonly HashSet<Type> _dbgGeomTypes;
        /// <summary>
        /// Passed to GetAuthoringToolIdAndIfcGuid for each element; Cleanup and OnLinkEnd replace
        /// it with a new empty map, so seeds do not carry over to the next model or link.
        /// </summary>
        internal Dictionary<ElementId, System.Guid> _elementLastIFCSeed = new Dictionary<ElementId, System.Guid>();

        /// <summary>
        /// SceneId comes from the base constructor, so the hash is taken after it has run;
        /// RevitStats is also assigned to stats.cad so the same counters appear in the base
        /// statistics.
        /// </summary>
        internal Scene(SceneStorageDesc sc, string sceneName, Dictionary<ElementId, string> fabricationPartsName, bool isLinkedIfc) : base(sc, new DefaultUnitInfo())
        {
            SceneName = sceneName;
            EntityStorage = sc.EntityStorage;
            SetEntityExport(_revitEntityExport = new RevitEntityExport(EntityStorage));
            _revitEntityExport?.SetFabricationPartsName(fabricationPartsName);
            _sceneIdHash = vim.Hash.Long(SceneId);
            stats.cad = RevitStats = new RevitStats();
            IsLinkedIfcModel = isLinkedIfc;
        }

        public ElementId CurrentElementId { get; set; }
        public ElementId CurrentCategoryId { get; private set; }
        string _currentCategoryName;
        public vimexp.Guid CurrentDecalTextureId { get; set; } = vimexp.Guid.Empty;

        public override string SceneName { get; }

        /// <summary>
        /// Treated as empty only when no meshes were stored and the base entity storage holds no
        /// data.
        /// </summary>
        public bool IsEmpty { get { return MeshesCount == 0 && !base.EntityStorage.HasData; } }
        internal int StatsPrevObjs { get; set; }

        internal Dictionary<string, vim.Vector2> CurrentDecal { get; set; } = new Dictionary<string, vim.Vector2>();
        internal HashSet<int> MirroredEntityIds { get; } = new HashSet<int>();

        internal Dictionary<string, RpcInfo> RpcInfos { get; } = new Dictionary<string, RpcInfo>();

        internal bool LinkBegun { get; set; }
        internal vimexp.EntityStorage EntityStorage { get; }
        internal RevitStats RevitStats { get; }

        /// <summary>
        /// Read from the global settings on every access rather than cached, so a settings change
        /// takes effect on the next read.
        /// </summary>
        static bool ProcessGeomInst => ralveto.Utils.GlobalConfig.SettingsInstance.ProcessGeomInst;

        internal bool IsPartsCategoryVisible { get; set; }

        /// <summary>
        /// Opens a new entity and exports its attributes, adding type attributes only when typeElem
        /// is given and hierarchy parameters only when both element and nodeType are present. The
        /// entity is pushed as current after its data is stored, and the result of AddNodeInstance
        /// is returned.
        /// </summary>
        public bool StartElement(Element element, bool isInstance, string itemName, string typeName, HierarchyNodeType? nodeType, vim.EntityPath path, Element typeElem, out int entityId, int discipline)
        {
            entityId = EntityStorage.StartEntity();
            _revitEntityExport.ExportEntityAttributes(entityId, element, itemName, typeName, "n/a");
            if (typeElem != null)
            {
                _revitEntityExport.ExportRevitTypeEntityAttributes(entityId, typeElem);
            }
            var elementId = element?.Id;
            if (element != null && nodeType != null)
            {
                var authoringToolIdAndGuid = CommonUtils.GetAuthoringToolIdAndIfcGuid(element.Id, IsLinkedIfcModel, _elementLastIFCSeed);
                string guidByDocPath = authoringToolIdAndGuid.Item1;
                string ifcGuid = authoringToolIdAndGuid.Item2;

                EntityStorage.StoreEvvirelParams(entityId, nodeType.Value, guidByDocPath, ifcGuid, path, discipline, IsLinkedIfcModel);
            }


            // Instance id rule: an instance with an element uses the element's integer id (e.g.
            // 1234); an instance without an element uses the new entity id; anything that is not
            // an instance uses 0.
            var instId = isInstance ? element != null ? elementId.IntegerValue : entityId : 0;

            var res = AddNodeInstance(instId, entityId);
            PushEntity();

            return res;
        }
        /// <summary>
        /// Forwards with no type element and discipline 0.
        /// </summary>
        public bool StartElement(Element element, bool isInstance, string itemName, string typeName, HierarchyNodeType? nodeType, vim.EntityPath path, out int entityId)
        {
            return StartElement(element, isInstance, itemName, typeName, nodeType, path, null, out entityId, 0);
        }
        /// <summary>
        /// Places the out parameter before the optional ones so callers can omit the node type,
        /// path, type element and discipline.
        /// </summary>
        public bool StartElement(Element element, bool isInstance, string itemName, string typeName, out int entityId, HierarchyNodeType? nodeType = null, vim.EntityPath path = null, Element sym = null, int discipline = 0)
        {
            return StartElement(element, isInstance, itemName, typeName, nodeType, path, sym, out entityId, discipline);
        }

        /// <summary>
        /// Same instance-id rule as StartElement, but the id comes from the node data storage, no
        /// attributes are exported, and the node is pushed with PushNodeEntity.
        /// </summary>
        public bool StartNodeInstance(Element element, bool isInstance, out int nodeId)
        {
            nodeId = NodeDataStorage.StartInstance();

            var instId = isInstance ? element != null ? element.Id.IntegerValue : nodeId : 0;
            var res = AddNodeInstance(instId, nodeId);

            PushNodeEntity();
            return res;
        }

        /// <summary>
        /// Deterministic: the same idData in the same scene always yields the same guid, because
        /// only the two hashes feed LongToGUID.
        /// </summary>
        internal vimexp.Guid MakeGuid(string idData)
        {
            var h = vim.Hash.Long(idData);
            return vimexp.Utils.LongToGUID(h, _sceneIdHash);
        }

        internal bool HasChildren()
        {
            return Node != null && Node.childs != null && Node.childs.Count > 0;
        }

        /// <summary>
        /// Only acts when DefferedMeshId is set. Each deferred mesh id is registered as a mesh
        /// instance. meshData.meshId takes the id returned by the first registration and only when
        /// it is still zero or negative, so later ids never overwrite it. With WriteSubMeshAsNode
        /// the sorted extra ids are used instead of defferedMeshIds.
        /// </summary>
        internal void UpdateMeshDataDeffered(RevitMeshData meshData)
        {
            if (DefferedMeshId)
            {
                if (Export.WriteSubMeshAsNode)
                {
                    var xx = meshData.GetSortedExtraMeshIds();
                    foreach (var defMeshId in xx)
                    {
                        var meshId = NodeDataStorage.AddMeshInstance(defMeshId);
                        if (meshData.meshId <= 0)
                        {
                            meshData.meshId = meshId;
                        }
                    }
                }
                else
                {
                    foreach (var defMeshId in meshData.defferedMeshIds)
                    {
                        var meshId = NodeDataStorage.AddMeshInstance(defMeshId);
                        if (meshData.meshId <= 0)
                        {
                            meshData.meshId = meshId;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deferred mesh ids are registered before the mesh itself is stored, so meshData.meshId is
        /// settled by then.
        /// </summary>
        internal void StoreMeshData(RevitMeshData meshData, out int meshId, out int skinId)
        {
            UpdateMeshDataDeffered(meshData);
            StoreMeshData(meshData.mesh, meshData.skinMaterials, out meshId, out skinId);
        }

        /// <summary>
        /// Looks the level up in the current document; a missing level is named "NoLevel". With the
        /// Level flag, an unseen level gets a new entity from StartLevel, is cached, and is marked
        /// needSave. A cached level reuses its NodeId with needSave false. With the flag off the
        /// node id is -1 and the shared default LevelInfo is returned. The level node is pushed in
        /// every case.
        /// </summary>
        internal LevelInfo TryAddLevel(ElementId levelId, ElementInfo elemInfo)
        {
            var level = DocumentStack.GetCurrentDocument().GetElement(levelId);
            LevelInfo levelInfo = null;

            elemInfo.nodes_level.elementId = levelId.IntegerValue;
            if (Export.TreeFlags.HasFlag(TreeFlags.Level) && !_levelInfos.TryGetValue(elemInfo.nodes_level.elementId, out levelInfo))
            {
                levelInfo = new LevelInfo { Name = level != null ? level.Name : "NoLevel" };
                StartLevel(level, levelInfo.Path, out elemInfo.nodes_level.id);
                levelInfo.NodeId = elemInfo.nodes_level.id;
                _levelInfos.Add(elemInfo.nodes_level.elementId, levelInfo);
                elemInfo.nodes_level.needSave = true;
            }
            else
            {
                elemInfo.nodes_level.id = levelInfo != null ? levelInfo.NodeId : -1;
                elemInfo.nodes_level.needSave = false;
                if (levelInfo == null)
                {
                    levelInfo = _defaultLevelInfo;
                }
            }
            elemInfo.PushNode(elemInfo.nodes_level);
            return levelInfo;
        }

        /// <summary>
        /// Also records the category as current until ClearCurrentCategory runs. The cache lives on
        /// the LevelInfo, so one category under two levels gets two nodes. With the Category flag
        /// off the node id is -1 and null is returned.
        /// </summary>
        internal CategoryInfo TryAddCategory(LevelInfo levelInfo, Category elementCategory, ElementInfo elemInfo)
        {
            CategoryInfo categoryInfo = null;

            CurrentCategoryId = elementCategory.Id;
            _currentCategoryName = elementCategory.Name;

            elemInfo.nodes_category.elementId = elementCategory.Id.IntegerValue;
            // The parent is read from elemInfo before this call pushes its own node.
            elemInfo.nodes_category.parent_id = elemInfo.currentNodeId;
            if (Export.TreeFlags.HasFlag(TreeFlags.Category) && !levelInfo.Categories.TryGetValue(elemInfo.nodes_category.elementId, out categoryInfo))
            {
                // The category path extends the level path with the category name.
                var catPath = levelInfo.Path.AppendName(_currentCategoryName);
                StartCategory(elementCategory.Name, elementCategory.Id.IntegerValue, catPath, out elemInfo.nodes_category.id);
                levelInfo.Categories.Add(elemInfo.nodes_category.elementId, categoryInfo = new CategoryInfo { NodeId = elemInfo.nodes_category.id, Path = catPath });
                elemInfo.nodes_category.needSave = true;
            }
            else
            {
                elemInfo.nodes_category.id = categoryInfo != null ? categoryInfo.NodeId : -1;
                elemInfo.nodes_category.needSave = false;
            }
            elemInfo.PushNode(elemInfo.nodes_category);
            return categoryInfo;
        }

        internal void ClearCurrentCategory()
        {
            CurrentCategoryId = ElementId.InvalidElementId;
            _currentCategoryName = null;
        }

        /// <summary>
        /// The family name falls back to the type element's id string (e.g. id 42 gives "42"), or
        /// to "Unknown family" when there is no type element. A FamilySymbol is replaced by its
        /// Family before StartFamily. Families are cached by name within the category. The node id
        /// is -1 and null is returned when the category or type element is missing or the Family
        /// flag is off.
        /// </summary>
        internal FamilyInfo TryAddFamily(Element typeElem, CategoryInfo cat, ElementInfo elemInfo)
        {
            elemInfo.nodes_family.parent_id = elemInfo.currentNodeId;
            FamilyInfo fam = null;
            string famName = (typeElem as ElementType)?.FamilyName;
            if (string.IsNullOrEmpty(famName))
            {
                famName = typeElem != null ? typeElem.Id.ToString() : "Unknown family";
            }
            if (typeElem is FamilySymbol sym)
            {
                typeElem = sym.Family;
            }

            if (cat != null && typeElem != null && Export.TreeFlags.HasFlag(TreeFlags.Family) && !cat.Families.TryGetValue(famName, out fam))
            {
                var famPath = cat.Path.AppendName(famName);
                StartFamily(typeElem, famName, famPath, out elemInfo.nodes_family.id);
                cat.Families.Add(famName, fam = new FamilyInfo { NodeId = elemInfo.nodes_family.id, Name = famName, Path = famPath });
                elemInfo.nodes_family.needSave = true;
            }
            else
            {
                elemInfo.nodes_family.id = fam != null ? fam.NodeId : -1;
                elemInfo.nodes_family.needSave = false;
            }
            elemInfo.PushNode(elemInfo.nodes_family);
            return fam;
        }

        /// <summary>
        /// Controlled by the Family flag; types are cached by name per family, mapping to their
        /// entity id. The lookup writes a cached id straight into nodes_type.id. When the lookup is
        /// not reached, the else branch leaves that id as it was rather than setting -1.
        /// </summary>
        internal void TryAddType(ElementId elementId, string itemName, FamilyInfo fam, ElementInfo elemInfo)
        {
            elemInfo.nodes_type.parent_id = elemInfo.currentNodeId;
            if ((string.IsNullOrEmpty(itemName)))
            {
                itemName = elementId.ToString();
            }
            if (fam != null && elementId != ElementId.InvalidElementId && Export.TreeFlags.HasFlag(TreeFlags.Family) && !fam.Types.TryGetValue(itemName, out elemInfo.nodes_type.id))
            {
                var typePath = fam.Path.AppendName(itemName);
                // With a null element, StartElement skips its own hierarchy parameters and uses
                // the new entity id as instance id, so the next line stores the FamilyType
                // parameters with the type path.
                StartElement(null, true, itemName, vim.Constants.TypeDisplayName, ralveto.db.HierarchyNodeType.FamilyType, null, out elemInfo.nodes_type.id);
                EntityStorage.StoreEvvirelParams(elemInfo.nodes_type.id, ralveto.db.HierarchyNodeType.FamilyType, null, typePath, false);
                fam.Types.Add(itemName, elemInfo.nodes_type.id);
                elemInfo.nodes_type.needSave = true;
            }
            else
            {
                elemInfo.nodes_type.needSave = false;
            }
            elemInfo.PushNode(elemInfo.nodes_type);
        }

        /// <summary>
        /// Runs only when instance checking is enabled and the element has a NoMeshInstanceId and a
        /// mesh. The mesh is moved into instance-local space by the inverse instance transform. It
        /// is then compared with earlier meshes for the same id, and a match is reused and counted
        /// in ResolvedInstances. When a mesh is used, transform is set to the instance transform
        /// and a new RevitMeshData with the element's skin materials is returned; otherwise null.
        /// Elapsed time goes to the mesh timing.
        /// </summary>
        internal RevitMeshData CheckInstanceMesh(ElementInfo curElemInfo, ElementId elementId, ref Transform transform)
        {
            RevitMeshData meshData = null;
            var mesh = curElemInfo.MeshData.Mesh;
            if (GlobalConfig.IsRevitCheckInstances() && curElemInfo.NoMeshInstanceId != null && mesh != null)
            {
                var start = stats._sw.ElapsedMilliseconds;

                var instMesh = mesh.Clone();
                var tmpTransform = CommonUtils.GetTransform(curElemInfo.InstanceTransform);
                instMesh.TransformPointsInv(tmpTransform);
                instMesh.CalculateGuid();
                MeshComponent meshToUse = null;
                if (_noMeshInstances.TryGetValue(curElemInfo.NoMeshInstanceId, out var meshList))
                {
                    foreach (var instMeshData in meshList)
                    {
                        if (instMeshData.Mesh.CompareTinned((vim.Vimexp2.vMesh)instMesh))
                        {
                            Log.WriteOnce(3, "use existing mesh.Id == instMesh.Id (inst: {0}, elem: {1})", instMeshData.InstId, instMeshData.ElemId);
                            RevitStats.ResolvedInstances++;
                            meshToUse = instMeshData.Mesh;
                            break;
                        }
                    }
                }
                // No match: the new mesh is closed if open and recorded as a candidate for later
                // instances, even if it is not used here.
                if (meshToUse == null)
                {
                    if (!instMesh.IsClosed)
                    {
                        instMesh.Close(MaxFarSceneDistScaledSquared);
                    }
                    else
                    {
                        amazon.lib.Log.Write("instMesh.IsClosed");
                    }

                    var newValue = new MeshSource() { Mesh = instMesh, InstId = curElemInfo.NoMeshInstanceId, ElemId = elementId };
                    if (meshList == null)
                    {
                        meshList = new List<MeshSource> { newValue };
                        _noMeshInstances.Add(curElemInfo.NoMeshInstanceId, meshList);
                    }
                    else
                    {
                        meshList.Add(newValue);
                    }

                    // The instance origin, or zero when there is no transform.
                    var offset = tmpTransform != null ? new vim.Vector3d(tmpTransform.Orig.x, tmpTransform.Orig.y, tmpTransform.Orig.z) : new vim.Vector3d();
                    var meshBoxCenter = mesh.bbox.GetCenter() - offset;
                    var meshExtent = mesh.bbox.GetExtent();
                    // Uses the new mesh only if its box center, taken relative to the origin, lies
                    // closer than the box extent. Extent (1,1,1) gives 3 and center (1,1,0) gives
                    // 2, so it is used; center (2,0,0) gives 4, so it is not.
                    if (meshBoxCenter.LenghtSquared < meshExtent.LenghtSquared)
                    {
                        meshToUse = instMesh;
                    }

                }

                if (meshToUse != null)
                {
                    meshData = new RevitMeshData { mesh = (vim.Vimexp2.vMesh)meshToUse };
                    meshData.skinMaterials.AddRange(curElemInfo.MeshData.skinMaterials);
                    mesh = meshToUse;
                    transform = curElemInfo.InstanceTransform;
                }
                stats.timings.meshes += stats._sw.ElapsedMilliseconds - start;
            }
            return meshData;
        }

        /// <summary>
        /// Chooses the entity type name, the flag attribute and the transparency setting for a
        /// spatial element.
        /// </summary>
        enum SpatialType
        {
            Room,
            Area,
            Space
        }

        /// <summary>
        /// Returns false without creating anything when the area is zero or negative or the
        /// location is not a point. Otherwise it pushes level, category and element nodes and
        /// builds a one-material mesh. It returns true even when mesh creation fails or throws,
        /// because errors are logged and DoneNode runs in finally.
        /// </summary>
        internal bool CreateSpatialElementGeometry(RoomCalculator roomCalculator, SpatialElement spatialElement, Color color = null)
        {
            if (spatialElement.Area <= 0)
            {
                return false;
            }

            var location = spatialElement.Location as LocationPoint;
            if (location == null)
            {
                return false;
            }
            SpatialType spatialType = spatialElement is Area ? SpatialType.Area : spatialElement is Autodesk.Revit.DB.Mechanical.Space ? SpatialType.Space : SpatialType.Room;
            // A fresh ElementInfo with an empty RevitMeshData, so the mesh starts null for every
            // spatial kind.
            var elemInfo = new ElementInfo(ElementInfo.Flags.Shared, spatialElement.Id, null, null) { MeshData = new RevitMeshData() };

            var curNodeData = new vimexp.NodeData
            {
                transform = null
            };

            try
            {
                var levelInfo = TryAddLevel(spatialElement.LevelId, elemInfo);
                TryAddCategory(levelInfo, spatialElement.Category, elemInfo);

                // All three kinds use HierarchyNodeType.Room; the type name is built from the
                // enum, e.g. "SpaceType".
                elemInfo.InstanceExists = StartElement(spatialElement, false, spatialElement.Name, spatialType.ToString() + "Type", HierarchyNodeType.Room, elemInfo.Path, out elemInfo.entityId);

                Attrib spatialFlagAttrib = ralveto.db.EntityAttributes.EvvirelRoomFlagAttrib;
                switch (spatialType)
                {
                    case SpatialType.Area:
                        spatialFlagAttrib = ralveto.db.EntityAttributes.EvvirelAreaFlagAttrib;
                        break;
                    case SpatialType.Space:
                        spatialFlagAttrib = ralveto.db.EntityAttributes.AlvaTecaceFlagAttrib;
                        break;
                    case SpatialType.Room:
                        spatialFlagAttrib = ralveto.db.EntityAttributes.EvvirelRoomFlagAttrib;
                        break;
                }

                EntityStorage.AddAttribute(elemInfo.entityId, spatialFlagAttrib, 1);

                // Registers a single-material linker; areas use the area transparency setting,
                // while rooms and spaces use the room setting.
                var materialLinker = new vMaterialLinker();
                var transparency = spatialType == SpatialType.Area ? ralveto.Utils.GlobalConfig.SettingsInstance.RevitAreaTransparency : ralveto.Utils.GlobalConfig.SettingsInstance.RevitRoomTransparency;
                var material = new MaterialDesc(transparency, color);
                materialLinker.data.materials.Add(material.Id);
                materialLinker.CalculateGuid();
                Add(materialLinker);
                var materialId = material.Id;
                elemInfo.MeshData.AddMaterial(ref materialId);

                bool usedFallback = false;
                switch (spatialElement)
                {
                    case Autodesk.Revit.DB.Architecture.Room roomSpatial:
                        {
                            // CreateRoom is tried first; if it yields nothing, the closed shell
                            // goes through ProcessGeomElement, which fills elemInfo.MeshData
                            // because getMeshData defaults to it.
                            elemInfo.MeshData.mesh = (vim.Vimexp2.vMesh)MeshComponent.CreateRoom(roomCalculator, spatialElement);
                            if (elemInfo.MeshData.mesh == null)
                            {
                                ProcessGeomElement(roomSpatial.ClosedShell, elemInfo, getMeshData: null);
                            }
                            if (elemInfo.MeshData.mesh != null)
                            {
                                // The value returned by Close is what decides below whether the
                                // mesh is stored.
                                usedFallback = elemInfo.MeshData.mesh.Close(MaxFarSceneDistScaledSquared);
                            }
                            else
                            {
                                Log.WriteOnce("Failed to create room mesh");
                            }
                        }
                        break;
                    case Autodesk.Revit.DB.Mechanical.Space spaceSpatial:
                        {
                            elemInfo.MeshData.mesh = (vim.Vimexp2.vMesh)MeshComponent.CreateRoom(roomCalculator, spatialElement);
                            if (elemInfo.MeshData.mesh == null)
                            {
                                ProcessGeomElement(spaceSpatial.ClosedShell, elemInfo, getMeshData: null);
                            }
                            if (elemInfo.MeshData.mesh != null)
                            {
                                usedFallback = elemInfo.MeshData.mesh.Close(MaxFarSceneDistScaledSquared);
                            }
                            else
                            {
                                Log.WriteOnce("Failed to create space mesh");
                            }
                        }
                        break;
                    case Area areaSpatial:
                        {
                            // Boundary segments are triangulated into one tessellated face; since
                            // the mesh starts null, ProcessGeomElement always runs on that result.
                            var segmentsOptions = new SpatialElementBoundaryOptions();
                            var segments = areaSpatial.GetBoundarySegments(segmentsOptions);
                            IEnumerable<GeometryObject> triangles = Triangulate(segments);
                            if (elemInfo.MeshData.mesh == null)
                            {
                                ProcessGeomElement(triangles, elemInfo, getMeshData: null);
                            }
                            if (elemInfo.MeshData.mesh != null)
                            {
                                usedFallback = elemInfo.MeshData.mesh.Close(MaxFarSceneDistScaledSquared);
                            }
                            else
                            {
                                Log.WriteOnce("Failed to create space mesh");
                            }
                        }
                        break;
                }

                // The mesh is stored only when Close returned true; on the first store meshId and
                // skinId are set and meshCount goes from 0 to 1.
                if (usedFallback)
                {
                    StoreMeshData(elemInfo.MeshData, out var meshIndex, out var skinId);

                    if (curNodeData.meshId == null)
                    {
                        curNodeData.meshId = meshIndex;
                        curNodeData.skinId = skinId;
                        curNodeData.meshCount = 0;
                    }
                    curNodeData.meshCount = curNodeData.meshCount + 1;
                }

                if (!usedFallback)
                {
                    Log.WriteOnce("CreateRoomGeometry: empty mesh");
                }
            }
            catch (Exception ex)
            {
                Log.WriteOnce($"Exception at CreateRoomGeometry: {ex}");
            }
            finally
            {
                // Runs on success and after a caught exception, so the level, category and element
                // nodes pushed above are always finished.
                DoneNode(elemInfo, curNodeData);
            }

            // Set after the finally block, so it also updates when geometry creation threw.
            CurrentElementId = spatialElement.Id;
            return true;
        }

        /// <summary>
        /// Prints unit statistics and empties the IFC seed map and fabrication part names before
        /// the base cleanup runs.
        /// </summary>
        protected override void Cleanup()
        {
            _revitEntityExport.PrintUnitStats();
            _elementLastIFCSeed = new Dictionary<ElementId, System.Guid>();
            _revitEntityExport.SetFabricationPartsName(new Dictionary<ElementId, string>());
            base.Cleanup();
        }

        /// <summary>
        /// Starts a new IFC seed map so seeds from one link are not reused for the next.
        /// </summary>
        internal void OnLinkEnd()
        {
            _elementLastIFCSeed = new Dictionary<ElementId, System.Guid>();
        }

        /// <summary>
        /// A null element gives a null name, "-1" as the id string and the no-level display name
        /// fallback.
        /// </summary>
        void StartLevel(Element element, vim.EntityPath path, out int entityId)
        {
            entityId = EntityStorage.StartEntity();
            _revitEntityExport.ExportEntityAttributes(entityId, element, element?.Name, vim.Constants.LevelDisplayName, vim.Constants.NoLevelDisplayName);
            EntityStorage.StoreEvvirelParams(entityId, ralveto.db.HierarchyNodeType.Level, element != null ? element.Id.ToString() : "-1", path);
            PushEntity();
        }

        /// <summary>
        /// Exports attributes under the family name with no element and tags the node as
        /// FamilyType, the same node type used for types.
        /// </summary>
        void StartFamily(Element familyElem, string familyName, vim.EntityPath path, out int entityId)
        {
            entityId = EntityStorage.StartEntity();
            _revitEntityExport.ExportEntityAttributes(entityId, null, familyName, vim.Constants.FamilyDisplayName, "n/a");
            EntityStorage.StoreEvvirelParams(entityId, ralveto.db.HierarchyNodeType.FamilyType, null, path);
            PushEntity();
        }

        /// <summary>
        /// Solids with no faces add nothing. The mesh is created with triangle topology if absent,
        /// and a non-triangle mesh throws, which GeomVisitor catches. Each solid becomes one
        /// surface. Only planar faces are triangulated, and every triangle adds three new points,
        /// so vertices are not shared. A 0.5 transparency default material is added when none
        /// exists.
        /// </summary>
        void AddSolid(MeshData meshData, Solid solid)
        {
            if (solid.Faces.Size == 0) { return; }

            if (meshData.mesh == null)
            {
                meshData.mesh = (vim.Vimexp2.vMesh)new MeshComponent();
                meshData.mesh.data.topology = MeshDesc.TopologyType.Triangles;
            }
            else if (meshData.mesh.data.topology != MeshDesc.TopologyType.Triangles)
            {
                throw new InvalidOperationException("Mixed topology not supported");
            }
            var mesh = meshData.mesh;
            var surface = new SurfaceDef();
            // The surface starts at the current triangle count: 12 indexes mean first_face 4.
            surface.first_face = mesh.Indexes.Count / 3;
            mesh.data.surfaces.Add(surface);

            // New indexes continue from the current point count; with 10 points the first triangle
            // gets 10, 11 and 12.
            uint i = (uint)mesh.NumPoints;

            foreach (var face in solid.Faces)
            {
                if (face is PlanarFace planarMesh)
                {
                    Mesh triangulationMesh = planarMesh.Triangulate();
                    if (triangulationMesh == null)
                    {
                        Log.WarningOnce(1, "addSolid: planarMesh is null");
                        continue;
                    }
                    vim.Vector3d point = new vim.Vector3d();

                    for (int index = 0; index < triangulationMesh.NumTriangles; index++)
                    {
                        MeshTriangle triangulationMeshTriangle = triangulationMesh.get_Triangle(index);
                        if (triangulationMeshTriangle is null)
                        {
                            Log.WarningOnce(1, "addSolid: triangle is null");
                            continue;
                        }
                        CommonUtils.ToSVector3d(triangulationMeshTriangle.get_Vertex(0), ref point);
                        mesh.AddPoint(ref point, true);

                        CommonUtils.ToSVector3d(triangulationMeshTriangle.get_Vertex(1), ref point);
                        mesh.AddPoint(ref point, true);

                        CommonUtils.ToSVector3d(triangulationMeshTriangle.get_Vertex(2), ref point);
                        mesh.AddPoint(ref point, true);

                        mesh.Indexes.Add(i++);
                        mesh.Indexes.Add(i++);
                        mesh.Indexes.Add(i++);
                    }
                }
            }
            // Counts only the triangles this solid added.
            surface.face_count = mesh.Indexes.Count / 3 - surface.first_face;
            if (!meshData.HasMaterials)
            {
                var mate = new MaterialDesc(0.5f, null);
                var materialLinker = new vMaterialLinker();
                materialLinker.data.materials.Add(mate.Id);
                materialLinker.CalculateGuid();
                Add(materialLinker);
                var mateId = mate.Id;
                meshData.AddMaterial(ref mateId);
            }
        }

        /// <summary>
        /// Resolves the object's graphics style in the current document and takes its color.
        /// </summary>
        internal static Color GetColor(GeometryObject geomObj)
        {
            return GetColor(DocumentStack.GetCurrentDocument().GetElement(geomObj.GraphicsStyleId));
        }
        /// <summary>
        /// Returns the category line color of a graphics style, or null for lighting fixture
        /// sources while SkipLightingFixtureSource is set. Any other element, a missing element, or
        /// a style with no category gives black.
        /// </summary>
        internal static Color GetColor(Element gsElement)
        {

            Color visColor;

            if (gsElement is GraphicsStyle gs && gs?.GraphicsStyleCategory != null)
            {
                if (SkipLightingFixtureSource && gs.GraphicsStyleCategory.Id.IntegerValue == (int)BuiltInCategory.OST_LightingFixtureSource)
                {
                    return null;
                }
                visColor = gs.GraphicsStyleCategory.LineColor;
            }
            else
            {
                visColor = new Color(0, 0, 0);
            }

            return visColor;
        }


        /// <summary>
        /// Wraps GeomVisitor and adds its elapsed time to TmProcessGeom.
        /// </summary>
        internal void ProcessGeomElement(IEnumerable<GeometryObject> geom, ElementInfo elemInfo, Func<SceneMaterial, MeshData> getMeshData = null, bool linesOnly = false, bool processGeomInst = false)
        {
            var start = stats._sw.ElapsedMilliseconds;
            GeomVisitor(geom, elemInfo, getMeshData, linesOnly, processGeomInst);
            RevitStats.TmProcessGeom += stats._sw.ElapsedMilliseconds - start;
        }

        /// <summary>
        /// Builds one tessellated face from all boundary loops. Each loop lists the segment start
        /// points in reverse order. A point within 1e-4 of the previous one is dropped, and the
        /// first comparison is against the first segment's start. Empty loops are skipped. Errors
        /// while reading the result are logged and null is returned, which GeomVisitor accepts.
        /// </summary>
        static IEnumerable<GeometryObject> Triangulate(ICollection<IList<BoundarySegment>> boundaries)
        {
            TessellatedShapeBuilder builder = new TessellatedShapeBuilder();
            builder.OpenConnectedFaceSet(true);
            List<IList<XYZ>> loop = new List<IList<XYZ>>(boundaries.Count);
            foreach (IList<BoundarySegment> boundarySegmentList in boundaries)
            {
                List<XYZ> vertices = new List<XYZ>(boundarySegmentList.Count);
                if (boundarySegmentList.Count == 0) { continue; }
                XYZ prevOnExterior = boundarySegmentList.First().GetCurve().GetEndPoint(0);
                foreach (BoundarySegment boundarySegment in boundarySegmentList.Reverse())
                {
                    XYZ v = boundarySegment.GetCurve().GetEndPoint(0);
                    if (!v.IsAlmostEqualTo(prevOnExterior, 1e-4))
                    {
                        vertices.Add(v);
                    }
                    prevOnExterior = v;
                };
                loop.Add(vertices);
            }
            builder.AddFace(new TessellatedFace(loop, ElementId.InvalidElementId));
            builder.CloseConnectedFaceSet();
            builder.Build();
            TessellatedShapeBuilderResult builtElementGeometry = builder.GetBuildResult();

            try
            {
                return builtElementGeometry?.GetGeometricalObjects();
            }
            catch (System.Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// With no getMeshData, every material maps to the element's MeshData. Solids go to
        /// AddSolid with a null material. Curves and polylines become line surfaces colored by
        /// their graphics style and are skipped when the color is null. Geometry instances are
        /// walked only when processGeomInst is set, and the recursion passes true. An exception
        /// stops the remaining objects and is logged.
        /// </summary>
        ElementInfo GeomVisitor(IEnumerable<GeometryObject> geom, ElementInfo elemInfo, Func<SceneMaterial, MeshData> getMeshData = null, bool linesOnly = false, bool processGeomInst = false)
        {
            if (geom == null) { return elemInfo; }
            if (getMeshData == null)
            {
                getMeshData = (mat) => elemInfo.MeshData;
            }
            try
            {
                foreach (GeometryObject geomObject in geom)
                {
                    vim.Vector3d v = new vim.Vector3d();
                    switch (geomObject)
                    {
                        case Solid solid:
                            // linesOnly skips solids only; curves, polylines and instances are
                            // still processed.
                            if (linesOnly) continue;
                            AddSolid(getMeshData(null), solid);
                            break;
                        case Curve curve:
                            IList<XYZ> tessellated = curve.Tessellate();
                            Color curveColor = GetColor(curve);
                            if (curveColor == null) continue;
                            var curveLineColor = CommonUtils.ToVector3(curveColor);
                            getMeshData(CreateLineMaterial(curveColor)).AddLineSurface<MeshComponent, XYZ>(this, tessellated, ref curveLineColor, p => CommonUtils.ToSVector3d(p, ref v));
                            break;
                        case PolyLine polyLine:
                            Color polyLineColor = GetColor(polyLine);
                            if (polyLineColor == null) continue;
                            IList<XYZ> point = polyLine.GetCoordinates();
                            var polyLineLineColor = CommonUtils.ToVector3(polyLineColor);
                            getMeshData(CreateLineMaterial(polyLineColor)).AddLineSurface<MeshComponent, XYZ>(this, point, ref polyLineLineColor, p => CommonUtils.ToSVector3d(p, ref v));
                            break;
                        case GeometryInstance geometryInstance:
                            if (!processGeomInst) break;
                            GeomVisitor(geometryInstance.GetInstanceGeometry(), elemInfo, getMeshData, linesOnly, true);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WarningOnce(3, "processGeomElement: " + ex.Message);
            }
            return elemInfo;
        }

        /// <summary>
        /// Returns null unless WriteSubMeshAsNode is set, so lines then share the default mesh data
        /// like solids; otherwise a "line" material with the curve color is created.
        /// </summary>
        SceneMaterial CreateLineMaterial(Color color)
        {
            if (!Export.WriteSubMeshAsNode) { return null; }

            var voColor = CommonUtils.ToVector3(color);
            return CreateMaterial("line", 0, voColor);
        }

        /// <summary>
        /// Compares by the parameter's storage type: doubles match within 0.001 (2.0004 matches
        /// 2.0), and parameters with no storage type never match.
        /// </summary>
        static public bool IsMatching(ColorFillSchemeEntry entry, Parameter parameter)
        {
            switch (parameter.StorageType)
            {
                case StorageType.Integer:
                    return parameter.AsInteger() == entry.GetIntegerValue();

                case StorageType.Double:
                    return Math.Abs(parameter.AsDouble() - entry.GetDoubleValue()) < 0.001;

                case StorageType.String:
                    return parameter.AsString() == entry.GetStringValue();

                case StorageType.ElementId:
                    return parameter.AsElementId() == entry.GetElementIdValue();

                case StorageType.None:
                default:
                    return false;
            }
        }
    }
}
