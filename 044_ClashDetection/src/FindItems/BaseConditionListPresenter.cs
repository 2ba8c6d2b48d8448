/*
 * Turns a search-within scope and a flat list of item presenters into one token stream for a
 * condition builder, and answers the checks the builder makes before building. When the scope can
 * be searched, its tokens are wrapped in a bracketed SEARCH_IN group. If at least one
 * condition-like item is also findable, that group is ANDed with a bracketed run of every item's
 * tokens. When the scope cannot be searched, the items write their tokens directly. Blocker errors
 * from the scope and from each condition-like item are appended to one list supplied by the
 * caller.
 */
using System.Collections.Generic;
using System.Linq;

namespace FindItems
{
    public class BaseConditionListPresenter : IConditionBuildSource
    {
        private readonly SearchWithinPresenter searchWithinPresenter;
        private readonly IReadOnlyList<IItemPresenter> allPresenters;

        public BaseConditionListPresenter
            (SearchWithinPresenter searchWithinPresenter, IReadOnlyList<IItemPresenter> itemPresenters)
        {
            this.searchWithinPresenter = searchWithinPresenter;
            allPresenters = itemPresenters;
        }

        // Implicit Search Set tokens order:
        // |[searchWithin.SearchWithin tokens][searchWithin.SearchOption tokens]
        // , [cond.Op, ..., condij.Op,][logici, logicj], 
        // condi1.Expression, condi2.Expression, ..., condij.Expression|
        public void FillInConditionExpression(IConditionBuilder conditionBuilder)
        {
            // When the scope is not findable, its tokens and the SEARCH_IN wrapper are left out,
            // and only the item tokens are written.
            if (searchWithinPresenter.IsFindAvailable.Value)
            {
                conditionBuilder.AddLeftBracket();
                conditionBuilder.AddSearchIn();
                conditionBuilder.AddLeftBracket();
                searchWithinPresenter.FillInConditionExpression(conditionBuilder);
                conditionBuilder.AddRightBracket();

                // For example, a findable scope with two findable conditions yields ( SEARCH_IN (
                // scope tokens ) AND ( item tokens ) ). With no findable condition the result is
                // just ( SEARCH_IN ( scope tokens ) ).
                if (CheckAnyConditionFindAvailable())
                {
                    // The builder only stores this operator. It is written when the next left
                    // bracket is added, which is why it comes before AddLeftBracket.
                    conditionBuilder.AddLogical((LogicalOP.AND, false));
                    conditionBuilder.AddLeftBracket();
                    FillInExpressionTokensByPresenters(conditionBuilder);
                    conditionBuilder.AddRightBracket();
                }

                conditionBuilder.AddRightBracket();
            }
            else
            {
                FillInExpressionTokensByPresenters(conditionBuilder);
            }
        }

        private void FillInExpressionTokensByPresenters(IConditionBuilder conditionBuilder)
        {
            foreach (var presenter in allPresenters)
            {
                presenter.FillInConditionExpression(conditionBuilder);
            }
        }

        /// <summary>
        /// Returns true as soon as any item is condition-like, whether or not it is findable. An
        /// empty list gives false.
        /// </summary>
        public bool CheckAnyConditionClearAvailable()
        {
            return allPresenters.Any(x => x is IConditionLikeItemPresenter);
        }

        public bool CheckAnyConditionFindAvailable()
        {
            return allPresenters.Any(x => x is IConditionLikeItemPresenter condition && condition.IsFindAvailable.Value);
        }

        // Recursive checking of any GroupPresenter condition is not Find available
        public bool CheckAnyConditionNotFindAvailable()
        {
            // Items that are not condition-like are skipped. A group that is findable itself is
            // still searched for an unfindable child.
            foreach (var item in allPresenters)
            {
                if (item is IConditionLikeItemPresenter singleCondition)
                {
                    if (!singleCondition.IsFindAvailable.Value)
                    {
                        return true;
                    }

                    if (singleCondition is GroupPresenter groupPresenter &&
                            groupPresenter.CheckAnyConditionNotFindAvailable())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void GetBlockerErrors(List<string> errorOutputList)
        {
            // Scope errors are appended before item errors, so they come first in the list.
            searchWithinPresenter.GetBlockerErrors(errorOutputList);

            foreach (var presenter in allPresenters)
            {
                if (presenter is IConditionLikeItemPresenter singleCondition)
                {
                    singleCondition.GetBlockerErrors(errorOutputList);
                }
            }
        }
    }
}
