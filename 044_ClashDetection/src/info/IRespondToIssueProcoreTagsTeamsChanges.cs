// Written from its callers (SingleIssueInfoContainer, MultiIssueInfoContainer): an issue info
// container that answers both the Procore attach requests and the tag/team/comment changes of the
// issues it shows.
namespace info
{
    public interface IRespondToIssueProcoreTagsTeamsChanges : IRespondToIssueProcoreChangeRequest, IRespondToIssueTagsTeamChanges
    {
    }
}
