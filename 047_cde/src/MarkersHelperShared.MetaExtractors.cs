/*
 * Pulls location metadata out of three kinds of marker source: a Prop, an old-style ClashItem and
 * an RClashItem. All of it goes through one generic try-extract contract. Each public static field
 * holds one extractor instance with no state of its own; callers pass it to the marker-level
 * helpers, which pick the source and call the matching overload. Location-tag extractors share a
 * base class that reads one string per source and treats null or empty as absent. The two grid
 * extractors return either a pair of grid names or a lazy sequence of pairs. A source kind that
 * carries no such data yields false with a null or default result.
 */
using System.Collections.Generic;
using System.Linq;

using vim;

using static vim.Marker;

static partial class MarkersHelperShared
{
    public static partial class MetaExtractors
    {
        /// <summary>
        /// These instances hold no fields, so one object can be passed from any number of callers.
        /// GetLocationTagExtractor hands out these exact fields.
        /// </summary>
        public static readonly IExtractor<string> Level = new LevelExtractor();
        public static readonly IExtractor<string> Room = new RoomExtractor();
        public static readonly IExtractor<string> Space = new SpaceExtractor();
        public static readonly IExtractor<string> Zone = new ZoneExtractor();
        public static readonly IExtractor<string> Area = new AreaExtractor();

        /// <summary>
        /// Yields one (first, second) grid-name pair per source. ExtractGridsSet merges it with the
        /// proximity pairs into a single set.
        /// </summary>
        public static readonly IExtractor<(string, string)> ClosestGrid = new ClosestGridExtractor();
        /// <summary>
        /// Yields a sequence of pairs per source, so a caller that collects results gets a
        /// collection of sequences it must flatten.
        /// </summary>
        public static readonly IExtractor<IEnumerable<(string, string)>> ProximityGrids = new ProximityGridsExtractor();

        // Written from its callers: one extractor that reads both clash item kinds.
        public interface IExtractor<TMeta> : IExtractor<ClashItem, TMeta>, IExtractor<RClashItem, TMeta>
        {
        }

        /// <summary>
        /// TSource is contravariant, so an extractor written for a base source type can stand in
        /// where one for a derived type is expected. TMeta stays invariant because it flows out
        /// through an out parameter.
        /// </summary>
        public interface IExtractor<in TSource, TMeta>
        {
            /// <summary>
            /// Returns true only when meta holds a usable value. Implementations still assign meta
            /// on failure (null, default, or the empty value they read), so callers must test the
            /// result, not the out value.
            /// </summary>
            bool TryExtractFrom(TSource source, out TMeta meta);
        }

        /// <summary>
        /// Each subclass supplies only the three raw reads. Every public TryExtractFrom sends its
        /// read through IsValidLocationTag, so the rule for "no tag" lives in one place.
        /// </summary>
        private abstract class LocationTagExtractor : IExtractor<string>, IExtractor<Prop, string>, IExtractor<ClashItem, string>, IExtractor<RClashItem, string>
        {
            protected abstract string ExtractFrom(Prop prop);

            protected abstract string ExtractFrom(ClashItem clash);

            protected abstract string ExtractFrom(RClashItem rClash);

            public bool TryExtractFrom(Prop prop, out string meta)
            {
                meta = ExtractFrom(prop);

                return IsValidLocationTag(meta);
            }

            public bool TryExtractFrom(ClashItem clash, out string meta)
            {
                meta = ExtractFrom(clash);

                return IsValidLocationTag(meta);
            }

            public bool TryExtractFrom(RClashItem rClash, out string meta)
            {
                meta = ExtractFrom(rClash);

                return IsValidLocationTag(meta);
            }

            private static bool IsValidLocationTag(string meta)
            {
                // Null and empty both mean no tag, but whitespace passes: " " returns true.
                return !string.IsNullOrEmpty(meta);
            }
        }

        private sealed class LevelExtractor : LocationTagExtractor
        {
            protected override string ExtractFrom(Prop prop)
            {
                return prop.Level;
            }

            protected override string ExtractFrom(ClashItem clash)
            {
                return clash.Level;
            }

            protected override string ExtractFrom(RClashItem rClash)
            {
                return rClash.Level;
            }
        }

        private sealed class RoomExtractor : LocationTagExtractor
        {
            protected override string ExtractFrom(Prop prop)
            {
                return prop.Room;
            }

