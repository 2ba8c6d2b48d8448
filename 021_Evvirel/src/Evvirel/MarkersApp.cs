
/*
 * Exposes the shared BridgeVIM5 instance as MarkersApp.Instance.
 */
namespace Evvirel
{
    using vimexp;

    public class MarkersApp
	{
		
        public static BridgeVIM5 Instance => BridgeVIM5.Instance;
    }
}
