/*
 * Counts a clash as having a linked issue whenever its IssueGUID is not Guid.Empty.
 */
using static Evvirel.Clashes.ClashesAPI;
using System;

public static class ClasDetectionExtensions
{
    public static bool HasLinkedIssue(this IClashBase clashBase) => !clashBase.IssueGUID.Equals(Guid.Empty);
}
