/*
 * Serializable view part that shows a rule date in two labels: the formatted date, and a label
 * saying whether the date is absolute or relative. Init must supply the formatter before
 * RefreshFromData gets a value, because the date label reads it. A missing value falls back to
 * Clear, which hides the kind label and shows a dash.
 */
using UnityEngine;
using Date.Filter;
using aux;
using System;

namespace ui6.Date.Filter {
    [Serializable]
    public class DateDataView {

        [SerializeField]
        private ZText dateLabel;

        [SerializeField]
        private ZText isRelativeLabel;

        private IDateDataFormatter formatter;

        public void Init(IDateDataFormatter dateDataFormatter) {
            formatter = dateDataFormatter;
        }

        public void RefreshFromData(RuleDate? data) {
            if (!data.HasValue) {
                Clear();
                return;
            }
            // Clear disabled this label, so it is re-enabled here before a value is shown.
            isRelativeLabel.enabled = true;
            isRelativeLabel.text = data.Value.IsAbsolute ? UserText.DateDataAbsolute : UserText.DateDataRelative;
            RefreshDateLabel(data.Value.DateForMatching);
        }

        public void Clear() {
            isRelativeLabel.enabled = false;
            dateLabel.text = "-";
        }

        private void RefreshDateLabel(DateTime dt) {
            dateLabel.text = formatter.Format(dt);
        }

    }

}
