/*
 * Month grid of 6 rows by 7 columns with weeks starting on Monday. All 42 cells are spawned once
 * from a pool and reused. RefreshView numbers them from the weekday offset of the month's first
 * day, hides cells outside the month, marks today and the selection, and sets the arrow toggles.
 * SetView and the prev, next and day-click handlers all end in RefreshView, while the month title
 * click only raises OnMonthClicked.
 */
namespace ui6
{
	using System;
	using System.Collections.Generic;
	using ui6.styles;
	using UnityEngine;
	using UnityEngine.Serialization;
	using UnityEngine.UI;

	public class DayPickerCalendarTab : MonoBehaviour, IDatePickerColorSchemeConsumer
	{
		private const int WeekRowsCount = 6;
		private const int DaysInWeekCount = 7;

		[SerializeField]
		private RectTransform container = default;

		[Header("Elements")]
		[SerializeField]
		private Button monthBtn = default;
		[SerializeField]
		private ZText monthBtnLabel = default;
		[SerializeField]
		[FormerlySerializedAs("monthBtnBG")]
		private Image monthBtnStroke = default;
		[SerializeField]
		private Image monthBtnFill = default;
		[SerializeField]
		private ToggleButton6 prevBtn = default;
		[SerializeField]
		private ToggleButton6 nextBtn = default;
		[SerializeField]
		private Image prevBtnIcon = default;
		[SerializeField]
		private Image nextBtnIcon = default;
		[SerializeField]
		private List<ZText> weekDayLabels = default;

		[Header("Styles")]
		[SerializeField]
		private DynamicSelectableStyleController6 monthBtnStyle = default;
		[SerializeField]
		private DynamicToggleStyleController6 prevBtnStyleController = default;
		[SerializeField]
		private DynamicToggleStyleController6 nextBtnStyleController = default;

		[Header("Items")]
		[SerializeField]
		private RectTransform itemsContainer = default;
		[SerializeField]
		private CalendarItemView itemPrefab = default;

		public bool Visible
		{
			get => container.gameObject.activeSelf;
			set => container.gameObject.SetActive(value);
		}

		/// <summary>
		/// Grid index of day 1 of the viewed month, 0 for Monday through 6 for Sunday; set by
		/// SetDayItemsNumbers and used to turn grid positions into days and back.
		/// </summary>
		private int _fromWeekDay;
		private List<CalendarItemView> dayItems = new List<CalendarItemView>();

		public event Action<DateTime> OnDaySelected;
		public event Action<DateTime> OnMonthClicked;

		private DateTime curViewDate;
		private bool isSelected;
		private DateTime selectedDay;
		private CalendarItemView todayItem;
		private CalendarItemView selectedItem;

		private DatePickerColorScheme colorScheme;

		private void Awake()
		{
			Localization.LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;

			RefreshWeekLabelsLocale();
			// RefreshView can also build the grid, so it is built here only when still empty.
			if (dayItems.Count == 0)
			{
				InitDayItems();
			}
			monthBtn.onClick.AddListener(HandleMonthBtnClick);
			prevBtn.OnClick.AddListener(HandlePrevBtnClick);
			nextBtn.OnClick.AddListener(HandleNextBtnClick);
			// A scheme received before Awake is applied again so week labels, cells and buttons
			// all get it.
			if(colorScheme != null)
			{
				ApplyColorScheme(colorScheme);
			}
		}

		private void OnDestroy()
		{
			Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
		}

		private void InitDayItems()
		{
			itemPrefab.CreatePool(6 * 7);
			for (int row = 0; row < WeekRowsCount; ++row)
			{
				for (int col = 0; col < DaysInWeekCount; ++col)
				{
					var item = itemPrefab.Spawn(itemsContainer);
					// Row and column are copied per iteration because the for loop variables are
					// shared by every closure; without the copies every cell would report the
					// final values.
					var currentRow = row;
					var currentCol = col;
					// Columns 5 and 6 are Saturday and Sunday, as the grid starts on Monday.
					item.IsWeekend = col >= 5;
					item.OnClick += () => HandleClickCallback(currentRow, currentCol);
					item.SetViewState(false, false);
					if(colorScheme != null)
					{
						item.ApplyColorScheme(colorScheme);
					}
					dayItems.Add(item);
				}
			}
		}

