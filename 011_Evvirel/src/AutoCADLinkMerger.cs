/*
 * Connects the export's link merging to AutoCAD. The factory hands out AutoCADLinkMerger
 * instances, which name and match models by their path of strings, compared segment by segment
 * without regard to case. Merge data is built by MergeDataCollector: its constructor activates the
 * export hierarchy, and only then does Collect ask Export.hierarchyBuilder to fill the model list,
 * so the two calls must run in that order. GetLeafModelMergeData queries the same builder for a
 * single hierarchy path.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.DatabaseServices;
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using vib = ralveto;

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
        public AutoCADLinkMerger(vim.CadMergeData data) : base(data) { }

        protected override string GetModelName(vim.CadModelMergeData md)
        {
            return vib.Extensions2.ToPathString(md.path);
        }

        protected override vim.CadModelMergeData FindMergeDataByTag(vim.CadModelMergeData modelTag)
        {
            // Paths match only when both have the same length and every segment is equal ignoring
            // case, so ["A","b.dwg"] matches ["a","B.DWG"]. The result is null when MergeData is
            // null or nothing matches.
            return MergeData?.models.Find(link => link.path.SequenceEqual(modelTag.path, _PathComparator));
        }

        protected override void UpdateLinkImpl(vim.CadModelMergeData modelMergeData, vim.VimedTreeNode link)
        {
        }

        public override void UpdateLink(vim.CadModelMergeData modelTag, vim.VimedTreeNode link, out ulong evvirelId)
        {
            // Without a tag the base merge logic is bypassed, and the id is derived from the
            // link's source_id alone.
            if (modelTag == null) {
                evvirelId = vimexp.Project.GetEvvirelIdFromSceneId(link.source_id);
            }
            else {
                base.UpdateLink(modelTag, link, out evvirelId);
            }
        }

        private class PathComarator : IEqualityComparer<string>
        {
            public bool Equals(string s1, string s2)
            {
                return s1.Equals(s2, StringComparison.InvariantCultureIgnoreCase);
            }

            public int GetHashCode(string s)
            {
                return s.GetHashCode();
            }
        }

        private static PathComarator _PathComparator = new PathComarator();

        public static vim.CadModelMergeData GetLeafModelMergeData(Stack<string> hPath)
        {
            // Stack.ToList lists the most recently pushed segment first, so the builder receives
            // the path leaf-first. The result is null while no hierarchy builder exists.
            return Export.hierarchyBuilder != null ? Export.hierarchyBuilder.GetMergeDataForHierarchy(hPath.ToList()) : null;
        }

        public static vim.CadMergeData GetMergeData()
        {
            var mergeCollector = new MergeDataCollector();
            return mergeCollector.Collect();
        }

        class MergeDataCollector
        {
            private readonly vim.CadMergeData _mergeData = new vim.CadMergeData
            {
                models = new List<vim.CadModelMergeData>()
            };

            private readonly Stack<string> _path = new Stack<string>(32);
            private readonly Stack<bool> _hidden = new Stack<bool>(32);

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
