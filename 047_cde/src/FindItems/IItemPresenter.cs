// Written from its callers: one row of a FindItems condition list (condition, group, logical token,
// add token), drawn by the list builder.
using System.Collections.Generic;
using UnityEngine;
using ui6;

namespace FindItems
{
    public interface IItemPresenter : IDrawableCustomHeight, IConditionBuildBaseSource
    {
        RectTransform GetActiveViewArea();

        void GetActiveGesturesBlockers(List<RectTransform> list);

        void CollapseDropdowns();

        void SetAvailableWidth(float availableWidth);
    }
}
