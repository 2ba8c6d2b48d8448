using System;
using System.Runtime.InteropServices;

namespace Evvirel
{
    // Written from its callers (BridgeVIM5, Export, VSHEETS, Utilites): the COM face that the Archicad
    // add-on calls, and the callbacks the add-on hands in so the bridge can call back into Archicad.

    /// <summary>Asks Archicad to stream the model; the argument is the export settings as JSON.</summary>
    [ComVisible(true)]
    public delegate void ExportCallback(string jArgsExport);

    /// <summary>Asks Archicad to show an issue's view; the argument is the switchback request as JSON.</summary>
    [ComVisible(true)]
    public delegate void ITOnMarkerViewCallback(string markerJson, bool show);

    /// <summary>Asks Archicad for its sheet tree as JSON.</summary>
    [ComVisible(true)]
    public delegate string GetSheetCallback();

    /// <summary>Asks Archicad to open the sheet with the given guid; returns the host's result code.</summary>
    [ComVisible(true)]
    public delegate int OpenSheetCallback(string sheetGuid);

    /// <summary>Asks Archicad whether the sheet with the given guid is open; nonzero means open.</summary>
    [ComVisible(true)]
    public delegate int IsSheetOpenCallback(string sheetGuid);

    /// <summary>Asks Archicad for the survey point as JSON (OFFSET_X, OFFSET_Y, ...).</summary>
    [ComVisible(true)]
    public delegate string GetProjectLocationCallback();

    /// <summary>
    /// The members Archicad calls on BridgeVIM5.
    /// </summary>
    [ComVisible(true)]
    [Guid("0000E147-F2D2-4909-A4B8-3533D2F264D4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IBridgeVIM5
    {
        void OnStartUp(string info);
        void OnShutdown();
        void OnDocumentOpen(string fileName);
        void ShowExportDialog(ExportCallback _exportCallback, ITOnMarkerViewCallback _itOnMarkerViewCallback,
                              GetProjectLocationCallback _getProjectLocationCallback,
                              OpenSheetCallback _OpenSheetCallback,
                              IsSheetOpenCallback _IsSheetOpenCallback,
                              string scene_name);
        void Finish();
        void ExportCamera(object obj_array);
        void ExportTexture(string texture_path, int index, int hasAlpha);
        void ExportMaterial(string name, object obj_array, int index);
        void ExportLevels(string jstring);
        void CreateMeshPos(object obj_transform);
        void CreateMesh(object obj_pos, object obj_uv, object obj_surf, object obj_prop, object v_objType, object v_ahash, string level_name);
        void CreateLight(object obj_light);
        void CreateRoom(object obj_transform, object obj_prop);
        void CreateViewPoints(object obj_viewpoints, object obj_names);
        void CreateSheet(String jstring);
        void CreateGrids(String jstring);
        void OnButtonLinkSettings();
        void ExportPointCloud(string jString, object objProps);
        void BR_IssueTrackerStart(ITOnMarkerViewCallback _itOnMarkerViewCallback, GetProjectLocationCallback _getProjectLocationCallback);
        void OnButtonNewIssue(String jstring, ITOnMarkerViewCallback _itOnMarkerViewCallback, GetProjectLocationCallback _getProjectLocationCallback);
        void ProgressBar(string message, int progress, int command, ref int ret);
    }

    /// <summary>
    /// One grid line of an Archicad grid mark on one floor: the first and second end points as they
    /// arrive from the host; isTwoPoints is set once both have come.
    /// </summary>
    public struct VGrid
    {
        public string name;
        public int floorInd;
        public bool isTwoPoints;
        public vim.Vector3d pos1;
        public vim.Vector3d pos2;
    }
}
