/*
 * Holds a caption and an optional warning text for one list entry. Equality and hashing use
 * Caption alone, so two entries with the same caption but different warnings count as equal.
 */
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.FilterByLocationTags
{
    public class CaptionAndWarningData
    {
        public string Caption;
        public string WarningCaption;

        public override bool Equals(object obj)
        {
            var other = obj as CaptionAndWarningData;
            return other != null && Caption == other.Caption;
        }

        public override int GetHashCode()
        {
            return Caption.GetHashCode();
        }
    }
}