		public void SetView(DateTime monthAndYear, DateTime selected)
		{
			isSelected = true;
			// Both dates are converted with ToLocalTime before their year, month and day are read.
			selectedDay = selected.ToLocalTime();
			curViewDate = monthAndYear.ToLocalTime();
			RefreshView();
		}

		public void SetView(DateTime monthAndYear)
		{
			isSelected = false;
			curViewDate = monthAndYear.ToLocalTime();
			RefreshView();
		}

		public void ApplyColorScheme(DatePickerColorScheme scheme)
		{
			colorScheme = scheme;
			RefreshWeekColors();
			RefreshDaysColors();
			RefreshButtonsColors();
		}

		private void RefreshWeekLabelsLocale()
		{
			var cI = Localization.LocalizationImpl.Instance.CurrentCulture;
			for (int i = 0; i < weekDayLabels.Count; i++)
			{
				// AbbreviatedDayNames starts with Sunday, so label i shows day i + 1 and the last
				// label wraps to index 0: labels run Monday to Sunday.
				var day = (i + 1);
				if (day == 7) day = 0;
				weekDayLabels[i].text = cI.DateTimeFormat.AbbreviatedDayNames[day];
			}
		}

		private void RefreshWeekColors()
		{
			var weekday = colorScheme.weekdayTextColors.normalColor;
			var weekend = colorScheme.weekendTextColors.normalColor;
			for (int i = 0; i < weekDayLabels.Count; ++i)
			{
				var label = weekDayLabels[i];
				var color = i >= 5 ? weekend : weekday;
				label.color = color;
			}
		}

		private void RefreshDaysColors()
		{
			foreach (var item in dayItems)
			{
				item.ApplyColorScheme(colorScheme);
			}
		}

		private void RefreshButtonsColors()
		{
			var iconColors = new ColorStyle6.Preset(colorScheme.normalTextColors);
			var toggleColors = new ColorStyle6.Preset(colorScheme.highlightBackColors);
			prevBtnStyleController.ClearStyles();
			prevBtnStyleController.AddColorStyle(new ColorToggleStyle6(prevBtnIcon, iconColors, toggleColors), true);
			nextBtnStyleController.ClearStyles();
			nextBtnStyleController.AddColorStyle(new ColorToggleStyle6(nextBtnIcon, iconColors, toggleColors), true);
			var pallete = new ColorStyle6.Preset(colorScheme.normalBackColors);
			monthBtnStyle.ClearStyles();
			monthBtnStyle.AddColorStyle(new ColorStyle6(monthBtnStroke, pallete), false);
			monthBtnStyle.AddColorStyle(new ColorStyle6(monthBtnFill, new ColorStyle6.Preset(colorScheme.weekdayBackColors)), false);
			monthBtnStyle.AddColorStyle(new ColorStyle6(monthBtnLabel, iconColors), true);
		}

		private void HandleOnLanguageWasChanged()
		{
			RefreshWeekLabelsLocale();
			RefreshView();
		}

		private void HandleMonthBtnClick()
		{
			OnMonthClicked?.Invoke(curViewDate);
		}

		private void HandlePrevBtnClick()
		{
			curViewDate = curViewDate.AddMonths(-1);
			RefreshView();
		}

		private void HandleNextBtnClick()
		{
			curViewDate = curViewDate.AddMonths(1);
			RefreshView();
		}

		private void HandleClickCallback(int row, int column)
		{
			// Turns the cell back into a day of the viewed month; with day 1 in column 2
			// (_fromWeekDay 2), row 1 column 3 gives 1 + 7 + 3 - 2 = 9.
			selectedDay = new DateTime(curViewDate.Year, curViewDate.Month, 1 + row * 7 + column - _fromWeekDay);
			selectedDay = MarkersHelperShared.AdjustHoursToSetDeadline(selectedDay);
			// The tab re-renders with the new selection itself before listeners hear of it.
			SetView(curViewDate, selectedDay);
			OnDaySelected?.Invoke(selectedDay);
		}

