/*
 * Year view of twelve month cells for picking a year and month. Awake spawns the cells once and
 * titles them in the current culture. Refresh, the year arrows and a month click all re-render
 * through RefreshView, which marks the current month when the viewed year is this year and the
 * selected month when it is the selected year. A month click reports the year and 1-based month
 * through OnYearAndMonthSelected.
 */
namespace ui6
{
	using System;
	using System.Collections.Generic;
	using ui6.styles;
	using UnityEngine;
	using UnityEngine.Serialization;
	using UnityEngine.UI;

	public class MonthPickerCalendarTab : MonoBehaviour, IDatePickerColorSchemeConsumer
	{
		[SerializeField]
		private RectTransform container = default;

		[SerializeField]
		private ZText yearLabel = default;
		[SerializeField]
		private ToggleButton6 prevBtn = default;
		[SerializeField]
		private Image prevBtnIcon = default;
		[SerializeField]
		private ToggleButton6 nextBtn = default;
		[SerializeField]
		private Image nextBtnIcon = default;
		[SerializeField]
		private DynamicToggleStyleController6 prevBtnStyleController = default;
		[SerializeField]
		private DynamicToggleStyleController6 nextBtnStyleController = default;

		[SerializeField]
		private RectTransform monthsContainer = default;
		[SerializeField]
		private CalendarItemView monthPrefab = default;

		/// <summary>
		/// Write-only: the tab can be shown or hidden but its state is not read back.
		/// </summary>
		public bool Visible
		{
			set => container.gameObject.SetActive(value);
		}

		private List<CalendarItemView> monthItems = new List<CalendarItemView>();
		public event Action<int, int> OnYearAndMonthSelected;

		/// <summary>
		/// Only the year of curViewDate is used by this tab.
		/// </summary>
		private DateTime curViewDate;
		private bool isSelected;
		private DateTime selectedDate;
		private CalendarItemView todayMonthItem;
		private CalendarItemView selectedMonthItem;

		private DatePickerColorScheme colorScheme;

		private void Awake()
		{
			Localization.LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;

			var count = 12;
			monthPrefab.CreatePool(count);
			for (int i = 0; i < count; ++i)
			{
				var item = monthPrefab.Spawn(monthsContainer);
				var monthIndex = i;
				item.OnClick += () => HandleClickCallback(monthIndex);

				var culture = Localization.LocalizationImpl.Instance.CurrentCulture;
				// Any fixed year works here, since the MMM format reads only the month.
				var date = new DateTime(2015, monthIndex + 1, 1);
				item.SetTitle(date.ToString("MMM", culture));
				item.SetViewState(false, false);

				monthItems.Add(item);
			}

			prevBtn.OnClick.AddListener(PrevBtn_OnClick);
			nextBtn.OnClick.AddListener(NextBtn_OnClick);
			// A scheme stored by an earlier ApplyColorScheme is reapplied, now reaching the newly
			// spawned cells.
			if(colorScheme != null)
			{
				ApplyColorScheme(colorScheme);
			}
		}

		private void OnDestroy()
		{
			Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
		}

		public void Refresh(DateTime viewDate)
		{
			isSelected = false;
			curViewDate = viewDate;
			RefreshView();
		}

		public void Refresh(DateTime viewDate, DateTime selectDate)
		{
			isSelected = true;
			curViewDate = viewDate;
			selectedDate = selectDate;
			RefreshView();
		}

		public void ApplyColorScheme(DatePickerColorScheme scheme)
		{
			colorScheme = scheme;
			RefreshElementsColors();
		}

		private void HandleOnLanguageWasChanged()
		{
			// Titles are only rewritten once all twelve cells exist.
			if (monthItems.Count != 12) return;
			var cI = Localization.LocalizationImpl.Instance.CurrentCulture;
			for (int i = 0; i < 12; ++i)
			{
				var date = new DateTime(2015, i + 1, 1);
				monthItems[i].SetTitle(date.ToString("MMM", cI));
			}
		}

		private void PrevBtn_OnClick()
		{
			curViewDate = curViewDate.AddYears(-1);
			RefreshView();
		}

		private void NextBtn_OnClick()
		{
			curViewDate = curViewDate.AddYears(1);
			RefreshView();
		}

		private void HandleClickCallback(int monthIndex)
		{
			// The year is read before Refresh, and the new selection is the first day of the
			// clicked month; the tab re-renders before listeners are told.
			var year = curViewDate.Year;
			Refresh(curViewDate, new DateTime(curViewDate.Year, monthIndex + 1, 1));
			// monthIndex is 0-based, so the event receives 1 to 12.
			OnYearAndMonthSelected?.Invoke(year, monthIndex + 1);
		}

		private void RefreshElementsColors()
		{
			var iconColors = new ColorStyle6.Preset(colorScheme.normalTextColors);
			var toggleColors = new ColorStyle6.Preset(colorScheme.highlightBackColors);
			prevBtnStyleController.ClearStyles();
			prevBtnStyleController.AddColorStyle(new ColorToggleStyle6(prevBtnIcon, iconColors, toggleColors), true);
			nextBtnStyleController.ClearStyles();
			nextBtnStyleController.AddColorStyle(new ColorToggleStyle6(nextBtnIcon, iconColors, toggleColors), true);
			yearLabel.color = colorScheme.weekdayTextColors.normalColor;
			foreach(var item in monthItems)
			{
				item.ApplyColorScheme(colorScheme);
			}
		}

		private void RefreshView()
		{
			yearLabel.text = curViewDate.Year.ToString();
			// Earlier marks are cleared first because the same twelve cells are reused for every
			// year.
			if(selectedMonthItem != null)
			{
				selectedMonthItem.SetViewState(false, false);
				selectedMonthItem = null;
			}

			if(todayMonthItem != null)
			{
				todayMonthItem.SetViewState(false, false);
				todayMonthItem = null;
			}

			if(curViewDate.Year == DateTime.Today.Year)
			{
				// Month numbers 1 to 12 map to cell indexes 0 to 11.
				todayMonthItem = monthItems[DateTime.Today.Month - 1];
				todayMonthItem.SetViewState(true, false);
			}
			if (isSelected && curViewDate.Year == selectedDate.Year)
			{
				selectedMonthItem = monthItems[selectedDate.Month - 1];
				// The same cell can be both current and selected; it then gets both marks in one
				// call.
				if(selectedMonthItem == todayMonthItem)
				{
					selectedMonthItem.SetViewState(true, true);
				}
				else
				{
					selectedMonthItem.SetViewState(false, true);
				}
			}

			// The arrows light up toward the selected year: a selection in an earlier year turns
			// prev on, a later one next; the same year or no selection leaves both off.
			var prevBtnVisible = isSelected && selectedDate.Year < curViewDate.Year;
			var nextBtnVisible = isSelected && selectedDate.Year > curViewDate.Year;
			prevBtn.SetState(prevBtnVisible);
			nextBtn.SetState(nextBtnVisible);
		}
	}
}
