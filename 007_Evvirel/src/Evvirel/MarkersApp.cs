using Bentley.MstnPlatformNET;

namespace Evvirel
{
    /// <summary>
    /// Exposes the shared BentleyToEvvirel instance.
    /// </summary>
    public class MarkersApp
    {
        public MarkersApp()
        {
            
        }
        public static BentleyToEvvirel Instance => BentleyToEvvirel.Instance;
    }
}
