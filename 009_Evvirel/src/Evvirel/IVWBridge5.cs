using System.Runtime.InteropServices;

namespace Evvirel
{
    // Written from its callers (VWBridge5, Export, Utils): the COM face that the Vectorworks plug-in
    // calls, and the callbacks the plug-in hands in so the bridge can call back into Vectorworks.

    /// <summary>Asks Vectorworks to stream the model; the argument is the export settings as JSON.</summary>
    [ComVisible(true)]
    public delegate void ExportCallback(string jsonArgs);

    /// <summary>Asks Vectorworks to show an issue's 3d view; the argument is the switchback request as JSON.</summary>
    [ComVisible(true)]
    public delegate void ITOnMarkerViewCallback(string markerJson, bool show);

    /// <summary>Asks Vectorworks to show an issue on a sheet or plan; the argument is the request as JSON.</summary>
    [ComVisible(true)]
    public delegate void ITOn2dIssueCallback(string markerJson);

    /// <summary>Asks Vectorworks for the project origin: left, top and bottom (millimetres) and the angle.</summary>
    [ComVisible(true)]
    public delegate void ProjectOriginCallback(ref double left, ref double top, ref double bottom, ref double angle);

    /// <summary>
    /// The members Vectorworks calls on VWBridge5.
    /// </summary>
    [ComVisible(true)]
    [Guid("7790E147-F3D2-4909-A4B5-3535D2F26504")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IVWBridge5
    {
        void OnStartUp5(string productName, string productVersion);
        void OnDocumentChanged(string fileName);
        void ShowExportDialog5(ExportCallback _exportCallback, ITOnMarkerViewCallback issueCallback, ITOn2dIssueCallback issue2dCallback,
                               ProjectOriginCallback projectOriginCallback, bool isSelected);
        void OnGetListOfViews(string json_source);
        void OnStories(string jsonString);
        void OnGrids(string json_source);
        int OnMesh(string json_source);
        void OnViewPoints(string json_source);
        void OnSheets(string json_source);
        int OnSheetProgress(string sheet_name);
        void OnFinish(bool isCancel);
        void OnObjectEnd();
        void OnLinkSettings();
        void OnShutdown();
        void OnIssueTracker(ITOnMarkerViewCallback _itOnMarkerViewCallback, ITOn2dIssueCallback issue2dCallback);
        void OnNewIssue(ITOnMarkerViewCallback issueCallback, ITOn2dIssueCallback issue2dCallback, string json_source);
        void OnProgressBarInit(int countObjects);
    }

    // The JSON the plug-in sends (System.Text.Json, property names as the plug-in writes them).

    /// <summary>OnSheets: the sheets of the document.</summary>
    class JSheetsSerial
    {
        public JSheetSerial[] SHEETS { get; set; }
    }

    /// <summary>One sheet layer: its PDF (PATH), its size in millimetres and its viewports.</summary>
    public class JSheetSerial
    {
        public string NAME { get; set; }
        public string NUMBER { get; set; }
        public string ID { get; set; }
        public string PATH { get; set; }
        public double WIDTH { get; set; }
        public double HEIGTH { get; set; }
        public bool IsSheetBindingOnly { get; set; }
        public JPortSerial[] PORTS { get; set; }
    }

    /// <summary>One viewport on a sheet: a 2d plan (ISPLAN2D) or a view of the model with its matrix (3 rows).</summary>
    public class JPortSerial
    {
        public string PNAME { get; set; }
        public bool ISPLAN2D { get; set; }
        public double PLEFT { get; set; }
        public double PRIGHT { get; set; }
        public double PTOP { get; set; }
        public double PBOTTOM { get; set; }
        public double PSCALE { get; set; }
        public double ELEVATION { get; set; }
        public double MIN_PTX { get; set; }
        public double MIN_PTY { get; set; }
        public double LEFTBOTTOM_X { get; set; }
        public double LEFTBOTTOM_Y { get; set; }
        public double LEFTBOTTOM_Z { get; set; }
        public double[] MATRIX { get; set; }
    }

    /// <summary>OnViewPoints: the saved views of the document.</summary>
    class JViewPointsSerial
    {
        public JViewPointSerial[] VIEWPOINTS { get; set; }
    }

    /// <summary>One saved view: camera from FROM_PT along DIR, the home flag and the clip cube (CLIP[0] &gt; 0: on, then 7 values).</summary>
    public class JViewPointSerial
    {
        public string NAME { get; set; }
        public JPointSerial FROM_PT { get; set; }
        public JPointSerial DIR { get; set; }
        public JPointSerial UP { get; set; }
        public bool IS_HOME { get; set; }
        public double[] CLIP { get; set; }
    }

    public class JPointSerial
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}
