/*
 * Hosts a day tab and a month tab and keeps the chosen date in an evented property. Show or
 * ClearToNoneDate set the value and open the day tab. A click on the month title opens the month
 * tab, and picking a year and month there returns to the day tab focused on the first of that
 * month. A day click only updates the value.
 */
using System;
using UnityEngine;
using aux;

namespace ui6
{
	public class DatePickerCalendar : MonoBehaviour, IDatePickerColorSchemeConsumer
	{
		[SerializeField]
		private MonthPickerCalendarTab monthPicker = default;
		[SerializeField]
		private DayPickerCalendarTab dayPicker = default;

		public EventedPropertyGet<DateTime?> Value => prop;
		private EventedProperty<DateTime?> prop = new EventedProperty<DateTime?>();

		private void Awake()
		{
			dayPicker.OnDaySelected += HandleDaySelected;
			dayPicker.OnMonthClicked += HandleOnMonthClicked;
			monthPicker.OnYearAndMonthSelected += HandleYearAndMonthSelected;
		}

		public void ApplyColorScheme(DatePickerColorScheme scheme)
		{
			dayPicker.ApplyColorScheme(scheme);
			monthPicker.ApplyColorScheme(scheme);
		}

		public void Show(DateTime? dateTime)
		{
			prop.Value = dateTime;
			ShowDayPicker(dateTime ?? DateTime.Today);
		}

		public void ClearToNoneDate()
		{
			// The NONE_DEADLINE marker goes through ShowDayPicker like any other stored value,
			// while the view opens on today.
			prop.Value = MarkersHelperShared.NONE_DEADLINE;
			ShowDayPicker(DateTime.Today);
		}

		private void HandleYearAndMonthSelected(int year, int month)
		{
			var focusedDay = new DateTime(year, month, 1);
			ShowDayPicker(focusedDay);
		}

		private void HandleOnMonthClicked(DateTime day)
		{
			ShowMonthPicker(day);
		}

		private void HandleDaySelected(DateTime day)
		{
			prop.Value = day;
		}

		private void ShowDayPicker(DateTime focusDT)
		{
			dayPicker.Visible = true;
			monthPicker.Visible = false;
			// With a stored value the tab also shows it as selected; otherwise only the focus
			// month is drawn.
			if (Value.Value != null)
			{
				dayPicker.SetView(focusDT, Value.Value.Value);
			}
			else
			{
				dayPicker.SetView(focusDT);
			}
		}

		private void ShowMonthPicker(DateTime focusDT)
		{
			dayPicker.Visible = false;
			monthPicker.Visible = true;
			if (Value.Value != null)
			{
				monthPicker.Refresh(focusDT, Value.Value.Value);
			}
			else
			{
				monthPicker.Refresh(focusDT);
			}
		}
	}
}
