/*
 * Warning-severity runtime message that keeps the unrecognised version string for its presenter.
 * Its presenter is created by the matching factory method.
 */
namespace messagesqueue
{
    public class PointCloudUnknownVersionWarningMessage : BaseRuntimeMessage
    {
        public override Severity Severity => Severity.Warning;

        public string Version { get; }


        public PointCloudUnknownVersionWarningMessage(string version)
        {
            Version = version;
        }


        public override IMessagePresenter CreateQueueViewPresenter(IFacotry prefabs)
        {
            return prefabs.CreatePointCloudUnknownVersionWarningMessage(this);
        }
    }
}
