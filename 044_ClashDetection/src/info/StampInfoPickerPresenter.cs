/*
 * Single-choice list of stamps, each shown with its abbreviation, colour and description. Items
 * are matched by abbreviation, and search matches either the caption or the abbreviation. After
 * every selection change the items are regrouped by a string order key built from toggle state,
 * colour presence and abbreviation.
 */
using System.Text;
using System.Text.RegularExpressions;
using ui6;
using UnityEngine;
using vim;
using StringBuilder = System.Text.StringBuilder;

namespace info {
    public sealed class StampInfoPickerPresenter : ListInfoSinglePickerPresenter<StampDropdownItem, StampSelectableData, StampInfoSelectablePresenter> {
        /// <summary>
        /// One buffer is reused by every GetItemOrder call. It is cleared first, and ToString
        /// returns a separate string.
        /// </summary>
        private static readonly StringBuilder StringBuilder = new StringBuilder(8);

        protected override StampInfoSelectablePresenter CreatePresenterFor(StampSelectableData item) {
            return new StampInfoSelectablePresenter(itemPrefab, item, GetItemOrder(item, false));
        }

        protected override bool IsSameData(StampSelectableData a, StampSelectableData b) {
            // Compares only abbreviations. Two null items are equal, and so are a null item and
            // one whose Abr is null.
            return a?.Abr == b?.Abr;
        }

        protected override bool CheckPresenterMatchesSearch(StampInfoSelectablePresenter presenter, Regex wildcardRegex) {
            return base.CheckPresenterMatchesSearch(presenter, wildcardRegex)
                   || wildcardRegex.IsMatch(presenter.Abbreviation);
        }

        public override void RefreshSelection(StampSelectableData selection) {
            base.RefreshSelection(selection);

            foreach (var presenter in allPresenters) {
                presenter.orderInGroup = GetItemOrder(presenter.data, presenter.IsToggled);
            }
            
            ReOrderItems();
        }

        private static string GetItemOrder(StampSelectableData item, bool isToggled) {
            // Example: toggled, coloured, with Abr "X", gives "A_X"; untoggled, uncoloured, with
            // Abr "X", gives "BX". Toggled keys start with 'A' and untoggled keys with 'B'.
            var order = StringBuilder.Clear().Append(isToggled ? 'A' : 'B');
            if (item.Color != null) order.Append('_');
            return order.Append(item.Abr).ToString();
        }

        protected override float GetPreferredItemHeight() {
            return StampInfoSelectablePresenter.ElementHeight;
        }
    }

    public sealed class StampInfoSelectablePresenter : ListItemPresenter6<StampDropdownItem, StampSelectableData> {
        public string Abbreviation => data.Abr;

        public const int ElementHeight = 32;

        public StampInfoSelectablePresenter(StampDropdownItem prefab, StampSelectableData data, string orderInGroup) : base(prefab, data, orderInGroup, ElementHeight) {
        }

        protected override string GetCaption() {
            return data.Desc;
        }

        protected override void RefreshView() {
            if (View != null) {
                View.overrideHeight = height;
                // A stamp without a colour uses a default colour instead.
                var color = data.Color == null
                            ? ColorsDef.wb_def
                            : ColorsDef.ConvertToColor(data.Color.GetValueOrDefault());
                View.Refresh(data.Abr, color, Caption, IsSelected, IsToggled, false);
            }
        }
    }
}
