/*
 * Adapts AutoCAD models to the shared link-merge machinery. The factory wraps a `CadMergeData` in
 * an `AutoCADLinkMerger`. That merger names each model by its joined path and finds a model's
 * entry by comparing path segments without regard to case. `GetMergeData` builds the data from
 * `Export.hierarchyBuilder`. It has to activate the hierarchy first, which is done in the
 * collector's constructor, so that `Collect` has a builder to read from.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvirel
{
    public sealed class AutoCADLinkMergerFactory : vimexp.ILinkMergerFactory
    {
        public vimexp.ILinkMerger CreateLinkMerger(vim.CadMergeData data)
        {
            return new AutoCADLinkMerger(data);
        }
    }

    public sealed class AutoCADLinkMerger : vimexp.LinkMergerBase
    {
        /// <summary>
        /// One comparator instance is shared by every merger. It is only used to compare the path
        /// segments of two models.
        /// </summary>
        private static PathComarator _PathComparator = new PathComarator();

        public AutoCADLinkMerger(vim.CadMergeData data) : base(data)
        {
        }

        protected override string GetModelName(vim.CadModelMergeData md)
        {
            return ralveto.Extensions2.ToPathString(md.path);
        }

        protected override vim.CadModelMergeData FindMergeDataByTag(vim.CadModelMergeData modelTag)
        {
            // Returns null when there is no merge data, or when no model matches. Two paths match
            // only if they have the same number of segments and each pair is equal ignoring case.
            // For example, ["A.dwg","x"] matches ["a.DWG","X"] but not ["A.dwg"].
            return MergeData?.models.Find(link => link.path.SequenceEqual(modelTag.path, _PathComparator));
        }

        protected override void UpdateLinkImpl(vim.CadModelMergeData modelMergeData, vim.VimedTreeNode link)
        {
        }

        public override void UpdateLink(vim.CadModelMergeData modelTag, vim.VimedTreeNode link, out ulong evvirelId)
        {
            // When there is no model tag, the base update is skipped and the id comes straight
            // from the link's scene `source_id`. The link itself must not be null here.
            if (modelTag == null)
            {
                evvirelId = vimexp.Project.GetEvvirelIdFromSceneId(link.source_id);
                return;
            }
            base.UpdateLink(modelTag, link, out evvirelId);
        }

        /// <summary>
        /// Returns null until a hierarchy builder exists. A `Stack` enumerates from its top, so the
        /// list starts with the most recently pushed segment.
        /// </summary>
        public static vim.CadModelMergeData GetLeafModelMergeData(Stack<string> hPath)
        {
            if (Export.hierarchyBuilder != null)
                return Export.hierarchyBuilder.GetMergeDataForHierarchy(hPath.ToList());
            return null;
        }

        public static vim.CadMergeData GetMergeData()
        {
            // The collector's constructor activates the hierarchy, which `Collect` then relies on.
            MergeDataCollector collector = new MergeDataCollector();
            return collector.Collect();
        }

        private class PathComarator : IEqualityComparer<string>
        {
            public bool Equals(string s1, string s2)
            {
                // Uses invariant culture and ignores case. A null first argument throws.
                return s1.Equals(s2, StringComparison.InvariantCultureIgnoreCase);
            }

            public int GetHashCode(string s)
            {
                return s.GetHashCode();
            }
        }

        private class MergeDataCollector
        {
            /// <summary>
            /// Starts with an empty model list, which `FillMergeData` then fills in place.
            /// </summary>
            private readonly vim.CadMergeData _mergeData = new vim.CadMergeData { models = new List<vim.CadModelMergeData>() };

            public MergeDataCollector()
            {
                Export.ActivateHierarchy();
            }

            public vim.CadMergeData Collect()
            {
                Export.hierarchyBuilder.FillMergeData(_mergeData.models);
                return _mergeData;
            }
        }
    }
}
