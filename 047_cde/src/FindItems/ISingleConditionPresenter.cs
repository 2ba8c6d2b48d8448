// Written from its callers: a FindItems row holding one condition (property, selection, section box,
// search set), as opposed to a group.
namespace FindItems
{
    public interface ISingleConditionPresenter : IConditionLikeItemPresenter
    {
    }
}
