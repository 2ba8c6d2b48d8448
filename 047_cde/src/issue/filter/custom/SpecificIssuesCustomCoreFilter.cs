/*
 * Lets through only markers whose GUID is in the selected set. While the set is empty the filter
 * is inactive and every marker passes.
 */
using System;
using System.Collections.Generic;
using aux;
using vim;

namespace issue.filter.custom
{
    public class SpecificIssuesCustomCoreFilter : ICoreFilter
    {
        public bool IsActive => Guids != null && Guids.Count != 0;
        public HashSet<Guid> Guids { get; private set; }

        public SpecificIssuesCustomCoreFilter() {
            Guids = new HashSet<Guid>();
        }

        public bool SetIssueGuids(HashSet<Guid> guids) {
            return TypeHelperShared.ReplaceHashSetInPlace(Guids, guids);
        }
        
        public bool MatchFilter(Marker marker)
        {
            if (!IsActive) {
                return true;
            }
            return Guids.Contains(marker.GUID);
        }
    }
}
