/*
 * Viewer master client with no behavior beyond AppMasterClient.
 */
namespace DorviLin
{
    public class AppViewerMasterClient : AppMasterClient
    {
        public AppViewerMasterClient(AppConfig config) : base(config) { }
    }
}
