/*
 * Marker error view that reuses BaseMessageView unchanged as its own prefab type.
 */
namespace messagesqueue
{
    public class MarkerErrorMessageView : BaseMessageView
    {
    }
}
