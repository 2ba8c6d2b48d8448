/*
 * Calendar popup for choosing one date. The label follows the picker's current value as it
 * changes, Done reports that value stripped to its date part, and Cancel reports null. Show only
 * activates the container and passes the initial date to the picker, and Hide only deactivates it,
 * so closing after OnFinishedPickingValue is left to listeners.
 */
using System;
using aux;
using Date.Filter;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.Date.Filter
{
    public class DateFilterCalendarView : MonoBehaviour
    {
        [SerializeField] private RectTransform container;
        [SerializeField] private Button cancelButton;
        [SerializeField] private Button doneButton;
        [SerializeField] private ZText dateLabel;

        [SerializeField] private DatePickerCalendar datePicker;
        [SerializeField] private DatePickerColorScheme datePickerColorScheme;

        public event Action<DateTime?> OnFinishedPickingValue;

        public bool IsVisible => container.gameObject.activeSelf;

        /// <summary>
        /// Drops the time of day, so 14:30 on a given day becomes midnight of that day; null when
        /// nothing is picked.
        /// </summary>
        public DateTime? Value => datePicker.Value?.Value?.Date;

        private void Awake()
        {
            datePicker.ApplyColorScheme(datePickerColorScheme);

            datePicker.Value.OnChanged += RefreshDateLabel;

            cancelButton.onClick.AddListener(CancelButton_OnClick);
            doneButton.onClick.AddListener(DoneButton_OnClick);

            RefreshDateLabel(datePicker.Value?.Value);
        }

        public void Show(DateTime? dateTimeMaybe)
        {
            container.gameObject.SetActive(true);
            datePicker.Show(dateTimeMaybe);
        }

        public void Hide()
        {
            container.gameObject.SetActive(false);
        }

        private void RefreshDateLabel(DateTime? dateTimeMaybe)
        {
            // Reads the picker's current value rather than the argument, so the first call in
            // Awake and change notifications share one path.
            var dateTime = datePicker.Value.Value;

            if (dateTime == null)
            {
                dateLabel.text = UserText.None;
            }
            else
            {
                dateLabel.text = DateFilterDateTimeFormatter.ToFilterViewDateString(dateTime.Value);
            }
        }


        private void CancelButton_OnClick()
        {
            // Done with no picked date also sends null, so in that case listeners get the same
            // value from both buttons.
            OnFinishedPickingValue?.Invoke(null);
        }

        private void DoneButton_OnClick()
        {
            OnFinishedPickingValue?.Invoke(Value);
        }
    }
}
