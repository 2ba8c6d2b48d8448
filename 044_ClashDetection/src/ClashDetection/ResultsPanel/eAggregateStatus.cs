// Written from its callers: the eAggregateStatus values they name.
public enum eAggregateStatus
{
    Approved,
    Deleted,
    Loading,
    NotReviewed,
    OnHold,
    Reviewed,
}
