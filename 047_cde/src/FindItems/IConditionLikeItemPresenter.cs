// Written from its callers: a FindItems row that stands for a condition (a single condition or a
// group): it can be dragged, cloned into another list and checked for completeness.
using UnityEngine;

namespace FindItems
{
    public interface IConditionLikeItemPresenter : IItemPresenter, IConditionBuildSource, input2.IInteractableConsumer
    {
        IGetEventedProperty<bool> IsFindAvailable { get; }

        RectTransform GetActiveDragableArea();

        IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner);
    }
}
