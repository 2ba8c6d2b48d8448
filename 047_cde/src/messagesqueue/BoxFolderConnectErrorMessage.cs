/*
 * Error-severity runtime message that carries the folder name and result of a failed folder
 * connection. It hands presenter creation to the factory method made for its type.
 */
using amazon.lib;

namespace messagesqueue
{
    public class BoxFolderConnectErrorMessage : BaseRuntimeMessage
    {
        public override Severity Severity => Severity.Error;
        public string FolderName { get; }
        public ResultInfo ResultInfo { get; }


        public BoxFolderConnectErrorMessage(string folderName, ResultInfo resultInfo)
        {
            FolderName = folderName;
            ResultInfo = resultInfo;
        }


        public override IMessagePresenter CreateQueueViewPresenter(IFacotry prefabs)
        {
            // Passing this lets the factory build the presenter for the concrete message type
            // without type checks.
            return prefabs.CreateBoxFolderConnectErrorMessage(this);
        }
    }
}
