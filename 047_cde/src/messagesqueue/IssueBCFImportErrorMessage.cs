/*
 * Error-severity runtime message that holds how many issues a BCF import rejected. Its presenter
 * is created by the matching factory method.
 */
namespace messagesqueue
{
    public class IssueBCFImportErrorMessage : BaseRuntimeMessage
    {
        public override Severity Severity => Severity.Error;
        public int RejectedIssueCount { get; }

        public IssueBCFImportErrorMessage(int rejectedIssueCount)
        {
            RejectedIssueCount = rejectedIssueCount;
        }

        public override IMessagePresenter CreateQueueViewPresenter(IFacotry prefabs)
        {
            return prefabs.CreateIssueBCFImportErrorMessage(this);
        }
    }
}
