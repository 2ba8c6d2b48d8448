/*
 * Picks the client-side mirror class for a connection from the type in its config: a null config
 * or type gives null, and the share, console, viewer and editor types get their own classes. A
 * list of CAD exporter, uploader and importer types share one class, and any other type falls back
 * to the plain mirror, each built from router_id and config.
 */
namespace DorviLin
{
  public class ServiceClient
  {
    public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
    {
      switch (msgConnect.config?.type)
      {
        case null: return null;
        case AppType.AppShare: return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
        case AppType.AppConsole: return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
        case AppType.AppViewer: return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
        case AppType.AppEditor: return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);
        // Every type listed from here down to the return shares AppCadMirrorClient.
        case AppType.App3dsMaxExporter:
        case AppType.AppAcadExporter:
        case AppType.AppRevitExporter:
        case AppType.AppRhinoExporter:
        case AppType.AppGeomExporter:
        case AppType.AppSketchupExporter:
        case AppType.AppTeklaExporter:
        case AppType.AppBim360Uploader:
        case AppType.AppModelChecker:
        case AppType.AppMeshmixerExporter:
        case AppType.AppSketchupUploader:
        case AppType.AppProcoreUploader:
        case AppType.AppSvfUploader:
        case AppType.AppSpeckle2Importer:
        case AppType.AppRevitIvm:
        case AppType.AppAcadUploader:
        case AppType.AppGltfExporter:
        case AppType.AppGassExporter:
        case AppType.AppIfcImporter:
        case AppType.AppBim360ProjectFom:
        return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);

        default: return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
      }
    }
  }
}