		private void RefreshView()
		{
			var viewDate = curViewDate;

			var fromMonthBegin = viewDate;
			fromMonthBegin = fromMonthBegin.AddDays(-fromMonthBegin.Day + 1);
			// DayOfWeek counts from Sunday = 0, so subtracting 1 gives Monday = 0; Sunday becomes
			// -1 and is mapped to 6. A month starting on Wednesday gets offset 2.
			var fromWeekDay = (int)fromMonthBegin.DayOfWeek - 1;
			if (fromWeekDay == -1) fromWeekDay = 6; // week starts with monday

			var daysInMonth = DateTime.DaysInMonth(viewDate.Year, viewDate.Month);

			if (dayItems.Count == 0)
			{
				InitDayItems();
			}
			SetDayItemsNumbers(fromWeekDay, daysInMonth);

			var cI = Localization.LocalizationImpl.Instance.CurrentCulture;
			var monthName = viewDate.ToString("MMMM", cI);
			monthBtnLabel.text = string.Format("{0} {1}", monthName, viewDate.Year);

			RefreshSelected();

			// The arrow toggles are on when the selected day lies in an earlier (prev) or later
			// (next) month than the one viewed; a selection in month 3 while viewing month 5 of
			// the same year turns prev on.
			prevBtn.SetState(isSelected &&
				(selectedDay.Year < viewDate.Year ||
				(selectedDay.Year == viewDate.Year && selectedDay.Month < viewDate.Month)));
			nextBtn.SetState(isSelected &&
				(selectedDay.Year > viewDate.Year ||
				(selectedDay.Year == viewDate.Year && selectedDay.Month > viewDate.Month)));
		}

		private void RefreshSelected()
		{
			// Marks from the previous render are cleared before the new ones are set, since the
			// cells are reused across months.
			if (todayItem != null)
			{
				todayItem.SetViewState(false, false);
				todayItem = null;
			}
			if (selectedItem != null)
			{
				selectedItem.SetViewState(false, false);
				selectedItem = null;
			}

			if (isSameMonth(DateTime.Today, curViewDate))
			{
				todayItem = GetDayItemByDate(DateTime.Today);
				todayItem.SetViewState(true, false);
			}
			if (isSelected && isSameMonth(selectedDay, curViewDate))
			{
				selectedItem = GetDayItemByDate(selectedDay);
				// When today is also selected the cell gets both marks in one call; a second call
				// would overwrite the first.
				if (todayItem == selectedItem)
				{
					todayItem.SetViewState(true, true);
				}
				else
				{
					selectedItem.SetViewState(false, true);
				}
			}
		}

		private CalendarItemView GetDayItemByDate(DateTime date)
		{
			// Inverse of the numbering in SetDayItemsNumbers: day d sits at index _fromWeekDay + d
			// - 1, at most 6 + 31 - 1 = 36 of 42.
			var index = _fromWeekDay + date.Day - 1;
			var item = dayItems[index];
			return item;
		}

		private bool isSameMonth(DateTime a, DateTime b)
		{
			return a.Year == b.Year && a.Month == b.Month;
		}

		private void SetDayItemsNumbers(int fromWeekDay, int daysInMonth)
		{
			_fromWeekDay = fromWeekDay;

			for (int row = 0; row < WeekRowsCount; ++row)
			{
				for (int col = 0; col < DaysInWeekCount; ++col)
				{
					var index = row * 7 + col;
					var item = dayItems[index];
					// Cells before day 1 or after the last day still get a number (zero, negative
					// or past the month end) but are hidden.
					var dayNum = 1 + index - fromWeekDay;
					var needShow = dayNum >= 1 && dayNum <= daysInMonth;
					item.Visible = needShow;
					item.SetNum(dayNum);
				}
			}
		}
	}
}
