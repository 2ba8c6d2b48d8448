/*
 * Presenter whose label reports how many issues a BCF import rejected, under the issue tracker
 * source.
 */
using aux;
using ui6;

namespace messagesqueue
{
    public class IssueBCFImportErrorMessagePresenter<VIEW> : BaseMessagePresenter<IssueBCFImportErrorMessage, VIEW> where VIEW : class, IBaseMessageView
    {
        public IssueBCFImportErrorMessagePresenter(IssueBCFImportErrorMessage data, VIEW prefab) : base(data, prefab)
        {
                
        }

        protected override string GetLabelText()
        {
            // The rejected count is the only value in the format.
            return string.Format(UserText.FailedToImportXIssuesFromBCFDueToFormatErrors, data.RejectedIssueCount);
        }
        protected override string GetSourceText()
        {
            return UserText.IssueTracker;
        }
    }
}
