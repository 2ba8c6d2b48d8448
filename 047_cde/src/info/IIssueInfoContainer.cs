// Written from its callers (InfoController6): the info of the issue or issues the panel shows
// (SingleIssueInfoContainer, MultiIssueInfoContainer); the controller passes issue events on to it
// through the IRespondTo... interfaces the container also implements.
namespace info
{
    public interface IIssueInfoContainer
    {
    }
}
