/*
 * Adds the contract for spawning a radio group view and the date filter presenter. The presenter
 * asks for a new date rule through an event and is refreshed with the chosen rule, updating its
 * selection UI only when asked.
 */
using ui6;
using UnityEngine;
using System;
using Date.Filter;

namespace ClashDetection
{
    public interface IFilterRadioGroupHolder
    {
        FilterRadioGroupView SpawnRadioGroupView(FilterRadioGroupView prefab);
    }

    public interface IDateFilterPresenter : IFilterPresenter
    {
        event Action<IDateFilterRule> OnChangeSelectionRequested;
        void RefreshSelection(IDateFilterRule dateFilterRule, bool updateSelectionUI);
    }
}
