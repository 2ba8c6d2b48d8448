/*
 * Reads floors and grids from the open Bentley Building project into vim level and grid
 * collections, and links MicroStation views to issue requests in both directions. Floors and Grids
 * each walk a chain of TF lists, always taking the first project and following GetNext links until
 * a list comes back null. Both divide coordinates by the shared BentleyUnitInfo scale.
 * IssueTracker builds outgoing requests from a screenshot, the selection and the view or sheet.
 * For incoming requests it opens the matching sheet or model, moves the camera, rebuilds a section
 * box clip and restores the selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using amazon.lib;
using vim;
using vim.SearchProto;
using vimexp;
using Switchback = vim.Switchback;
using Guid = System.Guid;
using GridDef = vim.GridDef;
using Bentley.Building.Api;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using Evvirel.LIILS;
using Evvirel.LIILS.BENTLEY;
using Element = Bentley.DgnPlatformNET.Elements.Element;
using Attachment = Bentley.Interop.MicroStationDGN.Attachment;
using DesignFile = Bentley.Interop.MicroStationDGN.DesignFile;
using ElementEnumerator = Bentley.Interop.MicroStationDGN.ElementEnumerator;
using ModelReference = Bentley.Interop.MicroStationDGN.ModelReference;
using MsdV7Action = Bentley.Interop.MicroStationDGN.MsdV7Action;

namespace Evvirel
{
    /// <summary>
    /// Builds vimLevels from the floors of the first site and first building of the current
    /// project; it is filled once, in the constructor.
    /// </summary>
    class Floors
    {
        private BentleyUnitInfo unitInfo;


        /// <summary>
        /// Returns the first open project (index 0), or null when GetProject reports a nonzero
        /// status or gives no list, so callers must check for null before going on.
        /// </summary>
        public ITFLoadableProject GetCurrentProject()
        {
            //1. Get the Bentley.Building.Api.ITFApplication interface, this is the TFApplicationList class.
            ITFApplication theApplication = new TFApplicationList();

            // 2. Get list of projects currently open.  In this case, there is only one.
            // Bentley.Building.Api.ITFLoadableProjectList is the TFLoadableProjectList class.
            ITFLoadableProjectList projList;
            // Both tests are needed: a zero status alone does not guarantee a list, and a null
            // list would throw on AsTFLoadableProject.
            if (theApplication.GetProject(0, out projList) == 0 && projList != null)
            {
                // 3. Get the Bentley.Building.Api.ITFLoadableProject interface for the project, this is the TFLoadableProject class.
                ITFLoadableProject loadableProject = projList.AsTFLoadableProject;
                {
                    return loadableProject;
                }
            }

            return null;
        }


        /// <summary>
        /// Stays empty when there is no project, site, building or floor list, because
        /// CalculateLevels then returns without adding anything.
        /// </summary>
        public vim.LevelDefCollection vimLevels = null;
        /// <summary>
        /// The unit info must be stored and the collection created before CalculateLevels runs,
        /// since that method reads the scale and adds to the list.
        /// </summary>
        public Floors(BentleyUnitInfo _unitinfo)
        {
          //LEVELS

          unitInfo = _unitinfo;

          vimLevels = new LevelDefCollection();
          vimLevels.levels = new List<LevelDef>();

          // Any exception while walking the floors is logged and swallowed, so the object is
          // always built and keeps whatever levels were added before the failure.
          try
          {
            CalculateLevels();
          }
          catch (Exception e)
          {
            Log.Write("Exception occured during the export Levels/Floors: {0}", e.ToString());
          }
        }
        /// <summary>
        /// Each step takes index 0 only, so further sites or buildings are never visited. Each step
        /// returns silently when its list or interface is null, which leaves vimLevels empty.
        /// </summary>
        private void CalculateLevels()
        {
            ITFLoadableProject project = GetCurrentProject();
            if (project == null)
                return;
            // 4. Get the sites in the project.  There is only one site in most projects
            // Bentley.Building.Api.ITFLoadableSiteList is the TFLoadableSiteList class.
            ITFLoadableSiteList site;        
            // The returned status is not checked; a null list is the only failure test.
            project.GetSite(0, out site);
            // 5. Get a Bentley.Building.Api.ITFLoadableSite interface for the site, this is the TFLoadableSite class.
            
            if (site == null)
                return;
            ITFLoadableSite theSite = site.AsTFLoadableSite;
            if (theSite == null)
                return;
            // 6. Get the buildings in the site.
            // Bentley.Building.Api.ITFLoadableBuildingList is the TFLoadableBuildingList class..
            ITFLoadableBuildingList building;
            theSite.GetBuildingList(0, out building);
            if (building == null)
                return;
            // 7. Get a Bentley.Building.Api.ITFLoadableBuilding interface for the building, this is the TFLoadableBuilding class.
            ITFLoadableBuilding theBuilding = building.AsTFLoadableBuilding;
            if (theBuilding == null)
                return;
            // 8. Get the floors within the building.
            // Bentley.Building.Api.ITFLoadableFloorList is the TFLoadableFloorList class.
            ITFLoadableFloorList floorList;
            theBuilding.GetFloorList(0, out floorList);

            if (floorList == null)
                return;
            // 9. Get a Bentley.Building.Api.ITFLoadableFloor interface for the floor, this is the TFLoadableFloor class.
            ITFLoadableFloor floor = floorList.AsTFLoadableFloor;
            // These two values are reused by ref for every floor, not reset per floor.
            double dElevation = 0;
            string strName = null;
            // Walks the floor list as a linked list. GetNext replaces floorList with the next
            // node, and the loop ends when that node or its floor interface is null.
            while (floor != null)
            { 
                floor.GetElevation(0, ref dElevation);
                floor.GetName(0, ref strName);
                // The floor name serves as both id and name, so two floors with the same name
                // produce two LevelDefs with the same id.
                vimLevels.levels.Add(new LevelDef
                {
                    id = strName,
                    name = strName,
                    elevation = (float)(dElevation / unitInfo.Scale)
                });

                //10. Get the floor's elevation and name.

                //11. Get next floor in the building
                floorList.GetNext("", ref floorList);
                // The null check stops the loop after the last floor instead of calling
                // AsTFLoadableFloor on a null list.
                floor = floorList != null ? floorList.AsTFLoadableFloor : null;
            }
        }
    }

    /// <summary>
    /// Builds vimGrids from every grid curve of every grid system in the project's drawing grid,
    /// with endpoints converted into vim axes and units.
    /// </summary>
    internal class Grids
    {
        /// <summary>
        /// Supplies the Scale that every grid endpoint is divided by.
        /// </summary>
        private BentleyUnitInfo unitInfo;

        /// <summary>
        /// Overwritten by each grid system in turn, so after CalculateGrids it holds the name of
        /// the last system visited.
        /// </summary>
        private string gridSystemName;
        /// <summary>
        /// Same lookup as Floors.GetCurrentProject: the first open project, or null on a nonzero
        /// status or a missing list.
        /// </summary>
        public ITFLoadableProject GetCurrentProject()
        {
            //1. Get the Bentley.Building.Api.ITFApplication interface, this is the TFApplicationList class.
            ITFApplication theApplication = new TFApplicationList();

            // 2. Get list of projects currently open.  In this case, there is only one.
            // Bentley.Building.Api.ITFLoadableProjectList is the TFLoadableProjectList class.
            ITFLoadableProjectList projList;
            if (theApplication.GetProject(0, out projList) == 0 && projList != null)
            {
                // 3. Get the Bentley.Building.Api.ITFLoadableProject interface for the project, this is the TFLoadableProject class.
                ITFLoadableProject loadableProject = projList.AsTFLoadableProject;
                {
                    return loadableProject;
                }
            }

            return null;
        }

        /// <summary>
        /// Two nested linked-list walks: the outer one moves over grid systems with
        /// current.GetNext, the inner one over each system's curves with gridplanlist.GetNext. Each
        /// walk ends on a null node.
        /// </summary>
        public void CalculateGrids()
        { 
          ITFLoadableProject theProject = GetCurrentProject();
          if (theProject == null)
            return;
          ITFDrawingGrid grid; 
          // The drawing grid is requested with false and index 0; a null grid means the project
          // has no grid to export and nothing is added.
          theProject.GetDrawingGrid(false, 0, out grid);
          if (grid == null)
            return; 

          ITFGridSystemList gridSystemList;
          //6. Get a list of all grid systems.
          grid.GetGridSystems(0, out gridSystemList);
          if (gridSystemList == null)
            return;
          ITFGridSystemList current = gridSystemList;
          ITFGridSystem gridSystem = current.AsTFGridSystem;
          // These locals are shared across all systems and curves and filled by ref on each call,
          // so each GridDef must be built before the next GetRay3d overwrites them.
          ITFGridCurveList gridCurveList = null;
          string m_GridName = null;
          DRay3d m_tform = new DRay3d();
          DPoint3d m_plane = new DPoint3d();
            while (gridSystem != null)
             {
                //7. Get the grid system name.
                gridSystem.GetName(0, ref gridSystemName);
                // A system without curves leaves gridplanlist null, and the inner loop is then
                // skipped.
                gridSystem.GetGridCurves(0, ref gridCurveList);
                ITFGridCurveList gridplanlist = gridCurveList;
                ITFGridCurve gridcurve = gridplanlist != null ? gridplanlist.AsTFGridCurve : null;
                while (gridcurve != null)
                {
                    gridcurve.GetLabel(0, ref m_GridName);

                    // The ray origin becomes the grid line's start and the returned point becomes
                    // its end.
                    gridcurve.GetRay3d(ref(m_tform), ref(m_plane), 0);

                    // Axes are remapped as (-X, Z, -Y) and divided by Scale. For example, origin
                    // (1000, 2000, 300) with Scale 1000 gives start (-1, 0.3, -2).
                    var GridDefrev = new GridDef
                    {
                        name = m_GridName,
                        start = new Vector3(-(float)m_tform.Origin.X, (float)m_tform.Origin.Z, -(float)m_tform.Origin.Y) / unitInfo.Scale,
                        end = new Vector3(-(float)m_plane.X, (float)m_plane.Z, -(float)m_plane.Y) / unitInfo.Scale
                    };
                    // vimGrids must already exist here, which is why the constructor creates it
                    // before calling CalculateGrids.
                    vimGrids.Add(GridDefrev);

                    gridplanlist.GetNext("", ref gridplanlist);
                    gridcurve = gridplanlist != null ? gridplanlist.AsTFGridCurve : null;
                }

                // Advances the outer walk only after all curves of the current system have been
                // added.
                current.GetNext("", ref current);
                gridSystem = current != null ? current.AsTFGridSystem : null;
            }
        }
        /// <summary>
        /// Starts null and is replaced in the constructor; it keeps any grids added before an
        /// exception.
        /// </summary>
        public vim.GridDefCollection vimGrids = null;

        /// <summary>
        /// The order matters: the unit info and collection are set first, then CalculateGrids fills
        /// them, and any exception is logged rather than thrown to the caller.
        /// </summary>
        public Grids(BentleyUnitInfo _unitinfo)
        {
          //GRIDS

          unitInfo = _unitinfo;

          vimGrids = new GridDefCollection();
          vimGrids.grids = new List<GridDef>();

          try
          {
            CalculateGrids();
          }
          catch (Exception e)
          {
            Log.Write("Exception occured during the export Grids: {0}", e.ToString());
          }
        }   
    }

    /// <summary>
    /// Locate-command handler whose only behaviour is in LocateFilter; every other callback does
    /// nothing.
    /// </summary>
    class FinderElement : Bentley.Interop.MicroStationDGN.ILocateCommandEvents
    {
        public void Accept(Bentley.Interop.MicroStationDGN.Element Element, ref Bentley.Interop.MicroStationDGN.Point3d Point, Bentley.Interop.MicroStationDGN.View View)
        {
        }

        public void Cleanup()
        {
        }

        public void Dynamics(ref Bentley.Interop.MicroStationDGN.Point3d Point, Bentley.Interop.MicroStationDGN.View View, Bentley.Interop.MicroStationDGN.MsdDrawingMode DrawMode)
        {
        }

        public void LocateFailed()
        {
        }

        /// <summary>
        /// Sets Accepted to true for every element offered, so no element is filtered out during a
        /// locate.
        /// </summary>
        public void LocateFilter(Bentley.Interop.MicroStationDGN.Element Element, ref Bentley.Interop.MicroStationDGN.Point3d Point, ref bool Accepted)
        {
            Accepted = true;
        }

        public void LocateReset()
        {
        }

        public void Start()
        {
        }

    }

    /// <summary>
    /// Static helpers that turn the current view, selection or sheet into an issue request, and
    /// that apply a received request back to the view. Several steps go through native exports and
    /// MicroStation keyins.
    /// </summary>
    internal class IssueTracker
    {
        public static ElementAgendaDisplayable agenda;

        /// <summary>
        /// Native MDL call used by ApplySelection to clear the current selection set before new
        /// elements are selected.
        /// </summary>
        [DllImport("stdmdlbltin.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void mdlSelect_freeAll();

        /// <summary>
        /// The native exports below take view numbers as returned by GetActiveViewNumber.
        /// </summary>
        [DllImport("Evvirel.Bentley.Native.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CreateScreenShot(int view_num);

        [DllImport("Evvirel.Bentley.Native.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void ApplyClipElement(IntPtr vinfo, bool isClip, ElementId elementId);

        [DllImport("Evvirel.Bentley.Native.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void IsolateSelectElements(bool isEnabled);

        [DllImport("Evvirel.Bentley.Native.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetActiveViewNumber();

        private static void markerConvertToWorld(SMarker marker, int iProjectPositioning)
        {
            if (iProjectPositioning == 0)
            {
            }
        }

        private static void markerConvertToLocal(SMarker marker, int iProjectPositioning)
        {
            if (iProjectPositioning == 0)
            {
            }
        }

        /// <summary>
        /// Turns isolation off first, then deletes the Evvirel-level elements. Any exception is
        /// logged, so the undo never throws to the button handler.
        /// </summary>
        public static void OnUndoIsolatePushButton()
        {
            try
            {
                IsolateSelectElements(false);
                // When no Evvirel level is found, only the isolation is turned off and no element
                // is deleted.
                var evvirelLevel = Utils.TryToFindEvvirelLevel();
                ViewGroupCollection viewGroups = Session.Instance.GetActiveDgnFile().GetViewGroups();
                if (evvirelLevel != null)
                {
                    // Every element on the Evvirel level in the first root model of the active
                    // view group is deleted. This includes section box elements made by
                    // ApplySectionBoxFromMarker.
                    var endElements = viewGroups.GetActive().GetFirstRootModel().GetElements()
                        .Where(elem => elem.LevelId == (LevelId)evvirelLevel.ID);
                    // Each matching element is removed from its model one by one.
                    foreach (Element element in endElements)
                        element.DeleteFromModel();
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Exception in method OnUndoIsolatePushButton occurred:{ex}");
            }
        }

        /// <summary>
        /// Returns false on any exception, and result may then still hold a partly built request.
        /// On success the request carries a snapshot (or null), the selection as visual operations,
        /// and either camera marker data for a 3D view or the sheet identity for a sheet model.
        /// </summary>
        public static bool TryCreateNewIssueRequest(SwitchbackLink switchbackLink, out Switchback.ToIssue_Request result)
        {
            result = null;
            SMarker.Snapshot snapshot = null;
            DgnModel model = Session.Instance.GetActiveDgnModel();
            try
            {
                // The captured image file is resized twice, once with 1024 and once with 300, to
                // give the original and small buffers.
                ScreenCapture screenCapture = new ScreenCapture();
                string imageFile = screenCapture.NativeBentleyCaptureWindow();
                MemoryStream ms = screenCapture.ImageResizeToStream(imageFile, 1024);
                MemoryStream msSmall = screenCapture.ImageResizeToStream(imageFile, 300);

                // Without the large stream there is no snapshot at all; the small buffer is
                // optional.
                if (ms != null)
                {
                    snapshot = new SMarker.Snapshot { filename = $"snapshot.png", sub_markups_type = 0 };
                    snapshot.buffer_original = ms.ToArray();
                    if (msSmall != null)
                        snapshot.buffer_small = msSmall.ToArray();
                }
                // The request is built before the view is inspected because UpdateMarker and the
                // sheet branch fill further fields into this same object.
                result = new Switchback.ToIssue_Request
                {
                    CadHostAppId = 18,
                    Guid = Guid.NewGuid().ToString(),
                    Version = 1,
                    Snapshot = snapshot,
                    VisualOperations = CreateVisualOperations(switchbackLink),
                    SwitchbackLink = switchbackLink
                };

                int viewNum = GetActiveViewNumber();

                ViewGroupCollection viewGroups = model.GetDgnFile().GetViewGroups();
                ViewInformation viewInformation = viewGroups.GetActive().GetViewInformation(viewNum);
                // 3D views take precedence. Sheet data is added only for a view not treated as 3D
                // whose active model is a sheet, and other 2D models get neither.
                if (viewInformation.TreatViewAs3D())
                {
                    ViewPoints.UpdateMarker(viewInformation, result);
                }
                else if (model.ModelType == DgnModelType.Sheet)
                {
                    DgnFile file = model.GetDgnFile();
                    string designFileName = Path.GetFileNameWithoutExtension(file.GetFileName());
                    // Finds the sheet entry whose name matches the active model; break stops at
                    // the first match, so a duplicate name is never reached.
                    foreach (ModelIndex modelIndex in file.GetModelIndexCollection())
                    {
                        if (modelIndex.ModelType == DgnModelType.Sheet && modelIndex.Name == model.ModelName)
                        {
                            // The sheet number is the model id's string passed by ref through
                            // GetValidFileName. The guid is a hash of the sheet name joined with
                            // the relative sheets path.
                            string number = modelIndex.Id.ToString();
                            result.Sheet = new SMarker.Sheet
                            {
                                name = modelIndex.Name,
                                number = ralveto.Utils.GetValidFileName(ref number),
                                id = modelIndex.Id,
                                guid = Hash.Int(modelIndex.Name + BenlteySheets.GetRelativePath()).ToString(),
                                viewScale = 1.0f,
                                aspect = 0.8f
                            };
                            break;
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                Log.Write($"On TryCreateNewIssueRequest exception occurred: {ex}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns the default model's selected elements into one IsEqualTo selection condition. Each
        /// element ID becomes a LIILS item tied to the switchback link and the file name without
        /// extension. Returns null after logging if anything throws.
        /// </summary>
        private static List<VisualOperation> CreateVisualOperations(SwitchbackLink switchbackLink)
        {
            ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, string> factory = new ProviderFactory();
            List<SelectionStorageItemLIILS> items = new List<SelectionStorageItemLIILS>();
            try
            {
                Bentley.Interop.MicroStationDGN.Application app = Utilities.ComApp;
                ElementEnumerator selectionElements = app.ActiveDesignFile.DefaultModelReference.GetSelectedElements();
                string cadFileName = Path.GetFileNameWithoutExtension(Session.Instance.GetActiveDgnModel().GetDgnFile().GetFileName());
                SwitchbackLinkData data = new SwitchbackLinkData(switchbackLink, cadFileName);
                // An empty selection still yields a condition with count 0 and the serialized
                // empty list.
                while (selectionElements.MoveNext())
                {
                    items.Add(factory.From(data, selectionElements.Current.ID.ToString()).Get());
                }

                var sel = new SelectionStorageItemsLIILS { items = items };
                // The serialized bytes are stored together with their hash so the receiving side
                // can compare storage slots by hash as well as by content.
                byte[] serializedData = SelectionStorageItemsLIILS.SerializeToBytes(sel);
                List<VisualOperation> result = new List<VisualOperation>
                {
                    new VisualOperation
                    {
                        selection = new SmartSelectionCondition
                        {
                            items = new List<Condition>
                            {
                                new Condition
                                {
                                    selection_cond = new SelectionCondition
                                    {
                                        operaion = SelectionOppertion.IsEqualTo,
                                        storage_slot = new SelectionStorageSlot
                                        {
                                            storage_format = SelectionStorageFormat.BentleyLIILS_full,
                                            count = items.Count,
                                            storage = serializedData,
                                            storage_hash = (long)Hash.Long(serializedData)
                                        }
                                    }
                                }
                            }
                        }
                    }
                };
                                
                return result;
            }
            catch (Exception ex)
            {
                Log.Write($"On AddSelectionIntoMarker exception occurred: {ex}");
            }

            return null;
        }

        /// <summary>
        /// Starts the recursive sheet search from the active model with an empty set of visited
        /// file names; errors are logged, not thrown.
        /// </summary>
        public static void OnIssue2DShow(Switchback.From2d_Request request)
        {
            try
            {
                DgnModel model = Session.Instance.GetActiveDgnModel();
                var files = new HashSet<string>();
                SearchAndOpenSheetsInAttachment(model, request, files);
            }
            catch (Exception ex)
            {
                Log.Write($"On OnIssue2DShow, exception occurred: {ex}");
            }
        }

        /// <summary>
        /// Depth-first search for a sheet matching both the request's sheet name and id, first in
        /// this model's file and then in each attachment. The first match is opened, its model
        /// activated, and the search ends with true.
        /// </summary>
        static bool SearchAndOpenSheetsInAttachment(DgnModelRef model, Switchback.From2d_Request request, HashSet<string> files)
        {
            if (model == null)
                return false;
            // Attachments have to be read and loaded before GetDgnAttachments can list them and
            // GetDgnModel can be called on each.
            model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, false));
            DgnAttachmentCollection attachments = model.GetDgnAttachments();
            DgnFile file = model.GetDgnFile();
            string fileName = file.GetFileName();
            // The file's name is recorded so it counts as visited.
            files.Add(Path.GetFileName(file.GetFileName()));
            foreach (ModelIndex modelIndex in file.GetModelIndexCollection())
            {
                // Name and id must both match, so a same-named sheet with a different id is
                // skipped.
                if (modelIndex.ModelType == DgnModelType.Sheet && request.Sheet.name == modelIndex.Name && request.Sheet.id == modelIndex.Id)
                {
                    Bentley.Interop.MicroStationDGN.Application app = Utilities.ComApp;
                    DesignFile design = app.OpenDesignFile(fileName, true, MsdV7Action.msdV7ActionAskUser);
                    design.Models[modelIndex.Name].Activate();
                    return true;
                }
            }
            foreach (DgnAttachment attachModelRef in attachments)
            {
                // files.Add returns false for a name already seen, so each attached file is
                // searched at most once; this also stops attachment cycles from recursing forever.
                // Missing files are never descended into.
                if (!attachModelRef.IsMissingFile && files.Add(attachModelRef.AttachFileName))
                {
                    if (SearchAndOpenSheetsInAttachment(attachModelRef.GetDgnModel(), request, files))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies a 3D marker request. A sheet model is first swapped for the first non-sheet
        /// model of the same file. Then the camera and section box are set, and the selection is
        /// applied in every case.
        /// </summary>
        public static void OpMarkerView(Switchback.From3d_Request request)
        {
            DgnModel model = Session.Instance.GetActiveDgnModel();

            // Camera and clip settings only make sense in a model view, so a sheet is left by
            // reopening the same file and activating a non-sheet model.
            if (model.ModelType == DgnModelType.Sheet)
            {
                DgnFile file = model.GetDgnFile();
                string fileName = file.GetFileName();
                foreach (ModelIndex modelIndex in file.GetModelIndexCollection())
                {
                    if (modelIndex.ModelType == DgnModelType.Sheet)
                        continue;
                    Bentley.Interop.MicroStationDGN.Application app = Utilities.ComApp;
                    DesignFile design = app.OpenDesignFile(fileName, true, MsdV7Action.msdV7ActionAskUser);
                    design.Models[modelIndex.Name].Activate();
                    // The active model is read again because activation replaced it; the camera
                    // code must use the new one.
                    model = Session.Instance.GetActiveDgnModel();
                    break;
                }
            }

            // Without a camera the view and section box are left untouched, but the selection
            // below is still applied.
            if (model != null && request.CommonArgs.Camera != null)
            {
                ViewGroupCollection viewGroups = model.GetDgnFile().GetViewGroups();
                ViewInformation viewInformation = viewGroups.GetActive().GetViewInformation(GetActiveViewNumber());

                // The scale returned by the camera step is passed on so the section planes use the
                // same units.
                double scale = ViewPoints.SetCameraPositio(request.CommonArgs.Camera, viewInformation);
                ApplySectionBoxFromMarker(request.CommonArgs.SectionCuts, scale);
            }

            ApplySelection(request);
        }

        /// <summary>
        /// Clears the selection, then selects each requested element that can be found and is
        /// graphical. Isolation is switched on for isolate, hide or IsolateSelected requests, and
        /// off when nothing was requested. Errors are logged.
        /// </summary>
        private static void ApplySelection(Switchback.From3d_Request request)
        {
            try
            {
                mdlSelect_freeAll();
                if (request.Selected.Any())
                {
                    foreach (Switchback.Entity entity in request.Selected)
                    {
                        // AuthoringToolId holds the element id as text; entities whose id does not
                        // parse as a long are skipped.
                        if (!long.TryParse(entity.AuthoringToolId, out var id))
                            continue;
                        Bentley.Interop.MicroStationDGN.Application app = Utilities.ComApp;

                        // A new visited set is used for each entity, so every lookup searches all
                        // attachments again.
                        Bentley.Interop.MicroStationDGN.Element elem = FindReferenceModel(id, app.ActiveModelReference, new HashSet<string>());
                        if (elem != null && elem.IsGraphical)
                            app.ActiveDesignFile.DefaultModelReference.SelectElement(elem, false);
                    }
                    // Isolation is decided once after the loop, so it applies to all elements
                    // selected above together.
                    bool isIsolate = request.IsolateSelected || request.VisualOperation == Switchback.VisualOperation.isolate ||
                                     request.VisualOperation == Switchback.VisualOperation.hide;
                    IssueTracker.IsolateSelectElements(isIsolate);
                }
                else
                {
                    IssueTracker.IsolateSelectElements(false);
                }
            }
            catch (Exception ex)
            {
                Log.Write($"On ApplySelection, exception: {ex}");
            }
        }

        /// <summary>
        /// Looks the id up in this model reference, then depth-first through its attachments.
        /// Returns the first hit or null.
        /// </summary>
        private static Bentley.Interop.MicroStationDGN.Element FindReferenceModel(long id, ModelReference model, HashSet<string> seenModels)
        {
            Bentley.Interop.MicroStationDGN.Element res = null;
            try
            {
                // An exception from the lookup is swallowed and treated the same as not found.
                res = model.GetElementByID64(id);
            }
            catch (Exception) { }
            if (res != null)
                return res;
            foreach (Attachment attachModelRef in model.Attachments)
            {
                // Every attachment is made locatable, even one that is then skipped as already
                // seen.
                attachModelRef.ElementsLocatable = true;
                // The attach name is the visited key, so the same attachment reached twice is
                // searched only once, which also prevents endless recursion.
                if (!seenModels.Add(attachModelRef.AttachName))
                    continue;
                res = FindReferenceModel(id, (ModelReference)attachModelRef, seenModels);
                if (res != null)
                    return res;
            }

            return null;
        }

        /// <summary>
        /// Replaces the active view's section box. The old clip element and the previous
        /// Evvirel-level elements are deleted, a new box is built from the marker planes at the
        /// given scale, and the view is clipped to it.
        /// </summary>
        static unsafe void ApplySectionBoxFromMarker(List<SPlane5> section, double scale)
        {
            int viewNum = GetActiveViewNumber();
            ViewGroupCollection viewGroups = Session.Instance.GetActiveDgnFile().GetViewGroups();
            ViewInformation viewInformation = viewGroups.GetActive().GetViewInformation(viewNum);
            try
            {
                // A failure here is logged but does not stop the new box from being built.
                Element clipElement = ViewPoints.TryToFindClipElement(viewInformation);
                clipElement?.DeleteFromModel();
            }
            catch (Exception ex)
            {
                Log.Write($"Exception occured during deleting Clip Element: {ex}");
            }

            Solids solids = new Solids(section, scale);
            // Old elements on the Evvirel level are removed so only the new section box remains
            // there.
            if (solids.evvirel_level != null)
            {
                var evvirelLevel = solids.evvirel_level;
                var endElements = viewGroups.GetActive().GetFirstRootModel().GetElements()
                    .Where(elem => elem.LevelId == (LevelId)evvirelLevel.ID);
                foreach (Element element in endElements)
                    if(element.LevelId == (LevelId)evvirelLevel.ID)
                        element.DeleteFromModel();
            }

            // A zero id means no box was created, and the view is then left unclipped.
            var elemId = solids.CreateBoundingBox();
            // create bounding box and transform and set clipping
            if (elemId != (ElementId)0)
            {
                // The clip is applied through the native view pointer. The keyins then turn back
                // clipping off, hide the backward clip volume and show the forward one.
                ApplyClipElement(new IntPtr(viewInformation.GetNativeP()), true, elemId);
                Session.Instance.Keyin($"VIEWATTRIBUTESDIALOG SETATTRIBUTE {viewNum} ClipBack False");
                Session.Instance.Keyin($"VIEWATTRIBUTESDIALOG SETCLIPVOLUMEATTRIBUTE {viewNum} BACKWARD Display DISABLED");
                Session.Instance.Keyin($"VIEWATTRIBUTESDIALOG SETCLIPVOLUMEATTRIBUTE {viewNum} BACKWARD DisplayStyle");
                Session.Instance.Keyin($"VIEWATTRIBUTESDIALOG SETCLIPVOLUMEATTRIBUTE {viewNum} FORWARD Display ENABLED");
                Session.Instance.Keyin($"VIEWATTRIBUTESDIALOG SETCLIPVOLUMEATTRIBUTE {viewNum} FORWARD DisplayStyle");
            }
        }
    }

    /// <summary>
    /// Groups a DGN file, model, attachment and point cloud query; each constructor fills only part
    /// of it.
    /// </summary>
    public class DGNPair
    {
        public DgnFile dgnFile;
        public DgnModel model;
        public DgnAttachment attach;
        public PointCloudQuery pq;
        /// <summary>
        /// File-only form: model, attachment and query stay null.
        /// </summary>
        public DGNPair(DgnFile _dgnFile)
        {
            model = null;
            attach = null;
            pq = null;
            dgnFile = _dgnFile;
        }

        /// <summary>
        /// Model form: dgnFile is not assigned and keeps its default null, while the attachment and
        /// query default to null.
        /// </summary>
        public DGNPair(DgnModel _model, DgnAttachment _attach = null, PointCloudQuery _pq = null)
        {
            model = _model;
            attach = _attach;
            pq = _pq;
        }
    }

    /// <summary>
    /// Lets the link merging code obtain a MicroStation merger without depending on its concrete
    /// type.
    /// </summary>
    public sealed class MicroStationLinkMergerFactory : ILinkMergerFactory
    {
        /// <summary>
        /// Each call returns a new MicroStationLinkMerger built from the given merge data.
        /// </summary>
        public ILinkMerger CreateLinkMerger(CadMergeData data)
        {
            return new MicroStationLinkMerger(data);
        }
    }
}
