// Written for the build: the enums of the vim.Switchback messages (written as varints; the
// message classes default to Pass / Old).
namespace vim.Switchback
{
    public enum Result
    {
        Ok = 0,
        Error = 1,
        Cancelled = 2,
        NotAvailable = 3,
        IssueMode3dPerspective = 4,
        // Name the AutoCAD plug-in (011) uses.
        success = Ok,
        OK = Ok, // the Tekla plug-in (012)
        // Name the host bridges (021 Archicad, 009 Vectorworks) use.
        SUPPORTED = Ok,
        Succeeded = Ok, // the Inventor plug-in (046)
    }

    public enum MarkerVersion
    {
        Old = 0,
        MARKER_2D = 1,
        MARKER_3D = 2,
        CAMERA_EVVIREL_5 = 3,
    }

    public enum VisualOperation
    {
        Pass = 0,
        None = 1,
        Select = 2,
        Hide = 3,
        HideRest = 4,
        Isolate = 5,
        IsolateSelection = 6,
        Highlight = 7,
        RecolorRed = 8,
        RecolorOrange = 9,
        ZoomHide = 10,
        // 007 (MicroStation) names.
        hide = Hide, isolate = Isolate,
        // the Revit plug-in's (037 SwitchbackHelper) names
        VisualOperationUnspecified = Pass, VisualOperationUnchanged = Hide, VisualOperationIsolate = Select, // its switch hides on the first and selects on the second
        VisualOperationUnisolate = 11, VisualOperationIsolateInTransparency = 12, VisualOperationIsolateInHalfTransparent = 13,
        // the viewer's (044 SwitchbackCads) name for showing everything again
        VISUAL_SHOW = VisualOperationUnisolate,
    }
}
