/*
 * Statistic event keyed "OpenLinkHelpCenter" that carries no parameters.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace aux.StatisticEvents
{
    public struct OpenLinkHelpCenterStatEvent : IStatisticData
    {
        public string Key => "OpenLinkHelpCenter";
        public IDictionary<string, string> SerializeParams()
        {
            // Adding to the returned dictionary throws NotSupportedException.
            return ImmutableDictionary<string, string>.Empty;
        }
    }
}
