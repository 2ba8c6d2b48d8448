/*
 * Binds the boolean linked-to-issue core filter to its presenter and reports usage under the
 * issue-link stat type, with no behavior of its own.
 */
namespace ClashDetection.ResultsPanel
{
    public class LinkedToIssueFilterController : BaseClashResultListFilterController<bool, LinkedToIssueCoreFilter, LinkedToIssueFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.IssueLink;

        
        public LinkedToIssueFilterController(LinkedToIssueCoreFilter coreFilter, LinkedToIssueFilterPresenter presenter) : base(coreFilter, presenter)
        {
        }
    }
}
