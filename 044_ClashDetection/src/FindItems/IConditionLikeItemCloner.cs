// Written from its callers: makes a copy of a condition row or a condition group (BaseConditionList).
global using IConditionLikeItemCloner = FindItems.IConditionLikeItemCloner;

namespace FindItems
{
    public interface IConditionLikeItemCloner
    {
        IConditionLikeItemPresenter Clone(SelectionConditionPresenter presenter);
        IConditionLikeItemPresenter Clone(SectionBoxConditionPresenter presenter);
        IConditionLikeItemPresenter Clone(PropertyConditionPresenter presenter);
        IConditionLikeItemPresenter Clone(SearchSetConditionPresenter presenter);
        IConditionLikeItemPresenter CloneGroup(BaseConditionList conditionList);
    }
}
