/*
 * Message view that adds nothing to BaseMessageView's behavior.
 */
namespace messagesqueue
{
    public class SimpleMessageView : BaseMessageView
    {
    }
}
