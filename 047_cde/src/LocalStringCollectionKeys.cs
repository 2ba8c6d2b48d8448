// Written from its callers: the LocalStringCollectionKeys values they name.
public enum LocalStringCollectionKeys
{
    AssigneeEmailRecentUsers,
    AssigneeRecentUsers,
    RecentAssignees,
    RecentIssueUsers,
}
