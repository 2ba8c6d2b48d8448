// Stand-in for the Revit API (RevitAPI.dll): the enumerations the plug-in names.
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1, OBJECTS_OFF = 0,
        OST_AnalyticSpaces = -2008185, OST_Areas = -2003200, OST_Ceilings = -2000038, OST_CeilingsDefault = -2000039,
        OST_CeilingsFinish1 = -2000040, OST_CeilingsFinish2 = -2000041, OST_CeilingsInsulation = -2000042,
        OST_CeilingsMembrane = -2000043, OST_CeilingsStructure = -2000044, OST_CeilingsSubstrate = -2000045,
        OST_ColorFillSchema = -2000541, OST_Columns = -2000100, OST_CurtainWallMullions = -2000171,
        OST_CurtainWallPanels = -2000170, OST_Doors = -2000023, OST_DuctAccessory = -2008016, OST_Entourage = -2001370,
        OST_Floors = -2000032, OST_FloorsDefault = -2000033, OST_FloorsFinish1 = -2000034, OST_FloorsFinish2 = -2000035,
        OST_FloorsInsulation = -2000036, OST_FloorsMembrane = -2000037, OST_FloorsStructure = -2000031,
        OST_FloorsSubstrate = -2000030, OST_Furniture = -2000080, OST_Levels = -2000240, OST_LightingFixtureSource = -2001061,
        OST_MEPSpaces = -2003600, OST_Parts = -2000269, OST_PipeAccessory = -2008055, OST_Planting = -2001360,
        OST_PointClouds = -2010001, OST_ProjectBasePoint = -2001271, OST_Ramps = -2000180, OST_Roads = -2001220,
        OST_Roofs = -2000035 - 100000, OST_RoofsDefault = -2000036 - 100000, OST_RoofsFinish1 = -2000037 - 100000,
        OST_RoofsFinish2 = -2000038 - 100000, OST_RoofsInsulation = -2000039 - 100000, OST_RoofsMembrane = -2000040 - 100000,
        OST_RoofsStructure = -2000041 - 100000, OST_RoofsSubstrate = -2000042 - 100000, OST_RvtLinks = -2001352,
        OST_Sheets = -2003100, OST_Stairs = -2000120, OST_StructuralColumns = -2001330, OST_StructuralFraming = -2001320,
        OST_TitleBlocks = -2000280, OST_Topography = -2001340, OST_Viewers = -2000279, OST_Walls = -2000011,
        OST_WallsDefault = -2000012, OST_WallsFinish1 = -2000013, OST_WallsFinish2 = -2000014, OST_WallsInsulation = -2000015,
        OST_WallsMembrane = -2000016, OST_WallsStructure = -2000017, OST_WallsSubstrate = -2000018, OST_Windows = -2000014 - 100000,
        OST_Rooms = -2000160, OST_Grids = -2000220, OST_Materials = -2000700, OST_Views = -2000279 - 100000,
        OST_Cameras = -2000500, OST_GenericModel = -2000151, OST_SharedBasePoint = -2001272,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_TRANSPARENCY = -1001, DOOR_HEIGHT, ELEM_PARTITION_PARAM, ELEM_TYPE_PARAM, FABRICATION_PART_SERVICE_NAME,
        FAMILY_BASE_LEVEL_PARAM, FAMILY_LEVEL_PARAM, ID_PARAM, IFC_GUID, INSTANCE_REFERENCE_LEVEL_PARAM,
        INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM, NAV_CATEGORY_PARAM, NAV_ELEMENTCOLOR_PARAM, NAV_ELEMENTNAME_PARAM,
        NURBS_SPLINE_SKETCH_END_LEVEL, NURBS_SPLINE_SKETCH_START_LEVEL, OPENING_HREF, PHASE_CREATED, PHASE_DEMOLISHED,
        POINTCLOUD_DISCIPLINE, ROOM_PHASE, RVT_DISCIPLINE, SCHEDULE_LEVEL_PARAM, SHEET_FILE_PATH, SHEET_HEIGHT,
        SHEET_NUMBER, SHEET_WIDTH, VIEWER_AS_REFERENCE, VIEWER_DETAIL_NUMBER, VIEWER_SHEET_NUMBER, VIEWPORT_DETAIL_NUMBER,
        VIEW_PHASE, VIEW_PHASE_FILTER, WORKSET_ID_PARAM, SHEET_NAME, VIEW_NAME, LEVEL_PARAM, DOOR_WIDTH,
        ELEM_FAMILY_PARAM, ELEM_FAMILY_AND_TYPE_PARAM, ALL_MODEL_TYPE_NAME, ALL_MODEL_MARK, VIEW_DISCIPLINE,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum ViewType
    {
        Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report,
        DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport,
        ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemBrowser, Internal,
    }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum RenderNodeAction { Proceed, Skip }
    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
    public enum PaperPlacementType { Center, LowerLeft, Margins }
    public enum ZoomType { FitToPage, Zoom }
    public enum PageOrientationType { Portrait, Landscape, Auto }
    public enum MarginType { NoMargin, PrinterLimit, UserDefined }
    public enum PrintRange { Current, Visible, Select }
    public enum LinkedFileStatus { Invalid, Loaded, Unloaded, NotFound, NotAddedToProject, InClosedWorkset, LocallyUnloaded, Imported, Missing }
    public enum WorksetKind { OtherWorkset, UserWorkset, FamilyWorkset, StandardWorkset, ViewWorkset }
    public enum WorksetConfigurationOption { OpenAllWorksets, CloseAllWorksets, OpenLastViewed }
    public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets, DetachAndDiscardWorksets, ClearTransmittedSaveAsNewCentral }
    public enum AttachmentType { Attachment, Overlay }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges }
}
