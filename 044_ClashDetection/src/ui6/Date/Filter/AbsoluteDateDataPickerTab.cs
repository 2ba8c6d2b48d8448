/*
 * Shows one absolute date in a tab and keeps it as Value. RefreshFromData displays a stored date
 * converted to local time, and Clear resets both the label and Value to today. A click on the
 * calendar button only raises OnOpenCalendarRequested, so listeners do the picking and then call
 * RefreshFromData.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Date;
using Date.Filter;

namespace ui6.Date.Filter
{
    public class AbsoluteDateDataPickerTab : MonoBehaviour
    {
        [SerializeField] private RectTransform container;
        [SerializeField] private ZText selectedDateLabel;
        [SerializeField] private Button calendarOpenButton;

        public event Action OnOpenCalendarRequested;

        public IDateData Value { get; private set; }


        private void Awake()
        {
            calendarOpenButton.onClick.AddListener(CalendarOpenArea_OnClick);
        }

        public void Show()
        {
            container.gameObject.SetActive(true);
        }

        public void Hide()
        {
            container.gameObject.SetActive(false);
        }

        public void RefreshFromData(AbsoluteDateData dateData)
        {
            // Only the label uses local time; Value keeps the passed data unchanged.
            var localTime = dateData.Value.ToLocalTime();
            selectedDateLabel.text = DateFilterDateTimeFormatter.ToFilterViewDateString(localTime);
            Value = dateData;
        }

        public void Clear()
        {
            var today = DateTime.Today;
            selectedDateLabel.text = DateFilterDateTimeFormatter.ToFilterViewDateString(today);
            Value = new AbsoluteDateData(today);
        }


        private void CalendarOpenArea_OnClick()
        {
            OnOpenCalendarRequested?.Invoke();
        }
    }
}
