/*
 * A statistic payload for IStatisticData with a fixed key and a single "source" parameter taken
 * from the constructor.
 */
using System.Collections.Generic;

namespace SheetStatistics
{
    public struct SectionCutOverSheetStatisticEvent : IStatisticData
    {
        /// <summary>
        /// Set only by the constructor; default(SectionCutOverSheetStatisticEvent) holds the first
        /// enum value, Standard.
        /// </summary>
        private readonly Source _source;

        public string Key => EventName;

        private const string EventName = "SectionCutOverSheet";

        public enum Source
        {
            Standard,
            JumpToSpecificPoint,
            FromGallery,
            Split
        }

        public SectionCutOverSheetStatisticEvent(Source source)
        {
            _source = source;
        }


        public IDictionary<string, string> SerializeParams()
        {
            return new Dictionary<string, string>
            {
                { "source", SerializeSource(_source) }
            };
        }

        /// <summary>
        /// Values outside the enum report "UNSUPPORTED".
        /// </summary>
        private static string SerializeSource(Source source)
        {
            return source switch
            {
                Source.Standard => "Standard",
                Source.JumpToSpecificPoint => "JumpToSpecificPoint",
                Source.FromGallery => "FromGallery",
                Source.Split => "Split",
                _ => "UNSUPPORTED"
            };
        }
    }
}
