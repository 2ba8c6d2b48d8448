/*
 * Supplies a link merger for a single-model export. It accepts any model tag, including null, and
 * logs a fixed model name. It reuses the first stored model entry as the old merge data and leaves
 * the link for the base class to update.
 */
using System.Linq;
using vim;

namespace vimexp
{
    public class DefaultLinkMergerFactory : ILinkMergerFactory
    {
        public ILinkMerger CreateLinkMerger(CadMergeData data) => new DefaultLinkMerger(data);
    }

    public class DefaultLinkMerger : LinkMergerBase
    {
        public DefaultLinkMerger(CadMergeData data) : base(data)
        {
        }

        protected override bool IsValidModel(CadModelMergeData origModelData)
        {
            return true;
        }
        
        protected override string GetModelName(CadModelMergeData md) => "single model";

        protected override CadModelMergeData FindMergeDataByTag(CadModelMergeData modelMergeData)
        {
            // Ignores the tag. A null MergeData or an empty models list yields null, so the base
            // class picks a new random id.
            return MergeData?.models.FirstOrDefault();
        }

        protected override void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link)
        {
        }
    }
}
