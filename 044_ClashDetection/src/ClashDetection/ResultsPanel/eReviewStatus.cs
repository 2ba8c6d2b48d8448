// Written from its callers: the eReviewStatus values they name.
public enum eReviewStatus
{
    Approved,
    NotReviewed,
    OnHold,
    Reviewed,
}
