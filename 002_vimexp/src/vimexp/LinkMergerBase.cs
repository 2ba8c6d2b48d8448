/*
 * Shares the id-reuse flow for linked models. UpdateLink validates the tag and asks the subclass
 * for matching stored merge data. It takes that entry out of MergeData, then chooses the unique
 * and evvirel ids. It lets the subclass adjust the link before the unique id is written onto it.
 * Subclasses supply the lookup, the name used in log messages, the validity check and the
 * link-specific update.
 */
using System;
using amazon.lib;
using vim;

namespace vimexp
{
    public abstract class LinkMergerBase : ILinkMerger
    {
        protected abstract CadModelMergeData FindMergeDataByTag(CadModelMergeData modelTag);
        protected vim.CadMergeData MergeData {get;}
        protected LinkMergerBase(CadMergeData data) => MergeData = data;
        protected abstract string GetModelName(CadModelMergeData modelMergeData);

        /// <summary>
        /// The default check rejects only a null tag; a subclass may loosen or tighten it.
        /// </summary>
        protected virtual bool IsValidModel(CadModelMergeData origModelData)
        {
            return origModelData != null;
        }

        /// <summary>
        /// Keeps a link's identity across re-exports. An existing entry is taken out of MergeData
        /// and its uniqueId is reused; a fresh random id is used if none is found or the stored id
        /// is 0. evvirelId prefers the stored non-zero value and otherwise equals uniqueId.
        /// </summary>
        public virtual void UpdateLink(vim.CadModelMergeData modelTag, vim.VimedTreeNode link, out ulong evvirelId)
        {
            if(link == null)
                throw new ArgumentNullException("link");

            if(!IsValidModel(modelTag))
                throw new ArgumentException("Input model tag is invalid","modelTag");
                
            var modelName = GetModelName(modelTag);
            var oldMergeData = FindMergeDataByTag(modelTag);
            
            ulong uniqueId;
            if (oldMergeData != null)
            {
                // Taking the matched entry out means a later lookup against the same MergeData
                // cannot return it again. With a first-entry lookup, each call therefore consumes
                // the next stored model.
                MergeData.models.Remove(oldMergeData);
                uniqueId = oldMergeData.uniqueId;
                if (uniqueId != 0)
                    amazon.lib.Log.Write($"Found merge data for '{modelName}'. UniqueId = {uniqueId}");
                else
                {
                    uniqueId = ScenesMerger.GenerateRandomUniqueId();
                    amazon.lib.Log.Write($"Found merge data for '{modelName}', but UniqueId is 0. New UniqueId = {uniqueId}");
                }
            }
            else
            {
                uniqueId = ScenesMerger.GenerateRandomUniqueId();
                amazon.lib.Log.Write($"Merge data for '{modelName}' not found. New UniqueId = {uniqueId}");
            }
            // The subclass update runs after the ids are decided but before link.unique_id is
            // assigned, so it still sees the link's previous unique_id.
            UpdateLinkImpl(modelTag, link);
            // Example: a stored entry with uniqueId 7 and evvirelId 5 gives evvirelId 5. The same
            // entry with evvirelId 0 gives 7. When no entry is found, evvirelId equals the newly
            // generated id.
            evvirelId = (oldMergeData != null && oldMergeData.evvirelId != 0) ? oldMergeData.evvirelId : uniqueId;
            amazon.lib.Log.Write($"EvvirelId = {evvirelId}");
            link.unique_id = uniqueId;
        }
        protected abstract void UpdateLinkImpl(vim.CadModelMergeData modelMergeData, VimedTreeNode link);
    }
}
