/*
 * Build source used while one property condition is tried with different values against the same
 * search set. Token output and blocker errors are handed to an inner condition list presenter over
 * the same scope and items. The validity check walks the items and their groups itself and ignores
 * the batched presenter. The expected order is SetBatchCondition, then any number of
 * ModifyBatchCondition calls, then Cleanup, which restores the data captured at the start.
 */
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
    /// <summary> This works with the assumption that IConditionBuilder, will not be adding the batched
    /// condition somewhere by itself, since we're considering the search set changed at this point </summary>
    public class BatchSearchSetsBuildSource : IConditionBuildSource
    {
        private readonly BaseConditionListPresenter conditionListPresenter;
        private readonly IReadOnlyList<IItemPresenter> allPresenters;
        /// <summary>
        /// Snapshot of the batched presenter's selection taken in SetBatchCondition and put back by
        /// Cleanup.
        /// </summary>
        private PropertyConditionData initialNonBatchedData;
        private PropertyConditionPresenter batchedPropertyPresenter;
        
        public BatchSearchSetsBuildSource(
            SearchWithinPresenter searchWithinPresenter, IReadOnlyList<IItemPresenter> allPresenters)
        {
            this.allPresenters = allPresenters;

            // The inner presenter holds the same list reference, so both see the same items.
            conditionListPresenter = new BaseConditionListPresenter(searchWithinPresenter, this.allPresenters);
        }
        
        public void FillInConditionExpression(IConditionBuilder conditionBuilder)
        {
            conditionListPresenter.FillInConditionExpression(conditionBuilder);
        }

        public bool CheckAnyConditionNotFindAvailable()
        {
            return CheckConditionsValidityRecursive(allPresenters);
        }

        /// <summary>
        /// Returns true for the first item found not findable. Groups are searched through their
        /// own presenter lists, which makes the check recursive.
        /// </summary>
        private bool CheckConditionsValidityRecursive(IReadOnlyList<IItemPresenter> itemPresenters)
        {
            foreach (var item in itemPresenters)
            {
                if (CheckConditionValidityIgnoreBatched(item))
                {
                    return true;
                }
            }

            return false;
        }

        private bool CheckConditionValidityIgnoreBatched(IItemPresenter itemPresenter)
        {
            // Compared by reference. Before SetBatchCondition this field is null.
            if (itemPresenter == batchedPropertyPresenter)
            {
                // skip checking validity for batched presenter, since we want it to change not only validating
                // condition, but a whole search set
                return false;
            }
            
            if (itemPresenter is IConditionLikeItemPresenter singleCondition)
            {
                if (!singleCondition.IsFindAvailable.Value)
                {
                    return true;
                }

                if (singleCondition is GroupPresenter groupPresenter &&
                    CheckConditionsValidityRecursive(groupPresenter.BaseList.Presenters))
                {
                    return true;
                }
            }

            return false;
        }

        public void GetBlockerErrors(List<string> errorOutputList)
        {
            conditionListPresenter.GetBlockerErrors(errorOutputList);
        }

        public void SetBatchCondition(PropertyConditionPresenter propertyConditionPresenter)
        {
            batchedPropertyPresenter = propertyConditionPresenter;
            initialNonBatchedData = batchedPropertyPresenter.SelectedCondition;
        }

        /// <summary>
        /// Replaces only the condition data and keeps the presenter's current flags.
        /// SetBatchCondition must run first, because this field is otherwise null.
        /// </summary>
        public void ModifyBatchCondition(PropertyCondition modified)
        {
             batchedPropertyPresenter.Refresh(new PropertyConditionData(modified), batchedPropertyPresenter.SelectedFlags, true);
        }

        /// <summary>
        /// Restores the data captured in SetBatchCondition, again keeping the current flags. The
        /// last argument is false here, whereas ModifyBatchCondition passes true.
        /// </summary>
        public void Cleanup()
        {
            batchedPropertyPresenter.Refresh(initialNonBatchedData, batchedPropertyPresenter.SelectedFlags, false);
        }
    }
}
