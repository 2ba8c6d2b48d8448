/*
 * Filters sheets by the date of their last synced revision, formatted in a fixed culture and
 * matched against the selected date strings. Sheets with no synced revision are shown as
 * "Pending". A Pending item stays in the item list: it is added in the constructor and again after
 * every Clear. Its value is DateTime.MaxValue so it sorts after every real date. Only the Any and
 * NoneOf modes are allowed.
 */
using System;
using UnityEngine;
using ralveto;
using static ralveto.Project;


namespace documents.v2.filtering
{
    public class SheetFilterByUpdateDate : SimpleSheetFilter<DateTime>
    {
        public SheetFilterByUpdateDate()
        {
            IsStaticFilter = true;

            // Added before any dates arrive, so Pending is always selectable.
            AddPendingItem();

            SetFilterModeComponent(new HasFilterModeComponent(modeAllAvailable: false, defaultMode: FilterModeEnum.Any));
        }

        public override bool PassFilter(Sheet sheet)
        {
            if (sheet == null)
                return false;

            // Null means no synced revision, which maps to "Pending" and so to the pending item's
            // display string.
            DateTime? dataTimeUtc = SheetsHelper.IsLastRevisionSynced_UTC(sheet);
            string lastUpdateDateStr = dataTimeUtc != null ? SheetsHelper.GetDateStringFixedCulture(dataTimeUtc.Value) : "Pending";

            switch (FilterModeComponent.FilterMode)
            {
                // All is disabled for this filter, so this branch only logs an error and rejects
                // the sheet.
                case FilterModeEnum.All:
                    Debug.LogError($"Wrong filter mode. Mode: {FilterModeComponent}");
                    return false;

                case FilterModeEnum.Any:
                    return SelectedItems.Contains(lastUpdateDateStr);

                case FilterModeEnum.NoneOf:
                    return !SelectedItems.Contains(lastUpdateDateStr);

                default:
                    Debug.LogError($"Unhandled mode {FilterModeComponent}");
                    return false;
            }
        }

        /// <summary>
        /// Produces the same fixed-culture string that PassFilter builds, so item strings and sheet
        /// strings line up.
        /// </summary>
        protected override string ConvertValueToString(DateTime date)
        {
            return SheetsHelper.GetDateStringFixedCulture(date);
        }

        /// <summary>
        /// Clearing would drop Pending, so it is re-added after the base clear.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            AddPendingItem();
        }

        /// <summary>
        /// Chronological order; Pending's MaxValue places it last.
        /// </summary>
        protected override int CompareItemsByValue(ValueItem a, ValueItem b)
        {
            return a.Value.CompareTo(b.Value);
        }

        private void AddPendingItem()
        {
            var pendingItem = BuildPendingItem();
            // Stored under its display string "Pending", the same text PassFilter uses for
            // unsynced sheets.
            items[pendingItem.DisplayString] = pendingItem;
        }

        private ValueItem BuildPendingItem()
        {
            return new ValueItem()
            {
                DisplayString = "Pending",
                Value = DateTime.MaxValue,
            };
        }
    }
}
