/*
 * Exposes the shared AppWelraRioMaster instance through a static shortcut property.
 */
namespace DorviLin;

public static class MarkersApp
{
    public static AppWelraRioMaster Instance => AppWelraRioMaster.Instance;
}
