/*
 * Plain data structs for zone settings: a level link with an above-point flag, a list of grid
 * links with intersection-proximity options, and a search-set reference.
 */
using static ralveto.Project.Props5.Search;

namespace project.settings
{
    public struct LevelModel
    {
        public ralveto.Project.Props5.EntityIdNamed LinkIdNamed { get; set; }
        public bool IsUseLevelAbovePoint { get; set; }
    }

    public struct GridModels : System.IEquatable<GridModels>
    {
        public System.Collections.Generic.List<ralveto.Project.Props5.EntityIdNamed> LinkIdNameds { get; set; }
        public bool IsStoreGridIntersectionsInProximity { get; set; }
        public float ProximityOfGridIntersections { get; set; }

        /// <summary>
        /// Compares the flag and proximity exactly, then the links pairwise in order, so [A,B]
        /// differs from [B,A].
        /// </summary>
        public bool Equals(GridModels other)
        {
            if (IsStoreGridIntersectionsInProximity != other.IsStoreGridIntersectionsInProximity) return false;

            if (ProximityOfGridIntersections != other.ProximityOfGridIntersections) return false;

            // A null list counts as equal to a null or empty one.
            if (LinkIdNameds == null)
            {
                return (other.LinkIdNameds == null) || (other.LinkIdNameds.Count == 0);
            }
            // Reached only when LinkIdNameds is non-null, so this returns whether that list is
            // empty.
            if (other.LinkIdNameds == null)
            {
                return (LinkIdNameds == null) || (LinkIdNameds.Count == 0);
            }

            if (LinkIdNameds.Count != other.LinkIdNameds.Count) return false;

            int count = LinkIdNameds.Count;
            for (int i = 0; i != count; ++i)
                if (!LinkIdNameds[i].Equals(other.LinkIdNameds[i])) return false;

            return true;
        }
    }

    public struct ZonesModel
    {
        public SetRef SearchSetRef { get; set; }
    }
}
