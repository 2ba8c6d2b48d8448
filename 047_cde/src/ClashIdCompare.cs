/*
 * Static equality helpers for clash ids. ClashesSame treats two absent pairs as equal and treats
 * one absent pair as different from any present one.
 */
using System;

public static class ClashIdCompare
{
    public static bool Equals(ClashId5 x, ClashId5 y)
    {
        return x.Equals(y);
    }

    public static int GetHashCode(ClashId5 clashId)
    {
        return clashId.GetHashCode();
    }

    public static bool ClashesSame(ClashPair? clashId1, ClashPair? clashId2)
    {
        if (clashId1.HasValue && clashId2.HasValue)
            return clashId1.Value.Equals(clashId2.Value);

        return clashId1.HasValue == clashId2.HasValue;
    }
}
