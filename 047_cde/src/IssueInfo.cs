/*
 * Bundles an issue's marker component with an optional clash pair, so an issue and one of its
 * clashes can be identified together through IssueClashId.
 */
using vim;
using Unity.Mathematics;

public struct IssueInfo
{
    public MarkerComponent comp { get; private set; }
    public ClashPair? clashId { get; private set; }

    public IssueInfo(MarkerComponent comp, ClashPair? clashId = null)
    {
        this.comp = comp;
        this.clashId = clashId;
    }

    public IssueClashId GetId()
    {
        return GetId(comp, clashId);
    }

    public static IssueClashId GetId(MarkerComponent comp, ClashPair? clashId = null)
    {
        return new IssueClashId(comp, clashId);
    }
}
