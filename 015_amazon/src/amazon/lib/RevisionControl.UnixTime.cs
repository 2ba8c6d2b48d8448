// Written for the build: RevisionControl.ConvertToUnixTimestamp, which RevisionControl.cs, v2/RevisionControl.cs
// (the stats session id) and ClouderProject.OpenAndContent (as an extension through `using static`) call; declared nowhere.
using System;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>Seconds since 1970-01-01 UTC (a local time is converted to UTC first).</summary>
        public static double ConvertToUnixTimestamp(this DateTime date)
            => (date.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }
}
