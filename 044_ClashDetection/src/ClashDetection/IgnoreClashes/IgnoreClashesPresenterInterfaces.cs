/*
 * Lists the ignore rule kinds and the rule presenter contract: a rule reports whether it is
 * filled, can be made non-interactable, raises a delete request and returns its data.
 */
using ui6;
using System;

namespace ClashDetection.IgnoreClashes
{
    public enum eRuleType
    {
        SameSet,
        SameProperties,
        SpecifiedSets
    }

    public interface IRulePresenter : IDrawableCustomHeight
    {
        event Action OnDeleteRequested;

        bool IsFilled { get; }
        void SetInteractable(bool value);
        IgnoreClashesRuleData GetData();
    }
}
