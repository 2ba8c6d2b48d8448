/*
 * Statistic event keyed "OpenLinkRedAcademy" that carries no parameters.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace aux.StatisticEvents
{
    public struct OpenLinkRedAcademyStatEvent : IStatisticData
    {
        public string Key => "OpenLinkRedAcademy";
        public IDictionary<string, string> SerializeParams()
        {
            // Adding to the returned dictionary throws NotSupportedException.
            return ImmutableDictionary<string, string>.Empty;
        }
    }
}
