/*
 * Error-severity runtime message that holds the search string, folder name, result and Cde of a
 * failed subfolder search. Its presenter is created by the matching factory method.
 */
using amazon.lib;

namespace messagesqueue
{
    public class CDESearchInSubfoldersErrorMessage : BaseRuntimeMessage
    {
        public override Severity Severity => Severity.Error;
        public string SearchStr { get; }
        public string FolderName { get; }
        public ResultInfo Result { get; }
        /// <summary>
        /// Passed on to the presenter, which uses it to build the not-logged-in reason.
        /// </summary>
        public NN<ICde> Cde { get; }


        public CDESearchInSubfoldersErrorMessage(string searchStr, string folderName, ResultInfo result, NN<ICde> cde)
        {
            SearchStr = searchStr;
            FolderName = folderName;
            Result = result;
            Cde = cde;
        }


        public override IMessagePresenter CreateQueueViewPresenter(IFacotry prefabs)
        {
            return prefabs.CreateCDESearchInSubfoldersErrorMessage(this);
        }
    }
}
