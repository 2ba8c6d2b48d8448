/*
 * Drives the zone filter on top of the generic clash-property list filter, with plain strings as
 * items.
 */
using ui6;
using vim;

namespace ClashDetection.ResultsPanel
{
    public class ZoneFilterPresenter : ClashPropFilterPresenter<string, ZoneFilterItemPresenter>
    {
        public override string Title => aux.UserText.Filters_Zone;

        public ZoneFilterPresenter(DropdownItemSimple itemPrefab, FiltersPanel.Prefabs commonPrefabs) : base(itemPrefab, commonPrefabs)
        {
        }

        protected override ZoneFilterItemPresenter CreatePresenterFor(string item, DropdownItemSimple itemPrefab)
        {
            // The zone string is passed both as the item data and as its orderInGroup value.
            var result = new ZoneFilterItemPresenter(itemPrefab, item, item);
            return result;
        }

        /// <summary>
        /// Mirrors the automation filter: with no selection the plain title shows, in NoneOf mode
        /// the negated title shows, and otherwise the caption is an empty string.
        /// </summary>
        protected override string GetTitleCaption()
        {
            if (!CheckHasAnySelection())
                return aux.UserText.Filters_Zone;

            if (currentMode == ListFilterMode.NoneOf)
                return aux.UserText.Filters_ZoneNot;

            return string.Empty;
        }
    }
}