            protected override string ExtractFrom(ClashItem clash)
            {
                // Old-style clash items have no room value, so this always reports failure. The
                // Space, Zone and Area extractors below do the same for clash items, while Level
                // is read from all three sources.
                return null;
            }

            protected override string ExtractFrom(RClashItem rClash)
            {
                return rClash.Room;
            }
        }

        private sealed class SpaceExtractor : LocationTagExtractor
        {
            protected override string ExtractFrom(Prop prop)
            {
                return prop.Space;
            }

            protected override string ExtractFrom(ClashItem clash)
            {
                return null;
            }

            protected override string ExtractFrom(RClashItem rClash)
            {
                return rClash.Space;
            }
        }

        private sealed class ZoneExtractor : LocationTagExtractor
        {
            protected override string ExtractFrom(Prop prop)
            {
                return prop.Zone;
            }

            protected override string ExtractFrom(ClashItem clash)
            {
                return null;
            }

            protected override string ExtractFrom(RClashItem rClash)
            {
                return rClash.Zone;
            }
        }

        private sealed class AreaExtractor : LocationTagExtractor
        {
            protected override string ExtractFrom(Prop prop)
            {
                return prop.Area;
            }

            protected override string ExtractFrom(ClashItem clash)
            {
                return null;
            }

            protected override string ExtractFrom(RClashItem rClash)
            {
                return rClash.Area;
            }
        }

        private sealed class ClosestGridExtractor : IExtractor<(string, string)>, IExtractor<Prop, (string, string)>, IExtractor<ClashItem, (string, string)>, IExtractor<RClashItem, (string, string)>
        {
            public bool TryExtractFrom(Prop prop, out (string, string) meta)
            {
                // A missing ClosestGrid gives (null, null) via default and returns false without
                // touching GridPair.
                if (prop.ClosestGrid != null)
                {
                    meta = GetTuple(prop.ClosestGrid);

                    return IsValid(meta);
                }

                meta = default;

                return false;
            }

            public bool TryExtractFrom(ClashItem clash, out (string, string) meta)
            {
                // Old clash items store both grid names directly, so there is no container to
                // null-check; IsValid catches empty names.
                meta = (clash.Grid1, clash.Grid2);

                return IsValid(meta);
            }

            public bool TryExtractFrom(RClashItem rClash, out (string, string) meta)
            {
                if (rClash.ClosestGrid != null)
                {
                    meta = GetTuple(rClash.ClosestGrid);

                    return IsValid(meta);
                }

                meta = default;

                return false;
            }

            private static bool IsValid((string, string) meta)
            {
                // Both names must be non-empty: ("A", "3") is valid, while ("A", "") and (null,
                // "3") are not.
                return !string.IsNullOrEmpty(meta.Item1) && !string.IsNullOrEmpty(meta.Item2);
            }

            private static (string, string) GetTuple(SGrid grid)
            {
                return (grid.GridPair.ItemA, grid.GridPair.ItemB);
            }
        }

        // Расширение решения про ClosestGrid для коллекций.

        private sealed class ProximityGridsExtractor : IExtractor<IEnumerable<(string, string)>>, IExtractor<Prop, IEnumerable<(string, string)>>, IExtractor<ClashItem, IEnumerable<(string, string)>>, IExtractor<RClashItem, IEnumerable<(string, string)>>
        {
            public bool TryExtractFrom(Prop prop, out IEnumerable<(string, string)> meta)
            {
                if (prop.GridIntersectionsInProximity != null)
                {
                    // Select is lazy: meta is a view over the stored list and is re-read each time
                    // it is enumerated. Any looks only at the first element, so an empty list
                    // gives a non-null meta together with false.
                    meta = prop.GridIntersectionsInProximity.Select(pair => GetTuple(pair));

                    return meta.Any();
                }

                meta = null;

                return false;
            }

            public bool TryExtractFrom(ClashItem clash, out IEnumerable<(string, string)> meta)
            {
                // Old clash items carry no proximity grids, so this never succeeds.
                meta = null;

                return false;
            }

            public bool TryExtractFrom(RClashItem rClash, out IEnumerable<(string, string)> meta)
            {
                if (rClash.GridIntersectionsInProximity != null)
                {
                    meta = rClash.GridIntersectionsInProximity.Select(pair => GetTuple(pair));

                    return meta.Any();
                }

                meta = null;

                return false;
            }

            private static (string, string) GetTuple(SGridPair grid)
            {
                return (grid.ItemA, grid.ItemB);
            }
        }
    }
}
