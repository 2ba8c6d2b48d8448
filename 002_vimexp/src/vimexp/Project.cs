/*
 * Collects a CAD export into a project revision and, on close, either commits it or drops it.
 * OpenProject opens the project, selects the revision and document, and, when the current CAD
 * document has no hierarchy yet, sets up the shared nodes entity storage, its root entity, the
 * link merger and the positioning transform. Each CreateScenePart call then adds a tree node,
 * writes a model entity and registers a SceneStorageDesc that owns fresh per-scene storages or is
 * an empty placeholder. Close or CloseAsync decides by the cancellation token: it either commits
 * the nodes storage, the scene parts, link locations, viewpoints and sheets, or cancels every
 * storage, and then disposes the project.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using SQLite;
using vim;
using vim.Vimexp2;
using ralveto;
using ralveto.db;
using Document = ralveto.Project.Document;
using HostApp = vim.HostApp;

namespace vimexp
{
    /// <summary>
    /// Export session over a project revision. Instances come only from OpenProject, and
    /// CreateScenePart relies on the state that OpenProject sets only when the CAD document has no
    /// hierarchy.
    /// </summary>
    public class Project : ralveto.Project
    {
        /// <summary>
        /// Shared storage under the branch's ".cad" folder for the model node entities. It stays
        /// null when OpenProject skipped export setup, and then the commit path saves only
        /// viewpoints and sheets.
        /// </summary>
        protected EntityStorage nodesStorage;
        private ILinkMerger _linkMerger;
        public IPlansExporter planesExp;
        /// <summary>
        /// Cancelled by the listener that CloseImplAsync registers on the progress interface. Its
        /// token decides between commit and drop and is checked again between the commit steps.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Copied from export_params.model3d. When false, CreateScenePart treats every non-hidden
        /// part as skipped, so no per-scene storages are created.
        /// </summary>
        private bool _is3dProcessed;
        /// <summary>
        /// Persistent data from the previous export, matched by EvvirelId to decide whether a model
        /// can be skipped and keep its old export metadata.
        /// </summary>
        private IReadOnlyList<ModelPersistentData> _prevVersionModelPersistentDataList;
        /// <summary>
        /// Raised with a progress fraction and either a quoted scene name or null.
        /// </summary>
        public event Action<float, string> OnProgress;
        public ProgressSettings progressSettings { get; private set; }

        /// <summary>
        /// Every descriptor made by CreateScenePart, in call order, including hidden and skipped
        /// placeholders. Close commits or drops them.
        /// </summary>
        private List<SceneStorageDesc> Scenes { get; } = new List<SceneStorageDesc>();

        public EntityExport nodesEntities { get; private set; }
    
        /// <summary>
        /// Creates the child list on first use, so leaf nodes keep a null list.
        /// </summary>
        private static void AddChild(VimedTreeNode parent, VimedTreeNode newChild)
        {
            (parent.childs ??= new List<VimedTreeNode>()).Add(newChild);
        }

        /// <summary>
        /// Absolute model location taken from the base points. It is null when the export context
        /// has none, and it serves as the parent transform for root nodes.
        /// </summary>
        private Transform_d CurrentPositioningTransform { get; set; }

        /// <summary>
        /// Builds a tree node and links it either under the parent or into LinkLoc.roots. The world
        /// transform is the parent's world transform (or the positioning transform for roots)
        /// combined with the local transform, so a parent must be created before its children.
        /// </summary>
        private VimedTreeNode CreateInstanceScenePart(
            string sceneId,
            string modelSourcePath,
            Transform_d transform,
            VimedTreeNode? parent,
            string displayName,
            bool hidden)
        {
            VimedTreeNode node = new VimedTreeNode();
            if (parent == null)
            {
                LinkLoc.roots.Add(node);
            }

            node.source_id = sceneId;
            node.source_name = modelSourcePath;
            node.transform = transform;
            node.display_name = displayName;
            node.invisible = hidden;

            Transform_d parentTransform = parent?.worldTransform ?? CurrentPositioningTransform;
            node.worldTransform = Transform_d.RelToAbs(parentTransform, transform);

            if (parent != null)
            {
                AddChild(parent, node);
            }

            return node;
        }

        /// <summary>
        /// Фукнция для совместимости со старыми версиями (до 5.12 входительно)
        /// </summary>
        [Obsolete("SceneId as EvvirelId is no more supported")]
        public static ulong GetEvvirelIdFromSceneId(string sceneId)
        {
            // A numeric scene id is used as it is ("42" gives 42). Any other string is hashed with
            // seed 0.
            if (!ulong.TryParse(sceneId, out ulong ret))
                ret = Hash.Long(sceneId, 0);
            return ret;
        }

        public ulong CadSceneEvvirelId => Cad.GetEvvirelId(CurrentDocumentUUID);

        /// <summary>
        /// Takes the export time, author and version that the previous export stored as model
        /// properties, so a skipped model keeps the metadata of the export that actually produced
        /// its data.
        /// </summary>
        private static void GetModelExportMetadataFromPrevVersion(IList<ModelProperty> modelProperties, out long lastExportDateTicks, out string lastExportedAuthor, out string lastExportEvvirelVersion)
        {
            lastExportDateTicks = modelProperties.FindOrDefault(EntityAttributes.EvvirelExportTimeStampAttrib).NumericValue;
            lastExportedAuthor = modelProperties.FindOrDefault(EntityAttributes.EvvirelExportAuthorAttrib).StringValue;
            lastExportEvvirelVersion = modelProperties.FindOrDefault(EntityAttributes.EvvirelExportVersionAttrib).StringValue;
        }

        /// <summary>
        /// Metadata for a model exported now: the current revision's creation ticks and author,
        /// plus the product's web version string.
        /// </summary>
        private void GetModelExportMetadata(out long lastExportDateTicks, out string lastExportedAuthor, out string lastExportEvvirelVersion)
        {
            lastExportDateTicks = currentProjectRev.created.Ticks;
            lastExportedAuthor = currentProjectRev.author;
            lastExportEvvirelVersion = ralveto.Utils.ProductVerWeb;
        }

        /// <summary>
        /// Registers one model: creates the node, gets its id from the link merger, writes a model
        /// entity with the exporter's attributes and the common properties, then chooses real or
        /// placeholder storage. Requires OpenProject to have set _linkMerger and nodesEntities.
        /// </summary>
        public SceneStorageDesc CreateScenePart(
            string sceneId,
            string modelSourcePath,
            VimedTreeNode? parent,
            Transform_d transform,
            string displayName,
            CadModelMergeData modelTag,
            IModelAttributesExporter modelAttsExporter,
            bool hidden = false,
            IModelExportCanBeSkipped mpDataProvider = null,
            string evvirelSceneId = null,
            VimedTreeNode.IfcGuidAttribs iga = VimedTreeNode.IfcGuidAttribs.NoIfcGuid,
            VimedTreeNode.IfcGuidFormat igf = VimedTreeNode.IfcGuidFormat.NoIfcGuid)
        {
            VimedTreeNode node = CreateInstanceScenePart(sceneId, modelSourcePath, transform, parent, displayName, hidden);

            // The merger derives the id from the model tag and node. That id is used as the node's
            // unique_id, the default scene id and the lookup key into the previous-version data.
            _linkMerger.UpdateLink(modelTag, node, out ulong evvirelId);
            node.unique_id = evvirelId;
            node.ifcGuidAttrib = (int)iga;
            node.ifcGuidFormat = (int)igf;

            // Without an explicit scene id, the decimal id stands in: evvirelId 123 gives "123".
            if (evvirelSceneId == null)
                evvirelSceneId = evvirelId.ToString();

            // The attributes go into the new entity before the common properties are added to the
            // same index.
            int entityIndex = nodesEntities.StartEntity();
            modelAttsExporter.Export(nodesEntities, entityIndex);
           
            GetModelSkippedAndMetaData(mpDataProvider, evvirelId, out var skipped, out var lastExportDateTicks, out var lastExportedAuthor, out var lastExportEvvirelVersion);
            nodesEntities.AddModelNodeCommonProperties(entityIndex, evvirelId, evvirelSceneId, node, lastExportDateTicks, lastExportedAuthor, lastExportEvvirelVersion);

            // A part is skipped either because the previous version allows it or because 3D
            // processing is off for this export.
            skipped = skipped || !_is3dProcessed;
            // Storages are created only for visible parts that are not skipped. A hidden part gets
            // status Hidden and any other part gets Skipped, and both placeholders are Empty.
            SceneStorageDesc desc = !hidden && !skipped 
                ? new SceneStorageDesc(CurrentBranchFolderPath(), sceneId, displayName)
                : SceneStorageDesc.CreateEmpty(hidden);
            desc.SetNodeData(node, evvirelId, evvirelSceneId);
            Scenes.Add(desc);
            return desc;
        }

        /// <summary>
        /// Skip is possible only when a provider and previous data both exist, an entry with the
        /// same id is found, and the provider accepts it. If any of these fails, the model is
        /// exported with the current revision's metadata.
        /// </summary>
        private void GetModelSkippedAndMetaData(IModelExportCanBeSkipped mpDataProvider, ulong evvirelId, out bool skipped,
            out long lastExportDateTicks, out string lastExportedAuthor, out string lastExportEvvirelVersion)
        {
            ModelPersistentData prevVersionModelPersistentData;
            if (mpDataProvider != null && _prevVersionModelPersistentDataList != null)
            {
                prevVersionModelPersistentData = _prevVersionModelPersistentDataList.FirstOrDefault(item => item.EvvirelId == evvirelId);
                skipped = prevVersionModelPersistentData != null && mpDataProvider.CanBeSkipped(prevVersionModelPersistentData);
            }
            else
            {
                prevVersionModelPersistentData = null;
                skipped = false;
            }

            if (skipped)
            {
                // prevVersionModelPersistentData is non-null here because skipped can only be true
                // after a match was found.
                GetModelExportMetadataFromPrevVersion(prevVersionModelPersistentData.ModelProperties, out lastExportDateTicks, out lastExportedAuthor, out lastExportEvvirelVersion);
            }
            else
            {
                GetModelExportMetadata(out lastExportDateTicks, out lastExportedAuthor, out lastExportEvvirelVersion);
            }
        }

        /// <summary>
        /// Writes two document contents: the link coordinate system, and a one-item list with the
        /// nodes database location. The item is set by CreateCadLinksItemLocation, which
        /// CommitNodesStorageAsync calls first.
        /// </summary>
        private void SaveCadLinks()
        {
            LinkLocation lcLoc = new LinkLocation { coordinate_system = data.linkLoc.coordinate_system };
            data.InsertDocContent(DocumentContentType.LinkLocation, LinkLocation.SerializeToBytes(lcLoc));

            VimedsLocation linksLoc = new VimedsLocation { list = new List<ItemLocation> { data.linkLoc.item } };
            data.InsertDocContent(DocumentContentType.LinkVimeds, VimedsLocation.SerializeToBytes(linksLoc));
        }

        /// <summary>
        /// Link contents and every CAD part are written inside one transaction commit, and each
        /// part is registered under a one-element path made from its source name.
        /// </summary>
        private ResultInfo SaveDocumentAndPartContents(IEnumerable<CadPartStoreDescription> cadPartDescs)
        {
            return try_transaction_commit(_ =>
            {
                SaveCadLinks();
                foreach (CadPartStoreDescription cadPartDesc in cadPartDescs)
                {
                    Prj5_AddCadPart(
                                    cadPartDesc.ExternalUuid,
                                    new List<string> {cadPartDesc.Path}, 
                                    cadPartDesc.CadPartPropertiesLocation); 
                }

                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Reuses data from a sheet already in the project. User viewports are always carried over.
        /// Plugins that support sheet coordinates keep their new viewports but mark them
        /// MANUAL_UPDATE, while other plugins take viewports, outline and binding from the stored
        /// sheet when it has data.
        /// </summary>
        private static void CopySheetDataFromExistingSheet(HostApp.Id hostAppId, SSheetImport s, Sheet existingSheet)
        {
            s.userViewports = existingSheet.sheet?.userViewports;
            if (HostApp.IsPluginSupportSheetCoordinates(hostAppId))
            {
                s.viewPorts.ForEach(svp => svp.creationType = SViewPort.CreationType.MANUAL_UPDATE);
            }
            else if (existingSheet.sheet is { } existingSheetData)
            {
                s.viewPorts = existingSheetData.viewPorts;
                s.outline = existingSheetData.outline;
                s.sceneBindUniqueId = existingSheetData.sceneBindUniqueId;
                s.instance_cad_part_id = existingSheetData.instance_cad_part_id;
                s.rel_to_abs = existingSheetData.rel_to_abs;
            }
        }
        
        /// <summary>
        /// Saves viewpoints first and then sheets. Nothing is done without a plans exporter, and
        /// sheets are skipped when there are no items or no image folder.
        /// </summary>
        private void SaveViewpointsAndSheets()
        {
            if (planesExp == null)
                return;

            string defaultSourceId = Title;

            // save
            if (planesExp.Viewpoints5?.viewpoints != null)
            {
                using var _ = new ralveto.Utils.LogStopwatch("Saving views to project");

                List<SViewPoint5Import> vps = planesExp.Viewpoints5.viewpoints;
                // All viewpoints are bound to this document's CAD id. A missing relative transform
                // becomes the identity.
                int cad_id = PermanentInstanceCadPartId.GetCadId(CurrentDocumentUUID);
                vps.ForEach(item =>
                           {
                               item.cad_id = cad_id;
                               item.rel_to_abs = item.rel_to_abs ?? Transform_d.CreateIdentity();
                           });

                // Builds the tree path for each viewpoint: a category from the owning source file
                // name (or the project title), then the viewpoint's own path, then its name. For
                // example, owner "C:\m\Tower.rvt", path ["L1"] and name "North" give
                // ["Tower","L1","North"].
                AddCadViewPoints5(vps, vp =>
                {
                    string viewsCategoryName = !string.IsNullOrEmpty(vp.owningSourceId)
                        ? Path.GetFileNameWithoutExtension(vp.owningSourceId): defaultSourceId;
                    var path = new List<string> { viewsCategoryName };
                    if (vp.path != null)
                        path.AddRange(vp.path);
                    path.Add(vp.name);
                    return path;
                });
            
                // The home viewpoint is resolved by guid only after the viewpoints were added. An
                // unknown guid passes a null UUID.
                string homeVpUuid = GetViewPoint(planesExp.Viewpoints5.homeGuid)?.UUID;
                HomeViewPointSet(homeVpUuid);
            }

            // save sheets
            if (planesExp.Sheets?.Items == null || string.IsNullOrEmpty(planesExp.ImageOptionsFilePath))
                return;

            // The stopwatch is named sw so that its ExtInfo can carry the saved and skipped counts
            // at the end.
            using var sw = new ralveto.Utils.LogStopwatch("Saving sheets to project");
            Log.Write($"{planesExp.Sheets.Items.Count} items from path: '{planesExp.ImageOptionsFilePath}'");

            int numSheetsSaved = 0, numSheetsSkipped = 0;
            var hostAppId = CurrentDocHostAppId;
            foreach (var s in planesExp.Sheets.Items)
            {
                // A sheet with a temp file uses that file's name. Otherwise the name is generated
                // from the sheet, the category name and the extension.
                string fileName = String.IsNullOrEmpty(s.TempFilePath)
                                      ? SViewPoints.getSheetImageFileName(s, planesExp.SheetCategoryName, planesExp.SheetExt)
                                      : Path.GetFileName(s.TempFilePath);

                string sheetsCategoryName = s.GetFolderName(defaultSourceId);

                var sheetDoc = GetSheet(s.guid);

                // An existing sheet keeps its stored path. A new sheet gets category plus number,
                // with its dir folders in between, so "Sheets", dir ["A","B"] and number "101"
                // give ["Sheets","A","B","101"].
                List<string> path = new List<string>();
                if (sheetDoc?.path != null)
                {
                    path = sheetDoc.path;
                }
                else if (s.dir == null)
                {
                    path = new List<string> { sheetsCategoryName, s.number };
                }
                else
                {
                    path.Add(sheetsCategoryName);
                    path.AddRange(s.dir);
                    path.Add(s.number);
                }

                // When the sheet found for this guid has a different UUID, the path falls back to
                // category plus number.
                if (sheetDoc != null && sheetDoc.UUID != s.guid)
                {
                    path = new List<string> { sheetsCategoryName, s.number };
                }
                
                // Sheets that are CDE links, and exports that only bind sheets, are added without
                // any files, so all three paths stay null.
                bool isCdeLink = false;
                if (sheetDoc != null)
                {
                    isCdeLink = sheetDoc.Body.IsCDELink(ContentSubtype.Sheet);
                    CopySheetDataFromExistingSheet(hostAppId, s, sheetDoc);
                }

                s.cad_id = PermanentInstanceCadPartId.GetCadId(CurrentDocumentUUID);
                s.cad_creator = (int)hostAppId;

                string imageFilePath, thumbnailFilePath, attributeFilePath;
                if (!isCdeLink && !planesExp.IsSheetBindingOnly)
                {
                    // The image and the thumbnail must both exist. A missing one skips the sheet
                    // through continue, which counts it neither as saved nor as skipped.
                    imageFilePath = Path.Combine(planesExp.ImageOptionsFilePath, fileName);
                    if (!File.Exists(imageFilePath))
                    { 
                        Log.Write("file not found : '{0}'", imageFilePath);
                        Log.Warning("Sheet '" + fileName + "' not exported.");   
                        continue; // real files are mandatory, though able to be empty
                    }

                    thumbnailFilePath = Path.Combine(planesExp.ImageOptionsFilePath,
                                                     SheetContent.GetThumbnailFileName(fileName));
                    if (!File.Exists(thumbnailFilePath))
                    { 
                        Log.Write("thumb file not found : '{0}'", thumbnailFilePath);
                        Log.Warning("Sheet '" + fileName + "' not exported.");   
                        continue; // real files are mandatory, though able to be empty
                    }
                    
                    // A metadata file is attached only when the image is not of the CAD subtype.
                    if (Sheet.SubType(imageFilePath) != DocumentContentSubType.CAD)
                    {
                        attributeFilePath = Path.Combine(planesExp.ImageOptionsFilePath,
                            SheetContent.GetMetaFileName(fileName));
                    }
                    else
                    {
                        attributeFilePath = null;
                    }
                }
                else
                {
                    attributeFilePath = null;
                    thumbnailFilePath = null;
                    imageFilePath = null;
                }

                if (AddSheet(s, path, imageFilePath, thumbnailFilePath, attributeFilePath).IsOk)
                    numSheetsSaved++;
                else
                    numSheetsSkipped++;
            }

            // With 5 saved and 2 skipped the log gets "(5 saved, 2 skipped)". With none skipped it
            // gets "(5 saved)".
            string sheetSkippedPart = numSheetsSkipped > 0 ? $", {numSheetsSkipped} skipped" : String.Empty;

            sw.ExtInfo = $"({numSheetsSaved} saved{sheetSkippedPart})";
        }

        protected string CurrentDocumentUUID => data.CurrentDocumentUUID;
        protected HostApp.Id CurrentDocHostAppId => data.CurrentDocHostAppId;

        /// <summary>
        /// Builds the CAD part location for a committed scene: one item for the entity storage
        /// file, flagged PreserveObject. The node-data db and the mesh file are then moved into the
        /// parent directory of the scene folder and renamed to the item hash with the db_vimexp and
        /// vimexp extensions.
        /// </summary>
        private CadPartLocation CreateCadPartPropertiesLocation(SceneStorageDesc sceneStorageDesc)
        {
            string localCadFolderPath = sceneStorageDesc.LocalFolder;
            string currentBranchFolderPath = CurrentBranchFolderPath();
            CadPartLocation cadPartLocation = CadPartLocation.CreateEmpty(localCadFolderPath);
            string nodeDataFileName = Path.GetFileName(sceneStorageDesc.EntityStorage.FilePath);
            ItemLocation itemLocation = 
                ralveto.Utils.LocalItemLocation(
                    absoluteLocalPath: Path.Combine(localCadFolderPath, nodeDataFileName),
                    branchFolderPath: currentBranchFolderPath);
            // Only the bare file name is kept in the item, whatever the location helper produced.
            itemLocation.file_name = Path.GetFileName(itemLocation.file_name);
            itemLocation.cloud_flags = (int) ItemLocation.CloudFlags.PreserveObject;
            cadPartLocation.items.Add(itemLocation);

            // The first item's hash names both moved files, which ties them to the entity file
            // they belong to.
            string itemHashString = cadPartLocation.items[0].hash.ToString();
            // The owner folder is the parent directory of the scene's folder inside the branch
            // folder.
            string ownerFolder = Path.GetDirectoryName(Path.Combine(currentBranchFolderPath, localCadFolderPath))!;
            
            // search db
            string storageFilePathSrc = sceneStorageDesc.NodeDataStorage.FilePath;
            // Each move happens only when its source file exists, so a scene with no node data or
            // no meshes file moves only what is there.
            if (File.Exists(storageFilePathSrc))
            {
                string storageFilePathDest = Path.Combine(ownerFolder, ralveto.Utils.ChangeExtension(itemHashString, "db_vimexp"));
                ralveto.Utils.TryMove(storageFilePathSrc, storageFilePathDest, true, currentBranchFolderPath);
            }

            // geometry
            storageFilePathSrc =sceneStorageDesc.MeshStorage.FilePath;;
            if (File.Exists(storageFilePathSrc))
            {
                string storageFilePathDest = Path.Combine(ownerFolder, ralveto.Utils.ChangeExtension(itemHashString, "vimexp"));
                ralveto.Utils.TryMove(storageFilePathSrc, storageFilePathDest, true, currentBranchFolderPath);
            }

            return cadPartLocation;
        }
        
        /// <summary>
        /// Must run after the nodes storage was disposed, since SaveCadLinks later writes this
        /// location.
        /// </summary>
        private void CreateCadLinksItemLocation()
        {
            data.linkLoc.item = CreateScenePropertiesItemLocation(CurrentBranchFolderPath(), nodesStorage.FilePath);
        }

        public static ItemLocation CreateScenePropertiesItemLocation(string projectBranchFolderPath, string scenePropertiesDbPath)
        {
            string fileName = Path.GetFileName(scenePropertiesDbPath);
            ItemLocation itemLocation = 
                ralveto.Utils.LocalItemLocation(
                    Path.Combine(".cad", fileName), 
                    projectBranchFolderPath,
                    isInternal: false);
            itemLocation.cloud_flags = (int)ItemLocation.CloudFlags.PreserveObject;
            return itemLocation;
        }

        private EntityStorage CreateModelsNodesStorage()
        {
            nodesStorage = CreateScenePropertiesStorage(CurrentBranchFolderPath());
            return nodesStorage;
        }

        public static EntityStorage CreateScenePropertiesStorage(string projectBranchFolderPath)
        {
            // The trailing separator makes the path name the ".cad" directory itself, which is
            // created before the storage is opened in it.
            string absPath = Path.Combine(projectBranchFolderPath, ".cad") + Path.DirectorySeparatorChar;
            ralveto.Utils.EnsureDirectory(absPath);
            EntityStorage entityStorage = EntityStorage.CreateInDirectory(absPath);
            // Common property generation is turned off for this storage.
            entityStorage.NeedGenerateCommonProperties = false;

            return entityStorage;
        }

        /// <summary>
        /// Closes the open entity and disposes the shared nodes storage. On cancellation the link
        /// location is not set, so nothing later refers to the storage.
        /// </summary>
        private async Task CommitNodesStorageAsync(CancellationToken token)
        {
            nodesStorage!.DoneEntity(-1); // close
            await nodesStorage.DisposeAsync(token).ConfigureAwait(false);

            if (token.IsCancellationRequested)
                return;

            CreateCadLinksItemLocation();
        }

        /// <summary>
        /// Finishes one scene. A hidden scene gives null and is not saved. A skipped scene gives a
        /// description without a location, so its CAD part is still registered. A present scene
        /// closes its meshes, may remap entity ids, disposes its storages and gets a location.
        /// </summary>
        private async Task<CadPartStoreDescription> CommitSingleCadPart(SceneStorageDesc sceneStorageDesc, float progress_step, CancellationToken token)
        {
            if (sceneStorageDesc.Status == LinkExportStatus.Hidden)
                return null;

            CadPartStoreDescription cadPartDescLocal = new CadPartStoreDescription
            {
                ExternalUuid = sceneStorageDesc.ExternalUuid,
                Path = sceneStorageDesc.node.source_name
            };

            if (sceneStorageDesc.Status == LinkExportStatus.Skipped)
                return cadPartDescLocal;

            string name = sceneStorageDesc.node.display_name;

            using var sw = ralveto.Utils.LogStopwatch.New("commit scene '"+name+"'");
            OnProgress?.Invoke(0, "'" + name + "'");
            
            // Meshes are closed first, because their result decides both whether ids are fixed and
            // whether the part is kept.
            ResultInfo resMeshes = sceneStorageDesc.MeshStorage.Close(token.IsCancellationRequested);
            bool needFixRightId = NeedFixRightId && resMeshes.IsOk;

            Dictionary<int, int> old2newIds = null;
            if (needFixRightId && !token.IsCancellationRequested)
            {
                // The old-to-new id map from the entity storage is applied to the node-data
                // database below. Fixing ids takes 90% of the tm_fix_right share of this scene's
                // progress step and the database update the other 10%.
                old2newIds = await sceneStorageDesc.EntityStorage.FixRightIdsAndDisposeAsync(token).ConfigureAwait(false);
                OnProgress?.Invoke(progress_step * 0.9f * progressSettings.tm_fix_right, null);
            }
            else
            {
                await sceneStorageDesc.EntityStorage.DisposeAsync(token).ConfigureAwait(false);
            }

            if (needFixRightId && !token.IsCancellationRequested)
            {
                sceneStorageDesc.NodeDataStorage.FixDB(sceneStorageDesc.EntityStorage.FilePath, old2newIds);
                OnProgress?.Invoke(progress_step * 0.1f * progressSettings.tm_fix_right, null);
            }
            // Node-data storage is disposed on every path past this point, with a flag that tells
            // it whether the export was cancelled.
            sceneStorageDesc.NodeDataStorage.Dispose(token.IsCancellationRequested);


            // A scene without meshes returns null and is left out of the saved CAD parts, even
            // though its storages are already released.
            if (!resMeshes.IsOk)
            {
                Log.Write($"No meshes ({resMeshes})");
                return null;
            }

            if (token.IsCancellationRequested)
                return null;

            cadPartDescLocal.CadPartPropertiesLocation = CreateCadPartPropertiesLocation(sceneStorageDesc);

            return cadPartDescLocal;
        }

        /// <summary>
        /// Comes from ExportContext.needFixRightId and decides whether entity ids are remapped when
        /// each scene is committed.
        /// </summary>
        private bool NeedFixRightId { get; set; }

        /// <summary>
        /// True when every scene's entity storage has hierarchy depth zero. Placeholders without
        /// storage count as zero, so an empty scene list is valid.
        /// </summary>
        public bool CheckScenesValidState()
        {
            foreach (var sceneStorageDesc in Scenes)
            {
                if ((sceneStorageDesc.EntityStorage?.HierarchyDepth ?? 0) != 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Commits the shared storage, then every scene in parallel, then saves the link and part
        /// contents in one transaction. Viewpoints and sheets are saved afterwards, even when no
        /// nodes storage exists. A cancellation between steps returns Ok without saving the rest.
        /// </summary>
        private async Task<ResultInfo> CommitExportContentAsync(CancellationToken token)
        {
            if (nodesStorage != null)
            {
                await CommitNodesStorageAsync(token).ConfigureAwait(false);

                int voi = Scenes.Count(sceneStorageDesc => !sceneStorageDesc.Empty);
                // Progress is split over the scenes that have data. With 4 scenes of which 3 have
                // data each step is 1/3, and with none it is 1.
                float progress_step = voi > 0 ? 1f / voi : 1f;
                Log.Write($"{Scenes.Count} total scenes, {voi} has data");

                List<Task<CadPartStoreDescription>> cadPartStores = new List<Task<CadPartStoreDescription>>(Scenes.Count);
                
                foreach (SceneStorageDesc p in Scenes) {
                    // A task is started for each scene, including placeholders, which return early
                    // without touching storage.
                    cadPartStores.Add(CommitSingleCadPart(p, progress_step, token));
                }

                // If cancel, just continue to complete all tasks, to finally get consistent data release to continue later.
                CadPartStoreDescription[] cadPartDescs = await Task.WhenAll(cadPartStores).ConfigureAwait(false);
                if (token.IsCancellationRequested)
                    return ResultInfo.Ok;

                // Hidden scenes, scenes without meshes and scenes interrupted by cancellation came
                // back as null and are left out.
                ResultInfo saveRes = SaveDocumentAndPartContents(cadPartDescs.Where(item => item != null));
                if (!saveRes.IsOk)
                    return saveRes;

                OnProgress?.Invoke(progressSettings.tm_commit, null);
            }

            if (token.IsCancellationRequested)
                return ResultInfo.Ok;

            SaveViewpointsAndSheets();
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Cancel path: discards the shared nodes storage and the entity, node-data and mesh
        /// storages of each non-empty scene. Placeholders are passed over because they hold no
        /// storages.
        /// </summary>
        private async Task<ResultInfo> DropExportContentAsync()
        {
            if (nodesStorage != null)
                await nodesStorage.CancelDisposeAsync().ConfigureAwait(false);

            foreach (SceneStorageDesc p in Scenes.Where(sceneStorageDesc => !sceneStorageDesc.Empty))
            {
                await p.EntityStorage.CancelDisposeAsync().ConfigureAwait(false);
                p.NodeDataStorage.Dispose(true);
                p.MeshStorage.Close(true);
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Per-scene export state. A real descriptor owns three storages in its own folder with
        /// status Present. A placeholder from CreateEmpty has null storages, Empty set, and status
        /// Hidden or Skipped.
        /// </summary>
        public class SceneStorageDesc
        {
            public EntityStorage EntityStorage { get; }
            
            public NodeDataStorage NodeDataStorage { get; }

            public Saver MeshStorage { get; }

            public string LocalFolder { get; }

            public VimedTreeNode node { get; private set; }
            public PermanentInstanceCadPartId bindData { get; private set; }
            public string ExternalUuid { get; private set; }
            public bool Empty { get; private set; }

            public LinkExportStatus Status { get; private set; }
            
            /// <summary>
            /// Used only by CreateEmpty, so placeholders have null storages and a null LocalFolder.
            /// </summary>
            private SceneStorageDesc() { }

            /// <summary>
            /// The folder comes from the scene id and is created under the branch. LocalFolder
            /// keeps the branch-relative path, which CreateCadPartPropertiesLocation uses later.
            /// </summary>
            public SceneStorageDesc(string branchFolderPath, string sceneId, string linkSourceFileName)
            {
                string path = getCloudScenePath(sceneId, "");
                string fullPath = Path.Combine(branchFolderPath, path);
                ralveto.Utils.EnsureDirectory(fullPath);
                LocalFolder = path;

                EntityStorage = vimexp.EntityStorage.CreateInDirectory(fullPath);
                EntityStorage.SetSourceFileName(linkSourceFileName);
                NodeDataStorage = vimexp.NodeDataStorage.CreateInDirectory(fullPath);
                MeshStorage = Saver.CreateInDirectory(fullPath);
                Status = LinkExportStatus.Present;

                LogData();
            }

            private void LogData()
            {
                string shortPath = MeshStorage.FilePath.ToShortPath();
                Log.Write("mesh storage path = '" + shortPath + "'");
            }

            public static SceneStorageDesc CreateEmpty(bool hidden)
            {
                return new SceneStorageDesc
                {
                    Empty = true,
                    Status = hidden ? LinkExportStatus.Hidden : LinkExportStatus.Skipped, 
                };
            }

            /// <summary>
            /// The binding pairs the id with the node's unique_id. CreateScenePart has already set
            /// unique_id to that same id.
            /// </summary>
            public void SetNodeData(VimedTreeNode _node, ulong evvirelId, string externalUuid)
            {
                node = _node;
                bindData = PermanentInstanceCadPartId.Create(evvirelId, (long)_node.unique_id);
                ExternalUuid = externalUuid;
            }

        }

        /// <summary>
        /// Result of committing one scene. CadPartPropertiesLocation stays null for skipped scenes.
        /// </summary>
        private class CadPartStoreDescription
        {
            public CadPartLocation CadPartPropertiesLocation { get; set; }
            public string ExternalUuid { get; set; }
            public string Path { get; set; }
        }

        /// <summary>
        /// Inputs for OpenProject. The model name, path and tool name go into the root entity, the
        /// base points set the positioning, and needFixRightId turns on id remapping at commit.
        /// </summary>
        public class ExportContext
        {
            public string CadModelName;
            public string CadModelFilePath;
            public string AuthoringToolName;
            public ExportArgs ExportArgs;
            public ModelBasePoints modelBasePoints;
            public bool needFixRightId;
        }

        /// <summary>
        /// Private, so a project is only created through OpenProject.
        /// </summary>
        private Project(string path) : base(path)
        {
        }

        /// <summary>
        /// CreateScenePart assigns Present, Hidden or Skipped through SceneStorageDesc.
        /// </summary>
        public enum LinkExportStatus
        {
            Present,
            Hidden,
            Skipped,
            /// <summary>Exported for the first time.</summary>
            NEW_EXPORT,
        }

        [Conditional("DEBUG")]
        public static void ValidateExportArgs(ExportArgs exportArgs)
        {
        }

        /// <summary>
        /// Opens the project folder, selects the revision and CAD document, and prepares export
        /// state only when the document has no hierarchy. Any exception is logged, the partly
        /// opened project is disposed and null is returned, so callers must check for null.
        /// </summary>
        public static Project OpenProject(ExportContext exportContext, Func<EntityStorage, EntityExport> modelsEntityExportCreator, ILinkMergerFactory linkMergerFactory = null)
        {
            Project prj = null;
            var exportArgs = exportContext.ExportArgs;
            // Entity storage is reset before any storage for this export is created.
            EntityStorage.Reset();
            try
            {
                prj = new Project(ProjectReference.MakeFilePath(exportArgs.project_folder_name));
                prj.openFolderStorage(null, false);
                prj.Prj4_SelectRevisonById(exportArgs.project_revision_id);
                prj.CurrentDocId = exportArgs.document_cad_id;

                if (!prj.data.CurrentCadHasHierarchy)
                {
                    prj._is3dProcessed = exportArgs.export_params.model3d;
                    linkMergerFactory ??= new DefaultLinkMergerFactory();
                    prj._linkMerger = linkMergerFactory.CreateLinkMerger(exportArgs.scene_merge_params);
                    prj._prevVersionModelPersistentDataList = exportArgs.scene_merge_params?.modelPersistentData;

                    EntityStorage scenesEntigyStorage = prj.CreateModelsNodesStorage();

                    // The caller may provide its own EntityExport for the nodes storage. Without
                    // one, or if the creator returns null, a default export is used.
                    var ntys = modelsEntityExportCreator?.Invoke(scenesEntigyStorage);
                    ntys ??= new EntityExport(scenesEntigyStorage);

                    // The root entity is started before any model entity and gets the CAD model
                    // name, path, tool, the revision's time and author, and the document's ids.
                    int rootEtyIndex = ntys.StartEntity();
                    var cadEvvirelId = prj.CadSceneEvvirelId;
                    var cadAppId = prj.CurrentDocHostAppId;
                    ntys.AddCadRootNodeProperties(rootEtyIndex, 
                        exportContext.CadModelName, 
                        exportContext.CadModelFilePath,
                        exportContext.AuthoringToolName,
                        prj.currentProjectRev.created, 
                        prj.currentProjectRev.author, 
                        cadEvvirelId, cadAppId);
                    if (exportArgs.export_params.persistent_options != null)
                    {
                        ntys.AddPersistentOptionsProperty(rootEtyIndex, exportArgs.export_params.persistent_options);
                    }
                    prj.nodesEntities = ntys;
                    prj.NeedFixRightId = exportContext.needFixRightId;
                    // Without base points the positioning transform stays null, and root nodes are
                    // placed relative to that.
                    prj.CurrentPositioningTransform = exportContext.modelBasePoints != null ?
                                    Utils.GetModelAbsoluteLocation(exportContext.modelBasePoints, exportContext.ExportArgs.export_params.positioning_type) : null;
                }

                // Progress settings are created even when export setup was skipped, so the commit
                // path can always read them.
                prj.progressSettings = ProgressSettings.Create(exportArgs.export_params, exportContext.needFixRightId);
            }
            catch (Exception exc)
            {
                Log.Write("Project open error: {0}", exc.ToString());
                if (prj != null)
                {
                    prj.Dispose();
                    prj = null;
                }
            }
            return prj;
        }

        /// <summary>
        /// Stores the stream as the project thumbnail with the JPEG media type.
        /// </summary>
        public void WritePreview(Stream stream)
        {
            base.Prj4_UpdateTrumb(stream, "image/jpeg", true);
        }

        /// <summary>
        /// Loads the existing scene description, or starts a new one, and turns on
        /// apply_project_location before writing it back.
        /// </summary>
        private void updateSceneDesc()
        {
            var data = Prj4_GetSceneDesc()?.Data ?? new SceneDescContent();
            data.apply_project_location = true;
            Prj4_UpdateSceneDesc(data);
        }

        public async Task<ResultInfo> CloseAsync(ProgressAsyncInterface asyncProgress)
        {
            return await CloseImplAsync(asyncProgress).ConfigureAwait(false);
        }

        /// <summary>
        /// Blocks on the async close and returns its result.
        /// </summary>
        public ResultInfo Close(ProgressAsyncInterface asyncProgress = null)
        {
            return CloseImplAsync(asyncProgress).Result;
        }

        /// <summary>
        /// Result starts as FAIL, so an early stop still reports failure, and the stopwatch
        /// callback logs whatever res holds when the scope ends. A cancel request already pending
        /// before the listener is added is applied directly.
        /// </summary>
        private async Task<ResultInfo> CloseImplAsync(ProgressAsyncInterface asyncProgress)
        {
            ResultInfo res = new ResultInfo(Result.FAIL);
            
            ralveto.Utils.LogStopwatch sw = null;
            using var swScope = sw = new ralveto.Utils.LogStopwatch("Project.Close", () => { sw.ExtInfo = res.ToString(); });
            
            if((ralveto.Utils.GlobalConfig.SettingsInstance.RevitLogFlags & 256) != 0)
                ExceptionSubmit.SendException(new ApplicationException("Test project.Close"));
            Action cancelRequestListener = () => _cancellationTokenSource.Cancel();
            asyncProgress?.AddCancelRequestListener(cancelRequestListener);
            
            if(asyncProgress?.isCancelRequest()??false)
                _cancellationTokenSource.Cancel();
            
            CancellationToken token = _cancellationTokenSource.Token;
            
            // Already cancelled: drop everything. Otherwise commit, which checks the token again
            // between its own steps.
            if (token.IsCancellationRequested)
            {
                res = await DropExportContentAsync().ConfigureAwait(false);
            }
            else
            {
                res = await CommitExportContentAsync(token).ConfigureAwait(false);
            }

            // A cancellation that arrives during commit makes it return Ok, but the scene
            // description is then left unchanged.
            if (!token.IsCancellationRequested && res.IsOk)
            {
                updateSceneDesc();
            }

            // The listener is removed before disposal, so later cancel requests no longer reach
            // the disposed token source.
            asyncProgress?.RemCancelRequestListener(cancelRequestListener);

            // I don't know if EntityStorage can be properly disposed not in an export process
            // Ignore this message, if export is being cancelled
            if (EntityStorage.DbgNumInstances != 0)
                Log.Warning($"Forgot to call EntityStorage.Dispose ({EntityStorage.DbgNumInstances})");

            // The project is disposed at the end of both the commit and the drop path, so the
            // instance cannot be used after Close.
            Dispose();
            return res;
        }
    }
}
