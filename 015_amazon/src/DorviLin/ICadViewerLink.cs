// Written for the build: what the core's viewer mirror (AppViewerMirrorClient) tells the CAD master of this
// process about the viewer it is linked to (the viewer's project and positioning). The core's AppCadMasterClient
// has these members; a plug-in that builds its own copy of the CAD master (the AutoCAD plug-in builds 041's
// AppCadMasterClient) names this interface on its master so that it hears them too.
namespace DorviLin;

public interface ICadViewerLink
{
    AppViewerMirrorClient linkedViewer { get; }
    int ProjectPositioning { get; set; }
    void onViewerChangeProject(AppViewerMirrorClient viewer, ProjectRef projectRef, int projectPositioning);
}

public partial class AppCadMasterClient : ICadViewerLink
{
}
