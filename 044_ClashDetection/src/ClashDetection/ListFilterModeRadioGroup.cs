/*
 * Radio group whose options come from a mode set once, at construction. It compares modes by enum
 * equality and labels them with the modes' localized captions.
 */
using System;
using UnityEngine;

namespace ClashDetection
{
    [Serializable]
    public class ListFilterModeRadioGroup : FilterRadioGroupPresenter<ListFilterMode>
    {
        public ListFilterModeRadioGroup(ListFilterModeSet modeSet, FilterRadioGroupView groupPrefab, FilterRadioGroupItem itemPrefab)
            : base(groupPrefab, itemPrefab)
        {
            var options = modeSet.GetModes();
            RefreshOptions(options);
        }

        protected override string GetTitleCaption()
        {
            // The title is the localized "including" text followed by a colon.
            return $"{aux.UserText.Filters_Including}:";
        }

        protected override bool IsSameOption(ListFilterMode option, ListFilterMode other)
        {
            return option == other;
        }

        protected override string GetOptionCaption(ListFilterMode option)
        {
            return option.GetCaption();
        }
    }
}
