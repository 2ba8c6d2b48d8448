/*
 * Info-severity runtime message with no data of its own. Its presenter is created by the matching
 * factory method.
 */
namespace messagesqueue
{
    public class PointCloudOldFormatMessage : BaseRuntimeMessage
    {
        public override Severity Severity => Severity.Info;

        public override IMessagePresenter CreateQueueViewPresenter(IFacotry prefabs)
        {
            return prefabs.CreatePointCloudOldFormatMessage(this);
        }
    }
}
