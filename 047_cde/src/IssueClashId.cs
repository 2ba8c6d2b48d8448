/*
 * Key that identifies an issue component together with an optional clash pair. Two keys are equal
 * when the components match under the default comparer and ClashesSame holds for the pairs, so two
 * keys without a clash pair are equal for the same component. GetHashCode mixes both fields by
 * multiply-and-add.
 */
using System;
using System.Collections.Generic;

public struct IssueClashId : IEquatable<IssueClashId>
{
    private MarkerComponent comp;
    private ClashPair? clashId;

    public IssueClashId(MarkerComponent comp, ClashPair? clashId)
    {
        this.comp = comp;
        this.clashId = clashId;
    }

    public override bool Equals(object obj)
    {
        // Boxed values of any other type, and null, compare unequal.
        return obj is IssueClashId && Equals((IssueClashId) obj);
    }

    public bool Equals(IssueClashId other)
    {
        return EqualityComparer<MarkerComponent>.Default.Equals(comp, other.comp) &&
               ClashIdCompare.ClashesSame(clashId, other.clashId);
    }

    public override int GetHashCode()
    {
        var hashCode = 757007985;
        hashCode = hashCode * -1521134295 + EqualityComparer<MarkerComponent>.Default.GetHashCode(comp);
        // An absent clash pair hashes to 0 here, which matches ClashesSame treating two absent
        // pairs as equal.
        hashCode = hashCode * -1521134295 + EqualityComparer<ClashPair?>.Default.GetHashCode(clashId);
        return hashCode;
    }

    public static bool operator ==(IssueClashId id1, IssueClashId id2)
    {
        return id1.Equals(id2);
    }

    public static bool operator !=(IssueClashId id1, IssueClashId id2)
    {
        return !(id1 == id2);
    }
}
