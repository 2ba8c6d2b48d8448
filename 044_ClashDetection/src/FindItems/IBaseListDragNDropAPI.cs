// Written from its callers (FindItems.BaseConditionList, DragNDropItemInfo): the side of a condition
// list that drag and drop uses to take a condition out of the list and to put it back next to a
// target item, with the logical operator and negation it is joined by.
namespace FindItems
{
    public interface IBaseListDragNDropAPI
    {
        void RemoveItemByDragNDrop(IConditionLikeItemPresenter presenter);
        void InsertItemByDragNDrop(IConditionLikeItemPresenter presenter, LogicalOP logical, bool isLogicalNot, IItemPresenter targetChild, bool preferBelowChild);
    }
}
